/*
 * Shows the four-item status strip at the bottom of the screen: car name, money, exp and online
 * status, at m_GOs indices 0 to 3. Activate derives the font from the strip height and creates a
 * text-plus-shadow couple for each item through Menu2Helper, so that helper must exist first. Tick
 * must be called regularly. It rebuilds everything when the selected car changes and otherwise
 * only rewrites the money and online texts when they differ from what is shown. After Destroy,
 * m_GOs is null, so OnChange must run before the next Tick.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Menu2StatusBar - status part of two-part menu gui
/// Displays current event exp, current online status, gold+selected car type
/// </summary>
public class Menu2StatusBar
{

	/// <summary>
	/// Example: an 800 px screen gives a 48 px strip and a font height of 0.7*48 = 33.6, raised to
	/// ScreenInfo's minimum if that is smaller.
	/// </summary>
	public const float						c_StatusBarHeight01 = 0.06f;

	UserStatus								m_UserStatus;
	CarPhysicsCreator.IniConfig				m_SelectedCarCheck;
	string									m_SelectedCarName;

	List<GameObjectCouple>					m_GOs;

	Font									m_Font;
	Vector2									m_FontScale;
	float									m_FontHeight;
	string									m_PrevOnlineStatus = string.Empty;
	int										m_DisplayedMoney = -1;//sometimes user status lies about money amount... so always update money display

	public Menu2StatusBar(UserStatus userStatus)
	{
		m_UserStatus = userStatus;
		OnChange();
	}
	
	public void Tick()
	{
		// The whole strip is recreated, because the car name is only set in Activate.
		if (m_SelectedCarCheck != m_UserStatus.GetSelectedCar())
		{
			OnChange();
		}

		if (m_DisplayedMoney != m_UserStatus.GetMoney())
		{
			m_DisplayedMoney = m_UserStatus.GetMoney();
			string txt = m_UserStatus.GetMoneyString();			
			// The text and its shadow are both updated so they stay identical.
			m_GOs[1].m_ObjA.guiText.text = txt;
			m_GOs[1].m_ObjB.guiText.text = txt;
		}

		Color txtCol;
		string onlineStatus = OnlineUserStatusHolder.GetInstance().GetOnlineStatusInfo(out txtCol);

		if (onlineStatus != m_PrevOnlineStatus)
		{
			m_PrevOnlineStatus = onlineStatus;
			// Only the main text gets the status colour. The shadow keeps its black.
			m_GOs[3].m_ObjA.guiText.text = onlineStatus;
			m_GOs[3].m_ObjA.guiText.material.color = txtCol;
			m_GOs[3].m_ObjB.guiText.text = onlineStatus;
		}
	}

	/// <summary>
	/// Enlarges the exp text and turns it red, or restores the normal size and colour. The vertical
	/// shift of 0.15 font height is added to the current position, so a true call followed by a
	/// false call brings the text back, while two calls with the same flag move it twice.
	/// </summary>
	public void SetPropertiesOfEXP(bool useRedHighLighted)
	{
		Color txtCol;
		float scaleMul;
		float vertOffset = m_FontHeight * 0.15f/Screen.height;
		if (useRedHighLighted)
		{
			txtCol = Menu2Colors.Error();
			scaleMul = 1.3f;
		}
		else
		{
			txtCol = Menu2Colors.Exp();
			scaleMul = 1.0f;
			vertOffset = -vertOffset;
		}

		m_GOs[2].m_ObjA.guiText.transform.localScale = scaleMul * m_FontScale;
		m_GOs[2].m_ObjA.guiText.material.color = txtCol;

		m_GOs[2].m_ObjB.guiText.transform.localScale = scaleMul * m_FontScale;

		//update offset
		Vector3 pos = m_GOs[2].m_ObjA.guiText.transform.position;
		pos.y += vertOffset;
		m_GOs[2].m_ObjA.guiText.transform.position = pos;

		pos = m_GOs[2].m_ObjB.guiText.transform.position;
		pos.y += vertOffset;
		m_GOs[2].m_ObjB.guiText.transform.position = pos;
	}

	public Font GetUsedFont(out Vector2 fontScale, out float fontHeight)
	{
		fontScale = m_FontScale;
		fontHeight = m_FontHeight;
		return m_Font;
	}

	public void OnChange()
	{
		m_SelectedCarCheck = m_UserStatus.GetSelectedCar();
		m_SelectedCarName = m_UserStatus.GetSelectedCarName();

		//recreate
		Destroy();
		Activate();
	}

	#region Helpers

	void Activate()
	{
		m_GOs = new List<GameObjectCouple>(4);

		float statusBarHeight = c_StatusBarHeight01 * Screen.height;
		m_FontHeight = 0.7f * statusBarHeight;
		if (m_FontHeight < ScreenInfo.GetFontMinPixelSize())
			m_FontHeight =  ScreenInfo.GetFontMinPixelSize();
		m_Font = FontsManager.GetInstance().GetFont(m_FontHeight, out m_FontScale);

		// The items are 0.111 apart, centred on 0.5 at x = 0.333, 0.444, 0.556 and 0.667. A y of
		// 0.94 from the top places them in the bottom 0.06 strip.
		float xSpacingOrig = 0.22222222f/2.0f;
		float xSpacing = xSpacingOrig/2.0f;
		float curX = 0.5f-xSpacing*3.0f;

		for (int i = 0; i < 4; ++i)
		{
			string text = string.Empty;
			Color col = Color.black;
			switch (i)
			{
			case 0: text = m_SelectedCarName;
					col = Menu2Colors.CarName();
					break;
			case 1: m_DisplayedMoney = m_UserStatus.GetMoney();
					text = m_UserStatus.GetMoneyString();
					col = Menu2Colors.Money();
					break;
			case 2: text = m_UserStatus.GetExpString();
					col = Menu2Colors.Exp();
					break;
			case 3: text = OnlineUserStatusHolder.GetInstance().GetOnlineStatusInfo(out col);
					m_PrevOnlineStatus = text;
					break;
			}

			GameObjectCouple statusTxt = Menu2Helper.GetInstance().CreateText(text, col, m_Font, m_FontScale, m_FontHeight, TextAlignment.Center, TextAnchor.UpperCenter, new Vector3(curX, 0.94f, -50.0f));
			curX += xSpacingOrig;
			m_GOs.Add(statusTxt);
		}
	}

	/// <summary>
	/// Safe to call repeatedly, because the list is cleared to null after the first call.
	/// </summary>
	public void Destroy()
	{
		if (null != m_GOs)
		{
			foreach (GameObjectCouple guiObject in m_GOs)
			{
				GameObjectCouple.Destroy(guiObject);
			}

			m_GOs = null;
		}
	}

	#endregion // Helpers
}
