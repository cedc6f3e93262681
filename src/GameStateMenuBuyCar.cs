/*
 * Lets the player browse the cars from CarsBasicData with previous and next buttons, see each
 * car's category and stats, and buy the car shown. The constructor loads the list and builds the
 * stats for index 0. Each selection change rebuilds m_CarStatsInfo from the base physics and a
 * fully upgraded build. All drawing and input happen in OnMyGUI. Buying spends the price, adds and
 * selects the car, then runs the back button action.
 */
using UnityEngine;

public class GameStateMenuBuyCar : GameStates.State
{
	UserStatus m_UserStatus;
	GameStates.ButtonSpecs m_BackButton;
	MenuStatusBar m_StatusBar;
	
	int m_SelectedCarIndex;
	CarStatsInfo2 m_CarStatsInfo;
	MenuButtonsPos m_ButtonsPos;
	
	// Structures detected at init
	//
	System.Collections.Generic.List<CarsBasicData.CarData> m_CarsDatas = new System.Collections.Generic.List<CarsBasicData.CarData>();
	
	public
	GameStateMenuBuyCar(UserStatus userStatus, GameStates.ButtonSpecs backButton)
	{
		m_UserStatus = userStatus;
		m_BackButton = backButton;
		m_StatusBar = new MenuStatusBar(userStatus);
		m_ButtonsPos = new MenuButtonsPos(0.01f, 0.01f, 4, 4);
		// Must come before OnCarSelectionChange, which reads entry 0, so the list needs at least
		// one car.
		m_CarsDatas = CarsBasicData.GetInstance().GetDatas();
		
		OnCarSelectionChange();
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
		m_StatusBar.OnMyGUI();
		OnGuiNextPrevCarButtons();
		OnGuiBuyButton();
		OnGuiBackButton();

		Rect rect = m_ButtonsPos.GetButtonRect(1, 1);
		Rect rect2 = m_ButtonsPos.GetButtonRect(2, 2);
		// The info area covers cells (1,1) through (2,2), the central 2 by 2 block.
		rect.width = rect2.xMax - rect.xMin;
		rect.height = rect2.yMax - rect.yMin;
		OnGuiCarInfo(rect, 20, m_CarStatsInfo);
	}
	
	override public
	void Deactivate()
	{

	}
	
	//---------------------------------------------------------------------
	
	void
	OnGuiNextPrevCarButtons()
	{
		Rect leftRect = m_ButtonsPos.GetButtonRect(0, 0);
		leftRect.width = 0.5f * leftRect.width;
		Rect rightRect = m_ButtonsPos.GetButtonRect(3, 0);
		rightRect.xMin += 0.5f * rightRect.width;

		// The arrows disable at the ends, keeping m_SelectedCarIndex within 0..Count-1.
		GUI.enabled = m_SelectedCarIndex > 0;
		if (GUI.Button(leftRect, "<")) {
			--m_SelectedCarIndex;
			OnCarSelectionChange();
		}

		GUI.enabled = m_SelectedCarIndex + 1 < m_CarsDatas.Count;
		if (GUI.Button(rightRect, ">")) {
			++m_SelectedCarIndex;
			OnCarSelectionChange();
		}
		GUI.enabled = true;
		
		Rect rect = new Rect(leftRect.xMax, leftRect.yMin, rightRect.xMin - leftRect.xMax, leftRect.height);
		GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
		labelStyle.alignment = TextAnchor.MiddleCenter;
		FontsManager.GetInstance().SetFontToStyle(0.7f * rect.height, labelStyle);
		GUI.Label(rect, m_CarsDatas[m_SelectedCarIndex].m_CarPhysics.GetBodyName(), labelStyle);
	}

	void
	OnGuiCarInfo(Rect rect, float height, CarStatsInfo2 carStats)
	{
		// Display car category first
		char cat = m_CarsDatas[m_SelectedCarIndex].m_CarFolder[0];
		int catIndex = 0;
		switch(cat) {
			case 'A':
			case 'B':
			case 'C': catIndex = cat - 'A'; break;
			case 'a':
			case 'b':
			case 'c': catIndex = cat - 'a'; break;
			
		default:	break;
		}
		GUI.Label(rect, "Car category: " + TextsDB.Get(50 + catIndex));
		// Leaves a two-line gap after the category.
		rect.y += 2*height;

		var infoTexts = carStats.GetInfoText();
		foreach(var infoText in infoTexts) {
			GUI.Label(rect, infoText);
			rect.y += height;
		}
	}

	void
	OnGuiBackButton()
	{
		// Only the back key is checked; no on-screen back button is drawn.
		if (InputWrapper.GetInstance().IsBackPressed()) {
			m_BackButton.m_ToExecute();
			return;
		}
	}

	void
	OnGuiBuyButton()
	{
		Rect buyRect = m_ButtonsPos.GetButtonRect(3, 3);
		// Buy is enabled only when the car is affordable and not already owned.
		GUI.enabled = m_CarsDatas[m_SelectedCarIndex].m_Price <= m_UserStatus.GetMoney() &&
					(m_UserStatus.HasCar(m_CarsDatas[m_SelectedCarIndex].m_CarFolder) == false);
		if (GUI.Button(buyRect, "BUY $" + m_CarsDatas[m_SelectedCarIndex].m_Price)) {
			m_UserStatus.ChangeMoney(-m_CarsDatas[m_SelectedCarIndex].m_Price);
			m_UserStatus.AddNewCarAndSelectIt(m_CarsDatas[m_SelectedCarIndex].m_CarFolder, new Color(0.9882353f, 0.83137256f, 0.28627452f, 1.0f));
			// Leaves through the caller's back action right after buying.
			m_BackButton.m_ToExecute();
		}
		GUI.enabled = true;
	}

	void
	OnCarSelectionChange()
	{
		// Each upgrade level is the last index of its list, so the stats compare the base car with
		// a fully upgraded one. Each of the three lists needs at least one entry.
		CarPhysicsCreator.IniConfig iniConfig = new CarPhysicsCreator.IniConfig(m_CarsDatas[m_SelectedCarIndex].m_CarFolder, 
			m_CarsDatas[m_SelectedCarIndex].m_Upgrades[0].Count - 1, 
			m_CarsDatas[m_SelectedCarIndex].m_Upgrades[1].Count - 1, 
			m_CarsDatas[m_SelectedCarIndex].m_Upgrades[2].Count - 1, Color.red);
		
		CarPhysics car_upgd = CarPhysicsCreator.CreateCarPhysics(iniConfig);
		m_CarStatsInfo = new CarStatsInfo2(m_CarsDatas[m_SelectedCarIndex].m_CarPhysics, car_upgd);
	}
}
