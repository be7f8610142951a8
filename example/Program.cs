// Does the host's part for SubwayAnnouncerV4 through the stand-in of stubs/: a player on the
// Strawberry platform, a Metrotrain that comes in, stands at the stop and pulls out, and the
// script's ticks all the while. This executable plays the game's: the clips are beside it.
using System;
using GTA;
using GTA.Math;

Ped player = Game.Player.Character;
player.Position = new Vector3(270f, -1218f, 36.95f);

// The track runs along X; StopPositionA of Strawberry is at X 277.61.
Vehicle train = World.CreateVehicle(new Model(VehicleHash.Metrotrain), new Vector3(207f, -1210.1f, 36.95f));
train.ForwardVector = new Vector3(1f, 0f, 0f);

var script = new SubwayAnnouncerV4();

void Run(string stage, float speed, Func<bool> until)
{
    Console.WriteLine($"{Game.GameTime,6} ms: {stage}");
    train.Speed = speed;
    while (!until())
    {
        train.Position += train.ForwardVector * (speed * script.Interval / 1000f);
        script.RaiseTick();
    }
}

Run("approaching", 10f, () => train.Position.X >= 277.61f);
int leaveTime = Game.GameTime + 6000;
Run("stopped", 0f, () => Game.GameTime >= leaveTime);
Run("departing", 15f, () => train.Position.X > 350f);
script.Abort();
Console.WriteLine($"{Game.GameTime,6} ms: aborted");
