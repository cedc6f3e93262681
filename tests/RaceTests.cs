/*
 * Checks of race logic on track1: car stepping, crashes, AI pathfinding to the goal, move shapes,
 * upgrades, curves and opponent selection, mostly without the game loop. The static constructor
 * creates the shared singletons once for the whole class. NewCar places a base A1 car at a start
 * slot. UserStep mirrors one player turn: it takes a move from the car's next-move shape, clips it
 * at the first wall hit, stores it as the planned step, executes it and ticks the car. The last
 * test starts the full game and drives it with touches.
 */
using UnityEngine;
using Xunit;

public class RaceTests
{
    static RaceTests()
    {
        // Runs once before the first test of the class; the singletons and the _RuntimeRoot object
        // stay for all the tests.
        GlobalRandom.CreateInstance();
        CpuProfiler.CreateInstance();
        new GameObject("_RuntimeRoot");
        MeshRender.CreateInstance();
        GuiSounds.CreateInstance();
        TracksManager.CreateInstance();
        CarsBasicData.CreateInstance();
    }

    static Car NewCar(TrackHolderVec track, int startPos, Car.CarOwner owner)
    {
        // All three upgrade levels are 0 and the paint is red. The car heads along the track's
        // start direction.
        return new Car(new CarPhysicsCreator.IniConfig("A1", 0, 0, 0, Color.red), track, track.GetStartPos(startPos), track.GetStartMoveVectorForCars(), "d", owner, 0f, 0);
    }

    // one user turn: pick the move of the shape with the coefs, raycast it against the walls, execute it
    static E_RaycastResult UserStep(TrackHolderVec track, Car car, NextMoveShape.S_Coefs coefs)
    {
        car.Render(1f);
        Vector2 pos, move;
        car.GetNextMoveShape(true).GetNextMove(coefs, out pos, out move);
        Vector2 dir = pos - car.GetPos();
        float dist = dir.magnitude;
        // The raycast shortens dist to the first hit among the walls that count for the user,
        // given the checkpoint the car still has to reach.
        E_RaycastResult hit = track.Raycast(new Ray(car.GetPos(), dir), ref dist, car.GetCheckpointToReachId(), E_RaycastFilter.forUser);
        Pathfinding.E_ResultState state = hit == E_RaycastResult.NoCollision ? Pathfinding.E_ResultState.NoCollision : Pathfinding.E_ResultState.Collision;
        // The planned end is the raycast point, car.GetPos() + dist * dir.normalized, not the
        // picked pos, so a blocked move stops at the wall.
        car.SetNextPlannedStep(pos, car.GetPos() + dist * dir.normalized, move, state, 1f, coefs, dir);
        car.DoPlannedStep();
        car.Tick(10f, new BudgetHolder(10000));
        return hit;
    }

