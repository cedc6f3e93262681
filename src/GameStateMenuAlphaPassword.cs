/*
 * Shows a password screen drawn with immediate-mode GUI on a 4 by 4 cell grid. A title runs across
 * the top row, a label and a text field sit on the third row, and a button checks the entry
 * against m_Data. A match calls SetAlphaBuildPasswordOk on the user status. Tick and Deactivate do
 * nothing.
 */
using UnityEngine;

public class GameStateMenuAlphaPassword : GameStates.State
{
	UserStatus m_UserStatus;
	MenuButtonsPos m_ButtonsPos;

	string m_PasswordSelection = string.Empty;

	/// <summary>
	/// Accepted entries. The comparison is exact and case-sensitive.
	/// </summary>
	string[] m_Data = new string[]{"PASSWORD_01", "PASSWORD_02", "PASSWORD_03", "PASSWORD_04", "PASSWORD_05",
	                                                      "PASSWORD_06", "PASSWORD_07", "PASSWORD_08", "PASSWORD_09", "PASSWORD_10",
	                                                      "PASSWORD_11", "PASSWORD_12", "PASSWORD_13", "PASSWORD_14", "PASSWORD_15",
	                                                      "PASSWORD_16", "PASSWORD_17", "PASSWORD_18", "PASSWORD_19", "PASSWORD_20", "PASSWORD_21"};

	public
	GameStateMenuAlphaPassword(UserStatus userStatus)
	{
		m_UserStatus = userStatus;
		// Grid with 0.01 margins and 4 by 4 cells. GetButtonRect is used below as column, then
		// row.
		m_ButtonsPos = new MenuButtonsPos(0.01f, 0.01f, 4, 4);
	}

	//---------------------------------------------------------------------

	//=============================
	// GameStates.State interface
	//=============================

	override public
	void Tick(float stepTimeSec)
	{

	}

	override public
	void OnMyGUI()
	{
		Rect buttonRect = m_ButtonsPos.GetButtonRect(0, 0);
		// The title spans from the middle of the first cell to the middle of the last cell in the
		// top row.
		buttonRect.width = 0.5f * buttonRect.width;
		Rect buttonRect1 = m_ButtonsPos.GetButtonRect(3, 0);
		buttonRect1.xMin += 0.5f * buttonRect1.width;
		Rect buttonRect2 = new Rect(buttonRect.xMax, buttonRect.yMin, buttonRect1.xMin - buttonRect.xMax, buttonRect.height);
		GUIStyle style = new GUIStyle(GUI.skin.label);
		style.alignment = TextAnchor.MiddleCenter;
		// Font sized to half the title strip height.
		FontsManager.GetInstance().SetFontToStyle(0.5f * buttonRect2.height, style);
		GUI.Label(buttonRect2, "TBR - Private alpha v3 testing", style);

		float customMult = 0.6f;
		buttonRect = m_ButtonsPos.GetButtonRect(1, 1);
		// The font is taken from the full cell height before the 0.6 shrink is applied.
		Font font = FontsManager.GetInstance().GetFont(0.4f * buttonRect.height);
		buttonRect.height *= customMult;
		style = new GUIStyle(GUI.skin.label);
		style.font = font;
		style.alignment = TextAnchor.MiddleRight;
		buttonRect = m_ButtonsPos.GetButtonRect(1, 2);
		buttonRect.height *= customMult;
		style = new GUIStyle(GUI.skin.label);
		style.font = font;
		style.alignment = TextAnchor.MiddleRight;
		GUI.Label(buttonRect, "Password:", style);

		buttonRect = m_ButtonsPos.GetButtonRect(2, 2);
		buttonRect.height *= customMult;
		style = new GUIStyle(GUI.skin.textField);
		style.font = font;
		style.alignment = TextAnchor.MiddleLeft;
		// The field's text is stored back every GUI pass so typing persists between frames. It is
		// capped at 20 characters.
		m_PasswordSelection = GUI.TextField(buttonRect, m_PasswordSelection, 20, style);

		buttonRect = m_ButtonsPos.GetButtonRect(2, 3);
		buttonRect.height *= customMult;
		if (GUI.Button(buttonRect, "Run the game")) {
			bool isCorrect = false;
			foreach(string element in m_Data)
			{
				if(element == m_PasswordSelection)
					isCorrect = true;
			}

			// A wrong entry does nothing, so the screen stays as it is.
			if(isCorrect == true)
			{
				m_UserStatus.SetAlphaBuildPasswordOk();
			}
		}

		// Leaves GUI enabled for anything drawn after this state.
		GUI.enabled = true;
	}

	override public
	void Deactivate()
	{
		
	}
}
