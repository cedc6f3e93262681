using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class HostTests
{
	[Fact]
	public void GameStartsThroughTheSceneAndReachesTheMainMenu()
	{
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Host.BuildScene();
		for (int i = 0; i < 300 && !(GameStates.GetInstance() != null && GameStates.GetInstance().GetCurrentState() is GameStateMenu2Main); i++)
			PlayerLoop.RunFrame();
		Assert.IsType<GameStateMenu2Main>(GameStates.GetInstance().GetCurrentState());
		PlayerLoop.RunFrame();
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == TextsDB.Get(105));
	}
}
