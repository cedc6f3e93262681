/*
 * Garage screen on a 4×4 grid with a status bar. It shows the car's name between prev/next arrows,
 * the car's stats, and one button per upgrade type that adds pending upgrades while keeping a
 * running total price. Other buttons confirm the upgrades (applying them and paying), clear them,
 * or buy a new car. Pending counts live in m_SelectedUpgrades. CheckCarSelectionChange rebuilds
 * the physics for the current car, plus a preview with the pending upgrades, and finds the car's
 * upgrade price tables by folder. Those tables must be found before the upgrade buttons index into
 * them.
 */
using UnityEngine;

using System.Collections.Generic;

/// <summary>
/// Garage menu item 2 - new layout
/// </summary>
public class GameStateMenuGarage2 : GameStates.State
{
	private UserStatus m_UserStatus;
	private GameStates.ButtonSpecs m_BackButton;
	private string m_CarCategorySelectedToContinue;
	
	private MenuStatusBar m_StatusBar;
	private MenuButtonsPos m_ButtonsPos = null;
	
	private CarPhysicsCreator.IniConfig m_UserSelectedCarToCompare = null;
	private CarPhysics m_SelectedCarPhs = null;
	private CarStatsInfo2 m_CarStatsInfo = null;
	/// <summary>
	/// Basic data for every car, and the entry whose folder matches the selected car; it supplies
	/// the per-type upgrade price lists.
	/// </summary>
	private List<CarsBasicData.CarData> m_CarsDatas = null;
	private CarsBasicData.CarData m_CarData = null;
	
	/// <summary>
	/// Pending upgrade steps per type: index 0 body, 1 engine, 2 tires, matching the upgrade type
	/// values. They reset to zero when the selected car changes.
	/// </summary>
	private int[] m_SelectedUpgrades = new int[3];
	
	public GameStateMenuGarage2(UserStatus userStatus, GameStates.ButtonSpecs continueButton,
		GameStates.ButtonSpecs backButton, string carCategorySelectedToContinue)
	{
		m_UserStatus = userStatus;
		m_BackButton = backButton;
		
		m_StatusBar = new MenuStatusBar(userStatus);
		m_ButtonsPos = new MenuButtonsPos(0.01f, 0.01f, 4, 4);
		
		m_CarsDatas = CarsBasicData.GetInstance().GetDatas();
		
		CheckCarSelectionChange();
	}
	
	public override void Tick(float stepTimeSec)
	{
		CheckCarSelectionChange();
	}
	
	public override void OnMyGUI()
	{
		m_StatusBar.OnMyGUI();
		
		// The stats text fills the block from cell (1,1) to cell (2,2).
		Rect statsRect = m_ButtonsPos.GetButtonRect(1, 1);
		Rect statsRect2 = m_ButtonsPos.GetButtonRect(2, 2);
		statsRect.width = statsRect2.xMax - statsRect.xMin;
		statsRect.height = statsRect2.yMax - statsRect.yMin;
		OnGuiSelectedCarInfo(statsRect, 20.0f);
		OnGuiNextPrevCarButtons();
		OnGuiContinueUpgradeBuyButtons();
	}
	
	public override void Deactivate()
	{
	}
	
	private void OnGuiSelectedCarInfo(Rect rect, float height)
	{
		CarPhysicsCreator.IniConfig selectedCarConfig = m_UserStatus.GetSelectedCar();
		
		if (selectedCarConfig != null)
		{
			List<string> carInfoText = m_CarStatsInfo.GetInfoText();
			foreach (string infoLine in carInfoText)
			{
				GUI.Label(rect, infoLine);
				rect.y += height;
			}
		}
		else
		{
			GUI.Label(rect, "No car in a garage");			
		}
	}
	
