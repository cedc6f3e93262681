using System.Linq;
using UnityEngine;
using Xunit;

public class HostTests
{
	[Fact]
	public void GameStartsThroughTheSceneToTheMainMenuWithItsTextsFromTextDb()
	{
		Game.StartAtMainMenu();
		string[] texts = PlayerLoop.DrawList.Where(d => d.Kind == "GUIText").Select(d => d.Text).ToArray();
		Assert.Subset(texts.ToHashSet(), new[] { "Offline", "Online", "Options", "Shop", "Main menu" }.ToHashSet());
	}
}
