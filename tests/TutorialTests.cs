/*
 * Drives the game frame by frame to check the tutorial flow. It covers menu navigation, the
 * tutorial that plays itself before the user retries, race selection after tutorial events are
 * recorded, and a hint window. Buttons are found by their drawn text and clicked at the centre of
 * their rect. Game states and user status are shared singletons, so each step's result depends on
 * the steps before it.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Game;

public class TutorialTests
{
	static GameStates States { get { return GameStates.GetInstance(); } }

	/// <summary>
	/// Running 25 frames after each press lets the screen transition finish before the next
	/// draw-list lookup.
	/// </summary>
	static void ClickAt(Vector2 p)
	{
		PressAndRelease(p);
		Frames(25);
	}

	/// <summary>
	/// Last picks the most recently drawn entry with this text and throws if none exists.
	/// </summary>
	static void Click(string text) { ClickAt(PlayerLoop.DrawList.Last(d => d.Text == text).Rect.center); }

	[Fact]
	public void TutorialPlaysBackThenTheUserDrivesItToTheGoal()
	{
		StartAtMainMenu();
		Frames(25);
		Click(TextsDB.Get(105));
		Click("Tutorial");
		Click(TextsDB.Get(116));
		// This waits at most 300 frames. A timeout only shows up later, at the cast to
		// GameStateInGame.
		for (int i = 0; i < 300 && !(States.GetCurrentState() is GameStateInGame); i++)
			PlayerLoop.RunFrame();
		Frames(30);
		Assert.Contains(PlayerLoop.DrawList, d => d.Text != null && d.Text.StartsWith("Welcome"));
		ClickAt(new Vector2(640, 360)); // welcome hint
		ClickAt(new Vector2(640, 360)); // "watch first" hint; the playback starts
		GameStateInGame game = (GameStateInGame)States.GetCurrentState();
		for (int i = 0; i < 3000 && !PlayerLoop.DrawList.Any(d => d.Text == TextsDB.Get(23)); i++)
			PlayerLoop.RunFrame();
		Car demo = game.AutoGameplayGetUserCar();
		Assert.True(demo.GetRaceTime() > 0 && !demo.IsGoalReached());
		Frames(60);
		Click(TextsDB.Get(23)); // try it yourself: the race starts again, driven by the user
		Frames(60);
		Car car = game.AutoGameplayGetUserCar();
		Assert.Equal(0f, car.GetRaceTime());
		TrackHolderVec track = new TrackHolderVec("track1", false);
		TrackHolderVec.S_TrajHelpersPos helper;
		track.GetTrajHelperPos(0, car.GetPos(), out helper);
		// Each turn finds the helper nearest the car, searching from the previous index. It then
		// steers toward a point 14 units further along the track, for at most 80 turns.
		for (int turn = 0; turn < 80 && !car.IsGoalReached(); turn++)
		{
			track.GetTrajHelperPos(helper.m_HelperIndex, car.GetPos(), out helper);
			TrackHolderVec.S_TrajHelpersPos ahead = helper;
			Vector2 target;
			track.MoveTrajHelperPos(ref ahead, 14f, out target);
			Turn(target);
		}
		// This waits up to 600 frames for the game to leave the in-game state after the goal.
		for (int i = 0; i < 600 && States.GetCurrentState() == game; i++)
			PlayerLoop.RunFrame();
		Assert.True(car.IsGoalReached());
		Assert.IsType<GameStateMenu2RaceResults>(States.GetCurrentState());
	}

	[Fact]
	public void RaceSelectionOpensOnTheNextZoneOnceEveryTutorialIsWon()
	{
		StartAtMainMenu();
		UserStatus user = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		// Recording these four events should make the race selection show text 200. Adding tut8
		// should change it to 201.
		foreach (string id in new[] { "tut1", "tut2", "tut3", "tut4" })
			user.UpdateEventStatus(id, 0, null);
		Click(TextsDB.Get(105));
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == TextsDB.Get(200));
		Click(TextsDB.Get(102));
		user.UpdateEventStatus("tut8", 0, null);
		Click(TextsDB.Get(105));
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == TextsDB.Get(201));
	}

	[Fact]
	public void HintWithoutBackgroundHidesAndMovesByScreenPixels()
	{
		StartAtMainMenu();
		Vector2 scale;
		Font font = FontsManager.GetInstance().GetFont(30f, out scale);
		HintWindow hint = new HintWindow("Drag to the target", new Vector2(0.2f, 0.3f), 0.4f, font, scale, 30f);
		hint.Enable(false);
		Frames(1);
		Assert.DoesNotContain(PlayerLoop.DrawList, d => d.Text == "Drag to the target");
		hint.Enable(true);
		Frames(1);
		float y = PlayerLoop.DrawList.First(d => d.Text == "Drag to the target").Rect.y;
		hint.MoveByPixels(0f, 72f);
		Frames(1);
		// A move of 72 pixels should lower the drawn rect's y by 72, compared to one decimal
		// place.
		Assert.Equal(y - 72f, PlayerLoop.DrawList.First(d => d.Text == "Drag to the target").Rect.y, 1);
		hint.Destroy();
	}
}
