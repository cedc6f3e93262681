using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class TutorialTests
{
	static GameStates States { get { return GameStates.GetInstance(); } }

	static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.RunFrame(); }

	static void ClickAt(Vector2 p)
	{
		Input.SetMousePosition(p);
		Input.SetMouseButton(0, true);
		PlayerLoop.RunFrame();
		Input.SetMouseButton(0, false);
		Frames(30);
	}

	static void Click(string text) { ClickAt(PlayerLoop.DrawList.Last(d => d.Text == text).Rect.center); }

	[Fact]
	public void TutorialFromRaceSelectionPlaysItsRecordedDriveToTheGoal()
	{
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		for (int i = 0; i < 600 && !(States != null && States.GetCurrentState() is GameStateMenu2Main); i++)
			PlayerLoop.RunFrame();
		Frames(30);
		Click(TextsDB.Get(105));
		Click("Tutorial");
		Click(TextsDB.Get(116));
		for (int i = 0; i < 300 && !(States.GetCurrentState() is GameStateInGame); i++)
			PlayerLoop.RunFrame();
		Frames(30);
		Assert.Contains(PlayerLoop.DrawList, d => d.Text != null && d.Text.StartsWith("Welcome"));
		ClickAt(new Vector2(640, 360)); // welcome hint
		ClickAt(new Vector2(640, 360)); // "watch first" hint; the playback starts
		GameStateInGame game = (GameStateInGame)States.GetCurrentState();
		Car car = game.AutoGameplayGetUserCar();
		bool menuAfterPlayback = false;
		for (int i = 0; i < 3000 && States.GetCurrentState() == game; i++)
		{
			PlayerLoop.RunFrame();
			menuAfterPlayback |= PlayerLoop.DrawList.Any(d => d.Text == TextsDB.Get(23));
		}
		Assert.True(menuAfterPlayback);
		Assert.True(car.IsGoalReached());
		Assert.Equal(26.78f, car.GetFinalTimeAtGoal(), 2);
		Assert.IsType<GameStateMenu2RaceResults>(States.GetCurrentState());
	}
}
