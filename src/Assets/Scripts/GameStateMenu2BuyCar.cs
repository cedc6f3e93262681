/*
 * Shows one car from the car list for purchase, lets the user step through the cars, lets them
 * pick a body color, and buys the car. Tick polls the menu and reacts to side buttons (back, buy,
 * previous, next) and to general buttons, which are the color swatches. Every change of car or
 * color rebuilds the screen by calling Deactivate and then Activate. Activate sorts the car's
 * colors by brightness and draws the swatches in that order, and the buy path sorts them the same
 * way, so m_SelectedColorIndex points at the swatch the user saw. A selected color index of -1
 * means "use the car's default color" and is resolved in Activate.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2BuyCar : Menu2CarInfoRender
{
    private Action m_BackAction;
    private Action m_AfterBuyAction;

    /// <summary>
    /// Position of the shown car in m_CarsDatas; Tick wraps it around at both ends when stepping.
    /// </summary>
    private int m_SelectedCarIndex;
    /// <summary>
    /// Swatch index into the brightness-sorted color list; -1 makes Activate replace it with the
    /// sorted position of the car's first listed color.
    /// </summary>
    private int m_SelectedColorIndex = -1;

    /// <summary>
    /// Starts on the first car, since m_SelectedCarIndex defaults to 0.
    /// </summary>
    public GameStateMenu2BuyCar(GameMode gameMode, Action backAction, Action afterBuyAction) : base(gameMode, true)
    {
        m_BackAction = backAction;
        m_AfterBuyAction = afterBuyAction;
    }

    /// <summary>
    /// Starts on the car whose folder equals carToDisplayFolder, or on the first car if none
    /// matches. The index is found in CarsBasicData's list and then used against m_CarsDatas, so
    /// both lists must share the same order.
    /// </summary>
    public GameStateMenu2BuyCar(GameMode gameMode, string carToDisplayFolder, Action backAction, Action afterBuyAction)
        : base(gameMode, true)
    {
        m_BackAction = backAction;
        m_AfterBuyAction = afterBuyAction;

        List<CarsBasicData.CarData> carsDatas = CarsBasicData.GetInstance().GetDatas();

        m_SelectedCarIndex = 0;

        for (int carDataIt = 0; carDataIt < carsDatas.Count; carDataIt++)
        {
            if (carToDisplayFolder == carsDatas[carDataIt].m_CarFolder)
            {
                m_SelectedCarIndex = carDataIt;
                break;
            }
        }
    }

    public override void Tick(float stepTimeSec)
    {
        m_StatusBar.Tick();

        MenuBase.E_ButtonType butType;
        // Returns the pressed button's index and kind; a negative index means nothing was pressed.
        int butIt = m_MenuBase.GetPressedButton(out butType, 0.02f);
        if (butType == MenuBase.E_ButtonType.Side)
        {
            switch (butIt)
            {
                case 0:
                    {
                        m_BackAction();
                        return;
                    }
                case 1:
                    {
                        // With enough money the price is deducted and the car is added with the
                        // chosen color. Otherwise the shop opens, asking for the car's full price,
                        // and its back action switches to this same instance.
                        bool enoughMoney = m_CarsDatas[m_SelectedCarIndex].m_Price <= m_UserStatus.GetMoney();
                        if (enoughMoney)
                        {
                            CarPhysics carPhysics = m_CarsDatas[m_SelectedCarIndex].m_CarPhysics;
                            List<Color> colors = carPhysics.GetBodyPossibleColors();
                            // Sorted exactly as in Activate, so m_SelectedColorIndex picks the
                            // swatch the user saw.
                            colors = SortColors(colors);
                            m_UserStatus.ChangeMoney(-m_CarsDatas[m_SelectedCarIndex].m_Price);
                            m_UserStatus.AddNewCarAndSelectIt(m_CarsDatas[m_SelectedCarIndex].m_CarFolder, colors[m_SelectedColorIndex]);
                            m_AfterBuyAction();
                        }
                        else
                        {
                            int addingCoins = (m_CarsDatas[m_SelectedCarIndex].m_Price);
                            GetGameStates().SwitchTo(new GameStateMenu2Shop(m_UserStatus, (() => { GetGameStates().SwitchTo(this); }),
                                addingCoins, 193));
                        }

                        return;
                    }
                case 2:
                    {
                        // Resetting to -1 makes Activate choose the new car's default color
                        // instead of reusing a swatch index from the previous car.
                        m_SelectedColorIndex = -1;
                        m_SelectedCarIndex--;
                        // Example: with 5 cars, stepping back from index 0 lands on 4.
                        if (m_SelectedCarIndex < 0)
                        {
                            m_SelectedCarIndex = m_CarsDatas.Count - 1;
                        }
                        // The whole screen is rebuilt to show the new car.
                        Deactivate();
                        Activate();
                        return;
                    }
                case 3:
                    {
                        m_SelectedColorIndex = -1;
                        m_SelectedCarIndex++;
                        // Example: with 5 cars, stepping forward from index 4 wraps to 0.
                        if (m_SelectedCarIndex == m_CarsDatas.Count)
                        {
                            m_SelectedCarIndex = 0;
                        }
                        Deactivate();
                        Activate();
                        return;
                    }
                // Side button 4 is the screen caption and falls through to the back key check.
                default:
                    break;
            }
        }
        else if (butIt >= 0)
        {
            ChangeColor(butIt);
            return;
        }

        if (InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
            return;
        }
    }

    /// <summary>
    /// Builds the whole screen for m_SelectedCarIndex: layout borders, side buttons, the owned
    /// caption, the color swatches and the car info.
    /// </summary>
    override public void Activate()
    {
        m_GoHolder = new GameObjectsHolder(16);

        CarPhysicsCreator.IniConfig carCfg = m_CarsDatas[m_SelectedCarIndex].m_CarCfg;
        CarPhysics carPhs = m_CarsDatas[m_SelectedCarIndex].m_CarPhysics;

        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(5);
        float butYPos = 0.9f;
        float butTextSmallerForBigText = 4.5f;
        float screenW = Screen.width;
        float screenH = Screen.height;
        // The central area runs from 0.175 down to 1 - (0.9 - 0.075) = 0.175 of the height. The
        // side border is 0.175 of the height in width units, e.g. 0.175 * 1080 / 1920 ≈ 0.098 on a
        // 1920x1080 screen.
        m_CentalAreaTopBorder01 = 0.17500001f;
        m_CentalAreaBottomBorder01 = 1.0f - (butYPos - 0.075f);
        m_CentalAreaSizedBorder01 = 0.175f * screenH / screenW;

        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, butYPos, butTextSmallerForBigText));

        bool enoughMoney = m_CarsDatas[m_SelectedCarIndex].m_Price <= m_UserStatus.GetMoney();
        bool owned = m_UserStatus.HasCar(m_CarsDatas[m_SelectedCarIndex].m_CarFolder);
        // Both buy buttons are built the same way and both receive owned; only the sound differs,
        // and the buy sound is used only when the purchase will go through.
        if (enoughMoney)
        {
            sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(160), false, butYPos, butTextSmallerForBigText,
                true, 1.0f, owned, GuiSounds.E_Sound.guiBuy));
        }
        else
        {
            sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(160), false, butYPos, butTextSmallerForBigText,
                true, 1.0f, owned, GuiSounds.E_Sound.guiClick));
        }

        // The arrow buttons appear only when a neighbouring car exists in that direction.
        if (m_SelectedCarIndex > 0)
        {
            sideButtons.Add(new MenuBase.SideButton(2, "<", true, 0.5f, 1.7f, true, 1.7f));
        }
        if (m_SelectedCarIndex < m_CarsDatas.Count - 1)
        {
            sideButtons.Add(new MenuBase.SideButton(3, ">", false, 0.5f, 1.7f, true, 1.7f));
        }

        sideButtons.Add(new MenuBase.SideButton(4, TextsDB.Get(161), false, 0.1f, butTextSmallerForBigText, false));

        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.BuyCar, sideButtons);

        m_StatusBar = new Menu2StatusBar(m_UserStatus);

        // Owned cars get an extra caption above the central area.
        if (owned)
        {
            // obj and holders for txt display
            Vector2 textTargetLocationOrigRenderQuadSize;
            float origFontHeight;
            Font usedFont = m_StatusBar.GetUsedFont(out textTargetLocationOrigRenderQuadSize, out origFontHeight);

            // text
            Vector3 textPosition = new Vector3(0.5f, 0.87f, 0.0f);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(162), Menu2Colors.ButtonDefault(), usedFont,
                textTargetLocationOrigRenderQuadSize, origFontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, textPosition));
        }

        List<Color> carColors = carPhs.GetBodyPossibleColors();
        int origColorIndex;
        // origColorIndex is the position the car's first listed color ended up at after sorting.
        carColors = SortColors(carColors, out origColorIndex);
        if (m_SelectedColorIndex < 0)
        {
            m_SelectedColorIndex = origColorIndex;
        }
        if (carColors != null)
        {
            // The chosen color is written into the car config before the car info is rendered from
            // it.
            carCfg.SetColor(carColors[m_SelectedColorIndex]);
        }

        DoRenderCarInfo(carCfg, carPhs, false);
        // Swatch size is 9% of the screen height, e.g. 97.2 px at 1080.
        RenderPosibleColors(carColors, screenH * 0.09f);

        // Polls the menu once right after building it and discards the result.
        m_MenuBase.GetPressedButton(0.02f);
    }

    /// <summary>
    /// Draws one square per color in a centred row just above the central area's bottom border and
    /// registers each square as a general button, in list order. With one color or fewer, nothing
    /// is drawn or registered, so Tick never sees a color press.
    /// </summary>
    private void RenderPosibleColors(List<Color> colors, float colorRectSizePixels)
    {
        Texture2D coloringTexture = Resources.Load("Textures/Menus/car_color") as Texture2D;
        Texture2D selectedRectTexture = Resources.Load("Textures/Menus/car_color_selected") as Texture2D;

        if ((colors != null) && (colors.Count > 1))
        {
            float spacing = colorRectSizePixels * 0.2f;
            // Example: 3 swatches of 97.2 px with 19.44 px gaps give 3 * 97.2 + 2 * 19.44 = 330.48
            // px, so on a 1920 px wide screen the row starts at (1920 - 330.48) / 2 = 794.76.
            float totalWidth = colorRectSizePixels * colors.Count + (colors.Count - 1) * spacing;
            // Example at 1080 px height with a bottom border of 0.175: 1080 * 0.825 - 1.5 * 97.2 =
            // 745.2.
            float posY = Screen.height * (1 - m_CentalAreaBottomBorder01) - colorRectSizePixels * 1.5f;
            float posX = (Screen.width - totalWidth) * 0.5f;

            int colorIt = 0;
            foreach (Color col in colors)
            {
                Rect colorRect = new Rect(posX, posY, colorRectSizePixels, colorRectSizePixels);

                // Swatches are tinted with half of each color's value and drawn at depth -20,
                // behind the selection frame at -10.
                GameObject colorButtonRender = Menu2Helper.GetInstance().CreateTexture(coloringTexture, colorRect, col * 0.5f, -20.0f);
                m_GoHolder.Add(colorButtonRender);

                if (colorIt == m_SelectedColorIndex)
                {
                    // The frame extends 5% of the swatch size on every side, e.g. 4.86 px for a
                    // 97.2 px swatch.
                    float selectedColorRenderExpansionPx = colorRectSizePixels * 0.05f;
                    Rect expansedColorRect = new Rect(colorRect.x - selectedColorRenderExpansionPx, colorRect.y - selectedColorRenderExpansionPx,
                        colorRect.width + selectedColorRenderExpansionPx * 2.0f, colorRect.height + selectedColorRenderExpansionPx * 2.0f);
                    GameObject selectedRect = Menu2Helper.GetInstance().CreateTexture(selectedRectTexture, expansedColorRect, new Color(1, 1, 1, 1), -10.0f);
                    m_GoHolder.Add(selectedRect);
                }

                MenuBase.GeneralButton colorBut = new MenuBase.GeneralButton(colorButtonRender.guiTexture, null, null, false);
                m_MenuBase.RegisterGeneralButton(colorBut);

                posX += spacing + colorRectSizePixels;
                colorIt++;
            }
        }
    }

    override public void Deactivate()
    {
        m_MenuBase.Destroy(); m_MenuBase = null;
        m_StatusBar.Destroy(); m_StatusBar = null;
        GameObjectsHolder.Destroy(ref m_GoHolder);
    }

    /// <summary>
    /// Stores the swatch index and rebuilds the screen so the car and the frame show the new color.
    /// </summary>
    private void ChangeColor(int colorIndex)
    {
        m_SelectedColorIndex = colorIndex;
        Deactivate();
        Activate();
    }

    private static Predicate<Color> ExactMatch(Color compareColor)
    {
        return delegate(Color color) { return compareColor == color; };
    }

    /// <summary>
    /// Orders colors by the sum of their red, green and blue parts, darkest first; e.g. pure red
    /// (sum 1.0) comes before mid grey (1.5). Equal sums compare as 0, so List.Sort gives those
    /// colors no fixed relative order, but the same input list sorts the same way each time.
    /// </summary>
    private static int CompareColors(Color a, Color b)
    {
        float aScore = a.r + a.g + a.b;
        float bScore = b.r + b.g + b.b;

        if (aScore > bScore)
        {
            return 1;
        }
        else if (aScore < bScore)
        {
            return -1;
        }
        return 0;
    }

    private List<Color> SortColors(List<Color> colors)
    {
        int origFirstIndex;
        return SortColors(colors, out origFirstIndex);
    }

    /// <summary>
    /// Returns a sorted copy, leaving the car's own list in its order, and reports where the first
    /// color landed. An empty list makes colors[0] throw; with duplicate colors, FindIndex reports
    /// the first equal entry.
    /// </summary>
    private List<Color> SortColors(List<Color> colors, out int origFirstIndex)
    {
        List<Color> retVal = new List<Color>(colors);
        Color colorToSearch = colors[0];

        retVal.Sort(CompareColors);
        origFirstIndex = retVal.FindIndex(ExactMatch(colorToSearch));

        return retVal;
    }
}
