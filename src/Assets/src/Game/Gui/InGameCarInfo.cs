/*
 * Builds and updates the in-race HUD for one car: speed, race time, an optional time-attack
 * target, an undo side button whose texture shows the remaining undo steps, and a pause button
 * that fades when the car-to-nms line passes near it. The constructor lays out side buttons
 * through MenuBase, creates the texts and textures, then runs one Tick to fill in the first
 * values. Each frame the owner calls Tick, or TickWhenGamePaused while paused, which stores the
 * pressed button. GuiPausePressed and GuiUndoPressed only read that stored result, so they belong
 * after the tick of the same frame. Destroy releases every created object and the MenuBase.
 */
using UnityEngine;
using System.Collections.Generic;

public class InGameCarInfo
{
  private const float c_UndoGuiPressedTime = 0.07f; //sec

  /// <summary>
  /// Scales the font of the speed, time and limit texts, and is also passed to their side buttons.
  /// </summary>
  private const float c_TimeSpeedFontScale = 1.3f;
  
  private Car                     m_Car;
  private GameEventDef.TimeAttackLimits m_TimeAttackLimits;
  private CarsManager             m_CarsManager;
  
  private GameObject              m_UndoGuiObject;
  private GameObject              m_UndoShadowGuiObject;
  private Color                   m_UndoDefaultColor;
  private Color                   m_UndoDisabledColor;  
  private GameObject              m_PauseGuiObject;
  private Rect                    m_PauseArea;
  /// <summary>
  /// Starts at -1 so the first UpdatePauseTranslucency always pushes the colour, because 0.15
  /// differs from -1 by more than 0.01.
  /// </summary>
  private float                   m_PauseLastSetAlpha = -1.0f;
  private Color                   m_PauseDefaultColor;
  private Color                   m_PauseCurrentColor;
  private int                     m_PauseGeneralButtonId;
  
  private Texture2D[]             m_UndoTex;

  private GameObject              m_DbgFpsObject;
  private GUIText                 m_DbgFpsText;
  
  private GameObject              m_TimeLimitBackgrndObject;
  private GameObject              m_TimeLimitBackgrndObjectShadow;

  private GameObjectCouple        m_TimeCouple;
  /// <summary>
  /// The -1 start values make the first Tick write the texts, even when raceTime is 0.
  /// </summary>
  private float                   m_RaceTimeLastSet = -1.0f;
  private GameObjectCouple        m_SpeedCouple;
  private float                   m_SpeedLastSet = -1.0f;
  private GameObjectCouple        m_UnitsCouple;
  private GameObjectCouple        m_TimeLimitTextCouple;
  /// <summary>
  /// Index into gold, silver and bronze. InitTimeSpeedTexts sets it to -1 so the first Tick applies
  /// the text and colour.
  /// </summary>
  private int                     m_TimeAttackPositionLastSelected;
  
  private MenuBase                m_MenuBase;
  /// <summary>
  /// Pressed button stored by the latest Tick or TickWhenGamePaused and read by the Gui*Pressed
  /// methods.
  /// </summary>
  private int                     m_PressedButId = -1;
  private MenuBase.E_ButtonType   m_PressedButType = MenuBase.E_ButtonType.Invalid;
  
