using System.Linq;
using UnityEngine;
using Xunit;

public class HostTests
{
	static string[] Texts() { return PlayerLoop.DrawList.Where(d => d.Kind == "GUIText").Select(d => d.Text).ToArray(); }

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
			Rect r = PlayerLoop.DrawList.Last(d => d.Text == caption).Rect;
			Game.PressAndRelease(new Vector3(r.xMax - 2, r.center.y, 0));
		}
		Game.StartAtMainMenu(false);
		Assert.NotEqual(metric, RegionSettings.GetInstance().IsMetricUnits());
	}
}
