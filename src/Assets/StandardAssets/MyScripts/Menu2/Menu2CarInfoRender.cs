/*
 * Builds a menu state's car-info screen inside a central area defined by screen-border fractions.
 * The constructor filters the car list. DoRenderCarInfo fits a stats background to that area,
 * writes the stat rows, the name and optional price, prepares the car preview, and can lay out
 * three upgrade bars. Text and texture objects go into m_GoHolder, and each upgrade bar registers
 * a button with m_MenuBase. The preview is kept in fields and drawn on every OnMyGUI through
 * OnMyGUIRenderCar. m_StatusBar, m_MenuBase, m_GoHolder, the border fractions and, for upgrades,
 * m_SelectedUpgrades must be set before DoRenderCarInfo.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Renders CarInfo - selected car stats, name, preview image and upgrades.
/// </summary>
public partial class Menu2CarInfoRender : GameStates.State
{
	protected MenuBase					m_MenuBase;
	protected GameMode					m_GameMode;
	protected UserStatus				m_UserStatus;
	protected Menu2StatusBar			m_StatusBar;
	protected GameObjectsHolder			m_GoHolder;
	/// <summary>
	/// Private copy of the car list, shrunk by the constructor, so the shared data keeps all its
	/// cars.
	/// </summary>
	protected List<CarsBasicData.CarData>			m_CarsDatas;
	/// <summary>
	/// Holds the shadow, body and second body layer, in that order. It stays null until
	/// DoRenderCarInfo runs, and OnMyGUI draws nothing until then.
	/// </summary>
	protected List<Texture2D>			m_CarRenderTexture;
	protected Rect						m_CarRenderRect;
	protected Rect						m_CarShadowRenderRect;
	protected Color						m_CarRenderColor;
	protected int						m_ColoringTheme;
	/// <summary>
	/// Selected level per upgrade bar, indexed 0..2 as body, engine and tires in
	/// InitUpgradesRender.
	/// </summary>
	protected int[]						m_SelectedUpgrades;
	/// <summary>
	/// Shown as a total under the bars only when above zero.
	/// </summary>
	protected int						m_CostOfSelectedUpgrades;

	//like 0.12
	protected float						m_CentalAreaTopBorder01;
	/// <summary>
	/// The side border is applied to both the left and the right edge, so the area width is 1 - 2 *
	/// side border.
	/// </summary>
	protected float						m_CentalAreaBottomBorder01;
	protected float						m_CentalAreaSizedBorder01;

	protected Menu2CarInfoRender(GameMode gameMode, bool removeByNotEXPAccesibleCategory)
	{
		m_GameMode = gameMode;
		m_UserStatus = gameMode.GetUserStatus();
		// Cars are dropped when their price is 0. When removeByNotEXPAccesibleCategory is set,
		// cars are also dropped when the first event of their category needs more exp than the
		// user has. For example, an event limit of 500 with 300 user exp removes the car.
		m_CarsDatas = new List<CarsBasicData.CarData>(CarsBasicData.GetInstance().GetDatas());
		for (int i = 0; i < m_CarsDatas.Count; ++i)
		{
			if (0 == m_CarsDatas[i].m_Price)
			{//disable cars which have price 0 - editor only anyway for now until price is set properly
				// Decrementing i makes the next pass re-read the element that slid into this
				// index.
				m_CarsDatas.RemoveAt(i--);
				continue;
			}
			if (removeByNotEXPAccesibleCategory)
			{
				GameEventDef firstNewEvent = m_GameMode.GetEventsDB().GetFirstEventByCarCategory(m_CarsDatas[i].m_CarFolder[0]);
				int expLimit = firstNewEvent.m_ExpLimit;
				if (expLimit > gameMode.GetUserStatus().GetExp())
				{
					m_CarsDatas.RemoveAt(i--);
				}
			}
		}
	}

	protected void DoRenderCarInfo(CarPhysicsCreator.IniConfig selectedCar, CarPhysics carPhs, bool renderUpgrades = true)
	{
		float screenW = Screen.width;
		float screenH = Screen.height;

		// Example: a 1000x800 screen with side 0.1, top 0.12 and bottom 0.1 gives an area at
		// x=100, y=96, width 800 and height 0.78*800=624.
		Rect pixelInsetCenterArea = new Rect(m_CentalAreaSizedBorder01 * screenW,
												m_CentalAreaTopBorder01 * screenH,
												(1.0f - 2.0f * m_CentalAreaSizedBorder01) * screenW,
												(1.0f - m_CentalAreaTopBorder01 - m_CentalAreaBottomBorder01) * screenH);

		Vector2 fontScale;
		float fontHeight;
		Font font = m_StatusBar.GetUsedFont(out fontScale, out fontHeight);
		// ------------------------------------------------------------------
		// render car specs, just the text

		Vector2 statsBgSize_PresetForCalc = new Vector2(830, 326);
		// The stat text rectangle is given in the coordinates of an 830x326 design background. It
		// is scaled by ratio, so its relative place is kept at any resolution.
		Rect statsTxtRect_PresetForCalc = new Rect(39,11,672,202);
		// The background's top is moved up by 102/307 of the text height, and its height is scaled
		// from the real texture height by the same 307 reference.
		float conCaptionOffsetY = 102;
		const float conCaptionOffsetY_Orig = 307;
		Vector2 leftCaptionOffset = new Vector2(100, 126);

		Texture2D statsBgTex = Resources.Load("Textures/Menus/bg_big") as Texture2D;
		float statsTexPixW = statsBgTex.width;
		float statsTexPixH = statsBgTex.height;

		float statsKeepAspectRatio = statsBgSize_PresetForCalc.x / statsBgSize_PresetForCalc.y;
		float centerAreaAspectRatio = pixelInsetCenterArea.width / pixelInsetCenterArea.height;
		Rect pixelInsetCenterAreaNoBorder;
		// The area is letterboxed to the 830:326 ratio (about 2.546). For the 800x624 example
		// (ratio 1.28), the first branch keeps width 800, takes height 800/2.546≈314.2 and centres
		// it vertically.
		if (statsKeepAspectRatio > centerAreaAspectRatio)
		{//wider center area than background texture
			float pixelInsetCenterAreaNoBorderHeight  = pixelInsetCenterArea.width / statsKeepAspectRatio;
			pixelInsetCenterAreaNoBorder  = new Rect(pixelInsetCenterArea.x, pixelInsetCenterArea.y + 0.5f*(pixelInsetCenterArea.height-pixelInsetCenterAreaNoBorderHeight), pixelInsetCenterArea.width, pixelInsetCenterAreaNoBorderHeight);
		}
		else
		{//higher center area than background texture
			float pixelInsetCenterAreaNoBorderWidth  = pixelInsetCenterArea.height * statsKeepAspectRatio;
			pixelInsetCenterAreaNoBorder  = new Rect(pixelInsetCenterArea.x + 0.5f*(pixelInsetCenterArea.width-pixelInsetCenterAreaNoBorderWidth), pixelInsetCenterArea.y, pixelInsetCenterAreaNoBorderWidth, pixelInsetCenterArea.height);
		}

		//this way %-stats text rectangle is preserved
		Rect pixelInsetStatsTxtArea = new Rect(
				pixelInsetCenterAreaNoBorder.x + pixelInsetCenterAreaNoBorder.width * (statsTxtRect_PresetForCalc.x/statsBgSize_PresetForCalc.x),
				pixelInsetCenterAreaNoBorder.y + pixelInsetCenterAreaNoBorder.height * (statsTxtRect_PresetForCalc.y/statsBgSize_PresetForCalc.y),
				pixelInsetCenterAreaNoBorder.width * statsTxtRect_PresetForCalc.width/statsBgSize_PresetForCalc.x,
				pixelInsetCenterAreaNoBorder.height * statsTxtRect_PresetForCalc.height/statsBgSize_PresetForCalc.y);

		//this way background will be in wanted fixed position but may overlap borders - but stats texts will be kept where they should be
		Rect pixelInsetStatsBgArea = new Rect(pixelInsetStatsTxtArea.x,
				pixelInsetStatsTxtArea.y - conCaptionOffsetY*pixelInsetStatsTxtArea.height/conCaptionOffsetY_Orig,
				pixelInsetStatsTxtArea.width,
				pixelInsetStatsTxtArea.height * statsTexPixH/conCaptionOffsetY_Orig);

		// Positions here are top-down screen pixels, and CreateTexture flips them into GUITexture
		// space.
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(statsBgTex, pixelInsetStatsBgArea, new Color(0.5f, 0.5f, 0.5f, 0.5f), -40.0f));

		// Start of the first stat row, in 0..1 screen fractions with y measured from the top. It
		// is placed at texture-pixel offset (100,126) of the stretched background. Each row then
		// moves down by one font height.
		Vector3 statsBgPos = new Vector3(
										(pixelInsetStatsBgArea.x + pixelInsetStatsBgArea.width * (leftCaptionOffset.x/statsTexPixW))/screenW,
										(pixelInsetStatsBgArea.y + pixelInsetStatsBgArea.height * (leftCaptionOffset.y/statsTexPixH))/screenH, 0.0f);

		CarStatsInfo2 carInfo = CreateCarStatsInfo(selectedCar, carPhs);

		// This is how many font lines fit in the text area. Example: 194.7/28≈6.95, which is above
		// 6.5, so six rows are requested. Otherwise five are requested.
		float fontPixH = pixelInsetStatsTxtArea.height/fontHeight;
		List<CarStatsInfo2.InfoPerComponent> infoTexts = carInfo.GetInfoTextsPerComponent( fontPixH > 6.5f ? 6 : 5);

		foreach(CarStatsInfo2.InfoPerComponent info in infoTexts)
		{
			// Each row has two columns. The gold label sits at the left, and the value in the
			// default colour is shifted right by a fifth of the text area width.
			for (int i = 0; i <2; ++i)
			{
				Vector3 pos = statsBgPos;
				pos.x += i * (pixelInsetStatsTxtArea.width/5.0f)/screenW;

				Color textCol = (i == 0) ? Menu2Colors.Gold() : Menu2Colors.ButtonDefault();
				m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(info.m_Component[i], textCol, font, fontScale, fontHeight, TextAlignment.Left, TextAnchor.UpperLeft, pos));				
			}

			statsBgPos.y += fontHeight/screenH;
		}

		// ------------------------------------------------------------------
		// render price + name at the bottom
		font = m_MenuBase.GetUsedFont(out fontScale, out fontHeight);
		// Centred horizontally and anchored at its bottom edge, 0.01 of the screen height above
		// the top of the stat text area.
		Vector3 namePos = new Vector3(0.5f, pixelInsetStatsTxtArea.y/screenH - 0.01f, 0.0f);
	
		string carPriceAndName = carPhs.GetBodyName();	

		// The price is appended only on the screen without upgrade bars.
		if (! renderUpgrades)
		{
			CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(selectedCar.m_CarFolder);
			int price = carData.m_Price;
			carPriceAndName += "    " + RegionSettings.GetInstance().ConvertToIngamePriceString(price);
		}

		m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(carPriceAndName, Menu2Colors.Gold(), font, fontScale, fontHeight, TextAlignment.Center, TextAnchor.LowerCenter, namePos));

		// ------------------------------------------------------------------
		// render car preview image
		m_CarRenderTexture = RenderCarImageInit(pixelInsetStatsTxtArea, selectedCar,
										carPhs, out m_CarRenderRect, out m_CarShadowRenderRect,
										out m_ColoringTheme, out m_CarRenderColor);

		// The bars use the letterboxed area, not the raw central area, so they line up with the
		// stats background.
		if (renderUpgrades)
		{//all upgrades row 'done'
			InitUpgradesRender(pixelInsetCenterAreaNoBorder, selectedCar);		
		}
	}

	/// <summary>
	/// Lays out three upgrade bars side by side along the bottom of the given area. Each bar has a
	/// background, one slot per upgrade level, an invisible button and, when another level can be
	/// chosen, the price of the next level.
	/// </summary>
	private void InitUpgradesRender(Rect pixelInsetCenterArea, CarPhysicsCreator.IniConfig selectedCar)
	{
		Texture2D[] upgradeTexture = new Texture2D[3];
		upgradeTexture[0] = Resources.Load("Textures/Gui/bg_upg_body") as Texture2D;
		upgradeTexture[1] = Resources.Load("Textures/Gui/bg_upg_engine") as Texture2D;
		upgradeTexture[2] = Resources.Load("Textures/Gui/bg_upg_tire") as Texture2D;
		Texture2D guiUpgrade = Resources.Load ("Textures/Gui/bg_upgrade") as Texture2D;
		// known size of textures, defined by hand, must match textures
		float bgPixW = 256f;
		float bgPixH = 64f;
		float upgPixW = 64f;
		float upgPixH = 64f;
		float startX = 144;
		float progSpace = 39;
		float interiorOffset = 6;
		float expSpace = 10;
		float expValueInset = 20;
		// Bar width in texture pixels: 144+10+4*33=286. actualUpgBigW01 is texture pixels per
		// screen pixel for three such bars. Example: width 800 gives 858/800=1.0725. Each bar is
		// then 286/1.0725≈266.7 px wide and 64/1.0725≈59.7 px high, and the three bars fill the
		// width exactly. leftUpgOffsetY puts the bars on the area's bottom edge.
		float actualUpgBigW = startX + expSpace + 4 * (progSpace - interiorOffset);
		// how big are all upgrade bars together in 0...1f space of pixelInsetCenterArea
		float actualUpgBigW01 = 3.0f * actualUpgBigW / pixelInsetCenterArea.width;
		// convert to square scale
		float actualUpgBigH01 = bgPixH / actualUpgBigW01;
		// offset for same base line for first row, height considers hake above 
		float leftUpgOffsetY = (pixelInsetCenterArea.y + pixelInsetCenterArea.height) - actualUpgBigH01;

		Vector2 fontScale;
		float fontHeight;
		Font font = m_StatusBar.GetUsedFont(out fontScale, out fontHeight);
		float screenW = Screen.width;
		float screenH = Screen.height;

		CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(selectedCar.m_CarFolder);
		// i selects body, engine or tires. It indexes upgradeTexture, carData.m_Upgrades and
		// m_SelectedUpgrades the same way.
		for (int i = 0; i < 3; ++i)
		{
			int upgLevel = 0;
			int totalUpgs = 0;
			switch (i)
			{
			case 0: upgLevel = selectedCar.m_BodyUpgrade;
				// The first list entry counts as the base level, so a list of 5 gives 4 upgrade
				// slots.
				totalUpgs = carData.m_Upgrades[0].Count-1;
				break;
			case 1: upgLevel = selectedCar.m_EngineUpgrade;
				totalUpgs = carData.m_Upgrades[1].Count-1;
				break;
			case 2: upgLevel = selectedCar.m_TiresUpgrade;
				totalUpgs = carData.m_Upgrades[2].Count-1;
				break;
			}

			List<MenuBase.GeneralButton.TextureItem> guiTextures = new List<MenuBase.GeneralButton.TextureItem>(5);
			Rect upgradeBarArea = new Rect(pixelInsetCenterArea.x + i * actualUpgBigW/actualUpgBigW01, leftUpgOffsetY, bgPixW/actualUpgBigW01, bgPixH / actualUpgBigW01);

			GameObject progBar = Menu2Helper.GetInstance().CreateTexture(upgradeTexture[i], upgradeBarArea, new Color(0.5f, 0.5f,0.5f,0.4f), -40.0f);
			m_GoHolder.Add(progBar);

			Color highlightGreyCol = Menu2Colors.ButtonSelected();
			highlightGreyCol *= 0.5f;
			// The bar becomes an active button only when both the car's level and the selected
			// level are below the maximum.
			bool enableExpButton = (upgLevel < totalUpgs && m_SelectedUpgrades[i] < totalUpgs);
			if (enableExpButton)
			{
				guiTextures.Add(new MenuBase.GeneralButton.TextureItem(progBar.guiTexture, progBar.guiTexture.color, highlightGreyCol));
			}

			// Slots start 138 texture px into the bar and are spaced 33 texture px apart.
			for (int curUpg = 0; curUpg < totalUpgs; ++curUpg)
			{
				Rect upgradeSizedArea = new Rect(upgradeBarArea.x + (startX-interiorOffset)/actualUpgBigW01 + curUpg * ((progSpace-interiorOffset)/actualUpgBigW01), leftUpgOffsetY, 
													upgPixW/actualUpgBigW01, upgPixH/actualUpgBigW01);

				Color selectedUpgColor;
				bool useHighlitColors = false;
				Color selectedUpgAlternativeColor = Color.white;
				// There are three slot states. A slot below the car's level is drawn in Exp colour
				// at 0.4 alpha, and it gets a 0.6 highlight only when the bar is not full. A slot
				// below the selected level is Exp at 0.15 alpha with a 0.25 highlight. Any other
				// slot is faint black, and the slot at the selected index gets the grey-red
				// highlight. Example: with level 1, selection 3 and total 4, slot 0 is owned,
				// slots 1-2 are pending, and slot 3 is highlighted.
				if (curUpg < upgLevel)
				{//red and highlighted!
					selectedUpgColor= Menu2Colors.Exp();

					if (upgLevel < totalUpgs)
					{
						useHighlitColors = true;
						selectedUpgAlternativeColor = selectedUpgColor;
						selectedUpgAlternativeColor.a *= 0.6f;
					}

					selectedUpgColor.a *= 0.4f;
				}
				else if (curUpg < m_SelectedUpgrades[i])
				{
					selectedUpgColor = Menu2Colors.Exp();
					useHighlitColors = true;
					selectedUpgAlternativeColor = selectedUpgColor;
					selectedUpgAlternativeColor.a *= 0.25f;
					selectedUpgColor.a *= 0.15f;
				}
				else
				{//empty color
					selectedUpgColor = new Color(0.0f,0.0f,0.0f, 0.1f);

					useHighlitColors = true;
					if (curUpg == m_SelectedUpgrades[i])
					{
						selectedUpgAlternativeColor = highlightGreyCol;
					}
					else
					{
						selectedUpgAlternativeColor = new Color(0.0f,0.0f,0.0f, 0.2f);
					}
				}

				GameObject newExpUpg = Menu2Helper.GetInstance().CreateTexture(guiUpgrade, upgradeSizedArea, selectedUpgColor, -40.0f);
				m_GoHolder.Add(newExpUpg);

				if (useHighlitColors)
				{
					guiTextures.Add(new MenuBase.GeneralButton.TextureItem(newExpUpg.guiTexture, newExpUpg.guiTexture.color, selectedUpgAlternativeColor));
				}
			}

			// Same bar spacing as upgradeBarArea.x uses, so the hit areas tile edge to edge.
			float pixUpgBarW = (actualUpgBigW)/actualUpgBigW01;


			Rect upgradeBarAreaSized = new Rect(pixelInsetCenterArea.x + i * pixUpgBarW, leftUpgOffsetY, 
													pixUpgBarW, upgPixH/actualUpgBigW01);			
			// A null texture at z -200 gives an invisible click target spanning the whole bar at
			// slot height.
			GameObject invisibleButtonTargetObject = Menu2Helper.GetInstance().CreateTexture(null, upgradeBarAreaSized, Color.red, -200.0f);

			MenuBase.GeneralButton newButton = new MenuBase.GeneralButton(invisibleButtonTargetObject.guiTexture, null, guiTextures, !enableExpButton);
			m_MenuBase.RegisterGeneralButton(newButton);

			if (enableExpButton)
			{
				// Price of the level after the selected one. Entry 0 is the base, which is why +1
				// is added.
				int price = carData.m_Upgrades[i][ m_SelectedUpgrades[i] + 1 ];

				// 20 screen pixels in from the bar's left edge and one font height above the bar.
				Vector3 namePos = new Vector3((upgradeBarArea.x + expValueInset)/screenW, (upgradeBarArea.y-fontHeight)/screenH, 0.0f);
				Color moneyTxtCol = Menu2Colors.Money();
				m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertToIngamePriceString(price), moneyTxtCol, font, fontScale, fontHeight, TextAlignment.Left, TextAnchor.UpperLeft, namePos));
			}
		}

		if (m_CostOfSelectedUpgrades > 0)
		{
			Vector3 tstPos = new Vector3(0.5f, 0.8f, 0.0f);
			// The total turns to the error colour when it exceeds the user's money.
			Color moneyTxtCol = (m_CostOfSelectedUpgrades > m_UserStatus.GetMoney()) ? Menu2Colors.Error() : Menu2Colors.Money();
			m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(156)+RegionSettings.GetInstance().ConvertToIngamePriceString(m_CostOfSelectedUpgrades) , moneyTxtCol, font, fontScale, fontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, tstPos));
		}
	}

	/// <summary>
	/// Builds the stats object, passing upgraded physics only when at least one selected level is
	/// non-zero; otherwise the second argument is null. The upgraded physics comes from a new
	/// config built from selectedCar, so selectedCar itself is not changed.
	/// </summary>
	private CarStatsInfo2 CreateCarStatsInfo(CarPhysicsCreator.IniConfig selectedCar, CarPhysics carPhs)
	{
		CarPhysics phsUpgd = null;
		if (null != m_SelectedUpgrades &&
			m_SelectedUpgrades[0] +
			m_SelectedUpgrades[1] +
			m_SelectedUpgrades[2] != 0)
		{
			CarPhysicsCreator.IniConfig newCfg = new CarPhysicsCreator.IniConfig(selectedCar);
			for (CarPhysicsCreator.IniConfig.E_UpgradeType type = CarPhysicsCreator.IniConfig.E_UpgradeType._First; type < CarPhysicsCreator.IniConfig.E_UpgradeType._Count; ++type)
			{
				// Here the array is indexed by the enum's integer value, while InitUpgradesRender
				// uses 0..2 as body, engine and tires, so the two orders must agree.
				newCfg.SetUpgrade(type, (short)m_SelectedUpgrades[(int)type]);
			}

			phsUpgd = CarPhysicsCreator.CreateCarPhysics(newCfg);			
		}

		return new CarStatsInfo2(carPhs, phsUpgd);
	}

	public override void OnMyGUI()
	{
		if (null != m_CarRenderTexture)
		{
			OnMyGUIRenderCar(m_CarRenderTexture, m_CarRenderRect, m_CarShadowRenderRect, m_CarRenderColor, m_ColoringTheme);
		}
	}

	public static List<Texture2D> RenderCarImageInit(Rect rect, CarPhysicsCreator.IniConfig selectedCar, CarPhysics carPhs, out Rect carRect, out Rect shadowRect, out int coloringTheme, out Color carColor)
	{
		string texName = "Textures/Cars/" + carPhs.GetBodyTextureName();
		List<Texture2D> textures = new List<Texture2D> { Resources.Load(texName + "_shadow") as Texture2D, Resources.Load(texName + "_1") as Texture2D, Resources.Load(texName + "_2") as Texture2D };
		// The aspect ratio is taken from the "_1" body texture. The shadow and the "_2" layer are
		// drawn in rectangles of that same size.
		float texRatio = (float)textures[1].width / (float)textures[1].height;
		// The car is fitted into the rect, right-aligned and centred vertically. Example: for a
		// 648x195 rect and a 2:1 texture, width = min(648, 390) = 390 and height = 195, so x =
		// rect.x + 258.
		float width = Mathf.Min(rect.width, rect.height * texRatio);
		carRect = new Rect(rect.x + rect.width - width, rect.y + 0.5f * (rect.height - width / texRatio), width, width / texRatio);
		// The shadow is moved right and down by 5% of the car width, for example 19.5 px for a
		// width of 390.
		shadowRect = new Rect(carRect.x + 0.05f * width, carRect.y + 0.05f * width, carRect.width, carRect.height);
		coloringTheme = carPhs.GetBodyColoringTheme();
		carColor = selectedCar.GetColor();
		return textures;
	}

	/// <summary>
	/// Draws the car rotated by -25 degrees, either as the shadow/body/second-layer stack or as the
	/// single forceTexture in white. GUI.matrix is restored at the end so that later GUI drawing is
	/// not rotated.
	/// </summary>
	public static void OnMyGUIRenderCar(List<Texture2D> carRenderTexture, Rect carRenderRect, Rect carShadowRenderRect, Color carRenderColor, int coloringTheme,
		bool renderDarker = false, Texture2D forceTexture = null)
	{
		// matrix is restored later
		Matrix4x4 bkMat = GUI.matrix;
		float finalCarAngle = -25.0f;

		if (null != forceTexture)
		{
			GUIUtility.RotateAroundPivot(finalCarAngle, carRenderRect.center);

			GUI.color = Color.white;
			GUI.DrawTexture(carRenderRect, forceTexture);
		}
		else
		{
			for (int i = 0; i < carRenderTexture.Count; ++i)
			{
				Color resCol = Color.white;
				switch (i)
				{
				// The shadow rotates about its own centre. Case 1 resets the matrix before
				// rotating about the car centre, so the two rotations do not add up. Case 2 keeps
				// the body's rotation.
				case 0: GUIUtility.RotateAroundPivot(finalCarAngle, carShadowRenderRect.center);
					break;
				case 1:
					resCol = carRenderColor;
					GUI.matrix = bkMat;
					GUIUtility.RotateAroundPivot(finalCarAngle, carRenderRect.center);
					break;
				case 2:
					// Theme 0 leaves the second layer white and theme 1 tints it with the car
					// colour. Any other value keeps the white it was given at the start.
					switch (coloringTheme)
					{
					case 0: resCol = Color.white;
						break;
					case 1: resCol = carRenderColor;
						break;
					}
					break;
				}
				// Only the body layers are darkened, with RGB halved and alpha forced back to
				// opaque. The shadow is unaffected.
				if (i != 0 && renderDarker)
				{
					resCol *= 0.5f;
					resCol.a = 1.0f;
				}

				GUI.color = resCol;
				GUI.DrawTexture(i == 0 ? carShadowRenderRect : carRenderRect, carRenderTexture[i]);
			}
		}

		GUI.matrix = bkMat;
	}

} // public class Menu2CarInfoRender : GameStates.State
