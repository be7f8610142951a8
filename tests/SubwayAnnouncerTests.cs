/*
 * Runs SubwayAnnouncerV4 against the stub world and checks which clip it chose, and at what volume
 * and pan, by reading its private fields audioFile, panner and activeTrain through reflection.
 * Game, World and the player are static and outlive each test, so the constructor resets the
 * clock, the player's vehicle and facing, and the camera mode, while Dispose aborts the current
 * script and deletes every entity recorded in created; for the same reason the assembly attribute
 * turns parallel runs off. Helpers place trains, seat the player and advance ticks, and Expected
 * rebuilds the volume the assertions compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test does the host's part through the stand-in of stubs/ and reads what the script computed.
// The sound device isn't on this machine: WaveOutEvent.Init throws and PlayAudio's catch absorbs it,
// while the reader and the panner stay set.
public class SubwayAnnouncerTests : IDisposable
{
    // Strawberry: the two stops lie 33 m apart.
    private static readonly Vector3 StopA = new Vector3(277.61f, -1210.1f, 36.95f);
    private static readonly Vector3 StopB = new Vector3(245.88f, -1201.14f, 36.95f);

    private readonly Ped player = Game.Player.Character;
    private readonly List<Entity> created = new List<Entity>();
    private SubwayAnnouncerV4 script;

    public SubwayAnnouncerTests()
    {
        // Every test starts from the same clock, so a count of ticks always maps to the same
        // times; with the 100 ms interval, one tick gives 100100.
        Game.GameTime = 100000;
        player.CurrentVehicle = null;
        // The player's right points along +Y, so a player south of the track (a negative Y offset)
        // has the train on the right; the panning test expects a pan of 1 from this.
        player.RightVector = new Vector3(0f, 1f, 0f);
        Function.FollowVehicleCamViewMode = 0;
    }

    public void Dispose()
    {
        script?.Abort();
        created.ForEach(e => e.Delete());
    }

    private static Vector3 At(float x, float y, float z = 0f) => StopA + new Vector3(x, y, z);

    // The train's body runs back from its position along -X.
    private Vehicle Train(string model, Vector3 position, float speed = 0f)
    {
        Vehicle train = World.CreateVehicle(new Model(model), position);
        train.ForwardVector = new Vector3(1f, 0f, 0f);
        train.Speed = speed;
        created.Add(train);
        return train;
    }

    private void Ticks(int count)
    {
        for (int i = 0; i < count; i++) script.RaiseTick();
    }

    /// <summary>
    /// GetField returns null for a name it cannot find, so renaming a field in the script makes
    /// this call fail rather than return a default.
    /// </summary>
    private T Field<T>(string name) => (T)typeof(SubwayAnnouncerV4).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);

    private AudioFileReader Reader => Field<AudioFileReader>("audioFile");

    private string Clip => Reader == null ? null : Path.GetFileName(Reader.FileName);

    // A fresh script, with the player aboard a train at the given place.
    private Vehicle Aboard(string model, Vector3 position, float speed = 0f)
    {
        Vehicle train = Train(model, position, speed);
        player.Position = position;
        player.CurrentVehicle = train;
        script = new SubwayAnnouncerV4();
        return train;
    }

    // The train stands at stop A: the arrival clip plays.
    private Vehicle ArriveAboard(string model = "metrotrain")
    {
        Vehicle train = Aboard(model, StopA);
        Ticks(1);
        Assert.Equal("STRAWBERRY_ARR.wav", Clip);
        return train;
    }

    private void StandAt(Vector3 position, Vehicle vehicle = null)
    {
        player.Position = position;
        player.CurrentVehicle = vehicle;
        Ticks(1);
    }

    /// <summary>
    /// For example, distance 45 gives 0.8 × 0.5⁴ = 0.05, and any distance of 90 m or more gives 0
    /// before the factor is applied.
    /// </summary>
    private static float Expected(float distance, float factor = 1f) => 0.8f * (float)Math.Pow(1f - distance / 90f, 4) * factor;

    /// <summary>
    /// The first tick announces the arrival, and 50 more standing ticks put the departure 5.1 s
    /// after it, past the 5 s spacing checked in the arrival test; a speed of 3 counts as moving.
    /// </summary>
    private string DepartureFrom(Vector3 stand)
    {
        Vehicle train = Aboard("metrotrain", stand);
        Ticks(51);
        train.Speed = 3f;
        Ticks(1);
        return Clip;
    }

    [Fact]
    public void Start_TicksEvery100msAndFindsTheClipsBesideTheExecutable()
    {
        Train("metrotrain", StopA);
        player.Position = At(0f, -8f);
        script = new SubwayAnnouncerV4();
        Ticks(1);

        Assert.Equal(100100, Game.GameTime);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "scripts", "subway", "STRAWBERRY_ARR.wav"), Reader.FileName);
    }

    [Fact]
    public void Tracking_FollowsTheNearestTrainWithin80m_SearchesEverySecond_LetsGoBeyond300m()
    {
        player.Position = StopA;
        script = new SubwayAnnouncerV4();
        Ticks(1);
        Train("metrotrain", At(81f, 0f));
        // The volume test rides a lasubway, so both models are tracked: the Metrotrain at 30 m
        // must win over the lasubway at 50 m, and the train at 81 m lies outside 80 m.
        Train("lasubway", At(50f, 0f));
        Vehicle nearest = Train("metrotrain", At(30f, 0f));
        // The first tick searched and found nothing, and ten more ticks bring the clock to exactly
        // 1000 ms after that search, which is still too soon; the next tick, 1100 ms after it,
        // finds the train.
        Ticks(10);
        Assert.Null(Field<Vehicle>("activeTrain"));
        Ticks(1);
        Assert.Same(nearest, Field<Vehicle>("activeTrain"));
        Assert.Equal("STRAWBERRY_ARR.wav", Clip);

        // The train stands at +30 m in X, so these positions are 299 m and 301 m from it: past 300
        // m it is kept while the player is aboard and dropped, with its clip, once they are on
        // foot.
        StandAt(At(329f, 0f));
        StandAt(At(331f, 0f), nearest);
        Assert.Same(nearest, Field<Vehicle>("activeTrain"));
        StandAt(At(331f, 0f));
        Assert.Null(Field<Vehicle>("activeTrain"));
        Assert.Null(Reader);
    }

    [Fact]
    public void Arrival_StandingTrainWithin40mOfAStop_OnceAndNotWithin5sOfTheLastAnnouncement()
    {
        // A speed of 0.05 counts as standing; the stop is 41 m away and then 39 m, on either side
        // of the 40 m limit.
        Vehicle train = Aboard("metrotrain", At(0f, -41f), 0.05f);
        Ticks(1);
        Assert.Null(Reader);
        train.Position = At(0f, -39f);
        Ticks(1);
        AudioFileReader arrival = Reader;
        Assert.Equal("STRAWBERRY_ARR.wav", Clip);
        Ticks(60);
        Assert.Same(arrival, Reader);

        train.Speed = 3f;
        Ticks(1);
        Assert.Equal("STRAWBERRY_DEP_A.wav", Clip);
        // After the departure clip, 49 ticks (4.9 s) are too soon for a new arrival and the 50th
        // tick allows it.
        train.Speed = 0f;
        Ticks(49);
        Assert.Equal("STRAWBERRY_DEP_A.wav", Clip);
        Ticks(1);
        Assert.Equal("STRAWBERRY_ARR.wav", Clip);
    }

    [Fact]
    public void Departure_AfterAnArrival_PlaysTheStopsDirectionOnce()
    {
        // LSIA Parking's stops lie 52 m apart: standing at B, only B is in range.
        Assert.Equal("LSIA_PARK_DEP_B.wav", DepartureFrom(new Vector3(-896.46f, -2340.95f, -13.75f)));
        AudioFileReader departure = Reader;
        Ticks(60);
        Assert.Same(departure, Reader);
    }

    [Fact]
    public void Playback_NeedsThePlayerToHearIt_AndReportsAMissingClip()
    {
        Train("metrotrain", StopA);
        // Being 25 m below the stop lies past the 20 m where the depth factor reaches nothing, so
        // no clip is started.
        player.Position = At(0f, -30f, -25f);
        script = new SubwayAnnouncerV4();
        Ticks(1);
        Assert.Null(Reader);

        string clip = Path.Combine(AppContext.BaseDirectory, "scripts", "subway", "STRAWBERRY_ARR.wav");
        // Moving the clip aside makes it missing; the finally block restores both the file and the
        // console, so later tests still find the clip.
        File.Move(clip, clip + ".aside");
        TextWriter screen = Console.Out;
        var ticker = new StringWriter();
        Console.SetOut(ticker);
        try
        {
            player.Position = At(0f, -8f);
            script = new SubwayAnnouncerV4();
            Ticks(1);
        }
        finally
        {
            Console.SetOut(screen);
            File.Move(clip + ".aside", clip);
        }
        // The stub's PostTicker writes to standard output, so the message is captured by the
        // swapped writer.
        Assert.Contains("File STRAWBERRY_ARR.wav not found!", ticker.ToString());
        Assert.Null(Reader);
    }

    [Fact]
    public void Volume_FullAboard_OnFootFromTheTrainsBody_PannedToItsSide()
    {
        Vehicle train = ArriveAboard("lasubway");
        // Aboard, the volume is the full 0.8 and the pan is centred.
        Ticks(1);
        Assert.Equal(0.8f, Reader.Volume, 4);
        Assert.Equal(0f, Field<PanningSampleProvider>("panner").Pan);

        // Beside the lasubway's 85 m body; the player's right points toward the track.
        StandAt(At(-45f, -10f));
        Assert.Equal(Expected(10f), Reader.Volume, 4);
        Assert.Equal(1f, Field<PanningSampleProvider>("panner").Pan, 4);

        // The Metrotrain's 35 m body ends 10 m before that point.
        train.Delete();
        ArriveAboard();
        // The Metrotrain's body ends 10 m short of this point in X, with 10 m aside, so the
        // distance is √(10² + 10²) = √200, about 14.1 m.
        StandAt(At(-45f, -10f));
        Assert.Equal(Expected((float)Math.Sqrt(200.0)), Reader.Volume, 4);
    }

    [Fact]
    public void Abort_StopsAndLetsGoOfTheClip()
    {
        ArriveAboard();
        // Abort sets both fields back to null, not just stops the playback.
        script.Abort();
        Assert.Null(Reader);
        Assert.Null(Field<PanningSampleProvider>("panner"));
    }

    [Fact]
    public void Speed_BetweenStandingAndMoving_NeitherArrivesNorDeparts()
    {
        // A speed of 1.5 is neither standing nor moving, and neither is 2 once the train has
        // arrived; the departure only plays at 2.5.
        Vehicle train = Aboard("metrotrain", StopA, 1.5f);
        Ticks(60);
        Assert.Null(Reader);
        train.Speed = 0.05f;
        Ticks(1);
        train.Speed = 2f;
        Ticks(60);
        Assert.Equal("STRAWBERRY_ARR.wav", Clip);
        train.Speed = 2.5f;
        Ticks(1);
        Assert.Equal("STRAWBERRY_DEP_A.wav", Clip);
    }

    [Fact]
    public void Direction_WithBothStopsInRange_IsTheNearerOne()
    {
        // From 12 m east of B, B is 12 m away and A is about 21 m away, so B is the nearer stop.
        Assert.Equal("STRAWBERRY_DEP_B.wav", DepartureFrom(StopB + new Vector3(12f, 0f, 0f)));
        Assert.Equal("STRAWBERRY_DEP_A.wav", DepartureFrom(StopA - new Vector3(12f, 0f, 0f)));
    }

    [Fact]
    public void StationDepth_FallsLinearlyFrom8mTo20m()
    {
        ArriveAboard();
        // The X offset lies within the body, so the distance is √(25² + 14²) = √821, about 28.7 m;
        // a depth of 14 m gives (20 − 14) / (20 − 8) = 0.5.
        StandAt(At(-10f, -25f, -14f));
        Assert.Equal(Expected((float)Math.Sqrt(821.0), 0.5f), Reader.Volume, 4);
    }

    [Fact]
    public void Distance_FallsOffByTheFourthPower_ToNothingFrom90m()
    {
        Vehicle train = ArriveAboard();
        StandAt(At(-10f, -45f));
        Assert.Equal(0.05f, Reader.Volume, 4);
        // The body now spans +215 to +250 in X, well over 90 m from the player yet under 300 m, so
        // the train is still tracked and its volume is 0.
        train.Position = At(250f, 0f);
        Ticks(1);
        Assert.Equal(0f, Reader.Volume);
    }

    [Fact]
    public void Obstacle_ClosesAtenthOfTheGapEachTick_OnlyBeyond15m()
    {
        ArriveAboard();
        created.Add(World.CreateProp(new Model("prop_box"), At(-10f, -7f)));
        StandAt(At(-10f, -30f));
        // With a target of 0.2, the factor moves a tenth of the gap each tick: 1 − 0.1 × 0.8 =
        // 0.92, then 0.92 − 0.1 × 0.72 = 0.848.
        Assert.Equal(Expected(30f, 0.92f), Reader.Volume, 4);
        Ticks(1);
        Assert.Equal(Expected(30f, 0.848f), Reader.Volume, 4);
        // The box still lies between the player and the train, but at 14 m it is ignored and the
        // factor returns to 1 at once instead of easing back.
        StandAt(At(-10f, -14f));
        Assert.Equal(Expected(14f), Reader.Volume, 4);
    }

    [Fact]
    public void ClosedVehicle_InsulatesOnlyWithItsRoofShutInViewMode4()
    {
        ArriveAboard();
        Vehicle car = World.CreateVehicle(new Model("sultan"), At(-10f, -10f));
        created.Add(car);
        car.ClassType = VehicleClass.Sedans;
        car.RoofState = VehicleRoofState.Closed;
        Function.FollowVehicleCamViewMode = 4;
        StandAt(car.Position, car);
        // Only a sedan with its roof closed, in view mode 4, applies 0.3; the three cases below
        // each change one of these conditions and get full volume.
        Assert.Equal(Expected(10f, 0.3f), Reader.Volume, 4);

        Function.FollowVehicleCamViewMode = 1;
        StandAt(car.Position, car);
        Assert.Equal(Expected(10f), Reader.Volume, 4);
        Function.FollowVehicleCamViewMode = 4;
        car.RoofState = VehicleRoofState.Opening;
        StandAt(car.Position, car);
        Assert.Equal(Expected(10f), Reader.Volume, 4);
        car.RoofState = VehicleRoofState.Closed;
        car.ClassType = VehicleClass.Motorcycles;
        StandAt(car.Position, car);
        Assert.Equal(Expected(10f), Reader.Volume, 4);
    }

    [Fact]
    public void OutsideStationAndTrain_MutesTheClipWithoutStoppingIt()
    {
        ArriveAboard();
        // At 100 m the volume is 0, yet the same clip keeps going and is heard again at 10 m.
        StandAt(At(0f, -100f));
        Assert.Equal(0f, Reader.Volume);
        StandAt(At(0f, -10f));
        Assert.Equal(Expected(10f), Reader.Volume, 4);
    }
}
