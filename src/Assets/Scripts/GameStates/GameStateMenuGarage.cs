/*
 * Garage screen with a fixed pixel layout. It shows the selected car's name, its body, engine and
 * tire upgrade levels and its stats, with Prev/Next car buttons and a row of action buttons at the
 * bottom right. The physics and stats for the selected car are cached and rebuilt only when the
 * selected config reference changes. That check runs in the constructor, on every Tick, and right
 * after Prev/Next. The Tune, graphs and buy screens get delegates that switch back to this same
 * instance.
 */
using UnityEngine;

using System.Collections.Generic;

/// <summary>
/// Garage menu item
/// </summary>
public class GameStateMenuGarage : GameStates.State
{
	private UserStatus m_UserStatus;
	private GameStates.ButtonSpecs m_ContinueButton;
	private GameStates.ButtonSpecs m_BackButton;
	private string m_CarCategorySelectedToContinue;
	
	/// <summary>
	/// The last selected config seen, compared by reference to detect a change of car, and the
	/// physics and stats built from it.
	/// </summary>
	private CarPhysicsCreator.IniConfig m_UserSelectedCarToCompare = null;
	private CarPhysics m_SelectedCarPhs = null;
	private CarStatsInfo m_CarStatsInfo = null;
	
	/// <summary>
	/// One eighth of the screen height, computed once when the screen is constructed.
	/// </summary>
	private int m_ButtonsHeight = ScreenInfo.height / 8;
	
	public GameStateMenuGarage(UserStatus userStatus, GameStates.ButtonSpecs continueButton,
		GameStates.ButtonSpecs backButton, string carCategorySelectedToContinue)
	{
		m_UserStatus = userStatus;
		m_ContinueButton = continueButton;
		m_BackButton = backButton;
		
		CheckCarSelectionChange();
	}
	
	public override void Tick(float stepTimeSec)
	{
		CheckCarSelectionChange();
	}
	
	public override void OnMyGUI()
	{
		float height = 20.0f;
		Rect labelRect = new Rect(20.0f, 20.0f, 400.0f, height);
		GUI.Label(labelRect, "Garage");
		
		labelRect.y += 40.0f;
		OnGuiSelectedCarInfo(labelRect, height);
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
			// m_SelectedCarPhs and m_CarStatsInfo were built from this same selection by
			// CheckCarSelectionChange, so the name and stats belong to the car shown.
			GUI.Label(rect, m_SelectedCarPhs.GetBodyName() +
					" BodyUpg: " + selectedCarConfig.m_BodyUpgrade +
					" EngineUpg: " + selectedCarConfig.m_EngineUpgrade +
					" TiresUpg: " + selectedCarConfig.m_TiresUpgrade);
			rect.y += height;
			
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
		// Prev/Next are disabled when the user owns one car or none.
		GUI.enabled = m_UserStatus.GetCarsCount() > 1;
		
		// Placed at the bottom left with a 20-pixel margin; Next sits 210 pixels to the right of
		// Prev.
		Rect buttonRect = new Rect(20.0f, ScreenInfo.height - 20 - m_ButtonsHeight, 200.0f,
			m_ButtonsHeight);
		if (GUI.Button(buttonRect, "Prev Car"))
		{
			m_UserStatus.SelectPrevCar();
			CheckCarSelectionChange();
		}
		
		buttonRect.x += 210.0f;
		if (GUI.Button(buttonRect, "Next Car"))
		{
			m_UserStatus.SelectNextCar();
			CheckCarSelectionChange();
		}
		
		GUI.enabled = true;
	}
	
	
	private void OnGuiContinueUpgradeBuyButtons()
	{
		float buttonsWidth = 100.0f;
		// Buttons are placed from the bottom right leftward, each 100 pixels wide with 20-pixel
		// gaps: Continue, Back, Upgrade, Tune, graphs, Buy.
		Rect buttonRect = new Rect(ScreenInfo.width - 20 - buttonsWidth, ScreenInfo.height - 20 - m_ButtonsHeight, buttonsWidth,
			m_ButtonsHeight);
		// Continue is optional and enabled only while a car is selected.
		if (m_ContinueButton != null)
		{
			GUI.enabled = IsContinuePossible();
			if (GUI.Button(buttonRect, m_ContinueButton.m_Info))
			{
				m_ContinueButton.m_ToExecute();
			}
			GUI.enabled = true;
		}
		
		buttonRect.x -= (buttonsWidth + 20.0f);
		// The back input triggers the same callback as the Back button.
		if (GUI.Button(buttonRect, m_BackButton.m_Info) || InputWrapper.GetInstance().IsBackPressed())
		{
			m_BackButton.m_ToExecute();
		}
		
		buttonRect.x -= (buttonsWidth + 20.0f);
		GUI.enabled = !(null == m_UserStatus.GetSelectedCar());
		if (GUI.Button(buttonRect, "Upgrade car"))
		{
		}
		buttonRect.x -= (buttonsWidth + 20.0f);
		if (GUI.Button(buttonRect, "Tune car"))
		{
			// Clearing the cached reference makes the next CheckCarSelectionChange rebuild the
			// physics and stats even if the same config object is still selected when this screen
			// returns.
			m_UserSelectedCarToCompare = null;
			GetGameStates().SwitchTo(
				new GameStateMenuTuneCar(m_UserStatus,
				delegate
				{
					GameStates.GetInstance().SwitchTo(this);
				}));		
		}
		GUI.enabled = true;
		
		buttonRect.x -= (buttonsWidth + 20.0f);
		GUI.enabled = !(null == m_UserStatus.GetSelectedCar());
		if (GUI.Button(buttonRect, "Show graphs"))
		{
			// Graphs use newly created physics for the selected config rather than the cached
			// instance.
			CarPhysics carPhysics = CarPhysicsCreator.CreateCarPhysics(m_UserStatus.GetSelectedCar());
			GetGameStates().SwitchTo(
				new GameStateCarInfoGraphs(carPhysics,
					new GameStates.ButtonSpecs(
						delegate
						{
							GameStates.GetInstance().SwitchTo(this);
						}, "Back")));
		}
		GUI.enabled = true;
		
		buttonRect.x -= (buttonsWidth + 20.0f);
		if (GUI.Button(buttonRect, "Buy new car"))
		{
			GetGameStates().SwitchTo(
				new GameStateMenuBuyCar(m_UserStatus,	
					new GameStates.ButtonSpecs(
					delegate
					{
						GameStates.GetInstance().SwitchTo(this);
					}, "Back")));
		}	
	}
	
	
	/// <summary>
	/// Rebuilds the cached physics and stats when the selected config is a different object from
	/// the last one seen; otherwise it does nothing.
	/// </summary>
	private void CheckCarSelectionChange()
	{
		if (m_UserStatus.GetSelectedCar() != m_UserSelectedCarToCompare)
		{
			m_UserSelectedCarToCompare = m_UserStatus.GetSelectedCar();
			m_SelectedCarPhs = CarPhysicsCreator.CreateCarPhysics(m_UserSelectedCarToCompare);
			m_CarStatsInfo = new CarStatsInfo(m_SelectedCarPhs);
		}
	}
	
	private bool IsContinuePossible()
	{
		return !(null == m_UserStatus.GetSelectedCar());
	}
}
