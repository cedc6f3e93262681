/*
 * Keeps the player on a waiting screen while a purchase started by the shop completes. Each Tick
 * polls the PurchaseNotification and reacts only to state changes. inProgress shows a message.
 * Done and Failed call m_BackAction, as the back key does; the shop supplies that action to switch
 * back to itself.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2WaitingForPurchase : GameStates.State
{
	UserStatus m_UserStatus;
	Action m_BackAction;
	AppBillingAndroid.PurchaseNotification m_Notification;
	/// <summary>
	/// Last notification state acted on. Activate resets it to undefined.
	/// </summary>
	AppBillingAndroid.PurchaseNotification.E_State m_CurState;

	// IAP structs
	//
	AppBillingAndroid.E_UserState m_BillingState;
	List<AppBillingAndroid.SkuItem> m_SkuItems;

	// GUI
	//
	MenuBase m_MenuBase;
	Menu2StatusBar m_StatusBar;
	GameObjectCouple m_InfoText;

	public
	GameStateMenu2WaitingForPurchase(UserStatus userStatus, Action backAction, AppBillingAndroid.PurchaseNotification notification)
	{
		m_UserStatus = userStatus;
		m_BackAction = backAction;
		m_Notification = notification;
	}

	//---------------------------------------------------------------------

	//=============================
	// GameStates.State interface
	//=============================

	override public
	void Tick(float stepTimeSec)
	{
		if (InputWrapper.GetInstance().IsBackPressed()) {
			m_BackAction();
			return;
		}

		m_StatusBar.Tick();

		// The result is discarded; no button leads anywhere from this screen.
		m_MenuBase.GetPressedButton();

		UpdateStatusInfo();
	}

	override public
	void Activate()
	{
		// Makes the first UpdateStatusInfo treat the current notification state as new.
		m_CurState = AppBillingAndroid.PurchaseNotification.E_State.undefined;

		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(103), false, 0.15f, 7, false, 1, false, GuiSounds.E_Sound.guiClick));

		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);
		m_StatusBar = new Menu2StatusBar(m_UserStatus);
	}

	override public
	void Deactivate()
	{
		m_MenuBase.Destroy();
		m_MenuBase = null;

		m_StatusBar.Destroy();
		m_StatusBar = null;

		GameObjectCouple.Destroy(ref m_InfoText);
	}

	//---------------------------------------------------------------------

	void
	UpdateStatusInfo()
	{
		var state = m_Notification.GetState();
		if (state != m_CurState) {
			m_CurState = state;

			switch (m_CurState) {
			// Done and Failed both leave. The shop's own billing polling and money check decide
			// what happens next.
			case AppBillingAndroid.PurchaseNotification.E_State.Done:
				m_BackAction();
				break;
			case AppBillingAndroid.PurchaseNotification.E_State.inProgress:
				SetInfoText(TextsDB.Get(182), Menu2Colors.ButtonDefault());
				break;
			case AppBillingAndroid.PurchaseNotification.E_State.Failed:
				m_BackAction();
				break;
			}
		}
	}

	//---------------------------------------------------------------------

	void
	SetInfoText(string intoTxt, Color color)
	{
		// Destroys the previous text first, so at most one exists. Null only clears it.
		GameObjectCouple.Destroy(ref m_InfoText);

		if (intoTxt != null) {
			Vector2 symbol12;
			float symbol12Height;
			Font usedFont = m_StatusBar.GetUsedFont(out symbol12, out symbol12Height);

			Vector3 pos = new Vector3(0.5f, 0.87f, 0);
			m_InfoText = Menu2Helper.GetInstance().CreateText(intoTxt, color, usedFont, symbol12, symbol12Height, TextAlignment.Center, TextAnchor.MiddleCenter, pos);
		}
	}
}
