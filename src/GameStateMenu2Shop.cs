/*
 * Runs the in-app purchase shop. Activate builds the side buttons and the status bar. From then on
 * CheckIAPStatus turns each change in the billing user state into an info text or, once the state
 * is ready, into one side button per found SKU. Each SKU button gets id 10 plus its index in
 * m_SkuItems, so Tick maps a press straight back to a product. Tick then hands control to a
 * waiting state whose back action switches back to this same shop instance. When given a money
 * target, the shop leaves through m_BackAction once the balance reaches it, and it lists only coin
 * packs that cover the shortfall.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2Shop : GameStates.State
{
	UserStatus m_UserStatus;
	Action m_BackAction;
	/// <summary>
	/// Money total the caller needs. Zero means the shop was opened freely: the remove-ads item is
	/// shown and Tick never leaves on its own.
	/// </summary>
	int m_NeedTotalMoney;
	/// <summary>
	/// Text id added to the end of the shortfall message, giving the reason more money is needed.
	/// </summary>
	int m_ReasonMoreMoneyNeededtextId; //TxtsBasic.cs

	// IAP structs
	//
	AppBillingAndroid.E_UserState m_BillingState;
	/// <summary>
	/// Filled from the billing service when its state turns ready. A button id minus 10 indexes
	/// into this list.
	/// </summary>
	List<AppBillingAndroid.SkuItem> m_SkuItems;

	// GUI
	//
	MenuBase m_MenuBase;
	Menu2StatusBar m_StatusBar;
	GameObjectsHolder m_GoHolder;
	GameObjectCouple m_InfoText;

	// Constants
	//
	string[] m_LeftItems = new string[]{ "remove_ads" }; // This is now split into two lists based on size
	string[] m_RightItems = new string[]{ "buy_money_5", "buy_money_4", "buy_money_3", "buy_money_2", "buy_money_1" };  // This is now split into two lists based on size
	/// <summary>
	/// Coin amount of the m_RightItems entry at the same index, used to hide packs smaller than the
	/// shortfall. Both arrays must stay the same length.
	/// </summary>
	int[] m_RightItemsMoneyValue = new int[]{ 100000, 40000, 20000, 10000, 4000 };

	/// <summary>
	/// Both trailing parameters default to 0, which opens the plain shop with no target and no
	/// shortfall message.
	/// </summary>
	public
	GameStateMenu2Shop(UserStatus userStatus, Action backAction, int needTotalMoney = 0, int reasonMoreMoneyNeededtextId = 0)
	{
		m_UserStatus = userStatus;
		m_BackAction = backAction;
		m_NeedTotalMoney = needTotalMoney;
		m_ReasonMoreMoneyNeededtextId = reasonMoreMoneyNeededtextId;
	}

	//---------------------------------------------------------------------

	//=============================
	// GameStates.State interface
	//=============================

	override public
	void Tick(float stepTimeSec)
	{
		// Only applies with a target. For example, a need of 5000 with 5000 held leaves on the
		// next Tick.
		if (m_NeedTotalMoney > 0 && m_NeedTotalMoney <= m_UserStatus.GetMoney()) { // We have enough money, just return
			m_BackAction();
			return;
		}

		if (InputWrapper.GetInstance().IsBackPressed()) {
			m_BackAction();
			return;
		}

		m_StatusBar.Tick();
		// Polled every frame because the billing state can change between frames. CheckIAPStatus
		// acts only on transitions.
		CheckIAPStatus();

		int pressedButton = m_MenuBase.GetPressedButton();
		// Button 0 is the back side button created in Activate.
		switch (pressedButton) {
		case 0:
			m_BackAction();
			return;
		}

		// SKU buttons were made with id 10 + index, so button 12 buys m_SkuItems[2]. Ids below 10
		// give a negative index and fall through.
		int skuIndex = pressedButton - 10;
		if (skuIndex >= 0  &&  skuIndex < m_SkuItems.Count) {
			m_MenuBase.ResetMousePos();
			AppBillingAndroid.PurchaseNotification notification = AppBillingAndroid.GetInstance().PurchaseProduct(m_SkuItems[skuIndex].m_ProductId);
			// The waiting state's back action switches to this same instance, so the target money
			// and reason text survive the purchase round trip.
			GetGameStates().SwitchTo(new GameStateMenu2WaitingForPurchase(m_UserStatus, () => GetGameStates().SwitchTo(this), notification));
			return;
		}

		// DEBUG
		//
		if (main.AllowDebugOptions()) {
			// Debug key. Deactivate then Activate resets m_BillingState to undefined, so the
			// CheckIAPStatus inside Activate sees a change and re-reads the SKU list.
			if (Input.GetKeyDown("c")) {
				// Consuming NON actionable purchases
				AppBillingAndroid.GetInstance().DBGTryConsumeNONActionablePurchase();
				// Now not really nice hack how to re-read actionable purchases (has to be done after the consume NON ACTIONABLE purchase)
				Deactivate();
				Activate();
			}
		}
	}

	override public
	void Activate()
	{
		// Reset so that the CheckIAPStatus call below treats the current billing state as new and
		// builds its text or buttons on every activation.
		m_BillingState = AppBillingAndroid.E_UserState.undefined;

		m_GoHolder = new GameObjectsHolder(16);

		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		// Back button with id 0, handled in Tick.
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, 0.85f, 4, true, 1, false, GuiSounds.E_Sound.guiClick));
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(103), false, 0.15f, 7, false, 1, false, GuiSounds.E_Sound.guiClick));

		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);
		m_StatusBar = new Menu2StatusBar(m_UserStatus);

		// Turned on while the shop is active and off again in Deactivate.
		AppBillingAndroid.GetInstance().SetFrequentConnectionTest(true);
		CheckIAPStatus();

		// Hides any ad at once if remove_ads is already owned.
		if (AppBillingAndroid.GetInstance().IsSkuPurchased("remove_ads")) {
			AdsManager.GetInstance().ForceHideAd();
		}
	}

	override public
	void Deactivate()
	{
		AppBillingAndroid.GetInstance().SetFrequentConnectionTest(false);

		m_MenuBase.Destroy();
		m_MenuBase = null;

		m_StatusBar.Destroy();
		m_StatusBar = null;

		// Also destroys the shortfall texts and any info text that CheckIAPStatus created.
		GameObjectsHolder.Destroy(ref m_GoHolder);
		GameObjectCouple.Destroy(ref m_InfoText);
	}

	//---------------------------------------------------------------------

	void
	CheckIAPStatus()
	{
		AppBillingAndroid.E_UserState billingState = AppBillingAndroid.GetInstance().GetUserState();
		// Nothing is created while the state stays the same, so texts and buttons are built once
		// per transition rather than every frame.
		if (billingState != m_BillingState) {
			m_BillingState = billingState;
			switch (m_BillingState) {
				case AppBillingAndroid.E_UserState.noInternetConnection: {
					SetInfoText(TextsDB.Get(183), Menu2Colors.OnlineError());
					break;
				}

				case AppBillingAndroid.E_UserState.initialization: {
					SetInfoText(TextsDB.Get(131), Menu2Colors.OnlineConnecting());
					break;
				}

				case AppBillingAndroid.E_UserState.notAvailable: {
					// Remove some part of unneccessary error message
					string error_msg = AppBillingAndroid.GetInstance().GetErrorMsg();
					// Cuts at the first '(' after position 0. For example, "Billing unavailable
					// (code 3)" becomes "Billing unavailable ". A message that starts with '(' or
					// has none is kept whole.
					int idx = error_msg.IndexOf("(");
					if (idx > 0) {
						error_msg = error_msg.Remove(idx);
					}
					SetInfoText(error_msg, Menu2Colors.Error());
					break;
				}

				case AppBillingAndroid.E_UserState.ready: {
					// Null only clears the info text.
					SetInfoText(null, Color.black);
					m_SkuItems = AppBillingAndroid.GetInstance().GetSkuItems();
					// The left column (remove-ads) appears only in the plain shop, stacked down
					// from y 0.6 in steps of 0.125.
					if (m_NeedTotalMoney == 0) {
						float y = 0.6f;
						foreach (string sku in m_LeftItems) {
							int notifierIndex;
							AppBillingAndroid.SkuItem skuItem = FindSkuItem(sku, out notifierIndex);
							if (skuItem != null) {
								// The price is the button label and the product name goes to the
								// border text. The owned flag is passed through to the button.
								MenuBase.SideButton sideBttn = new MenuBase.SideButton(10 + notifierIndex, skuItem.m_Price, true, y, 6, true, 1, skuItem.m_Owned, GuiSounds.E_Sound.guiClick);
								sideBttn.m_BorderAllignedTxt = skuItem.m_Name;
								m_MenuBase.AddSideButton(sideBttn);
								y -= 0.125f;
							}
						}
					}

					//Add the exact purchase if needed
					float rightItemY = 0.85f;
					// The shortfall. A need of 12000 with 5000 held gives 7000, so the 4000 pack
					// is skipped. With no target the value is zero or negative, so every found
					// pack passes.
					int m_NeedTotalMoreMoney = m_NeedTotalMoney - m_UserStatus.GetMoney();
					for(int i = 0; i < m_RightItems.Length; i++)
					{
						string sku = m_RightItems[i];
						int notifierIndex;
						AppBillingAndroid.SkuItem skuItem = FindSkuItem(sku, out notifierIndex);
						if (skuItem != null  &&  m_RightItemsMoneyValue[i] >= m_NeedTotalMoreMoney) 
						{
							// The right column swaps roles: name on the button, price as border
							// text, stacking down from y 0.85.
							MenuBase.SideButton sideBttn = new MenuBase.SideButton(10 + notifierIndex, skuItem.m_Name, false, rightItemY, 6, true, 1, skuItem.m_Owned, GuiSounds.E_Sound.guiClick);
							sideBttn.m_BorderAllignedTxt = skuItem.m_Price;
							m_MenuBase.AddSideButton(sideBttn);
							rightItemY -= 0.125f;

						}
					}

					// Fill in the msg about missing money
					if (m_NeedTotalMoney > 0  &&  m_NeedTotalMoreMoney > 0) {
						float sideWidthPixels = m_MenuBase.GetSideButtonWidthPixels(6);
						Vector2 symbol12;
						float symbol12Height;
						Font usedFont = m_MenuBase.GetUsedFont(out symbol12, out symbol12Height);

						string txt = TextsDB.Get(190) + RegionSettings.GetInstance().ConvertToIngamePriceString(m_NeedTotalMoreMoney) + TextsDB.Get(191) + TextsDB.Get(m_ReasonMoreMoneyNeededtextId);
						// Half of the screen width not taken by one side-button column, as a
						// fraction. For example, width 1000 and side width 300 give x 0.35.
						float x = (ScreenInfo.width - sideWidthPixels) / (2 * ScreenInfo.width);
						float y = 0.45f;
						Vector3 pos = new Vector3(x, y, 0);
						m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(txt, Menu2Colors.ButtonDefault(), usedFont, symbol12, symbol12Height, TextAlignment.Center, TextAnchor.LowerCenter, pos));
						// The second line sits two font heights away, in normalised screen units.
						y += 2 * symbol12Height / ScreenInfo.height;
						pos = new Vector3(x, y, 0);
						m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(194), Menu2Colors.ButtonDefault(), usedFont, symbol12, symbol12Height, TextAlignment.Center, TextAnchor.LowerCenter, pos));
					}

					m_MenuBase.ResetMousePos();

					break;
				}
			}
		}
	}

	AppBillingAndroid.SkuItem
	FindSkuItem(string productId, out int index)
	{
		// Linear search by product id that also reports the item's position, which becomes the
		// button id offset. When nothing matches, null is returned and index equals the list
		// count.
		index = 0;
		foreach (AppBillingAndroid.SkuItem skuItem in m_SkuItems) {
			if (skuItem.m_ProductId == productId) {
				return skuItem;
			}
			++index;
		}
		return null;
	}
	//---------------------------------------------------------------------

	void
	SetInfoText(string intoTxt, Color color)
	{
		// The previous info text is always destroyed first, so at most one exists. A null string
		// just clears it.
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
