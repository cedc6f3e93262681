/*
 * Checks of menu and race flow, driven frame by frame through the static Game helpers
 * StartAtMainMenu, PressAndRelease and Frames, and through the current State. Buttons are found by
 * caption or texture in PlayerLoop.DrawList. Keyboard and mouse state is set on Input before the
 * frames that read it. WinRace chains the race selection, race card, pause menu and results
 * screens, and one test uses it twice in a row. The music and menu tests build only the singletons
 * or objects they need.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Game;

public class MenuTests
{
	static string[] Texts { get { return PlayerLoop.DrawList.Where(d => d.Kind == "GUIText").Select(d => d.Text).ToArray(); } }

	// Presses and releases the mouse at the inner end of a side button's caption.
	static void Click(string caption)
	{
		Rect r = PlayerLoop.DrawList.Last(d => d.Text == caption).Rect;
		// Captions left of the screen middle are pressed at xMax - 2 and the others at xMin + 2.
		// For example, on a 1280-pixel-wide screen a caption centered at x 200 is pressed just
		// inside its right end.
		PressAndRelease(new Vector3(r.center.x < Screen.width / 2 ? r.xMax - 2 : r.xMin + 2, r.center.y, 0));
	}

	[Fact]
	public void SideButtonsOpenTheirScreensAndBackReturns()
	{
		StartAtMainMenu();
		Click("Options");
		Assert.IsType<GameStateMenu2Options>(State);
		Assert.Contains("Menu music", Texts);
		Click("Back");
		Assert.IsType<GameStateMenu2Main>(State);
		Click("Shop");
		Assert.IsType<GameStateMenu2Shop>(State);
		// Escape on a side screen goes back to the main menu instead of opening the exit dialog.
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2Main>(State);
	}

	[Fact]
	public void EscapeOnMainMenuAsksBeforeTheGameQuits()
	{
		StartAtMainMenu();
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		// Only the dialog's own button ends the game; three frames later the loop reports the quit
		// request.
		Click("Exit game");
		Frames(3);
		Assert.True(PlayerLoop.QuitRequested);
	}

	[Fact]
	public void PressReleasedOffTheButtonDoesNothing()
	{
		StartAtMainMenu();
		Rect r = PlayerLoop.DrawList.Last(d => d.Text == "Options").Rect;
		Input.SetMousePosition(new Vector3(r.xMax - 2, r.center.y, 0));
		Input.SetMouseButton(0, true);
		Frames(1);
		// The button goes down over Options and comes up at the screen middle, so no screen may
		// open.
		Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2, 0));
		Input.SetMouseButton(0, false);
		Frames(3);
		Assert.IsType<GameStateMenu2Main>(State);
	}

	[Fact]
	public void RaceButtonsOpenTheRaceOrRefuseWithoutExperience()
	{
		StartAtMainMenu();
		Click("Offline");
		Assert.IsType<GameStateMenu2RaceSelection>(State);
		Click(">");
		Rect locked = PlayerLoop.DrawList.First(d => d.Texture == "locked_race").Rect;
		// Presses the first tile drawn as locked_race at its center. The state stays the same and
		// the refusal text is drawn.
		PressAndRelease(new Vector3(locked.center.x, locked.center.y, 0));
		Assert.IsType<GameStateMenu2RaceSelection>(State);
		Assert.Contains("Not enough experience.", Texts);
		Frames(200);
		Rect race = PlayerLoop.DrawList.First(d => d.Texture == "bg_circuit").Rect;
		PressAndRelease(new Vector3(race.center.x, race.center.y, 0));
		Assert.IsType<GameStateMenu2RaceInfo>(State);
		Assert.Subset(Texts.ToHashSet(), new[] { "Start", "Change car", "Race info" }.ToHashSet());
	}

	[Fact]
	public void PressHeldWhileTheScreenOpensIsIgnoredUntilReleased()
	{
		StartAtMainMenu();
		Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2, 0));
		Input.SetMouseButton(0, true);
		// The mouse is already down when Escape opens the exit dialog.
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		Rect back = PlayerLoop.DrawList.Last(d => d.Text == "Back").Rect;
		Input.SetMousePosition(new Vector3(back.xMax - 2, back.center.y, 0));
		Frames(1);
		// Releasing over Back ends a press that began before the dialog opened, so it must not
		// act. The fresh click on Back after it does act.
		Input.SetMouseButton(0, false);
		Frames(3);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		Click("Back");
		Assert.IsType<GameStateMenu2Main>(State);
	}

	// Opens the event's card with a new car of the player's (fully upgraded), starts it, restarts it from the pause menu,
	// drives it to the goal and continues from its results, where the player is first.
	static void WinRace(string race, string car, string track, int seed, int restarts)
	{
		UserStatus user = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		user.AddNewCarAndSelectIt(car, Color.red);
		foreach (CarPhysicsCreator.IniConfig.E_UpgradeType part in new[] { CarPhysicsCreator.IniConfig.E_UpgradeType.Body, CarPhysicsCreator.IniConfig.E_UpgradeType.Engine, CarPhysicsCreator.IniConfig.E_UpgradeType.Tires })
			user.GetSelectedCar().SetUpgrade(part, 3);
		PressAndRelease(PlayerLoop.DrawList.First(d => d.Text == race).Rect.center);
		Frames(25);
		GlobalRandom.GetInstance().SetSeed(seed); // the opponents and the start slot
		// Buttons are found by their TextsDB captions, so the presses follow whatever texts these
		// ids hold.
		Click(TextsDB.Get(116));
		// Waits at most 300 frames for the race to start. The cast below throws
		// InvalidCastException if it has not begun.
		for (int i = 0; i < 300 && !(State is GameStateInGame); i++)
			Frames(1);
		GameStateInGame game = (GameStateInGame)State;
		// Runs restarts + 1 passes, and every pass but the first pauses and restarts. With
		// restarts 3 that is three restarts and four starts, each followed by 300 frames and a
		// press on caption 100.
		for (int i = 0; i <= restarts; i++)
		{
			if (i > 0)
			{
				PressAndRelease(PlayerLoop.DrawList.Last(d => d.Texture == "pause").Rect.center);
				Frames(25);
				Click(TextsDB.Get(146));
			}
			Frames(300);
			Click(TextsDB.Get(100));
		}
		DriveToGoal(game.AutoGameplayGetUserCar(), track);
		// The race state must be left within 600 frames of reaching the goal.
		for (int i = 0; i < 600 && State == game; i++)
			Frames(1);
		// The first drawn text holding five spaces in a row must end in You.
		Assert.EndsWith("You", Texts.First(t => t.Contains("     ")));
		Frames(25);
		Click(TextsDB.Get(101));
		Frames(25);
	}

	[Fact]
	public void RaceRestartedThreeTimesIsNoGoodRaceForTheSocialSitesPrompt()
	{
		StartAtMainMenu();
		OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeExp(60);
		Frames(25);
		Click(TextsDB.Get(105));
		Frames(25);
		Click(">");
		Frames(25);
		WinRace("First race", "A3", "track1", 3, 0);
		Assert.IsType<GameStateMenu2RaceSelection>(State);
		// Both wins must come back to race selection, so after three restarts no other screen
		// opened in between.
		WinRace("Coupe cup", "B3", "track2", 4, 3);
		Assert.IsType<GameStateMenu2RaceSelection>(State);
	}

	// Music switched off in the options: the song playing stops, and switching it off again changes nothing.
	[Fact]
	public void MusicSwitchedOffStopsAndOffAgainIsHarmless()
	{
		PlayerLoop.Reset();
		CpuProfiler.CreateInstance();
		Updater.CreateInstance();
		GlobalRandom.CreateInstance();
		MusicController.CreateInstance(UserStatus.E_SoundsVolume.HIGH, UserStatus.E_SoundsVolume.HIGH);
		MusicController music = MusicController.GetInstance();
		foreach (MusicController.E_MusicType type in new[] { MusicController.E_MusicType.Ingame, MusicController.E_MusicType.Menus })
		{
			music.PlayMusic(type);
			// A 0.1 s update lets the controller start the song before the check.
			Updater.GetInstance().Update(0.1f);
			Assert.True(GameObject.Find("SoundPlayer").audio.isPlaying);
			music.SetMusicVolume(type, UserStatus.E_SoundsVolume.OFF);
			// Switching off twice in a row must not fail, and after the next update no SoundPlayer
			// object may be left.
			music.SetMusicVolume(type, UserStatus.E_SoundsVolume.OFF);
			Updater.GetInstance().Update(0.1f);
			Assert.Null(GameObject.Find("SoundPlayer"));
		}
	}

	[Fact]
	public void SavesCutShortByACrashStartAFreshStatus()
	{
		StartAtMainMenu();
		// A usage record and a money change, so that both files read below hold data before each
		// is cut to its first 40 bytes, as a crash in mid-write could leave it.
		UsageStats.GetInstance().AddRecord(new UsageStats.Record("ev", "me", "A1", 0, 0, UsageStats.Record.E_Result.Exited));
		OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(100);
		foreach (string file in new[] { "/gs.dat", "/usage.dat" })
			System.IO.File.WriteAllBytes(Application.persistentDataPath + file, System.IO.File.ReadAllBytes(Application.persistentDataPath + file)[..40]);
		StartAtMainMenu(false);
		// The fresh status must hold 2500 money, not the earlier balance plus 100.
		Assert.Equal(2500, OnlineUserStatusHolder.GetInstance().GetUserStatus().GetMoney());
	}

	[Fact]
	public void MenuWithoutBackgroundTextureFadesAndMovesInZ()
	{
		StartAtMainMenu();
		// Builds a menu with no background texture and a fully transparent color. The test passes
		// when moving it in Z, fading it and destroying it all run without throwing.
		MenuBase menu = new MenuBase(AutoGameplay.E_MenuBaseId.None, new System.Collections.Generic.List<MenuBase.SideButton> { new MenuBase.SideButton(0, "Skip", true, 0.35f, 4f) },
			new MenuBase.CustomBackground(null, new Color(0f, 0f, 0f, 0f)));
		menu.MoveComponentsInZ(200f);
		menu.SetAlphaMult(0.5f);
		menu.Destroy();
	}
}