    [Fact]
    public void CarStepsAlongTheTrackWithItsNextMoveShape()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        Car car = NewCar(track, 0, Car.CarOwner.user);
        float prevSpeed = 0f, prevDist = -1f;
        for (int i = 0; i < 5; i++)
        {
            // Every step with coefs (1, 0) must be free of collisions, and both faster and further
            // along than the step before.
            Assert.Equal(E_RaycastResult.NoCollision, UserStep(track, car, new NextMoveShape.S_Coefs(1f, 0f)));
            Assert.True(car.GetMoveDir().magnitude > prevSpeed && car.GetAproxTrackDistanceFromStart() > prevDist);
            prevSpeed = car.GetMoveDir().magnitude;
            prevDist = car.GetAproxTrackDistanceFromStart();
        }
        Assert.InRange(prevSpeed, 12f, 30f); // 5 s of full throttle
        // There are six history entries for five steps, one more than the steps taken.
        Assert.Equal(6, car.GetHistorySize());
    }

    [Fact]
    public void WallStopsTheCarAndCostsSteps()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        Car car = NewCar(track, 0, Car.CarOwner.user);
        int steps = 0;
        while (UserStep(track, car, new NextMoveShape.S_Coefs(1f, 0f)) == E_RaycastResult.NoCollision)
        {
            // Fails if no wall is reached within 19 steps.
            Assert.True(++steps < 20);
        }
        Vector2 crashPos = car.GetPos();
        Assert.True(car.IsAfterCrashRecovery() && car.GetMoveDir().magnitude < 0.1f);
        Assert.InRange(crashPos.x, 210f, 257f); // in the first bend, inside the outer wall
        // Another planned step right after the crash must leave the car where it stopped.
        car.DoPlannedStep();
        Assert.Equal(crashPos, car.GetPos());
    }

    [Fact]
    public void AiSearchReachesTheGoalAndTimesTheFinish()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        Car car = NewCar(track, 1, Car.CarOwner.npc);
        car.ActivateAI(1f, new AiPathfindSettings("ini/AiSettings/exp1"));
        // Steps until the goal, a failed search or 100 history entries. Each step precalculates
        // the forced movement to the finish and must not crash.
        while (!car.IsGoalReached() && !car.IsPathfindingFailed() && car.GetHistorySize() < 100)
        {
            car.DoPlannedStep(true);
            car.PreCalcForceMovementToFinish();
            Assert.False(car.IsAfterCrashRecovery());
        }
        Assert.True(car.IsGoalReached());
        Assert.Equal(3, car.GetCheckpointToReachId()); // all checkpoints passed
        float time = car.GetFinalTimeAtGoal();
        Assert.InRange(time, car.GetHistorySize() - 2f, car.GetHistorySize() - 1f); // whole steps + the fraction of the last one
        Assert.InRange(time, 20f, 60f);
    }

    [Fact]
    public void SteeringTurnsTighterAndBrakingCannotReverse()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        Car car = NewCar(track, 0, Car.CarOwner.user);
        Vector2 half, full, move;
        // With a first argument of 15 and a first coef of 0, the move length stays 15, as asserted
        // below. Second coefs of 0.5 and 1 compare half steering with full steering.
        Assert.True(car.GetPossibleNextMoveRelative(15f, 1f, new NextMoveShape.S_Coefs(0f, 0.5f), out half, out move));
        Assert.True(car.GetPossibleNextMoveRelative(15f, 1f, new NextMoveShape.S_Coefs(0f, 1f), out full, out move));
        Assert.True(full.x < half.x && half.x < 0f && full.y < half.y); // steer > 0 turns left of heading (0,1)
        Assert.Equal(15f, move.magnitude, 2);
        // With a first argument of 1 and coefs (-1, 0) no move exists, so braking cannot turn into
        // reversing.
        Assert.False(car.GetPossibleNextMoveRelative(1f, 1f, new NextMoveShape.S_Coefs(-1f, 0f), out full, out move));
    }

    [Fact]
    public void TiresUpgradeLerpsBetweenWheelFiles()
    {
        float[] brake = new float[4];
        // Takes the deceleration at speed 0 for tire levels 0 to 3, with the other parts at level
        // 0.
        for (int level = 0; level < 4; level++)
            brake[level] = CarPhysicsCreator.CreateCarPhysics(new CarPhysicsCreator.IniConfig("A1", 0, 0, level, Color.red)).GetPossibleDeceleration(0f);
        Assert.True(brake[3] > brake[0]);
        // Level 1 lies a third of the way from level 0 to level 3. For example, with brake[0] = 6
        // and brake[3] = 9, brake[1] would be 7.
        Assert.Equal(brake[0] + (brake[3] - brake[0]) / 3f, brake[1], 3);
    }

    [Fact]
    public void CarWithoutSoundStartsSilentlyAndStillTellsItsSpeed()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        Car car = NewCar(track, 0, Car.CarOwner.user); // sound volume 0: no audio
        // These sound calls must not fail on a car that has no audio.
        car.SetStartEngineVolume(1f);
        car.PlayStartEngineSound();
        car.StopStartEngineSound();
        car.TickAudioPaused(0.1f);
        UserStep(track, car, new NextMoveShape.S_Coefs(1f, 0f));
        // The speed must still equal the length of the move vector.
        Assert.Equal(car.GetMoveDir().magnitude, car.GetCurrentSpeed());
    }

    [Fact]
    public void EngineCopyTakesItsUpgradeAlone()
    {
        Engine engine = new Engine("ini/cars/A1/0_engine");
        // Uses the copy constructor; the upgrade below must change only the copy.
        Engine copy = new Engine(engine);
        float power = engine.GetPowerAtRevs(5000f);
        copy.ApplyUpgrade(new Engine("ini/cars/A1/1_engine"), 1f);
        // The copy gains power at 5000 revs while the original keeps its value, so the two share
        // no power data.
        Assert.True(copy.GetPowerAtRevs(5000f) > power);
        Assert.Equal(power, engine.GetPowerAtRevs(5000f));
    }

    [Fact]
    public void CarStatsTextsTellTheRegionsUnits()
    {
        // Uses a fresh save directory, then forces imperial units whatever the region default is.
        Application.persistentDataPath = System.IO.Directory.CreateTempSubdirectory().FullName;
        RegionSettings.CreateInstance(new UserStatus());
        if (RegionSettings.GetInstance().IsMetricUnits()) RegionSettings.GetInstance().SwitchMetricImperialUnits();
        var texts = new CarStatsInfo2(CarPhysicsCreator.CreateCarPhysics(new CarPhysicsCreator.IniConfig("A1", 0, 0, 0, Color.red)), null).GetInfoText();
        Assert.StartsWith("0-60mph: ", texts[0]);
        Assert.EndsWith(" mph", texts[3]);
    }

    [Fact]
    public void BezierKeepsEndsAndDropsStraightPoints()
    {
        // Start (0,0), end (10,0), controls (0,10) and (10,10), four segments and a 0.01 tolerance
        // give five points, with the end point kept.
        var curve = Bezier.Generate(new Vector2(0, 0), new Vector2(10, 0), new Vector2(0, 10), new Vector2(10, 10), 4, 0.01f);
        Assert.Equal(5, curve.Count);
        Assert.Equal(new Vector2(10, 0), curve[4]);
        Assert.Equal(7.5f, curve[2].y, 3); // B(0.5) = 3/4 of the control height
        // All four points lie on the x axis, so the inner points are dropped and only the two ends
        // remain.
        Assert.Equal(2, Bezier.Generate(new Vector2(0, 0), new Vector2(9, 0), new Vector2(3, 0), new Vector2(6, 0), 10, 0.01f).Count);
    }

    [Fact]
    public void CircleMoveDrivesTheArcToTheTarget()
    {
        CircleMove arc = new CircleMove();
        // Starts at the origin heading +x and ends at (10,10) heading +y: a quarter circle of
        // radius 10 around (0,10).
        Assert.True(arc.Init(Vector2.zero, new Vector2(1, 0), new Vector2(10, 10), new Vector2(0, 1)));
        Vector2 p;
        arc.Get(1f, out p);
        Assert.True((p - new Vector2(10, 10)).magnitude < 0.001f);
        arc.Get(0.5f, out p);
        // Halfway is 45 degrees round the arc: (10 sin 45°, 10 - 10 cos 45°) = (7.071, 2.929).
        Assert.True((p - new Vector2(7.071f, 2.929f)).magnitude < 0.01f);
        Assert.False(arc.Init(Vector2.zero, new Vector2(1, 0), new Vector2(10, 0.001f), new Vector2(1, 0), 1000f)); // straight
        Assert.False(arc.Init(Vector2.zero, new Vector2(1, 0), new Vector2(10, 10), new Vector2(0, -1))); // would end reversed
    }

    [Fact]
    public void TrajHelperPosMovesAlongTheIdealLineUntilItsEnd()
    {
        TrackHolderVec track = new TrackHolderVec("track1", false);
        TrackHolderVec.S_TrajHelpersPos pos;
        // Starts a helper position for index 0 at (70, 20).
        track.GetTrajHelperPos(0, new Vector3(70, 20, 0), out pos);
        Vector2 world;
        // Moving 100 units on lands at (170, 20).
        Assert.True(track.MoveTrajHelperPos(ref pos, 100f, out world));
        Assert.True((world - new Vector2(170, 20)).magnitude < 0.01f);
        // A distance past the end returns false, and the position reported then is (130, 20).
        Assert.False(track.MoveTrajHelperPos(ref pos, 10000f, out world));
        Assert.True((world - new Vector2(130, 20)).magnitude < 0.01f);
    }

    [Fact]
    public void OpponentsSelectionSkipsAnAiMissingARaceAndFindsNoneWithoutCars()
    {
        NamesHolder.CreateInstance();
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        // Two races, with car category A for both the user and the AI.
        doc.LoadXml("<Event><Name val='e' id='e'/><Cars user='A' ai='A'/><Race track='track1'/><Race track='track2'/></Event>");
        GameEventDef def = new GameEventDef(doc.DocumentElement, 0);
        var dbs = new System.Collections.Generic.List<DbTrajectories> { new DbTrajectories("Trajectories/DbTrajectory_track1"), new DbTrajectories("Trajectories/DbTrajectory_track2") };
        // an AI with a trajectory for the first race only
        var spec = new DbTrajectories.CarSpecification { m_CarConfig = new CarPhysicsCreator.IniConfig("A1", 1, 1, 1, Color.red), m_AiDef = "ini/AiSettings/exp1" };
        DbTrajectories.Trajectory onlyFirst = new DbTrajectories.Trajectory(0, 0, spec);
        onlyFirst.SetResultTime(30f);
        dbs[0].AddTrajectory(onlyFirst);
        // Asks for three opponents.
        var opponents = new OpponentsSelector(def, dbs, 3, false).GetOpponents();
        Assert.Equal(3, opponents.Count);
        // Each chosen AI must have trajectories for both races, so the AI that has only a track1
        // trajectory is left out.
        Assert.All(opponents, o => Assert.True(o.m_RaceTrajectories.Count == 2 && !o.m_Car.Equals(spec.m_CarConfig)));
        def.m_CarCategoriesAi = "C"; // no car of the category in the trajectories
        // With AI category C no trajectory car qualifies, so the list is empty.
        Assert.Empty(new OpponentsSelector(def, dbs, 3, false).GetOpponents());
    }

    [Fact]
    public void DragWithoutTouchDeltaTimeMovesTheCameraByFiniteAmounts()
    {
        RtsCamera.SetZcoordLimitsActive(true); // as leaving a race does: an earlier test may have stopped in one
        Game.StartAtMainMenu();
        // A touch begins at (640, 400) and moves 60 pixels right in the next frame.
        Touch touch = new Touch { position = new Vector2(640, 400), phase = TouchPhase.Began };
        Input.SetTouches(new[] { touch });
        Game.Frames(1);
        touch.position = new Vector2(700, 400);
        touch.phase = TouchPhase.Moved;
        Input.SetTouches(new[] { touch });
        Game.Frames(1);
        Assert.NotEqual(0f, TouchManager.GetInstance().GetCameraChangeMovement().x);
        // With the touches gone, the camera keeps a glide that must be finite and nonzero in x.
        Input.SetTouches(null);
        Game.Frames(1);
        Vector3 glide = TouchManager.GetInstance().GetCameraChangeMovement();
        Assert.True(float.IsFinite(glide.x) && float.IsFinite(glide.y) && glide.x != 0f);
    }
}
