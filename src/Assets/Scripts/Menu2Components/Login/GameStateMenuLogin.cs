/*
 * Runs a login screen: IMGUI text fields collect a user name and password, each GUI pass filters
 * the typed characters and checks their lengths, and Tick enables the first side button only while
 * that check passes. Pressing it hashes the password and starts online validation, which Tick
 * polls until it leaves InProgress. Success saves the credentials, marks the user validated online
 * and calls the login callback; failure stores an error text id. UpdateErrorInfoAndLoginState
 * turns the pending, input or connection state into at most one error text object. Side button 1
 * or the back key calls the back callback.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateMenu2Login : GameStates.State
{
	UserStatus m_UserStatus;
	System.Action m_OnLoginAction;
	System.Action m_OnBackAction;
	OnlineSystems.I_ValidateUserResult m_ValidateUserResult = null;
	MenuBase m_MenuBase = null;
	Font m_Font = null;
	float m_FontHeight;

	Font m_FontSmall;
	Vector2 m_FontSmallScale;
	float m_FontSmallLineHeight;

	GameObjectsHolder m_GoHolder = null;
	GameObjectCouple m_GoErrorText = null;
	/// <summary>
	/// Text id of the error object now on screen; 0 means none is shown.
	/// </summary>
	int m_PrevCreatedLoginError = 0;

	string m_UserName = string.Empty;
	string m_PasswordSelection = string.Empty;

	/// <summary>
	/// Both hold TextsDB ids, and 0 means no error.
	/// </summary>
	int m_LoginInputError;
	int m_LoginConnectionError;

	string m_PasswordMD5 = string.Empty;


	const float c_InfoTextsX = 0.4f; // in screen 0.0 .. 1.0
	const float c_EditBoxesX = 0.46f; // in screen 0.0 .. 1.0
	const float c_PosPlayerName = 0.49f; // in screen 0.0 .. 1.0
	const float c_PosPassword = 0.65f; // in screen 0.0 .. 1.0

	
	public GameStateMenu2Login(UserStatus userStatus, System.Action onLoginAction, System.Action onBackAction)
		: base()
	{
		m_UserStatus = userStatus;
		m_OnLoginAction = onLoginAction;
		m_OnBackAction = onBackAction;
	
		bool nameLocked;
		// Loads the saved name and hash; the password field itself starts empty.
		m_UserStatus.GetUserNamePassword(out m_UserName, out m_PasswordMD5, out nameLocked);
	}	
	
	public override void Tick(float stepTimeSec)
	{
		UpdateErrorInfoAndLoginState();
		m_MenuBase.EnableSideButton(0, 0 == m_LoginInputError);

		MenuBase.E_ButtonType btnType = MenuBase.E_ButtonType.Side;
		int pressed = m_MenuBase.GetPressedButton(out btnType);
		if (btnType == MenuBase.E_ButtonType.Side)
		{
			if (pressed == 0)
			{
				// Only the name loses trailing spaces; the password is hashed exactly as typed.
				m_PasswordMD5 = UserStatus.GetMD5(m_PasswordSelection);
				m_UserName = CutSpacesAtTheEnd(m_UserName);
				m_ValidateUserResult = OnlineSystems.GetInstance().ValidateUser(m_UserName, m_PasswordMD5);
			}
			else if (pressed == 1)
			{
				m_OnBackAction();
				return;
			}
		}
		
		if (m_ValidateUserResult != null && m_ValidateUserResult.GetState() != OnlineSystems.E_StateValidateUser.InProgress)
		{
			switch(m_ValidateUserResult.GetState())
			{
			case OnlineSystems.E_StateValidateUser.NewUserCreated:
			case OnlineSystems.E_StateValidateUser.Validated:
				// Returning here skips clearing m_ValidateUserResult, because the callback leaves
				// this screen.
				m_UserStatus.SetUserNamePassword(true, m_UserName, m_PasswordMD5);
				m_UserStatus.DoSave();
				OnlineUserStatusHolder.GetInstance().ValidatedOnline();
				m_OnLoginAction();
				return;
			case OnlineSystems.E_StateValidateUser.Failed:
					m_LoginConnectionError = 133;
				break;
			default:
				m_LoginConnectionError = 132;
				break;
			}
			// Clearing the result turns the fields back on in OnMyGUI and lets the stored
			// connection error show.
			m_ValidateUserResult = null;
		}
		
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			m_OnBackAction();
			return;
		}
	}

	public override void Activate()
	{
		m_GoHolder = new GameObjectsHolder(16);
		float sizePixels = Screen.height * 0.06f;

		m_Font = FontsManager.GetInstance().GetFont(sizePixels, out m_FontHeight);
		
		// The small font is 70% of the main size but never below the minimum; at a height of 720
		// that gives 43.2 and 30.24 pixels.
		m_FontSmallLineHeight = 0.7f * sizePixels;
		if (m_FontSmallLineHeight < ScreenInfo.GetFontMinPixelSize())
		{
			m_FontSmallLineHeight = ScreenInfo.GetFontMinPixelSize();
		}
		
		m_FontSmall = FontsManager.GetInstance().GetFont(m_FontSmallLineHeight, out m_FontSmallScale);

		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(3);
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(139), false, 0.8f, 4f, true, 1f, false, GuiSounds.E_Sound.guiClick));
		sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(102), true, 0.8f, 4f, true, 1f, false, GuiSounds.E_Sound.guiClick));
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(136), false, 0.2f, 7f, false, 1f, false, GuiSounds.E_Sound.guiClick));



		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons, null, 1f);

		// PlayerName
		Vector3 pos = new Vector3(c_InfoTextsX, c_PosPlayerName, 0f);
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateTextNoScale(TextsDB.Get(137), Menu2Colors.ButtonDefault(), m_Font, TextAlignment.Right, TextAnchor.MiddleRight, pos));

		// Password
		pos = new Vector3(c_InfoTextsX, c_PosPassword, 0f);
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateTextNoScale(TextsDB.Get(138), Menu2Colors.ButtonDefault(), m_Font, TextAlignment.Right, TextAnchor.MiddleRight, pos));
	}
	
	public override void Deactivate()
	{
		// Unlike the loading state, this state owns its menu and destroys it.
		m_MenuBase.Destroy();
		m_MenuBase = null;
		
		GameObjectsHolder.Destroy(ref m_GoHolder);

		DestroyGoErrorText();
	}		

	void DestroyGoErrorText()
	{
		GameObjectCouple.Destroy(ref m_GoErrorText);
	}

	public void UpdateErrorInfoAndLoginState()
	{
		// The order of checks sets priority: a pending request shows text 131 in the default
		// color, then an input error, then a connection error. A new input error also wipes the
		// connection error, so it does not come back once the input is valid.
		int errorText = 0;
		Color color = Menu2Colors.Error();
		if (m_ValidateUserResult != null)
		{
			errorText = 131;
			color = Menu2Colors.ButtonDefault();
		}
		else if (m_LoginInputError != 0)
		{
			errorText = m_LoginInputError;
			m_LoginConnectionError = 0;
		}
		else
		{
			errorText = m_LoginConnectionError;
		}

		// The text object is rebuilt only when the id changes, not on every Tick.
		if (m_PrevCreatedLoginError != errorText)
		{
			DestroyGoErrorText();
			
			if (errorText != 0)
			{
				Vector3 pos = new Vector3(0.5f, 0.8f, 0f);
				m_GoErrorText = Menu2Helper.GetInstance().CreateText(TextsDB.Get(errorText), color, m_FontSmall,
				                                                         m_FontSmallScale, m_FontSmallLineHeight, TextAlignment.Center, TextAnchor.MiddleCenter, pos);
			}	
			
			m_PrevCreatedLoginError = errorText;
		}
	}
	
	public override void OnMyGUI()
	{
		float w = Screen.width;
		float h = Screen.height;
		
		// The fields are disabled while a validation request is pending.
		GUI.enabled = (m_ValidateUserResult == null);
		// txtInput 1
		Rect rect;
		rect = new Rect(c_EditBoxesX * w, 0.423f * h, w * 0.2f, m_FontHeight * 1.7f);
		GUIStyle style;
		style = new GUIStyle(GUI.skin.textField);
		style.font = m_Font;
		style.alignment = TextAnchor.LowerLeft;
		m_UserName = GUI.TextField(rect, m_UserName, 14, style);
		// The filter runs after every GUI pass, so each newly typed character is checked once.
		m_UserName = ValidateUserInputOnTyping(m_UserName);

		// txtInput 2
		rect = new Rect(c_EditBoxesX * w, 0.58299994f * h, w * 0.2f, m_FontHeight * 1.7f);
		style = new GUIStyle(GUI.skin.textField);
		style.font = m_Font;
		style.alignment = TextAnchor.LowerLeft;

		m_PasswordSelection = GUI.TextField(rect, m_PasswordSelection, 20, style);
		m_PasswordSelection = ValidateUserInputOnTyping(m_PasswordSelection);

		// ErrorData validation
		m_LoginInputError = VerifyUsernameAndPassword();
	}	

	string ValidateUserInputOnTyping(string inputData)
	{
		// A leading space clears the whole field rather than just that space.
		if (inputData.Length > 0 && inputData[0] == ' ')
		{
			inputData = string.Empty;
		}
		
		if (inputData.Length > 0)
		{
			char lastChar = inputData[inputData.Length-1];
			// Only the last character is examined. lastWasException stays true unless that
			// character is '-' or a space, and then it is removed, so "abc!" becomes "abc" and
			// "ab-" is kept.
			if (!(lastChar >= 'a' && lastChar <= 'z' || lastChar >= 'A' && lastChar <= 'Z' || lastChar >= '0' && lastChar <= '9'))
			{
				char[] exceptions = { '-', ' ' };
				bool lastWasException = true;
				foreach (char c in exceptions)
				{
					if (c == lastChar)
					{
						lastWasException = false;
						break;
					}
				}
				
				if (lastWasException)
				{
					inputData = inputData.Remove(inputData.Length-1, 1);
				}
			}
		}

		return inputData;
	}

	string CutSpacesAtTheEnd(string inputData)
	{
		char[] space = {' '};
		// Only spaces are trimmed, not other whitespace.
		return inputData.TrimEnd(space);
	}

	int VerifyUsernameAndPassword()
	{
		string tmp = CutSpacesAtTheEnd(m_UserName);
		// Lengths count after trailing spaces are trimmed, so "ab   " has length 2 and returns
		// 134. The name is checked first, so its error wins over the password's.
		if (tmp.Length < 5)
		{
			return 134;
		}

		tmp = CutSpacesAtTheEnd(m_PasswordSelection);
		if (tmp.Length < 5)
		{
			return 135;
		}

		return 0;
	}
}
