/*
 * Plays subway station announcements for a train near the player and keeps adjusting their volume
 * and stereo position while they play. Every 100 ms tick it tracks one train, plays an arrival
 * clip when that train stands still at a known station, and plays the matching platform's
 * departure clip once the train moves again. A shared five-second cooldown and the
 * isDepartureAnnounced flag keep the two kinds of clip alternating. Volume and pan are recomputed
 * each tick from the player's distance to a segment modelling the train body, the player's depth
 * relative to stations, line of sight, and the vehicle the player is in. PlayAudio builds a new
 * playback chain each time, and StopAudio tears it down, including when the script is aborted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NAudio.Wave;
using NAudio.Wave.SampleProviders; 

public class SubwayAnnouncerV4 : Script
{
    /// <summary>
    /// One station with two stop points; whichever stop the stationary train is near decides
    /// whether the A or B departure clip is played later.
    /// </summary>
    private class TrainStation 
    { 
        public string StationName { get; set; } 
        /// <summary>
        /// StopPositionA is also the reference point for the station-depth volume check, while
        /// StopPositionB is only used to detect which platform the train arrived at.
        /// </summary>
        public Vector3 StopPositionA { get; set; } 
        public Vector3 StopPositionB { get; set; } 
        public string AudioArrival { get; set; } 
        public string AudioDepartureA { get; set; } 
        public string AudioDepartureB { get; set; }
        public float TriggerRadius { get; set; } = 90.0f;
    }

    /// <summary>
    /// Built once in the constructor and searched in list order, so when stations overlap the first
    /// one listed wins in GetStationAtPosition.
    /// </summary>
    private List<TrainStation> trackStations;
    /// <summary>
    /// Remembered at arrival so that the departure clip belongs to the same station and platform
    /// even after the train has left the 40 m detection zone.
    /// </summary>
    private TrainStation lastStation = null;
    private bool lastWasDirectionB = false;
    /// <summary>
    /// Playback chain runs from the file reader through the panner to the output device; all three
    /// are null when nothing is loaded, and UpdateAudioVolume does nothing in that case.
    /// </summary>
    private WaveOutEvent outputDevice;
    private AudioFileReader audioFile;
    private PanningSampleProvider panner;
    
    /// <summary>
    /// The single train being followed; it is kept until it stops existing or the player is off it
    /// and more than keepAliveDistance away.
    /// </summary>
    private Vehicle activeTrain = null;
    private readonly string audioFolderPath;
    private int lastAnnouncementTime = 0;
    /// <summary>
    /// Only advanced after a failed search, so while no train is found the search runs at most
    /// about once per second.
    /// </summary>
    private int nextTrainSearchTime = 0; 
    /// <summary>
    /// Starts true so the first event can be an arrival; each arrival sets it false and each
    /// departure sets it true, which keeps arrival and departure strictly alternating.
    /// </summary>
    private bool isDepartureAnnounced = true; 
    /// <summary>
    /// A single gap shared by both arrival and departure clips, measured from the last clip of
    /// either kind.
    /// </summary>
    private readonly int cooldownMs = 5000; 

    private readonly Model customTrainModel = new Model("lasubway");
    
    // --- CONFIGURATION ---
    private readonly float maxBaseVolume = 0.8f;
    private readonly float stationCheckHorizontalRadius = 90.0f; // Hearing distance outside stations
    private readonly float stationCheckVerticalMax = 20.0f;      // MAX vertical hearing distance (Deep Interior)
    private readonly float stationCheckVerticalFull = 8.0f;      // Vertical distance where volume is MAX (Mezzanine/Level 2)
    /// <summary>
    /// Length of the body segment drawn backwards from the train's position; it is set to 85 for
    /// the custom model and 35 for the standard metro train.
    /// </summary>
    private float currentTrainLength = 85.0f; // Adjusted dynamically
    /// <summary>
    /// Inside this distance to the train body, occlusion is reset to fully audible and no raycast
    /// is made.
    /// </summary>
    private readonly float ignoreObstaclesRadius = 15.0f; 
    private readonly float keepAliveDistance = 300.0f; 

    /// <summary>
    /// Smoothed occlusion multiplier that moves between 1.0 (clear) and targetOccludedVolume
    /// (blocked), covering 10% of the remaining gap each tick.
    /// </summary>
    private float currentOcclusionLevel = 1.0f; 
    private readonly float targetOccludedVolume = 0.2f; 
    private readonly float vehicleInsulationVolume = 0.3f; 
    private readonly float smoothingSpeed = 0.1f;

    /// <summary>
    /// Sets a 100 ms tick and resolves the clip folder as scripts\subway beside the running game
    /// executable.
    /// </summary>
    public SubwayAnnouncerV4()
    {
        Interval = 100; 
        Tick += OnTick; 
        Aborted += OnAborted;

        string gamePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        audioFolderPath = Path.Combine(gamePath, "scripts", "subway");

        // Clip names are only resolved at play time, so a missing file shows up as an on-screen
        // ticker when it is first needed and is not caught here.
        trackStations = new List<TrainStation>
        {
            new TrainStation { StationName = "LSIA Terminal", StopPositionA = new Vector3(-1080.33f, -2723.51f, -9.42f), StopPositionB = new Vector3(-1091.47f, -2713.67f, -9.42f), AudioArrival = "LSIA_TERM_ARR.wav", AudioDepartureA = "LSIA_TERM_DEP_A.wav", AudioDepartureB = "LSIA_TERM_DEP_B.wav" },
            new TrainStation { StationName = "LSIA Parking", StopPositionA = new Vector3(-867.76f, -2297.91f, -13.75f), StopPositionB = new Vector3(-896.46f, -2340.95f, -13.75f), AudioArrival = "LSIA_PARK_ARR.wav", AudioDepartureA = "LSIA_PARK_DEP_A.wav", AudioDepartureB = "LSIA_PARK_DEP_B.wav" },
            new TrainStation { StationName = "Puerto Del Sol", StopPositionA = new Vector3(-533.88f, -1279.4f, 24.78f), StopPositionB = new Vector3(-542.53f, -1275.31f, 24.78f), AudioArrival = "PUERTO_ARR.wav", AudioDepartureA = "PUERTO_DEP_A.wav", AudioDepartureB = "PUERTO_DEP_B.wav" },
            new TrainStation { StationName = "Strawberry", StopPositionA = new Vector3(277.61f, -1210.1f, 36.95f), StopPositionB = new Vector3(245.88f, -1201.14f, 36.95f), AudioArrival = "STRAWBERRY_ARR.wav", AudioDepartureA = "STRAWBERRY_DEP_A.wav", AudioDepartureB = "STRAWBERRY_DEP_B.wav" },
            new TrainStation { StationName = "Burton", StopPositionA = new Vector3(-287.01f, -319.07f, 8.06f), StopPositionB = new Vector3(-302.09f, -318.65f, 8.06f), AudioArrival = "BURTON_ARR.wav", AudioDepartureA = "BURTON_DEP_A.wav", AudioDepartureB = "BURTON_DEP_B.wav" },
            new TrainStation { StationName = "Portola Drive", StopPositionA = new Vector3(-844.77f, -148.81f, 17.93f), StopPositionB = new Vector3(-810.5f, -143.64f, 17.93f), AudioArrival = "PORTOLA_ARR.wav", AudioDepartureA = "PORTOLA_DEP_A.wav", AudioDepartureB = "PORTOLA_DEP_B.wav" },
            new TrainStation { StationName = "Del Perro", StopPositionA = new Vector3(-1358.88f, -466.93f, 13.03f), StopPositionB = new Vector3(-1345.65f, -459.87f, 13.03f), AudioArrival = "DELPERRO_ARR.wav", AudioDepartureA = "DELPERRO_DEP_A.wav", AudioDepartureB = "DELPERRO_DEP_B.wav" },
            new TrainStation { StationName = "Little Seoul", StopPositionA = new Vector3(-498.40f, -673.42f, 11.00f), StopPositionB = new Vector3(-488.40f, -680.42f, 11.00f), AudioArrival = "LITTLESEOUL_ARR.wav", AudioDepartureA = "LITTLESEOUL_DEP_A.wav", AudioDepartureB = "LITTLESEOUL_DEP_B.wav" },
            new TrainStation { StationName = "Pillbox South", StopPositionA = new Vector3(-217.25f, -1030.57f, 28.20f), StopPositionB = new Vector3(-208.98f, -1035.07f, 28.20f), AudioArrival = "PILLBOX_ARR.wav", AudioDepartureA = "PILLBOX_DEP_A.wav", AudioDepartureB = "PILLBOX_DEP_B.wav" },
            new TrainStation { StationName = "Davis", StopPositionA = new Vector3(111.31f, -1727.83f, 27.93f), StopPositionB = new Vector3(118.89f, -1723.1f, 28.00f), AudioArrival = "DAVIS_ARR.wav", AudioDepartureA = "DAVIS_DEP_A.wav", AudioDepartureB = "DAVIS_DEP_B.wav" }
        };
    }

    /// <summary>
    /// Manages the tracked train, refreshes the audio mix, then decides on announcements from the
    /// train's speed.
    /// </summary>
    void OnTick(object sender, EventArgs e)
    {
        if (Game.IsLoading) return;
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return;

        // --- TRAIN MANAGEMENT ---
        if (activeTrain != null && activeTrain.Exists())
        {
            // While the player rides the train it is never dropped, whatever the distance.
            if (!player.IsInVehicle(activeTrain))
            {
                float dist = player.Position.DistanceTo(activeTrain.Position);
                if (dist > keepAliveDistance)
                {
                    StopAudio();
                    activeTrain = null; 
                }
            }
        }
        else if (Game.GameTime > nextTrainSearchTime) 
        {
            // Picks the nearest vehicle within 80 m that has either model, or null if there is
            // none.
            activeTrain = World.GetClosestVehicle(player.Position, 80.0f, new Model(VehicleHash.Metrotrain), customTrainModel);
            if (activeTrain != null)
            {
                if (activeTrain.Model == customTrainModel) currentTrainLength = 85.0f; 
                else currentTrainLength = 35.0f; 
            }
            else nextTrainSearchTime = Game.GameTime + 1000; 
        }

        // Also covers a train that vanished while the search timer had not yet elapsed.
        if (activeTrain == null || !activeTrain.Exists()) return;

        // --- VOLUME CONTROL ---
        UpdateAudioVolume(player, activeTrain);

        float speed = activeTrain.Speed;
        // Below 0.1 counts as stopped and above 2.0 as moving; speeds in between trigger nothing,
        // so slow creeping near a platform cannot fire a departure.
        if (speed < 0.1f) 
        {
            bool isDirectionB; 
            TrainStation nearbyStation = GetStationAtPosition(activeTrain.Position, out isDirectionB);
            
            // Because arrival needs the previous departure to have been announced, a train parked
            // at a station announces its arrival only once.
            if (nearbyStation != null && isDepartureAnnounced && (Game.GameTime - lastAnnouncementTime >= cooldownMs))
            {
                PlayAudio(nearbyStation.AudioArrival); 
                lastAnnouncementTime = Game.GameTime;
                lastStation = nearbyStation; 
                lastWasDirectionB = isDirectionB;
                // These state updates happen even if PlayAudio stayed silent because the player
                // was too far away, so the cycle keeps advancing unheard.
                isDepartureAnnounced = false;
            }
        }
        else if (speed > 2.0f) 
        {
            if (lastStation != null && !isDepartureAnnounced && (Game.GameTime - lastAnnouncementTime >= cooldownMs))
            {
                PlayAudio(lastWasDirectionB ? lastStation.AudioDepartureB : lastStation.AudioDepartureA);
                lastAnnouncementTime = Game.GameTime;
                isDepartureAnnounced = true;
            }
        }
    }

    /// <summary>
    /// The gain is the product of distance falloff, station factor, occlusion and vehicle
    /// insulation, clamped to 0..maxBaseVolume; riding or standing inside the train short-circuits
    /// to full volume.
    /// </summary>
    private void UpdateAudioVolume(Ped player, Vehicle train)
    {
        if (audioFile == null || outputDevice == null) return;

        Vector3 frontCenter = train.Position;
        // The body is a segment from the train's position reaching currentTrainLength back along
        // its forward vector, so distances are measured to the nearest carriage rather than to the
        // train's origin.
        Vector3 rearCenter = frontCenter - (train.ForwardVector * currentTrainLength);
        Vector3 closestPoint = GetClosestPointOnLineSegment(frontCenter, rearCenter, player.Position);
        
        float distToTrainBody = player.Position.DistanceTo(closestPoint);
        float distVertical = Math.Abs(player.Position.Z - train.Position.Z);
        bool inCarriage = false; 

        if (player.IsInVehicle())
        {
            if (player.IsInVehicle(train)) inCarriage = true;
            else inCarriage = false; 
        }
        else
        {
            // A player on foot inside a carriage is not "in vehicle", so being within 6 m of the
            // body and 4 m vertically is treated as riding.
            if (distToTrainBody < 6.0f && distVertical < 4.0f) inCarriage = true;
        }

        // 1. FULL VOLUME ZONE
        if (inCarriage)
        {
            audioFile.Volume = maxBaseVolume; 
            if (panner != null) panner.Pan = 0.0f; 
            // Resetting occlusion here means that when the player steps out, the mix starts from
            // fully audible instead of fading up.
            currentOcclusionLevel = 1.0f; 
            return; 
        }

        // 2. STATION INTERIORS (With Vertical Gradient)
        float stationFactor = GetInteriorVolumeFactor(player);
        
        // "Train Proximity" boost: If player is elbow-to-elbow with train, 
        // assume they are in the station lobby to avoid silence gaps at the track boundary.
        bool isNearTrain = (distToTrainBody < 20.0f && distVertical < 10.0f);

        if (stationFactor <= 0.01f && !isNearTrain) 
        { 
            audioFile.Volume = 0f; 
            return; 
        }
        
        // Near the train but outside any station zone, the station factor is forced to full so the
        // platform edge has no silent gap.
        if (isNearTrain && stationFactor <= 0.01f) stationFactor = 1.0f;

        // 3. EXTERIOR FALLOFF
        float normalizedDist = Math.Max(0f, Math.Min(1f, distToTrainBody / stationCheckHorizontalRadius));
        // Quartic falloff over 90 m: at 9 m it gives 0.9^4 ≈ 0.66, at 45 m 0.5^4 = 0.0625, and 0
        // from 90 m on.
        float distFactor = (float)Math.Pow(1.0f - normalizedDist, 4.0);

        // 4. OCCLUSION
        if (distToTrainBody > ignoreObstaclesRadius)
        {
            // The ray starts half a metre above the player's position and ends at the nearest
            // point on the train body.
            float targetOcclusion = HasClearLineOfSight(player.Position + new Vector3(0, 0, 0.5f), closestPoint, train, player) ? 1.0f : targetOccludedVolume;
            // Example: from 1.0 toward a blocked target of 0.2, one tick gives 1.0 + (0.2 − 1.0) ×
            // 0.1 = 0.92.
            currentOcclusionLevel += (targetOcclusion - currentOcclusionLevel) * smoothingSpeed;
        }
        else currentOcclusionLevel = 1.0f; 

        // 5. VEHICLE INSULATION
        float vehicleFactor = 1.0f;
        if (player.IsInVehicle())
        {
            Vehicle veh = player.CurrentVehicle;
            VehicleClass vClass = veh.ClassType;
            bool isOpenClass = (vClass == VehicleClass.Motorcycles || vClass == VehicleClass.Cycles || vClass == VehicleClass.OffRoad || vClass == VehicleClass.Boats);
            bool isRoofOpen = (veh.RoofState == VehicleRoofState.Opened || veh.RoofState == VehicleRoofState.Opening);
            int playerView = Function.Call<int>(Hash.GET_FOLLOW_VEHICLE_CAM_VIEW_MODE);
            
            // Insulation only applies in an enclosed vehicle with the roof not open and when the
            // follow-cam view mode returns 4.
            if (!isOpenClass && !isRoofOpen && playerView == 4) 
                vehicleFactor = vehicleInsulationVolume;
        }

        // 6. PANNING
        if (panner != null)
        {
            Vector3 dirToSound = closestPoint - player.Position;
            // The dot product with the player's right vector gives +1 for sound directly to the
            // right, −1 for directly to the left, and 0 ahead or behind.
            float dotProduct = Vector3.Dot(dirToSound.Normalized, player.RightVector);
            panner.Pan = Math.Max(-1f, Math.Min(1f, dotProduct)); 
        }

        // Final Calculation
        float finalGain = maxBaseVolume * distFactor * stationFactor * currentOcclusionLevel * vehicleFactor;
        audioFile.Volume = Math.Max(0f, Math.Min(maxBaseVolume, finalGain));
    }

    private bool HasClearLineOfSight(Vector3 start, Vector3 end, Vehicle train, Ped player)
    {
        // The train itself is excluded from the ray, and a hit on the player or the player's own
        // vehicle still counts as clear.
        RaycastResult ray = World.Raycast(start, end, IntersectFlags.Map | IntersectFlags.Objects, train);
        if (ray.DidHit)
        {
            if (ray.HitEntity == player) return true;
            if (player.IsInVehicle() && ray.HitEntity == player.CurrentVehicle) return true; 
            return false; 
        }
        return true; 
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to 0..1; for example, a point
    /// beyond the rear end returns the rear end, and a near-zero segment returns start.
    /// </summary>
    private Vector3 GetClosestPointOnLineSegment(Vector3 start, Vector3 end, Vector3 point)
    {
        Vector3 line = end - start;
        float lenSq = line.LengthSquared();
        if (lenSq < 0.001f) return start; 
        float t = Vector3.Dot(point - start, line) / lenSq;
        t = Math.Max(0, Math.Min(1, t)); 
        return start + (line * t);
    }

    // Calculates volume factor based on interior depth (Z-distance)
    // 1.0 (Full at ~0m to 8m) -> 0.5 (Mezzanine/Tunnel) -> 0.0 (Deep Interior/Stairs > 20m)
    private float GetInteriorVolumeFactor(Ped player)
    {
        // Returns 1 at the first station found within the full-depth band; otherwise it returns
        // the highest gradient value, or 0 when no station is within 90 m horizontally and 20 m
        // vertically.
        float maxFactor = 0.0f;

        foreach (var s in trackStations)
        {
            float horizDist = Vector2.Distance(
                new Vector2(player.Position.X, player.Position.Y), 
                new Vector2(s.StopPositionA.X, s.StopPositionA.Y)
            );

            // Only consider stations we are physically close to
            if (horizDist < stationCheckHorizontalRadius)
            {
                float vertDist = Math.Abs(player.Position.Z - s.StopPositionA.Z);

                if (vertDist <= stationCheckVerticalFull)
                {
                    return 1.0f; // Found the center zone, no need to check others (unless weird geometry overlaps)
                }
                else if (vertDist < stationCheckVerticalMax)
                {
                    // Linear gradient between FULL and MAX
                    // e.g. if Full=8, Max=20, Range = 12.
                    // If you are at 14m (6m past full), factor = 1 - (6/12) = 0.5
                    float range = stationCheckVerticalMax - stationCheckVerticalFull;
                    float overflow = vertDist - stationCheckVerticalFull;
                    float fallback = 1.0f - (overflow / range);
                    
                    if (fallback > maxFactor) maxFactor = fallback;
                }
            }
        }

        return maxFactor;
    }

    private TrainStation GetStationAtPosition(Vector3 pos, out bool isDirectionB)
    {
        isDirectionB = false; 
        foreach (var s in trackStations)
        {
            float distSq = pos.DistanceToSquared(s.StopPositionA);
            float distSqB = pos.DistanceToSquared(s.StopPositionB);
            // A station matches if either stop is within 40 m; when both are, the nearer one
            // decides the platform, otherwise B is chosen only if B is the stop within range.
            if (distSq < 40.0f * 40.0f || distSqB < 40.0f * 40.0f) 
            {
                // Determine which platform is closer
                if (distSq < 40.0f * 40.0f && distSqB < 40.0f * 40.0f) 
                    isDirectionB = distSqB < distSq;
                else 
                    isDirectionB = distSqB < 40.0f * 40.0f;
                
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Skips playback entirely when the player is neither within 20 m of the train nor inside any
    /// station's audible depth.
    /// </summary>
    private void PlayAudio(string fileName)
    {
        // --- PRE-CHECK: Silence if not close enough and not near station depth ---
        Ped player = Game.Player.Character;
        
        // Quick check: Is train nearby?
        bool isTrainNearby = activeTrain != null && (player.IsInVehicle(activeTrain) || player.Position.DistanceTo(activeTrain.Position) < 20.0f);
        
        // Quick check: Are we in a station?
        float stationFactor = GetInteriorVolumeFactor(player);

        if (!isTrainNearby && stationFactor <= 0.01f)
        {
            return; // Silence
        }

        string filePath = Path.Combine(audioFolderPath, fileName);        

        if (File.Exists(filePath))
        {
            try 
            {
                // Releases any previous clip first, so only one announcement plays at a time and a
                // new one cuts off the old.
                StopAudio();

                audioFile = new AudioFileReader(filePath);
                // PanningSampleProvider needs a mono source, and any failure while loading is
                // swallowed by the catch below, so a bad file simply plays nothing; the pan starts
                // centred until the next tick sets it.
                panner = new PanningSampleProvider(audioFile) { Pan = 0.0f }; 

                outputDevice = new WaveOutEvent();
                outputDevice.Init(panner); 
                outputDevice.Play();
            } 
            catch (Exception) { }
        }
        else Notification.PostTicker("~y~Subway: ~w~File " + fileName + " not found!", true, true);
    }

    /// <summary>
    /// Stops and disposes the device before the reader it pulls from, then nulls all three fields
    /// so UpdateAudioVolume leaves them alone.
    /// </summary>
    private void StopAudio()
    {
        try 
        {
            if (outputDevice != null)
            {
                outputDevice.Stop();
                outputDevice.Dispose();
                outputDevice = null;
            }
            if (audioFile != null)
            {
                audioFile.Dispose();
                audioFile = null;
            }
            panner = null; 
        }
        catch { }
    }

    /// <summary>
    /// Releases the audio device when the script host aborts the script.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        StopAudio();
    }
}
