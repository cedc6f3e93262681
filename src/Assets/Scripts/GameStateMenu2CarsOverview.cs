/*
 * Shows the cars in a 3x3 grid, one row per car category A, B and C, with column captions above
 * the grid and round names to its left. Activate builds the side buttons and the status bar, then
 * InitCarsList lays out the grid. For each car in an unlocked category, InitCarsList registers a
 * general button and appends the car's folder to m_CarFolderIndexes in the same step, so Tick can
 * map a pressed general button back to a car. Picking a car opens the buy screen for it; that
 * screen's back action returns here, and after a purchase it runs this screen's own back action.
 * OnMyGUI draws the car pictures on each GUI pass, using the renderers built in InitCarsList.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2CarsOverview : GameStates.State
{
    private GameMode m_GameMode;
    private Action m_BackAction;

    private List<CarRenderer> m_CarRenderers;
    /// <summary>
    /// Folders of the clickable cars only, in the order their general buttons were registered.
    /// </summary>
    private List<string> m_CarFolderIndexes;

    private MenuBase m_MenuBase;
    private Menu2StatusBar m_StatusBar;
    private GameObjectsHolder m_GOHolder;

    public GameStateMenu2CarsOverview(GameMode gameMode, Action backAction)
    {
        m_GameMode = gameMode;
        m_BackAction = backAction;
    }

    /// <summary>
    /// m_CarRenderers is created in Activate, so this needs a prior activation.
    /// </summary>
    public override void OnMyGUI()
    {
        foreach (CarRenderer carRenderer in m_CarRenderers)
        {
            carRenderer.OnMyGui();
        }
    }

    public override void Tick(float stepTimeSec)
    {
        m_StatusBar.Tick();

        MenuBase.E_ButtonType butType;
        int butIt = m_MenuBase.GetPressedButton(out butType, 0.02f);
        if (butIt >= 0)
        {
            switch (butType)
            {
                case MenuBase.E_ButtonType.Side:
                    {
                        // Side button 0 is the caption; only button 1 (back) acts.
                        switch (butIt)
                        {
                            case 1:
                                {
                                    m_BackAction();
                                    break;
                                }
                        }
                        break;
                    }
                case MenuBase.E_ButtonType.General:
                    {
                        // A general button's index equals its position in m_CarFolderIndexes
                        // because both lists are appended together for each unlocked car.
                        if (butIt < m_CarFolderIndexes.Count)
                        {
                            // The buy screen's back action returns to this same instance; after a
                            // purchase it runs this screen's back action instead.
                            GetGameStates().SwitchTo(new GameStateMenu2BuyCar(m_GameMode, m_CarFolderIndexes[butIt], () => { GameStates.GetInstance().SwitchTo(this); }, m_BackAction));
                        }
                        break;
                    }
            }
        }        
    }

    public override void Activate()
    {
        m_GOHolder = new GameObjectsHolder(128);

        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);

        // Button 0 is the screen caption (last argument false); button 1 is back.
        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(185), false, 0.1f, 4.5f, false));
        sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(102), true, 0.9f, 3.5f));

        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);

        m_StatusBar = new Menu2StatusBar(m_GameMode.GetUserStatus());

        InitCarsList();
    }

    public override void Deactivate()
    {
        m_MenuBase.Destroy(); m_MenuBase = null;
        m_StatusBar.Destroy(); m_StatusBar = null;
        GameObjectsHolder.Destroy(ref m_GOHolder);
    }

    private void InitCarsList()
    {
        // The background texture's aspect ratio sets the height of each grid cell.
        Texture2D bkg = Resources.Load("Textures/Menus/bg_circuit") as Texture2D;
        float pixelWidth = bkg.width;
        float pixelHeight = bkg.height;

        int carsRowsCount = 3, carsColumnsCount = 3;

        m_CarRenderers = new List<CarRenderer>(carsRowsCount * carsColumnsCount);
        m_CarFolderIndexes = new List<string>(carsRowsCount * carsColumnsCount);

        float screenW = Screen.width, screenH = Screen.height;
        float horBorderPix = 0.03f * screenW;
        float verBorderPix = 0.02f * screenW;
        // Cell width is a quarter of the screen width minus 3% margins on each side, i.e. 0.235 of
        // the width, e.g. 451.2 px at 1920.
        float targetRectWidth = (screenW - horBorderPix * 2) / 4;
        float targetRectHeight = pixelHeight * targetRectWidth / pixelWidth;
        float totalRectsHeight = carsRowsCount * targetRectHeight + (carsRowsCount - 1) * verBorderPix;
        // The grid's total height is capped at 0.55 of the screen height, and the grid is later
        // centred vertically on that same height.
        float dispatchBoxYCenterPx = 0.55f * screenH;
        float totalSizeReductionFactor = 1.0f;
        // Example at 1920x1080 with a 2:1 background: cells are 451.2 x 225.6 px with 38.4 px
        // gaps, for a total of 753.6 > 594, so cells and gaps scale by 594 / 753.6 ≈ 0.79.
        if (totalRectsHeight > dispatchBoxYCenterPx)
        {
            totalSizeReductionFactor = dispatchBoxYCenterPx / totalRectsHeight;
        }
        targetRectWidth *= totalSizeReductionFactor;
        targetRectHeight *= totalSizeReductionFactor;
        verBorderPix *= totalSizeReductionFactor;

        // Top of the first row, chosen so the three rows are centred on 0.55 of the screen height:
        // the centre minus one and a half rows minus one gap.
        float posY = 0.55f * screenH - 1.5f * targetRectHeight - verBorderPix;

        float rowStep = targetRectHeight + verBorderPix;

        // This offset of -5% of the screen width moves the whole grid, cells and labels alike.
        float posX = -0.05f * screenW; // move text little to the left

        // class labels
        Vector2 textTargetLocationOrigRenderQuadSize;
        float origFontHeight;
        Font usedFont = m_StatusBar.GetUsedFont(out textTargetLocationOrigRenderQuadSize, out origFontHeight);
        // One caption per column, centred over that column and 0.8 font heights above the top row;
        // pixel positions are divided by the screen size to give 0..1 fractions.
        for (int classCatIt = 0; classCatIt < 3; classCatIt++)
        {
            Vector3 textPosition = new Vector3((screenW * 0.5f + (classCatIt - 1) * targetRectWidth + 0.5f * targetRectWidth + posX) / screenW,
                (posY - 0.8f * origFontHeight) / screenH, 0.0f);
            m_GOHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(186 + classCatIt), Menu2Colors.ButtonDefault(), usedFont,
                textTargetLocationOrigRenderQuadSize, origFontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, textPosition));
        }

        // rally names
        Vector2 trackTextTargetLocationOrigRenderQuadSize;
        float trackOrigFontHeight;
        Font trackUsedFont = m_MenuBase.GetUsedFont(out trackTextTargetLocationOrigRenderQuadSize, out trackOrigFontHeight);
        // One name per row, right-aligned 1.2 cell widths left of the screen centre and placed at
        // the row's vertical middle.
        for (int roundIt = 0; roundIt < 3; roundIt++)
        {
            Vector3 textPosition = new Vector3(
                (screenW * 0.5f - 1.2f * targetRectWidth + posX) / screenW,
                (posY + roundIt * rowStep + 0.5f * targetRectHeight) / screenH, 0.0f);
            m_GOHolder.Add(Menu2Helper.GetInstance().CreateText(
                TextsDB.Get(50 + roundIt), Menu2Colors.ButtonDefault(), trackUsedFont,
                trackTextTargetLocationOrigRenderQuadSize, trackOrigFontHeight, TextAlignment.Right, TextAnchor.MiddleRight, textPosition));
        }

        // Rows are car categories A to C. A category is unlocked when the user's experience
        // reaches the experience limit of the category's first event.
        for (char carCategory = 'A'; carCategory <= 'C'; carCategory++)
        {
            GameEventDef firstEventDef = m_GameMode.GetEventsDB().GetFirstEventByCarCategory(carCategory);
            int expLimit = firstEventDef.m_ExpLimit;
            bool categoryEnabled = m_GameMode.GetUserStatus().GetExp() >= expLimit;
            for (int carsIt = 1; carsIt <= 3; carsIt++)
            {
                // Columns run from one cell left of the screen centre to two cells right of it,
                // shifted by posX.
                Rect currRect = new Rect(screenW * 0.5f + (carsIt - 2) * targetRectWidth + posX, posY, targetRectWidth, targetRectHeight);
                GameObject gameObj = Menu2Helper.GetInstance().CreateTexture(bkg, currRect, Menu2Colors.BackgroundTexture(), -50.0f);
                // Folder names count down across a row, e.g. columns 1, 2 and 3 hold "A3", "A2"
                // and "A1".
                string carFolderIndex = carCategory + (4 - carsIt).ToString();

                CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(carFolderIndex);

                Vector3 textPosition = new Vector3((currRect.x + 0.16f * currRect.width) / screenW, (currRect.y + 0.1f * currRect.height) / screenH, 0.0f);
                GameObjectCouple textBkg = Menu2Helper.GetInstance().CreateText(carData.GetUserName(), 
                    categoryEnabled ? Menu2Colors.ButtonDefault() : Menu2Colors.ButtonDisabled(),
                    usedFont, textTargetLocationOrigRenderQuadSize, origFontHeight, 
                    TextAlignment.Left, TextAnchor.UpperLeft, textPosition);
                m_GOHolder.Add(gameObj);
                m_GOHolder.Add(textBkg);

                // Locked cars show their name in the disabled color with the required experience
                // one font height below it, and get no button.
                if (!categoryEnabled)
                {
                    textPosition += new Vector3(0.0f, origFontHeight / screenH, 0.0f);
                    GameObjectCouple text = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertToExpString(expLimit),
                        Menu2Colors.Exp(), usedFont, textTargetLocationOrigRenderQuadSize, origFontHeight,
                        TextAlignment.Left, TextAnchor.UpperLeft, textPosition);
                    m_GOHolder.Add(text);
                }

                // Unlocked cars become general buttons whose name text and background each carry a
                // normal and a selected color.
                if (categoryEnabled)
                {
                    List<MenuBase.GeneralButton.TextItem> textItems = new List<MenuBase.GeneralButton.TextItem>(4);
                    textItems.Add(new MenuBase.GeneralButton.TextItem(textBkg.m_ObjA.guiText, textBkg.m_ObjA.guiText.material.color,
                        Menu2Colors.ButtonSelected()));

                    List<MenuBase.GeneralButton.TextureItem> textureItems = new List<MenuBase.GeneralButton.TextureItem>(1);
                    textureItems.Add(new MenuBase.GeneralButton.TextureItem(gameObj.guiTexture, gameObj.guiTexture.color,
                        Menu2Colors.BackgroundTextureSelected()));

                    MenuBase.GeneralButton carBut = new MenuBase.GeneralButton(gameObj.guiTexture, textItems, textureItems, false);
                    m_MenuBase.RegisterGeneralButton(carBut);

                    m_CarFolderIndexes.Add(carFolderIndex);
                }

                // The car picture is drawn at 1.3 times the cell size, moved left by 0.3 + 0.15 =
                // 0.45 cell widths and down by 0.13 cell heights, so it extends past the cell's
                // left edge; e.g. about 160 px left for a 355.6 px cell.
                float carPreviewImageScale = 1.3f;
                currRect.x -= (carPreviewImageScale - 1.0f) * currRect.width;
                currRect.width *= carPreviewImageScale; currRect.height *= carPreviewImageScale;
                currRect.x -= 0.15f * targetRectWidth;
                currRect.y += 0.13f * targetRectHeight;
                m_CarRenderers.Add(new CarRenderer(currRect, carData.m_CarCfg, carData.m_CarPhysics, m_GameMode.GetUserStatus().HasCar(carFolderIndex), !categoryEnabled));
            }

            posY += rowStep;
        }
    }

    /// <summary>
    /// Holds the prepared textures and rectangles for one car picture and draws them on each GUI
    /// pass.
    /// </summary>
    private class CarRenderer
    {
        private List<Texture2D> m_Textures;
        private Rect m_CarRenderRect;
        private Rect m_CarShadowRenderRect;
        private int m_ColoringTheme;
        private Color m_CarRenderColor;
        private bool m_CarOwned;
        private Texture2D m_ForcedTexture;

        public CarRenderer(Rect targetRect, CarPhysicsCreator.IniConfig carCfg, CarPhysics carPhs, bool carOwned, bool renderAsLocked)
        {
            m_Textures = Menu2CarInfoRender.RenderCarImageInit(targetRect, carCfg, carPhs,
                out m_CarRenderRect, out m_CarShadowRenderRect, out m_ColoringTheme, out m_CarRenderColor);
            // Replaces the color from RenderCarImageInit with the car's first listed body color.
            m_CarRenderColor = carPhs.GetBodyPossibleColors()[0];
            m_CarOwned = carOwned;
            // A forced texture is loaded only for locked cars; for the others it stays null.
            m_ForcedTexture = renderAsLocked ? Resources.Load("Textures/Menus/locked_car") as Texture2D : null;
        }

        public void OnMyGui()
        {
            // Cars the user does not own are flagged to OnMyGUIRenderCar through !m_CarOwned.
            Menu2CarInfoRender.OnMyGUIRenderCar(m_Textures, m_CarRenderRect, m_CarShadowRenderRect, m_CarRenderColor, m_ColoringTheme, !m_CarOwned, m_ForcedTexture);
        }
    }
}
