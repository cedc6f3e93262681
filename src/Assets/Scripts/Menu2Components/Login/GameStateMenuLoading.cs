/*
 * Shows a one-button menu, stops the music and hides any ad, then on the second Tick hands that
 * menu to a new GameStateInGame built from the stored event and replay data. Activate must run
 * before that second Tick, since Tick uses the menu it creates.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateMenu2Loading : GameStates.State
{
	GameEvent m_GameEvent;
	GameStateInGame.ReplayData m_ReplayData;

	MenuBase m_MenuBase = null;
	
	int m_TicksToLoading;
	
	public GameStateMenu2Loading(GameEvent gameEvent, GameStateInGame.ReplayData replayData)
		: base()
	{
		m_GameEvent = gameEvent;
		m_ReplayData = replayData;

		m_TicksToLoading = 2;
	}
	
	public override void Tick(float stepTimeSec)
	{
		if (m_TicksToLoading > 0)
		{
			m_TicksToLoading--;
	
			if (m_TicksToLoading == 0)
			{
				// The menu passes to the in-game state, so Deactivate only drops the reference and
				// does not destroy it.
				m_MenuBase.DestroyNotRenderStuff();
				GameStates.GetInstance().SwitchTo(new GameStateInGame(m_GameEvent, m_MenuBase, m_ReplayData, false));
				m_MenuBase = null;
			}
		}
	}
	
	public override void Activate()
	{
		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(145), false, 0.1f, 6f, false, 1f, false, GuiSounds.E_Sound.guiClick));


		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons, null, 1f);
		
		MusicController.GetInstance().StopMusic(true);
		
		if (AdsManager.GetInstance() != null)
		{
			AdsManager.GetInstance().ForceHideAd();
		}
	}
	
	public override void Deactivate()
	{
		m_MenuBase = null;
	}	
}
