using System.Linq;
using UnityEngine;
using Xunit;
using static Game;

public class TutorialTests
{
	static GameStates States { get { return GameStates.GetInstance(); } }

	static void ClickAt(Vector2 p)
	{
		PressAndRelease(p);
		Frames(25);
	}

	static void Click(string text) { ClickAt(PlayerLoop.DrawList.Last(d => d.Text == text).Rect.center); }

	[Fact]
	public void TutorialFromRaceSelectionPlaysItsRecordedDriveToTheGoal()
	{
		StartAtMainMenu();
		Frames(25);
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