  public InGameCarInfo(Car car, GameEventDef.TimeAttackLimits timeAttackLimits, int undosPossible, CarsManager carsManager)
  {
    m_Car = car;
    m_TimeAttackLimits = timeAttackLimits;
    m_CarsManager = carsManager;
    
    float size = ScreenInfo.height * 0.12f;
    size = MathUtils.MaxValue(size, ScreenInfo.GetButtonMinPixelSize());

    var sideButtons = new List<MenuBase.SideButton>(4);
    
    float yPos = 0.1f;
    float xPos = 3.0f;  
    // Two rows (speed and time), or three when there is a time-attack limit row. Their ids 0, 1
    // and 2 match the anchors asked for in InitTimeSpeedTexts.
    for (int i=0; i < (m_TimeAttackLimits == null ? 2 : 3); i++)
    {
      var butt = new MenuBase.SideButton(i, " ", false, yPos, xPos, true, c_TimeSpeedFontScale, true, GuiSounds.E_Sound.guiClick);
      butt.m_DisabledButDefaultColors = true;
      sideButtons.Add(butt);
      // Each following row sits lower and at a changed x offset.
      yPos += MenuBase.c_SideButtonDefaultHeightSpacing; 
      xPos += MenuBase.c_SideButtonDefaultWidthChange;
    }
    
    float undoPos = 1.6f;
    // Id 10 is the undo button, and every undo call in this class refers to it by this literal.
    sideButtons.Add(new MenuBase.SideButton(10, " ", true, 0.1f, undoPos, true, 1.0f, false, GuiSounds.E_Sound.guiClick));

    // A fully transparent background, so only the buttons and texts show over the race.
    MenuBase.CustomBackground background = new MenuBase.CustomBackground(null, new Color(0.0f, 0.0f, 0.0f, 0.0f));

    m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons, background, 1.5f);

    // This must run after m_MenuBase exists, because it reads the font and the button anchors from
    // it.
    InitTimeSpeedTexts();
    
    // Four textures indexed by the number of undo steps available (0 to 3). Tick clamps larger
    // counts to 3.
    m_UndoTex = new Texture2D[4] { 
    Resources.Load ("Textures/Gui/undo_v3_0") as Texture2D, 
    Resources.Load ("Textures/Gui/undo_v3_1") as Texture2D, 
    Resources.Load ("Textures/Gui/undo_v3_2") as Texture2D, 
    Resources.Load ("Textures/Gui/undo_v3_3") as Texture2D };
    
    float undoGuiSize = 0.09f * Screen.height;
    // With undoPos 1.6 and a side button height of 100 px, the icon centre is at x = 1.6 * 0.5 *
    // 100 = 80 px.
    float xUndoStart = undoPos * 0.5f * m_MenuBase.GetSideButtonHeightPixels();
    // A square icon 9% of the screen height tall, centred on xUndoStart and on 10% of the screen
    // height.
    Rect undoGuiArea = new Rect(xUndoStart - 0.5f * undoGuiSize, 0.1f * Screen.height - 0.5f*undoGuiSize, undoGuiSize, undoGuiSize);
    m_UndoDefaultColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    m_UndoDisabledColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
    m_UndoGuiObject = Menu2Helper.GetInstance().CreateTexture(m_UndoTex[0], undoGuiArea, m_UndoDefaultColor, -10.0f);
    // The shadow is a black copy shifted slightly right and down, at a different depth value.
    undoGuiArea.x += 0.002f*Screen.width;
    undoGuiArea.y += 0.004f*Screen.height;
    m_UndoShadowGuiObject = Menu2Helper.GetInstance().CreateTexture(m_UndoTex[0], undoGuiArea, new Color(0.0f, 0.0f, 0.0f, 0.25f), -12.0f);
    
    var changerUndo = new List<MenuBase.GeneralButton.TextureItem>(1);
    changerUndo.Add(new MenuBase.GeneralButton.TextureItem(m_UndoGuiObject.guiTexture, m_UndoDefaultColor,
      0.5f * Menu2Colors.ButtonSelected(), m_UndoDisabledColor));    
    // Hands the undo texture to MenuBase so it recolours it for the default, selected and disabled
    // states of button 10.
    m_MenuBase.SetSidebuttonTexturesToModify(10, changerUndo);     
    
    Texture2D pauseTex = Resources.Load ("Textures/Gui/pause") as Texture2D;
    undoGuiSize = 0.09f * Screen.height;
    // The pause icon has the same size as the undo icon, centred horizontally on the screen.
    m_PauseArea = new Rect(Screen.width/2 - 0.5f*undoGuiSize, 0.1f * Screen.height - 0.5f*undoGuiSize, undoGuiSize, undoGuiSize);
    m_PauseDefaultColor = new Color(0.5f, 0.5f, 0.5f, 0.15f);
    m_PauseCurrentColor = m_PauseDefaultColor;
    m_PauseGuiObject = Menu2Helper.GetInstance().CreateTexture(pauseTex, m_PauseArea, m_PauseDefaultColor, -10.0f);
    