	private void OnGuiNextPrevCarButtons()
	{
		Rect leftRect = m_ButtonsPos.GetButtonRect(0, 0);
		leftRect.width = 0.5f * leftRect.width;
		Rect rightRect = m_ButtonsPos.GetButtonRect(3, 0);
		rightRect.xMin = rightRect.xMin + 0.5f * rightRect.width;
		
		// The arrows are drawn only with more than one car. After a switch, the status bar is told
		// to refresh and the caches are rebuilt at once.
		if (m_UserStatus.GetCarsCount() > 1)
		{
			if (GUI.Button(leftRect, "<"))
			{
				m_UserStatus.SelectPrevCar();
				m_StatusBar.OnChange();
				CheckCarSelectionChange();
			}
			
			if (GUI.Button(rightRect, ">"))
			{
				m_UserStatus.SelectNextCar();
				m_StatusBar.OnChange();
				CheckCarSelectionChange();
			}
		}
		
		Rect mainRect = new Rect(leftRect.xMax, leftRect.yMin,
			rightRect.xMin - leftRect.xMax, leftRect.height);
		GUIStyle centeredStyle = new GUIStyle(GUI.skin.label);
		centeredStyle.alignment = TextAnchor.MiddleCenter;
		FontsManager.GetInstance().SetFontToStyle(0.7f * mainRect.height,
			centeredStyle);
		GUI.Label(mainRect, "Garage : " + (m_SelectedCarPhs != null ? m_SelectedCarPhs.GetBodyName() : string.Empty),
			centeredStyle);
	}
	
	private void OnGuiContinueUpgradeBuyButtons()
	{
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			m_BackButton.m_ToExecute();
		}
		
		Rect buttonRect;
		// The upgrade controls appear only while a car is cached; clicking Clear hides them until
		// the next check refills the cache.
		if (m_UserSelectedCarToCompare != null)
		{
			// Upgrade, confirm and clear buttons
			{
				int upgradePrice = 0;
				// The total sums, for each type, the price of every pending step, where step s
				// costs the entry at index current level + s. For example, engine level 1 with 2
				// pending steps adds prices [2] and [3].
				for (int i = 0; i < 3; ++i)
				{
					for (int s = 1; s <= m_SelectedUpgrades[i]; ++s)
					{
						int upgradeLevel = m_UserSelectedCarToCompare.GetUpgrade((CarPhysicsCreator.IniConfig.E_UpgradeType)i) + s;
						upgradePrice += m_CarData.m_Upgrades[i][upgradeLevel];
					}
				}
				
				for (int i = 0; i < 3; ++i)
				{
					// Maps the button position to the upgrade type used to read the level and to
					// index the price table.
					CarPhysicsCreator.IniConfig.E_UpgradeType upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType._Count;
					string upgradeNameLabel = null;
					switch (i)
					{
					case 0:
						upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType._First;
						upgradeNameLabel = "Body";
						break;
					case 1:
						upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType.Engine;
						upgradeNameLabel = "Engine";
						break;
					case 2:
						upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType.Tires;
						upgradeNameLabel = "Tires";
						break;
					}
					
					int upgradeLevel = m_UserSelectedCarToCompare.GetUpgrade(upgradeType);			
					buttonRect = m_ButtonsPos.GetButtonRect(i, 3);
					++upgradeLevel;
					// Price list index k is the cost of reaching level k, and the list's length is
					// the maximum shown. For example, with 5 prices and level 2, the label reads
					// "3 / 5" and costs price[3]; one step later it reads "3(4) / 5" and costs
					// price[4]; at the next step index 5 is not below 5, so the button is
					// disabled.
					int maxUpgradeLevel = m_CarData.m_Upgrades[(int)upgradeType].Count;
					string label;
					if (m_SelectedUpgrades[i] == 0)
					{
						label = upgradeNameLabel + " " + upgradeLevel + " / " + maxUpgradeLevel;
					}
					else
					{
						label = upgradeNameLabel + " " + upgradeLevel + "(" + (upgradeLevel + m_SelectedUpgrades[i]) + ") / " + maxUpgradeLevel;
						upgradeLevel += m_SelectedUpgrades[i];
					}
					GUI.enabled = upgradeLevel < maxUpgradeLevel;
					if (GUI.enabled)
					{
						int nextUpgradePrice = m_CarData.m_Upgrades[(int)upgradeType][upgradeLevel];
						label += "\n$" + nextUpgradePrice;
						// Affordable only if the pending total plus this step fits in the user's
						// money.
						GUI.enabled = upgradePrice + nextUpgradePrice <= m_UserStatus.GetMoney();
					}
					if (GUI.Button(buttonRect, label))
					{
						++m_SelectedUpgrades[i];
						// true keeps the pending counts and rebuilds the preview physics so the
						// stats show the upgraded values.
						CheckCarSelectionChange(true);
					}
				}
				
				GUI.enabled = upgradePrice > 0;
				buttonRect = m_ButtonsPos.GetButtonRect(3, 3);
				// On confirm, each type's pending count is added to the car's config, the total is
				// paid and saved. Clearing the cached reference then makes CheckCarSelectionChange
				// see a change, reset the pending counts and rebuild the stats from the upgraded
				// config.
				if (GUI.Button(buttonRect, "Confirm Upgrades\n$" + upgradePrice))
				{
					for (CarPhysicsCreator.IniConfig.E_UpgradeType upgrade = CarPhysicsCreator.IniConfig.E_UpgradeType._First;
						upgrade < CarPhysicsCreator.IniConfig.E_UpgradeType._Count;
						upgrade++)
					{
						// The upgrade type's integer value is used as the index into
						// m_SelectedUpgrades.
						m_UserSelectedCarToCompare.SetUpgrade(upgrade,
							(short)(m_UserSelectedCarToCompare.GetUpgrade(upgrade) + m_SelectedUpgrades[(int)upgrade]));
					}
					m_UserStatus.ChangeMoney(-upgradePrice);
					m_UserStatus.DoSave();
					m_UserSelectedCarToCompare = null;
					CheckCarSelectionChange();
				}
				GUI.enabled = true;
				
				// Clear is enabled only when something is pending. Nulling the reference makes the
				// next Tick's check reset the counts and rebuild the caches.
				GUI.enabled = !((0 == m_SelectedUpgrades[0]) && (0 == m_SelectedUpgrades[1]) && (0 == m_SelectedUpgrades[2]));
				buttonRect = m_ButtonsPos.GetButtonRect(3, 2);
				buttonRect.xMin = buttonRect.xMin + 0.5f * buttonRect.width;
				if (GUI.Button(buttonRect, "Clear Upgr"))
				{
					m_UserSelectedCarToCompare = null;
				}
				GUI.enabled = true;
			}
		}
		
