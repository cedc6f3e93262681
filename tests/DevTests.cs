using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class DevTests
{
	/// <summary>
	/// Finishes on its m_Needed-th Execute and keeps the thread that made the last call.
	/// </summary>
	class CountingJob : JobManager.Job
	{
		public int m_Steps, m_Needed;
		public int m_ThreadId;
		public override bool Execute() { m_ThreadId = Thread.CurrentThread.ManagedThreadId; return ++m_Steps >= m_Needed; }
	}

	/// <summary>
	/// A new scene over a fresh, empty save folder, with one frame already run.
	/// </summary>
	static GameStates StartScene()
	{
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		PlayerLoop.RunFrame();
		return GameStates.GetInstance();
	}

	static void Click(string kind, string text)
	{
		Rect r = PlayerLoop.DrawList.First(d => d.Kind == kind && (text == null || d.Text == text)).Rect;
		Input.SetMousePosition(r.center);
		Input.SetMouseButton(0, true);
		PlayerLoop.RunFrame();
		Input.SetMouseButton(0, false);
		PlayerLoop.RunFrame();
	}

	[Fact]
	public void JobManagerRunsEveryJobToItsEndOnWorkerThreads()
	{
		JobManager.CreateInstance(3);
		// Jobs needing 50, 100 … 1000 steps, spread over three workers.
		CountingJob[] jobs = Enumerable.Range(1, 20).Select(i => new CountingJob { m_Needed = i * 50 }).ToArray();
		foreach (CountingJob job in jobs)
			JobManager.GetInstance().AddJob(job);
		SpinWait.SpinUntil(() => jobs.All(j => j.IsFinished()), 10000);
		CountingJob endless = new CountingJob { m_Needed = int.MaxValue };
		JobManager.GetInstance().AddJob(endless);
		// Waits until the endless job has run, so it is mid-work when the manager is destroyed.
		SpinWait.SpinUntil(() => endless.m_Steps > 0, 10000);
		JobManager.DestroyInstance();
		// No step may follow the destroy: the count is taken now and compared after 50 ms.
		int stepsAtDestroy = endless.m_Steps;
		Thread.Sleep(50);
		// Each job stepped exactly as often as it needed, never once more after finishing, and
		// never on the test thread.
		Assert.All(jobs, j => Assert.True(j.IsFinished() && j.m_Steps == j.m_Needed && j.m_ThreadId != Thread.CurrentThread.ManagedThreadId));
		Assert.False(endless.IsFinished());
		Assert.Equal(stepsAtDestroy, endless.m_Steps);
	}

	// Presses the inner end of the last item drawn with this text or texture until done() (a menu takes presses once it has faded in).
	static void PressUntil(string item, System.Func<bool> done)
	{
		for (int i = 0; i < 100 && !done(); i++)
		{
			DrawItem d = PlayerLoop.DrawList.LastOrDefault(x => x.Text == item || x.Texture == item);
			if (d == null) PlayerLoop.RunFrame();
			else Game.PressAndRelease(new Vector3(d.Rect.xMax - 2, d.Rect.center.y, 0));
		}
		Assert.True(done());
	}

	[Fact]
	public void DevRaceExitedFromPauseOpensDevStart()
	{
		GameStates states = StartScene();
		states.SwitchTo(new GameStateInGame(null, null, null, false));
		PressUntil(TextsDB.Get(100), () => PlayerLoop.DrawList.Any(d => d.Texture == "pause"));
		PressUntil("pause", () => PlayerLoop.DrawList.Any(d => d.Text == TextsDB.Get(147)));
		PressUntil(TextsDB.Get(147), () => states.GetCurrentState() is GameStateDevStart);
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == "Menu - Offline Races");
	}

	[Fact]
	public void PrecalculationWritesTrajectoriesToTheGoal()
	{
		GameStates states = StartScene();
		string output = Application.persistentDataPath + "/DbCarsAnalyze.bytes";
		states.SwitchTo(new GameStatePrecalculation(true, "ini/_PreCalc/cars_analyzer", output, output, false));
		// At most 100000 frames with a 5 ms sleep each, 500 s of sleep in all.
		for (int i = 0; i < 100000 && !File.Exists(output); i++)
		{
			PlayerLoop.RunFrame();
			Thread.Sleep(5);
		}
		DbTrajectories db = new DbTrajectories(new TextAsset { bytes = File.ReadAllBytes(output) });

		TrackHolderVec track = new TrackHolderVec("track2", false);
		Assert.Equal(track.GetStartPosCount(), db.GetTrajectoriesCount());
		for (int i = 0; i < db.GetTrajectoriesCount(); i++)
		{
			DbTrajectories.Trajectory t = db.GetTrajectory(i);
			// The result time lies within two of the position count; for example, 40 positions
			// give 38 to 40.
			Assert.InRange(t.GetResultTime(), t.GetPositionsCount() - 2, t.GetPositionsCount());
			float distance = float.MaxValue;
			Assert.True(track.GetGoalLinesList().CollideLine(t.GetPosition(t.GetPositionsCount() - 2), t.GetPosition(t.GetPositionsCount() - 1), ref distance));
		}
	}

	[Fact]
	public void CarsAnalyzerReadsItsShippedTrajectories()
	{
		GameStates states = StartScene();
		states.SwitchTo(new GameStateCarsAnalyzer("temp/DbCarsAnalyze"));
		PlayerLoop.RunFrame();
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == "Cars analyzer");
		Assert.Contains("A1  ", File.ReadAllText(Application.persistentDataPath + "/CarsAnalyze.txt"));
	}

	[Fact]
	public void ViewerListsTheShippedTrajectoriesAndShowsASelectedOne()
	{
		GameStates states = StartScene();
		states.SwitchTo(new GameStateViewerDbTraj(false));
		PlayerLoop.RunFrame();
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == "track1");
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == "track2");
		string first = PlayerLoop.DrawList.First(d => d.Kind == "Button" && d.Text.Contains(" #0 ")).Text;
		Click("Button", first);
		Assert.Contains(PlayerLoop.DrawList, d => d.Text != null && d.Text.StartsWith(first) && d.Text.EndsWith("km/h"));
	}

	[Fact]
	public void AutoGameplayTakesARaceFromTheMainMenuToItsResults()
	{
		GameStates states = StartScene();
		Random.InitState(2);
		AutoGameplay.CreateInstance();
		AutoGameplay.GetInstance().SwitchEnableDisable();
		for (int i = 0; i < 5000 && !(states.GetCurrentState() is GameStateMenu2RaceResults); i++)
			PlayerLoop.RunFrame();
		// Torn down before the asserts, so it is gone even when one of them fails.
		AutoGameplay.DestroyInstance();
		Assert.IsType<GameStateMenu2RaceResults>(states.GetCurrentState());
		Assert.Contains(PlayerLoop.DrawList, d => d.Text != null && d.Text.StartsWith(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_TOTAL_TIME)));
	}

	[Fact]
	public void AlphaPasswordScreenRefusesAWrongPassword()
	{
		GameStates states = StartScene();
		UserStatus userStatus = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		states.SwitchTo(new GameStateMenuAlphaPassword(userStatus));
		PlayerLoop.RunFrame();
		Click("TextField", null);
		Input.TypeText("PASSWORD_22");
		PlayerLoop.RunFrame();
		Click("Button", "Run the game");
		Assert.False(userStatus.GetAlphaBuildPasswordOk());
	}

	[Fact]
	public void CarsAnalyzerShowsNoTimesForATrackWithoutTrajectories()
	{
		StartScene();
		// the shipped trajectories (track2) with track1 added to the tracks: A1 has none there
		byte[] shipped = File.ReadAllBytes(Path.Combine(Resources.Root, "temp", "DbCarsAnalyze.bytes"));
		byte[] track1 = System.BitConverter.GetBytes(6).Concat(System.Text.Encoding.Unicode.GetBytes("track1")).ToArray();
		string file = Path.Combine(Resources.Root, "temp", "DbCarsAnalyzeTwoTracks.bytes");
		// The leading int becomes 2. The 4 + 12 bytes for "track1" (a length, then UTF-16) go
		// after the 16 bytes kept from offset 4.
		File.WriteAllBytes(file, System.BitConverter.GetBytes(2).Concat(shipped.Skip(4).Take(16)).Concat(track1).Concat(shipped.Skip(20)).ToArray());
		try
		{
			// Constructing it writes the report; the copy is deleted even if that throws.
			new GameStateCarsAnalyzer("temp/DbCarsAnalyzeTwoTracks");
		}
		finally
		{
			File.Delete(file);
		}
		string a1 = File.ReadAllLines(Application.persistentDataPath + "/CarsAnalyze.txt").Single(l => l.StartsWith("A1 "));
		// The first track gives A1's times, and track1 gives NaN(NaN).
		Assert.Matches(@"^A1 +\d+\.\d\(\d+\.\d\) +NaN\(NaN\)$", a1);
	}
}
