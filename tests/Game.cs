using System.IO;
using UnityEngine;
using Xunit;

// The game started as the host starts it, driven through the stand-in's frames and input.
public static class Game
{
	public static GameStates.State State { get { return GameStates.GetInstance().GetCurrentState(); } }

	public static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.RunFrame(); }

	// A new player (empty save folder) or the last one again; runs until the main menu shows.
	public static void StartAtMainMenu(bool newPlayer = true)
	{
		if (newPlayer) Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		// i == 0 forces a frame even if a previous game is still on the main menu; 900 frames at
		// most.
		for (int i = 0; i < 900 && (i == 0 || !(State is GameStateMenu2Main)); i++) PlayerLoop.RunFrame();
		// A menu takes presses only once it has faded in.
		Frames(5);
		Assert.IsType<GameStateMenu2Main>(State);
	}

	// Moves the mouse there, presses one frame and releases the next.
	public static void PressAndRelease(Vector3 pos)
	{
		Input.SetMousePosition(pos);
		Frames(1);
		Input.SetMouseButton(0, true);
		Frames(1);
		Input.SetMouseButton(0, false);
		Frames(3);
	}

	// One turn of the user: press in the control area where the target lies (kept inside the area), hold, release.
	public static void Turn(Vector2 target)
	{
		Camera control = GameObject.Find("ExternalControlCamera").GetComponent<Camera>();
		Vector3 p = control.WorldToScreenPoint(target);
		Rect r = control.pixelRect;
		// Clamped 2 px inside the control area, so a target outside it still gives a press inside.
		Input.SetMousePosition(new Vector3(Mathf.Clamp(p.x, r.xMin + 2, r.xMax - 2), Mathf.Clamp(p.y, r.yMin + 2, r.yMax - 2), 0));
		Input.SetMouseButton(0, true);
		Frames(15);
		Input.SetMouseButton(0, false);
		Frames(75);
	}

	// Drives the user's car to the goal: the game's own AI search plans the same car's path from where it stands, and each planned step is the user's turn.
	public static void DriveToGoal(Car car, string track)
	{
		TrackHolderVec trackHolder = new TrackHolderVec(track, false);
		// The plan car starts from the user's car's spot and config, and each step it plans
		// becomes one turn, 60 at most.
		Car plan = new Car(car.GetCarPhsIniConfig(), trackHolder, car.GetPos(), trackHolder.GetStartMoveVectorForCars(), "plan", Car.CarOwner.npc, 0f, 0);
		plan.ActivateAI(1f, new AiPathfindSettings("ini/AiSettings/exp1"));
		for (int turn = 0; turn < 60 && !car.IsGoalReached(); turn++)
		{
			plan.DoPlannedStep(true);
			plan.PreCalcForceMovementToFinish();
			Turn(plan.GetPos());
		}
	}
}