		// Buy car occupies the right half of cell (3,1) and is shown whether or not a car is
		// selected.
		buttonRect = m_ButtonsPos.GetButtonRect(3, 1);
		buttonRect.xMin = buttonRect.xMin + 0.5f * buttonRect.width;
		if (GUI.Button(buttonRect, "Buy car"))
		{
			GetGameStates().SwitchTo(new GameStateMenuBuyCar(m_UserStatus,	
				new GameStates.ButtonSpecs(
				delegate
				{
					GameStates.GetInstance().SwitchTo(this);
				}, "Back")));
		}
	}
	
	private void CheckCarSelectionChange(bool upgradesChange = false)
	{
		// Runs on an explicit upgrade change or when the selected config is a different object.
		// Pending counts are reset only in the second case, so adding a step keeps earlier ones.
		if (upgradesChange || (m_UserStatus.GetSelectedCar() != m_UserSelectedCarToCompare))
		{
			if (!upgradesChange)
			{
				m_SelectedUpgrades = new int[3];
			}
			m_UserSelectedCarToCompare = m_UserStatus.GetSelectedCar();
			m_SelectedCarPhs = CarPhysicsCreator.CreateCarPhysics(m_UserSelectedCarToCompare);
			CarPhysics selectedUpgradesCarPhs = null;
			if ((m_SelectedUpgrades[0] + m_SelectedUpgrades[1] + m_SelectedUpgrades[2]) != 0)
			{
				// The preview applies the pending counts to a new IniConfig built from the
				// selected one and creates physics from it.
				CarPhysicsCreator.IniConfig carConfig = new CarPhysicsCreator.IniConfig(m_UserSelectedCarToCompare);
				for (CarPhysicsCreator.IniConfig.E_UpgradeType upgrade = CarPhysicsCreator.IniConfig.E_UpgradeType._First;
						upgrade < CarPhysicsCreator.IniConfig.E_UpgradeType._Count;
						upgrade++)
				{
					carConfig.SetUpgrade(upgrade,
						(short)(carConfig.GetUpgrade(upgrade) + m_SelectedUpgrades[(int)upgrade]));
				}
				selectedUpgradesCarPhs = CarPhysicsCreator.CreateCarPhysics(carConfig);
			}
			// The preview physics stays null when nothing is pending, and the stats are then built
			// from the current car alone.
			m_CarStatsInfo = new CarStatsInfo2(m_SelectedCarPhs, selectedUpgradesCarPhs);
			
			// Matches the car by m_CarFolder and keeps the first entry found.
			foreach (CarsBasicData.CarData carData in m_CarsDatas)
			{
				if (carData.m_CarFolder == m_UserSelectedCarToCompare.m_CarFolder)
				{
					m_CarData = carData;
					break;
				}
			}
		}
	}
}
