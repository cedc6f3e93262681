using UnityEngine;
using System.Collections.Generic;

////////////////////////////////////////////////////////////////////
public class GameStateMenu2RateTheGame : GameStates.State
{
	public GameStateMenu2RateTheGame(GameEvent gameEvent)
	{
		m_GameEvent = gameEvent;
	}

	////////////////////////////////////////////////////////////////
	public override void Tick(float stepTimeSec)
	{
		// device Back
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			DoContinue();
		}
		else
		{
			// Status
			m_StatusBar.Tick();

			// check menu
			switch (m_MenuBase.GetPressedButton())
			{
				case 0: // Yes
				{
					m_GameEvent.GetUserStatus().RateTheGameDone();
					Application.OpenURL("market://details?id=com.example.racing");
					DoContinue();
					break;
				}

				case 1: // Later
				{
					m_GameEvent.GetUserStatus().RateTheGameLater();
					DoContinue();
					break;
				}

				case 2: // No
				{
					m_GameEvent.GetUserStatus().RateTheGameDone();
					DoContinue();
					break;
				}
			}
		}
	}

	////////////////////////////////////////////////////////////////
	public override void Activate()
	{
		// menu elements
		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		float ySideButton = 0.6f;
		float sideButtonWidthRatio = 5f;
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get((int)TextsDB.E_Text.ButtonYes), true, ySideButton, sideButtonWidthRatio));
#if UNITY_ANDROID || UNITY_WSA_10_0
		ySideButton += MenuBase.c_SideButtonDefaultHeightSpacing;
		sideButtonWidthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get((int)TextsDB.E_Text.RateGameLater), true, ySideButton, sideButtonWidthRatio));
#endif
		ySideButton += MenuBase.c_SideButtonDefaultHeightSpacing;
		sideButtonWidthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get((int)TextsDB.E_Text.ButtonNo), true, ySideButton, sideButtonWidthRatio));
		sideButtons.Add(new MenuBase.SideButton(10 /*any*/, TextsDB.Get((int)TextsDB.E_Text.RateGame), false, 0.2f, 7));
		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);

		m_StatusBar = new Menu2StatusBar(m_GameEvent.GetUserStatus());

		m_GoHolder = new GameObjectsHolder(16);
		Vector2 fontScale;
		float fontSizePixels;
		Font usedFont = m_StatusBar.GetUsedFont(out fontScale, out fontSizePixels);
		Vector3 textPosition = new Vector3(0.5f, 0.4f, 0f);
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get((int)TextsDB.E_Text.RateGameHeader),
		                                                    Menu2Colors.ButtonDefault(), usedFont, fontScale, fontSizePixels, TextAlignment.Center, TextAnchor.MiddleCenter, textPosition));
		textPosition.y += 2f * fontSizePixels / Screen.height;
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get((int)TextsDB.E_Text.RateGameAlert),
		                                                    Menu2Colors.ButtonDefault(), usedFont, fontScale, fontSizePixels, TextAlignment.Center, TextAnchor.MiddleCenter, textPosition));
	}

	////////////////////////////////////////////////////////////////
	public override void Deactivate()
	{
		m_MenuBase.Destroy();
		m_MenuBase = null;

		GameObjectsHolder.Destroy(ref m_GoHolder);

		m_StatusBar.Destroy();
		m_StatusBar = null;
	}

	////////////////////////////////////////////////////////////////
	private void DoContinue()
	{
		m_GameEvent.ActivateGameStateItWasCreatedFrom();
	}

	private GameEvent m_GameEvent;

	private MenuBase m_MenuBase;
	private Menu2StatusBar m_StatusBar;
	private GameObjectsHolder m_GoHolder;
}
