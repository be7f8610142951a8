// A plain stand-in for the game and ScriptHookVDotNet's v3 script API, which only the game can load.
// It holds the members that SubwayAnnouncerV4 calls and the few that a host (the example and the
// tests) needs to set a world up and run a script. The world is what the host creates and sets; it
// has no map geometry, no physics and no screen. Build against the real ScriptHookVDotNet3.dll for
// the game.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public Vector3 Normalized
        {
            get
            {
                float length = (float)System.Math.Sqrt(LengthSquared());
                return length == 0f ? this : this * (1f / length);
            }
        }

        public float DistanceToSquared(Vector3 other) => (this - other).LengthSquared();

        public float DistanceTo(Vector3 other) => (float)System.Math.Sqrt(DistanceToSquared(other));

        public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float Distance(Vector2 left, Vector2 right)
        {
            float dx = left.X - right.X, dy = left.Y - right.Y;
            return (float)System.Math.Sqrt(dx * dx + dy * dy);
        }
    }
}

namespace GTA
{
    public abstract class Script
    {
        public int Interval { get; set; }

        public event EventHandler Tick;

        public event EventHandler Aborted;

        public void Abort() => Aborted?.Invoke(this, EventArgs.Empty);

        // Host side: the game's time moves on by one interval, then the script's tick runs.
        public void RaiseTick()
        {
            Game.GameTime += Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class Game
    {
        public static bool IsLoading { get; set; }

        /// <summary>
        /// Settable here so that RaiseTick and the host can move time on; in ScriptHookVDotNet
        /// scripts can only read GameTime, which the game's clock supplies.
        /// </summary>
        public static int GameTime { get; set; }

        public static Player Player { get; } = new Player();
    }

    public class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public enum VehicleHash : uint
    {
        Metrotrain = 868868440,
    }

    public enum VehicleClass
    {
        Sedans,
        Motorcycles,
        Cycles,
        OffRoad,
        Boats,
    }

    public enum VehicleRoofState
    {
        Closed,
        Opening,
        Opened,
    }

    [Flags]
    public enum IntersectFlags
    {
        Map = 1,
        Objects = 2,
    }

    public struct Model
    {
        public Model(VehicleHash hash)
        {
            Hash = (int)hash;
        }

        // The game names a model by the one-at-a-time hash of its lower-cased name.
        public Model(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Hash = (int)hash;
        }

        public int Hash { get; }

        public override bool Equals(object obj) => obj is Model other && other.Hash == Hash;

        public override int GetHashCode() => Hash;

        public static bool operator ==(Model left, Model right) => left.Hash == right.Hash;

        public static bool operator !=(Model left, Model right) => left.Hash != right.Hash;
    }

    public abstract class Entity
    {
        private bool deleted;

        public Model Model { get; set; }

        public Vector3 Position { get; set; }

        public Vector3 ForwardVector { get; set; } = new Vector3(0f, 1f, 0f);

        public Vector3 RightVector { get; set; } = new Vector3(1f, 0f, 0f);

        /// <summary>
        /// Here Exists only reports whether Delete was called, and a deleted entity stays in
        /// World's list, where GetClosestVehicle and Raycast skip it by this flag; in the game,
        /// Delete removes the entity itself.
        /// </summary>
        public bool Exists() => !deleted;

        public void Delete() => deleted = true;
    }

    public class Ped : Entity
    {
        /// <summary>
        /// The host sets this to seat the player or take them out; in ScriptHookVDotNet
        /// CurrentVehicle can only be read.
        /// </summary>
        public Vehicle CurrentVehicle { get; set; }

        public bool IsInVehicle() => CurrentVehicle != null;

        public bool IsInVehicle(Vehicle vehicle) => vehicle != null && CurrentVehicle == vehicle;
    }

    public class Vehicle : Entity
    {
        public float Speed { get; set; }

        public VehicleClass ClassType { get; set; }

        public VehicleRoofState RoofState { get; set; }
    }

    public class Prop : Entity
    {
    }

    public struct RaycastResult
    {
        public RaycastResult(Entity hitEntity)
        {
            HitEntity = hitEntity;
        }

        public bool DidHit => HitEntity != null;

        public Entity HitEntity { get; }
    }

    public static class World
    {
        private static readonly List<Entity> entities = new List<Entity>();

        public static Vehicle CreateVehicle(Model model, Vector3 position) => Add(new Vehicle { Model = model, Position = position });

        public static Prop CreateProp(Model model, Vector3 position) => Add(new Prop { Model = model, Position = position });

        private static T Add<T>(T entity) where T : Entity
        {
            entities.Add(entity);
            return entity;
        }

        public static Vehicle GetClosestVehicle(Vector3 position, float radius, params Model[] models)
        {
            return entities.OfType<Vehicle>()
                .Where(v => v.Exists() && models.Contains(v.Model) && v.Position.DistanceTo(position) <= radius)
                .OrderBy(v => v.Position.DistanceToSquared(position))
                .FirstOrDefault();
        }

        // The stand-in has no map: only props block a ray, those whose position lies within 1 m of it.
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity)
        {
            if ((options & IntersectFlags.Objects) == 0) return new RaycastResult(null);
            Vector3 line = target - source;
            float lengthSquared = line.LengthSquared();
            Prop hit = entities.OfType<Prop>()
                .Where(p => p.Exists() && p != ignoreEntity)
                .Where(p =>
                {
                    float t = System.Math.Max(0f, System.Math.Min(1f, Vector3.Dot(p.Position - source, line) / lengthSquared));
                    return p.Position.DistanceTo(source + line * t) <= 1f;
                })
                .OrderBy(p => p.Position.DistanceToSquared(source))
                .FirstOrDefault();
            return new RaycastResult(hit);
        }
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        GET_FOLLOW_VEHICLE_CAM_VIEW_MODE,
    }

    public static class Function
    {
        // Host side: the view mode of the follow-vehicle camera.
        public static int FollowVehicleCamViewMode { get; set; }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            switch (hash)
            {
                case Hash.GET_FOLLOW_VEHICLE_CAM_VIEW_MODE:
                    return (T)(object)FollowVehicleCamViewMode;
                default:
                    // Only GET_FOLLOW_VEHICLE_CAM_VIEW_MODE is answered, from the host-set
                    // property, and any other hash throws here; the real Call invokes whichever
                    // native it is given.
                    throw new NotSupportedException(hash.ToString());
            }
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        // Standard output is the stand-in's screen.
        public static void PostTicker(string message, bool isImportant, bool cacheMessage)
        {
            Console.WriteLine(message);
        }
    }
}