    var changerPause = new List<MenuBase.GeneralButton.TextureItem>(1);
    changerPause.Add(new MenuBase.GeneralButton.TextureItem(m_PauseGuiObject.guiTexture, m_PauseDefaultColor,
      0.5f * Menu2Colors.ButtonSelected()));

    // The returned id is what GuiPausePressed compares against the pressed button.
    m_PauseGeneralButtonId = m_MenuBase.RegisterGeneralButton(new MenuBase.GeneralButton(m_PauseGuiObject.guiTexture, null, changerPause,
      false));
    
    // Fills in the undo, speed and time texts before the first real frame. The car and nms
    // positions are passed as float max values.
    Tick(0.1f, 0, undosPossible, false, new Vector2(System.Single.MaxValue, System.Single.MaxValue),
      new Vector2(System.Single.MaxValue, System.Single.MaxValue));
  }

  /// <summary>
  /// DestroyUndo and DestroyPause run before m_MenuBase is destroyed, because they remove their
  /// buttons from it.
  /// </summary>
  public void Destroy()
  {    
    DestroyUndo();
    DestroyPause();
    
    if (null != m_DbgFpsObject)
    {
      GameObject.Destroy(m_DbgFpsObject);
      m_DbgFpsObject = null;    
    }
    
    GameObjectCouple.Destroy(ref m_TimeCouple);
    GameObjectCouple.Destroy(ref m_SpeedCouple);
    GameObjectCouple.Destroy(ref m_UnitsCouple);
    GameObjectCouple.Destroy(ref m_TimeLimitTextCouple);
    
    
    m_MenuBase.Destroy();
    m_MenuBase = null;
    
    if (null != m_TimeLimitBackgrndObject)
    {
      GameObject.Destroy(m_TimeLimitBackgrndObject);
      m_TimeLimitBackgrndObject = null;
      GameObject.Destroy(m_TimeLimitBackgrndObjectShadow);
      m_TimeLimitBackgrndObjectShadow = null;      
    }
  }
  
  /// <summary>
  /// Can be called repeatedly: later calls find null fields and do nothing, which ShowUndo(false)
  /// relies on.
  /// </summary>
  void DestroyUndo()
  {
    if (null != m_UndoGuiObject)
    {
      if (m_MenuBase != null)
      {
        m_MenuBase.SetSidebuttonTexturesToModify(10, null);
        m_MenuBase.RemoveSideButton(10);
      }
  
      GameObject.Destroy(m_UndoGuiObject);
      m_UndoGuiObject = null;    
    }
    if (null != m_UndoShadowGuiObject)
    {
      GameObject.Destroy(m_UndoShadowGuiObject);
      m_UndoShadowGuiObject = null;   
    }
  }
  
  void DestroyPause()
  {
    if (null != m_PauseGuiObject)
    {
      GameObject.Destroy(m_PauseGuiObject);
      m_PauseGuiObject = null;    
    }
    if (m_MenuBase != null)
    {
      m_MenuBase.UnregisterGeneralButton(m_PauseGeneralButtonId);
    }
  }  

  public void ShowUndo(bool show)
  {
    if (show == false)
    {
      DestroyUndo();
    }
  }
  
  /// <summary>
  /// While paused the undo button is disabled. Presses are still polled with a fixed 0.02 s step,
  /// and buttons are not made inactive.
  /// </summary>
  public void TickWhenGamePaused(float stepTimeSec)
  {
    if (null != m_UndoGuiObject)
    {
      m_MenuBase.EnableSideButton(10, false);
    }
    
    m_PressedButId = m_MenuBase.GetPressedButton(out m_PressedButType, 0.02f, false);  
  }
  
  public void Tick(float stepTimeSec, float raceTime, int undoStepsPossible, bool makeButtonsInactive, Vector2 carWorldPos, Vector2 nmsWorldPos)
  {
    if (null != m_UndoGuiObject)
    {
      // Clamps the count to the last texture index; 5 steps becomes index 3.
      if (undoStepsPossible >= m_UndoTex.Length)
      {
        undoStepsPossible = m_UndoTex.Length-1;
      }
      // If the cars manager refuses an undo, the count becomes 0, so the icon shows texture 0 and
      // the button is disabled.
      if (!m_CarsManager.CanUndoStep())
      {
        undoStepsPossible = 0;
      }
      
      m_UndoGuiObject.guiTexture.texture = m_UndoTex[undoStepsPossible];            
      bool afterCrash = m_Car.IsAfterCrashRecovery();
      // During crash recovery the icon is hidden and the button disabled.
      m_UndoGuiObject.SetActive(!afterCrash);
      m_MenuBase.EnableSideButton(10, undoStepsPossible > 0 && !afterCrash);
    }
    
    UpdatePauseTranslucency(stepTimeSec, carWorldPos, nmsWorldPos);
    
    m_PressedButId = m_MenuBase.GetPressedButton(out m_PressedButType, stepTimeSec, makeButtonsInactive);  
    
    if (null != m_DbgFpsObject)
    {
      string newInfo = PerformanceStats.GetInstance().GetNewFpsInfo();
      if (newInfo != null)   
      {
        m_DbgFpsText.text = newInfo;
      }
    }
    
    // Texts are rewritten only when the value changes, which avoids formatting strings every
    // frame.
    float speed = m_Car.GetCurrentSpeed();
    if (m_SpeedLastSet != speed)
    {
      m_SpeedLastSet = speed;
      m_SpeedCouple.m_ObjA.guiText.text = RegionSettings.GetInstance().ConvertMeterPerSecondToSpeedUnits(speed).ToString("0.0");
      // The second object of the couple always gets the same text as the first.
      m_SpeedCouple.m_ObjB.guiText.text = m_SpeedCouple.m_ObjA.guiText.text;
    }
  
    if (m_RaceTimeLastSet != raceTime) 
    {
      m_RaceTimeLastSet = raceTime;
      m_TimeCouple.m_ObjA.guiText.text = RegionSettings.GetInstance().ConvertRaceTimeToString(raceTime, "00", "00.00");
      m_TimeCouple.m_ObjB.guiText.text = m_TimeCouple.m_ObjA.guiText.text;
    }
    
    if (m_TimeAttackLimits != null)
    {
      int newPosition = 0;
      // Finds the first limit that raceTime is still under, capped at index 2. With limits {30,
      // 40, 50}, raceTime 35 gives 1 (silver, showing 40), and 60 gives 2 (bronze, showing 50)
      // even though 50 has already passed.
      for (; newPosition < 2; newPosition++)
      {
        if (raceTime < m_TimeAttackLimits.m_RacePosition[newPosition]) break;
      }
      
      if (newPosition != m_TimeAttackPositionLastSelected)
      {
        m_TimeAttackPositionLastSelected = newPosition;
        
        // The order gold, silver, bronze matches the position index.
        Color[] colors = new Color[3] {Menu2Colors.Gold(), Menu2Colors.Silver(), Menu2Colors.Bronze()};
      
        m_TimeLimitTextCouple.m_ObjA.guiText.text = RegionSettings.GetInstance().ConvertRaceTimeToString(
          m_TimeAttackLimits.m_RacePosition[newPosition], "00", "00.00");
        m_TimeLimitTextCouple.m_ObjB.guiText.text = m_TimeLimitTextCouple.m_ObjA.guiText.text;
        m_TimeLimitTextCouple.m_ObjA.guiText.material.color = colors[newPosition];
   
        // The time icon is tinted with the position colour at half brightness.
        m_TimeLimitBackgrndObject.guiTexture.color = 0.5f * colors[newPosition];
      }
    }
  }
  
  public bool GuiPausePressed()
  {
    // Only a general-button press whose id matches the pause button counts. On success the menu's
    // mouse position is reset.
    if (m_PressedButId == m_PauseGeneralButtonId && m_PressedButType == MenuBase.E_ButtonType.General)
    {
      m_MenuBase.ResetMousePos();
      return true;
    }
    return false;
  }
  
  public bool GuiUndoPressed(int undoStepsPossible)
  {
    // The stored press counts only if undo steps remain and the cars manager still allows an undo.
    if (undoStepsPossible > 0 && m_CarsManager.CanUndoStep() && 
      m_PressedButId == 10 && m_PressedButType == MenuBase.E_ButtonType.Side)
    {
      m_MenuBase.ResetMousePos();
      return true;
    }
    return false;
  }
  
  public void GuiUndoForceVisualPress() 
  {
    // Shows the pressed look of button 10 without registering a press.
    m_MenuBase.PressSideButtonJustVisually(10);
  }
  
  /// <summary>
  /// Places the units name at the upper-right anchor of row 0 with the speed to its left, the time
  /// on row 1, and, for time attack, the limit text with an icon to its left on row 2.
  /// </summary>
  void InitTimeSpeedTexts()
  {
    Vector2 smallFontScale;
    float usedHeightForFont;
    Font usedFont = m_MenuBase.GetUsedFont(out smallFontScale, out usedHeightForFont);
    
    smallFontScale *= c_TimeSpeedFontScale;
    usedHeightForFont *= c_TimeSpeedFontScale;
    
    float ySmallTimeOffset = 0.003f; //just a small correction
    
    Vector2 unitsFontScale;
    // The units font is half the height of the main text font.
    Font unitsFont = FontsManager.GetInstance().GetFont(usedHeightForFont * 0.5f, out unitsFontScale);
    
    Vector3 auPos = m_MenuBase.GetSideButtonTextUpperRightAnchor(0);
    auPos.y += ySmallTimeOffset;
    m_UnitsCouple = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().GetSpeedUnitsName(), 
      Color.yellow, unitsFont, unitsFontScale, usedHeightForFont * 0.5f, TextAlignment.Right, TextAnchor.UpperRight, auPos);
    
    // Moves the anchor left by the units text width, turned into a screen fraction, plus a 0.01
    // gap.
    auPos.x -= m_UnitsCouple.m_ObjA.guiText.GetScreenRect().width / Screen.width;
    auPos.x -= 0.01f; //we need a bit space
    
    // The first Tick overwrites this text with the real speed.
    m_SpeedCouple = Menu2Helper.GetInstance().CreateText("128", Color.white, usedFont, smallFontScale,
      usedHeightForFont, TextAlignment.Right, TextAnchor.UpperRight, auPos);
    
    auPos = m_MenuBase.GetSideButtonTextUpperRightAnchor(1);
    auPos.y += ySmallTimeOffset;    
    m_TimeCouple = Menu2Helper.GetInstance().CreateText("00:11.22", Color.white, usedFont, 
      smallFontScale, usedHeightForFont, TextAlignment.Right, TextAnchor.UpperRight, auPos);
    
    if (m_TimeAttackLimits != null)
    {
      m_TimeAttackPositionLastSelected = -1;
      auPos = m_MenuBase.GetSideButtonTextUpperRightAnchor(2);
    
      auPos.y += ySmallTimeOffset;    
      m_TimeLimitTextCouple = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertRaceTimeToString(0.0f, "00", "00.00"), 
        Color.white, usedFont, 
        smallFontScale, usedHeightForFont, TextAlignment.Right, TextAnchor.UpperRight, auPos);

      auPos.y -= ySmallTimeOffset;    
      // Moves the anchor to the left edge of the limit text, plus 0.001, so the icon can end
      // there.
      auPos.x -= m_TimeLimitTextCouple.m_ObjA.guiText.GetScreenRect().width / Screen.width + 0.001f;
      Texture2D timeTexture = Resources.Load ("Textures/Gui/time_icon") as Texture2D;
      float timeGuiSize = 0.8f * usedHeightForFont;
      // Turns the normalised anchor into pixels, placing the icon's right edge on the anchor.
      Rect timeGuiArea = new Rect(auPos.x*Screen.width - timeGuiSize, auPos.y*Screen.height, timeGuiSize, timeGuiSize);
      m_TimeLimitBackgrndObject = Menu2Helper.GetInstance().CreateTexture(timeTexture, timeGuiArea, new Color(0.5f, 0.5f, 0.5f, 0.5f), -10.0f);
      timeGuiArea.x += 0.002f*Screen.width;
      timeGuiArea.y += 0.004f*Screen.height;
      m_TimeLimitBackgrndObjectShadow = Menu2Helper.GetInstance().CreateTexture(timeTexture, timeGuiArea, new Color(0.0f, 0.0f, 0.0f, 0.25f), -20.0f);
    }
  }
  
  /// <summary>
  /// Fades the pause icon as the screen segment from the car to the nms position gets close to it,
  /// so the icon does not cover that area.
  /// </summary>
  void UpdatePauseTranslucency(float timeStepSec, Vector2 carPos, Vector2 nmsPos)
  {
    if (m_MenuBase != null)
    {
      //convert world into screen coords
      Vector2 carScreenPos = Camera.main.WorldToScreenPoint(carPos);
      Vector2 nmsScreenPos = Camera.main.WorldToScreenPoint(nmsPos);
      // m_PauseArea is in GUI coordinates, so its centre is swapped into the same coordinates as
      // WorldToScreenPoint before measuring distance.
      Vector2 pauseCenterInScreen = ScreenInfo.SwapInputAndGuiCoord(m_PauseArea.center); 
      
      float dummyPos;
      float distToLine2 = MathUtils.DistanceToSegmentSqr(pauseCenterInScreen, carScreenPos, nmsScreenPos-carScreenPos, out dummyPos);
      // The distance is measured as a fraction of the screen height.
      float distToLine = Mathf.Sqrt(distToLine2)/Screen.height;
      
      float newPauseAlpha = m_PauseDefaultColor.a;
      float startDis = 0.06f;
      float endDis = 0.12f;
            
      // Alpha is 0 below 0.06 and full (0.15) beyond 0.12, blending linearly in between. At 0.09
      // the blend is 0.5, giving alpha 0.075.
      if (distToLine < endDis)
      {
        if (distToLine < startDis)
        {
          newPauseAlpha = 0.0f;
        }
        float blend = (distToLine - startDis)/(endDis-startDis);
        
        newPauseAlpha *= blend;
      }
      
      // Alpha moves toward the target at 0.3 per second without overshooting, so going from 0.15
      // to 0 takes 0.5 s.
      if (Mathf.Abs(newPauseAlpha - m_PauseCurrentColor.a) > 0.01f)
      {
        //change it slowly to the desired value
        float changeSpeed = 0.3f;
        if (newPauseAlpha < m_PauseCurrentColor.a)
        {
          m_PauseCurrentColor.a -= changeSpeed * timeStepSec;
          if (m_PauseCurrentColor.a < newPauseAlpha)
          {
            m_PauseCurrentColor.a = newPauseAlpha;
          }
        }
        else
        {
          m_PauseCurrentColor.a += changeSpeed * timeStepSec;
          if (m_PauseCurrentColor.a > newPauseAlpha)
          {
            m_PauseCurrentColor.a = newPauseAlpha;
          }
        }
      }
      // The colour is pushed to MenuBase only after the alpha has changed by more than 0.01 since
      // the last push.
      if (Mathf.Abs(m_PauseCurrentColor.a - m_PauseLastSetAlpha) > 0.01f)
      {
        m_PauseLastSetAlpha = m_PauseCurrentColor.a;
        m_MenuBase.SetGeneralButtonTextToModifyColor(m_PauseGeneralButtonId, 0, m_PauseCurrentColor);       
      }
    }
  }
}
