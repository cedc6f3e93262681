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
		for (int i = 0; i < 900 && (i == 0 || !(State is GameStateMenu2Main)); i++) PlayerLoop.RunFrame();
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
}
