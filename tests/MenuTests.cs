using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MenuTests
{
	static GameStates.State State { get { return GameStates.GetInstance().GetCurrentState(); } }
	static string[] Texts { get { return PlayerLoop.DrawList.Where(d => d.Kind == "GUIText").Select(d => d.Text).ToArray(); } }

	// The game started as Unity starts it, run until the main menu shows.
	static void StartAtMainMenu()
	{
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		for (int i = 0; i < 900 && (i == 0 || !(State is GameStateMenu2Main)); i++) PlayerLoop.RunFrame();
		Frames(5);
		Assert.IsType<GameStateMenu2Main>(State);
	}

	static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.RunFrame(); }

	// Presses and releases the mouse at the inner end of a side button's caption.
	static void Click(string caption)
	{
		Rect r = PlayerLoop.DrawList.Last(d => d.Text == caption).Rect;
		Click(new Vector3(r.center.x < Screen.width / 2 ? r.xMax - 2 : r.xMin + 2, r.center.y, 0));
	}

	static void Click(Vector3 pos)
	{
		Input.SetMousePosition(pos);
		Frames(1);
		Input.SetMouseButton(0, true);
		Frames(1);
		Input.SetMouseButton(0, false);
		Frames(3);
	}

	[Fact]
	public void MainMenuShowsItsTextsFromTextDb()
	{
		StartAtMainMenu();
		Assert.Subset(Texts.ToHashSet(), new[] { "Offline", "Online", "Options", "Shop", "Main menu" }.ToHashSet());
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
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2Main>(State);
	}

	[Fact]
	public void EscapeOnMainMenuAsksBeforeExit()
	{
		StartAtMainMenu();
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		Assert.Contains("Exit game", Texts);
		Click("Back");
		Assert.IsType<GameStateMenu2Main>(State);
	}

	[Fact]
	public void PressReleasedOffTheButtonDoesNothing()
	{
		StartAtMainMenu();
		Rect r = PlayerLoop.DrawList.Last(d => d.Text == "Options").Rect;
		Input.SetMousePosition(new Vector3(r.xMax - 2, r.center.y, 0));
		Input.SetMouseButton(0, true);
		Frames(1);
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
		Click(new Vector3(locked.center.x, locked.center.y, 0));
		Assert.IsType<GameStateMenu2RaceSelection>(State);
		Assert.Contains("Not enough experience.", Texts);
		Frames(200);
		Click("<");
		Rect race = PlayerLoop.DrawList.Where(d => d.Texture == "bg_circuit").ElementAt(1).Rect;
		Click(new Vector3(race.center.x, race.center.y, 0));
		Assert.IsType<GameStateMenu2RaceInfo>(State);
		Assert.Subset(Texts.ToHashSet(), new[] { "Start", "Change car", "Race info" }.ToHashSet());
	}

	[Fact]
	public void PressHeldWhileTheScreenOpensIsIgnoredUntilReleased()
	{
		StartAtMainMenu();
		Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2, 0));
		Input.SetMouseButton(0, true);
		Input.PressKey(KeyCode.Escape);
		Frames(2);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		Rect back = PlayerLoop.DrawList.Last(d => d.Text == "Back").Rect;
		Input.SetMousePosition(new Vector3(back.xMax - 2, back.center.y, 0));
		Frames(1);
		Input.SetMouseButton(0, false);
		Frames(3);
		Assert.IsType<GameStateMenu2ExitGame>(State);
		Click("Back");
		Assert.IsType<GameStateMenu2Main>(State);
	}
}
