/*
 * End-to-end checks that start the game and drive it either through the Game helpers or through
 * Host.Run. Host.Run executes a text script of click, press, release, key, frames and screen
 * commands and writes its output. Texts gathers the captions drawn as GUIText. Run returns the
 * whole script output, which the tests split on a game state name so that each piece holds one
 * screen dump. Random seeds are set before racing because the opponents and the start slot depend
 * on them.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class HostTests
{
	static string[] Texts() { return PlayerLoop.DrawList.Where(d => d.Kind == "GUIText").Select(d => d.Text).ToArray(); }

	static string Run(string script)
	{
		StringWriter output = new StringWriter();
		Host.Run(new StringReader(script), output);
		return output.ToString();
	}

	// From the main menu with a car of the player's: Offline, the next zone, "First race", Start, START.
	const string c_ToRace = "click 315 418\nframes 40\nclick 1196 353\nframes 40\nclick 256 500\nframes 40\nclick 1066 65\nframes 300\nclick 315 137\nframes 150\n";

	static UserStatus NewPlayerWithCar()
	{
		Game.StartAtMainMenu();
		UserStatus user = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		user.AddNewCarAndSelectIt("A1", Color.red);
		return user;
	}

	[Fact]
	public void GameStartsThroughTheSceneToTheMainMenuWithItsTextsFromTextDb()
	{
		Game.StartAtMainMenu();
		Assert.Subset(Texts().ToHashSet(), new[] { "Offline", "Online", "Options", "Shop", "Main menu" }.ToHashSet());
	}

	[Fact]
	public void SettingsSavedInGsDatAreThereOnTheNextStart()
	{
		Game.StartAtMainMenu();
		bool metric = RegionSettings.GetInstance().IsMetricUnits();
		foreach (string caption in new[] { "Options", metric ? "Metric" : "Imperial", "Back" })
		{
			// Takes the last item drawn with the caption and presses it two pixels inside its
			// right edge.
			Rect r = PlayerLoop.DrawList.Last(d => d.Text == caption).Rect;
			Game.PressAndRelease(new Vector3(r.xMax - 2, r.center.y, 0));
		}
		Game.StartAtMainMenu(false);
		// The second start, with false, must bring back the unit system toggled above.
		Assert.NotEqual(metric, RegionSettings.GetInstance().IsMetricUnits());
	}

	[Fact]
	public void RaceTurnIsAPressHeldInTheControlAreaNotATap()
	{
		NewPlayerWithCar();
		GlobalRandom.GetInstance().SetSeed(1); // the opponents and so the start slot
		// The first click in the control area is a tap, so the first screen still shows 00:00.00.
		// Each 10-frame press and release then adds one second, giving 00:01.00 and then 00:02.00.
		string[] screens = Run(c_ToRace + "click 1067 300\nframes 90\nscreen\npress 1067 300\nframes 10\nrelease\nframes 90\nscreen\npress 1067 300\nframes 10\nrelease\nframes 90\nscreen\n").Split("GameStateInGame");
		// Four pieces mean the name occurs three times, once per screen command. screens[0] is the
		// output before the first of them.
		Assert.Equal(4, screens.Length);
		Assert.Contains("\"00:00.00\"", screens[1]);
		Assert.Contains("\"00:01.00\"", screens[2]);
		Assert.Contains("\"00:02.00\"", screens[3]);
	}

	[Fact]
	public void UndoTakesBackUpToTwoTurns()
	{
		NewPlayerWithCar();
		GlobalRandom.GetInstance().SetSeed(1);
		string turn = "press 1067 212\nframes 10\nrelease\nframes 90\n", undo = "click 60 645\nframes 60\nscreen\n";
		// After three one-second turns, the three undos show 00:02.00, 00:01.00 and 00:01.00
		// again, so the third undo changes nothing.
		string[] screens = Run(c_ToRace + turn + turn + turn + undo + undo + undo).Split("GameStateInGame");
		Assert.Contains("\"00:02.00\"", screens[1]);
		Assert.Contains("\"00:01.00\"", screens[2]);
		Assert.Contains("\"00:01.00\"", screens[3]);
	}

	[Fact]
	public void AutoGameplayBuysAGarageUpgradeAndGoesOnRacing()
	{
		// A fresh save directory keeps saves from earlier tests out of this run.
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		PlayerLoop.RunFrame();
		AutoGameplay.CreateInstance(); // as main.Start does in a debug build
		UserStatus user = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		user.AddNewCarAndSelectIt("A1", Color.red);
		Random.InitState(5); // AutoGameplay's picks of events
		string output = Run("frames 400\nkey i\n" + string.Concat(Enumerable.Repeat("frames 60\nscreen\n", 30)));
		CarPhysicsCreator.IniConfig car = user.GetSelectedCar();
		Assert.True(car.m_BodyUpgrade + car.m_EngineUpgrade + car.m_TiresUpgrade > 0);
		// A race must appear after the last garage screen, so play went on after the purchase.
		Assert.True(output.LastIndexOf("GameStateInGame") > output.LastIndexOf("GameStateMenu2Garage"));
	}

	[Fact]
	public void AdBannerShowsAfterLeavingARaceWithExperienceAndHidesInTheNextRace()
	{
		NewPlayerWithCar().ChangeExp(40);
		// Splitting on GameState makes each piece start with the rest of a state name. The first
		// dump must be race selection with the ad banner, and the second must be in the race
		// without it.
		string[] screens = Run(c_ToRace + "click 640 648\nframes 60\nclick 315 407\nframes 60\nscreen\nclick 512 500\nframes 40\nclick 1066 65\nframes 300\nscreen\n").Split("GameState");
		Assert.StartsWith("Menu2RaceSelection", screens[1]);
		Assert.Contains("AdBanner", screens[1]);
		Assert.StartsWith("InGame", screens[2]);
		Assert.DoesNotContain("AdBanner", screens[2]);
	}
}
