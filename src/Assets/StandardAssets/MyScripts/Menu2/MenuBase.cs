/*
 * Builds a full-screen menu layer made of a stretched background and side buttons at the screen
 * edges, and polls touch or mouse input against those buttons and against general buttons
 * registered from outside. Each side button is a strip texture, a caption and an optional caption
 * at the screen edge. The lists m_SideButtons, m_SideButsTextureGOs, m_SideButsTextGOs,
 * m_SideButsTextBorderGOs and m_DisabledAreaHandles are parallel by index, so creation, removal
 * and recolouring all rely on one index meaning the same button in each. The owner calls
 * GetPressedButton once per step; it advances the auto-gameplay and visual-press timers,
 * recomputes highlights through GetPressedButtonInternal, GetPressState and SetSideButtonColors,
 * and returns the button found on the previous call. Destroy releases the scene objects, the touch
 * areas and the AutoGameplay registration.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System;

public partial class MenuBase
{
    /// <summary>
    /// Side button height is 10% of Screen.height, e.g. 108 px on a screen 1080 pixels high; the
    /// font height is then 0.7 of that, 75.6 px.
    /// </summary>
    private const float c_SideButtonHeightToScreenHeightRatio = 0.1f;
    /// <summary>
    /// Caption offsets in button heights: how far in from the button's reach the caption ends
    /// (left) or starts (right); the left value also sets the vertical offset of captions on both
    /// sides.
    /// </summary>
    private const float c_SideButtonTextShiftRatioToBackgroundHeightLeft = 0.6f;
    private const float c_SideButtonTextShiftRatioToBackgroundHeightRight = 0.5f;
    public const float c_SideButtonDefaultHeightSpacing = 0.125f;
    public const float c_SideButtonDefaultWidthChange = 0.26f;

    /// <summary>
    /// sideButtons may be null, which gives a menu without side buttons; buttonsAlphaMult scales
    /// every strip alpha the menu sets.
    /// </summary>
    public MenuBase(AutoGameplay.E_MenuBaseId autoGameplayId, List<SideButton> sideButtons, CustomBackground customBackground = null, float buttonsAlphaMult = 1.0f)
    {
        m_AutoGameplayId = autoGameplayId;
        m_SideButtons = sideButtons;
        m_ButtonsAlphaMult = buttonsAlphaMult;
        // Input is ignored until the touch or mouse button held when the menu appears has been
        // released, so that press cannot also trigger one of this menu's buttons.
        m_NoInputBeforeTouchRelease = true;

        Transform root = RenderHelper.GetRuntimeRootTransform();

        // A custom background with a null texture means no background object at all;
        // m_BackgroundGO then stays null, which Destroy, SetAlphaMult and MoveComponentsInZ check
        // for.
        if (customBackground == null || null != customBackground.m_Tex)
        {
            CreateBackground(root, customBackground);
        }

        // The lists exist even without side buttons, so the loops in SetAlphaMult,
        // MoveComponentsInZ and GetPressedButtonInternal run over empty lists.
        m_SideButsTextureGOs = new List<GameObject>();
        m_SideButsTextGOs = new List<GameObjectCouple>();
        m_SideButsTextBorderGOs = new List<GameObjectCouple>();

        if (m_SideButtons != null)
        {
            // Builds buttons 0 to Count-1 inclusive; an empty list passes -1 and the loop does
            // nothing.
            CreateSideButtons(root, 0, m_SideButtons.Count - 1);
        }

        // Input is also masked until the cursor leaves its current position or a button goes down
        // or up; see GetPressState.
        m_MousePosDoReset = true;
        m_MousePosResetPos = Input.mousePosition;

        if (null != AutoGameplay.GetInstance())
        {
            // Remembered so that DestroyNotRenderStuff unregisters only a menu that actually
            // registered.
            m_RegisteredToAutoGameplay = true;
            AutoGameplay.GetInstance().RegisterMenuBase(this);
        }

        if (null != AdsManager.GetInstance())
        {
            AdsManager.GetInstance().RegisterMenuBase(this);
        }
    }

    /// <summary>
    /// Re-arms both input gates of GetPressState and cancels a pending auto-gameplay side press.
    /// </summary>
    public void ResetMousePos()
    {
        m_MousePosDoReset = true;
        m_MousePosResetPos = Input.mousePosition;
        m_AutoGameplaySideButtonToPress = -1;
        m_NoInputBeforeTouchRelease = true;
    }

    /// <summary>
    /// Once this returns, the side lists are null, so this menu must not be used again.
    /// </summary>
    public void Destroy()
    {
        if (null != m_BackgroundGO)
        {
            UnityEngine.Object.Destroy(m_BackgroundGO);
            m_BackgroundGO = null;
        }

        if (m_SideButtons != null)
        {
            foreach (GameObject go in m_SideButsTextureGOs)
            {
                UnityEngine.Object.Destroy(go);
            }
            m_SideButsTextureGOs = null;

            foreach (GameObjectCouple couple in m_SideButsTextGOs)
            {
                GameObjectCouple.Destroy(couple);
            }
            m_SideButsTextGOs = null;

            foreach (GameObjectCouple couple in m_SideButsTextBorderGOs)
            {
                GameObjectCouple.Destroy(couple);
            }
            m_SideButsTextBorderGOs = null;
        }

        DestroyNotRenderStuff();
    }

    /// <summary>
    /// Undoes only the non-visual side effects: the AutoGameplay registration, cleared by
    /// registering null, and each touch-blocking area added in CreateSideButtons.
    /// </summary>
    public void DestroyNotRenderStuff()
    {
        if ((null != AutoGameplay.GetInstance()) && (true == m_RegisteredToAutoGameplay))
        {
            m_RegisteredToAutoGameplay = false;
            AutoGameplay.GetInstance().RegisterMenuBase(null);
        }

        if (m_DisabledAreaHandles != null)
        {
            foreach (int handle in m_DisabledAreaHandles)
            {
                // A local copy is needed because a foreach iteration variable cannot be passed by
                // ref.
                int hndl = handle;
                TouchManager.GetInstance().RemoveDisabledArea(ref hndl);
            }
            m_DisabledAreaHandles = null;
        }
    }

    /// <summary>
    /// Multiplies the current alphas instead of setting them, so calls compound: two calls with 0.5
    /// leave a quarter of the original alpha. SetSideButtonColors later rewrites the strip alpha
    /// and the first caption colour of active side buttons, so their fade lasts only until the next
    /// refresh.
    /// </summary>
    public void SetAlphaMult(float alphaMult)
    {
        Color color;
        if (null != m_BackgroundGO)
        {
            color = m_BackgroundGO.guiTexture.color;
            color.a *= alphaMult;
            m_BackgroundGO.guiTexture.color = color;
        }

        foreach (GameObject go in m_SideButsTextureGOs)
        {
            color = go.guiTexture.color;
            color.a *= alphaMult;
            go.guiTexture.color = color;
        }

        foreach (GameObjectCouple couple in m_SideButsTextGOs)
        {
            color = couple.m_ObjA.guiText.material.color;
            color.a *= alphaMult;
            couple.m_ObjA.guiText.material.color = color;

            color = couple.m_ObjB.guiText.material.color;
            color.a *= alphaMult;
            couple.m_ObjB.guiText.material.color = color;
        }

        // Entries are null for buttons built without an edge-aligned caption.
        foreach (GameObjectCouple couple in m_SideButsTextBorderGOs)
        {
            if (null != couple)
            {
                color = couple.m_ObjA.guiText.material.color;
                color.a *= alphaMult;
                couple.m_ObjA.guiText.material.color = color;

                color = couple.m_ObjB.guiText.material.color;
                color.a *= alphaMult;
                couple.m_ObjB.guiText.material.color = color;
            }
        }
    }

    /// <summary>
    /// Shifts every component by the same amount, which keeps their relative z layering (background
    /// -100, strips -80, texts -70).
    /// </summary>
    public void MoveComponentsInZ(float zChange)
    {
        if (null != m_BackgroundGO)
        {
            m_BackgroundGO.transform.position = new Vector3(m_BackgroundGO.transform.position.x, m_BackgroundGO.transform.position.y, m_BackgroundGO.transform.position.z + zChange);
        }

        foreach (GameObject go in m_SideButsTextureGOs)
        {
            go.transform.position = new Vector3(go.transform.position.x, go.transform.position.y, go.transform.position.z + zChange);
        }

        foreach (GameObjectCouple couple in m_SideButsTextGOs)
        {
            Vector3 pos = couple.m_ObjA.guiText.transform.position;
            couple.m_ObjA.guiText.transform.position = new Vector3(pos.x, pos.y, pos.z + zChange);
            pos = couple.m_ObjB.guiText.transform.position;
            couple.m_ObjB.guiText.transform.position = new Vector3(pos.x, pos.y, pos.z + zChange);
        }

        foreach (GameObjectCouple couple in m_SideButsTextBorderGOs)
        {
            if (null != couple)
            {
                Vector3 pos = couple.m_ObjA.guiText.transform.position;
                couple.m_ObjA.guiText.transform.position = new Vector3(pos.x, pos.y, pos.z + zChange);
                pos = couple.m_ObjB.guiText.transform.position;
                couple.m_ObjB.guiText.transform.position = new Vector3(pos.x, pos.y, pos.z + zChange);
            }
        }
    }

    public AutoGameplay.E_MenuBaseId GetAutoGameplayId()
    {
        return m_AutoGameplayId;
    }

    /// <summary>
    /// One side button's setup plus its mutable state. m_Active false turns it into a caption that
    /// cannot be clicked, coloured SideCaption; m_Disabled keeps it drawn but unpressable. m_PosY01
    /// is its vertical centre as a fraction of screen height, and m_WidthRatio01toHeight is how far
    /// it reaches in from its edge, in button heights.
    /// </summary>
    public class SideButton
    {
        public readonly int m_Id;
        public readonly string m_Txt;
        /// <summary>
        /// Optional second text shown near the screen edge; CreateSideButtons reads it only while
        /// building the button, so it must be set before then.
        /// </summary>
        public string m_BorderAllignedTxt;
        public readonly bool m_Left;
        public bool m_Active;
        public bool m_Disabled;
        public readonly float m_PosY01;
        public readonly float m_WidthRatio01toHeight;
        public readonly float m_ForceFontScale;
        public GuiSounds.E_Sound m_SoundType;
        /// <summary>
        /// When set, a disabled button keeps the default colours and texture state but still
        /// ignores presses.
        /// </summary>
        public bool m_DisabledButDefaultColors;
        /// <summary>
        /// Extra textures that ModifyStateOfTextures recolours with the button's state.
        /// </summary>
        public List<GeneralButton.TextureItem> m_TexturesToModify;
        public SideButton(int id, string txt, bool left, float posY01, float widthRatio01toHeight, bool active = true, float forceFontScale = 1.0f, bool disabled = false,
                          GuiSounds.E_Sound soundType = GuiSounds.E_Sound.guiClick)
        {
            m_Id = id;
            m_Txt = txt;
            m_Left = left;
            m_PosY01 = posY01;
            m_WidthRatio01toHeight = widthRatio01toHeight;
            m_BorderAllignedTxt = null;
            m_Active = active;
            m_ForceFontScale = forceFontScale;
            m_Disabled = disabled;
            m_SoundType = soundType;
            m_DisabledButDefaultColors = false;
        }
        public void SetTexturesToModify(List<GeneralButton.TextureItem> textures)
        {
            m_TexturesToModify = textures;
        }
        public enum E_TexState { Default, Selected, Disabled }
        /// <summary>
        /// Applies the state's colour to each extra texture; the cyan default branch is not reached
        /// for the three defined states.
        /// </summary>
        public void ModifyStateOfTextures(E_TexState state)
        {
            if (null != m_TexturesToModify)
            {
                foreach (GeneralButton.TextureItem texItem in m_TexturesToModify)
                {
                    Color col;
                    switch (state)
                    {
                        case E_TexState.Default:
                            col = texItem.m_DefaultColor; 
                            break;
                        case E_TexState.Selected:
                            col = texItem.m_SelectedColor; 
                            break;
                        case E_TexState.Disabled:
                            col = texItem.m_DisabledColor; 
                            break;
                        default:
                            col = Color.cyan; 
                            break;
                    }
                    texItem.m_Texture.color = col;
                }
            }
        }
    }

    /// <summary>
    /// Schedules a side press for auto gameplay: the button shows as selected and is reported
    /// pressed once m_AutoGameplayButtonTimer, decremented in GetPressedButton, drops below zero,
    /// e.g. after about 30 calls at the default 0.02 s step. Asking again for the same id does not
    /// restart the timer, and disabled buttons are ignored.
    /// </summary>
    public void AutoPlayPressSideButton(int id)
    {
        if (m_AutoGameplaySideButtonToPress != id)
        {
            SideButton but = FindSideButton(id);
            if (false == but.m_Disabled)
            {
                m_AutoGameplaySideButtonToPress = id;
                m_AutoGameplayButtonTimer = 0.6f; // don't need to update in while
            }
        }
    }

    /// <summary>
    /// Same scheduling for a general button, identified by the index RegisterGeneralButton
    /// returned, with a 0.3 s delay; the timer is shared with side presses, so a later request
    /// restarts it for both.
    /// </summary>
    public void AutoPlayPressGeneralButton(int id)
    {
        if (m_AutoGameplayGeneralButtonToPress != id)
        {
            m_AutoGameplayGeneralButtonToPress = id;
            m_AutoGameplayButtonTimer = 0.3f; // don't need to update in while
        }
    }

    /// <summary>
    /// Highlights a side button for 0.1 s, e.g. 5 calls at the default step; GetPressedButton
    /// clears the id once the timer goes negative.
    /// </summary>
    public void PressSideButtonJustVisually(int id)
    {
        m_VisualPressSideButtonId = id;
        m_VisualPressSideButtonTimer = 0.1f;
    }

    /// <summary>
    /// Appends the button and builds only that one, so the parallel lists stay aligned at the new
    /// last index.
    /// </summary>
    public void AddSideButton(SideButton sideButton)
    {
        int originalCount = m_SideButtons.Count;
        m_SideButtons.Add(sideButton);

        Transform root = RenderHelper.GetRuntimeRootTransform();
        CreateSideButtons(root, originalCount, originalCount);
    }

    /// <summary>
    /// Removes the entry at the same index from every parallel list and frees its touch area, so
    /// all later indices shift down together; unknown ids are ignored.
    /// </summary>
    public void RemoveSideButton(int butId)
    {
        int index;
        SideButton but = GetSideButton(butId, out index);
        if (but != null)
        {
            UnityEngine.Object.Destroy(m_SideButsTextureGOs[index]);
            GameObjectCouple.Destroy(m_SideButsTextGOs[index]);
            GameObjectCouple.Destroy(m_SideButsTextBorderGOs[index]);
            m_SideButtons.RemoveAt(index);
            m_SideButsTextureGOs.RemoveAt(index);
            m_SideButsTextGOs.RemoveAt(index);
            m_SideButsTextBorderGOs.RemoveAt(index);
            int handle = m_DisabledAreaHandles[index];
            TouchManager.GetInstance().RemoveDisabledArea(ref handle);
            m_DisabledAreaHandles.RemoveAt(index);
        }
    }

    /// <summary>
    /// m_Disabled == enabled means the button's state differs from the request, e.g. enabled true
    /// on a disabled button; only then is the flag flipped and the colours refreshed. Unknown ids
    /// do nothing.
    /// </summary>
    public void EnableSideButton(int butId, bool enabled)
    {
        int index = 0;
        foreach (SideButton but in m_SideButtons)
        {
            if (but.m_Id == butId)
            {
                if (but.m_Disabled == enabled)
                {
                    but.m_Disabled = !enabled;
                    E_ButtonType type = E_ButtonType.Invalid;
                    // Colour refresh only: no press is passed in and the return value is ignored.
                    SetSideButtonColors(index, false, Vector3.zero, ref type);
                }
                break;
            }
            index++;
        }
    }

    public float GetSideButtonHeightPixels()
    {
        return Screen.height * c_SideButtonHeightToScreenHeightRatio;
    }

    /// <summary>
    /// Example: ratio 2 at a button height of 108 px gives 216 px, the same reach CreateSideButtons
    /// uses.
    /// </summary>
    public float GetSideButtonWidthPixels(float widthRatio01toHeight)
    {
        return widthRatio01toHeight * GetSideButtonHeightPixels();
    }

    /// <summary>
    /// Overload that drops the button type; like the main overload, it returns the button found on
    /// the previous call.
    /// </summary>
    public int GetPressedButton(float stepTimeSec = 0.02f)
    {
        E_ButtonType type;
        return GetPressedButton(out type, stepTimeSec);
    }

    /// <summary>
    /// Returns the id of the first pressed side button (type Side), else the index of the first
    /// pressed general button (type General), else -1 with type Invalid. When a side button is
    /// pressed, the side buttons after it are not recoloured on that call and the general buttons
    /// are skipped.
    /// </summary>
    public int GetPressedButtonInternal(out E_ButtonType butType, bool forceDisableUserInput = false)
    {
        Vector3 screenPos;
        bool pressExecuted = GetPressState(out screenPos);
        // GetPressState has already updated its gates before user input is discarded here;
        // auto-gameplay presses keep working.
        if (forceDisableUserInput)
        {
            pressExecuted = false;
            // A position that no hit test matches, so the pointer highlights nothing.
            screenPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        }

        butType = E_ButtonType.Invalid;
        for (int i = 0; i < m_SideButsTextureGOs.Count; i++)
        {
            if (SetSideButtonColors(i, pressExecuted, screenPos, ref butType))
            {
                GuiSounds.GetInstance().Play(m_SideButtons[i].m_SoundType);
                return m_SideButtons[i].m_Id;
            }
        }

        for (int i = 0; i < m_GeneralButtons.Count; i++)
        {
            GeneralButton currBut = m_GeneralButtons[i];
            bool selected = currBut.HitTest(screenPos);
            // General button ids are their list indices, so the auto-gameplay target is compared
            // with i; that button counts as selected and as pressed only once the shared timer has
            // run out.
            if (m_AutoGameplayGeneralButtonToPress == i)
            {
                selected = true;
                pressExecuted = m_AutoGameplayButtonTimer < 0.0f;
            }

            if ((true == pressExecuted) && (true == selected))
            {
                butType = E_ButtonType.General;
                GuiSounds.GetInstance().Play(GuiSounds.E_Sound.guiClick);
                return i;
            }
            else
            {
                // When it is not pressed, only the highlight is updated; an invalidated button
                // ignores this.
                currBut.ModifySelection(selected);
            }
        }

        return -1;
    }

    // press = release of the mouse button / finger; nothing counts before the press held on creation is released or while the cursor rests where it was
    private bool GetPressState(out Vector3 screenPos)
    {
        // The first touch takes precedence over the mouse; without touches only the mouse state is
        // read.
        bool touch = Input.touchCount > 0;
        TouchPhase phase = touch ? Input.touches[0].phase : TouchPhase.Canceled;
        screenPos = touch ? (Vector3)Input.touches[0].position : Input.mousePosition;
        bool released = touch ? phase == TouchPhase.Ended : Input.GetMouseButtonUp(0);
        bool down = touch ? (phase != TouchPhase.Ended && phase != TouchPhase.Canceled) : Input.GetMouseButton(0);
        // The position gate clears on the first button activity or on any cursor movement away
        // from the position saved at creation or in ResetMousePos.
        if (m_MousePosDoReset && (down || released || screenPos != m_MousePosResetPos))
        {
            m_MousePosDoReset = false;
        }
        // The release gate clears on the first call with nothing held and nothing just released,
        // so a press still held from before the menu counts for nothing, including its release.
        if (m_NoInputBeforeTouchRelease && false == down && false == released)
        {
            m_NoInputBeforeTouchRelease = false;
        }
        if (m_MousePosDoReset || m_NoInputBeforeTouchRelease)
        {
            // Masking the position also suppresses hover highlighting while either gate is set.
            screenPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            return false;
        }
        return released;
    }

    /// <summary>
    /// Recolours the side button at index and reports whether it is pressed on this call. Inactive
    /// caption buttons are left untouched and never pressed. Otherwise the state is disabled,
    /// selected (pointer over it, or an auto or visual press pending; strip alpha 0.5) or default
    /// (alpha 0.25), each alpha scaled by m_ButtonsAlphaMult. On a press it sets butType to Side
    /// and returns true before recolouring.
    /// </summary>
    private bool SetSideButtonColors(int index, bool pressExecuted, Vector3 screenPos, ref E_ButtonType butType)
    {
        if (m_SideButtons[index].m_Active)
        {
            SideButton.E_TexState texState = SideButton.E_TexState.Default;
            Color color = Menu2Colors.ButtonDefault();
            float imageAlpha = 0.25f;
            if (m_SideButtons[index].m_Disabled)
            {
                if (false == m_SideButtons[index].m_DisabledButDefaultColors)
                {
                    color = Menu2Colors.ButtonDisabled();
                    imageAlpha = Menu2Colors.ButtonDisabledBackgroundAlpha();
                    texState = SideButton.E_TexState.Disabled;
                }
            }
            else
            {
                bool autoPressed = m_AutoGameplaySideButtonToPress == m_SideButtons[index].m_Id;
                bool visualyPressed = m_VisualPressSideButtonId == m_SideButtons[index].m_Id;

                if ((true == m_SideButsTextureGOs[index].guiTexture.HitTest(screenPos)) ||
                    (true == autoPressed) || (true == visualyPressed))
                {
                    if ((true == pressExecuted) || 
                        ((true == autoPressed) && (m_AutoGameplayButtonTimer < 0.0f)))
                    {
                        butType = E_ButtonType.Side;
                        return true;
                    }
                    else
                    {
                        color = Menu2Colors.ButtonSelected();
                        texState = SideButton.E_TexState.Selected;
                        imageAlpha = 0.50f;
                    }
                }
            }
            // Only the first object of the caption pair is recoloured.
            m_SideButsTextGOs[index].m_ObjA.guiText.material.color = color;
            if (null != m_SideButsTextBorderGOs[index])
            {
                m_SideButsTextBorderGOs[index].m_ObjA.guiText.material.color = color;
            }
            m_SideButsTextureGOs[index].guiTexture.color = new Color(m_SideButsTextureGOs[index].guiTexture.color.r, m_SideButsTextureGOs[index].guiTexture.color.g, m_SideButsTextureGOs[index].guiTexture.color.b, imageAlpha * m_ButtonsAlphaMult);
            m_SideButtons[index].ModifyStateOfTextures(texState);
        }

        return false;
    }

    /// <summary>
    /// Sizes the background to cover the whole screen at the texture's aspect ratio, cropping the
    /// overflow equally on both sides. Example: a 4:3 texture on a 16:9 screen gives ratiores 0.75;
    /// with a 1920x1080 ScreenInfo the height becomes 1440 and down 180, so the inset is (0, -180,
    /// 1920, 1440).
    /// </summary>
    private void CreateBackground(Transform root, CustomBackground customBackground)
    {
        m_BackgroundGO = new GameObject("Menu_background");
        GUITexture guiTexture = m_BackgroundGO.AddComponent<GUITexture>();
        // With zero scale, the pixelInset alone sets the texture's size in pixels.
        m_BackgroundGO.transform.localScale = Vector3.zero;
        m_BackgroundGO.transform.position = new Vector3(0.0f, 0.0f, -100.0f);
        m_BackgroundGO.transform.parent = root;

        if (customBackground != null)
        {
            guiTexture.texture = customBackground.m_Tex; 
            guiTexture.color = customBackground.m_Color;
        }
        else
        {
            guiTexture.texture = Resources.Load("Textures/Menus/background2") as Texture2D;
            guiTexture.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        }
        float texRatio = ((float)guiTexture.texture.width) / ((float)guiTexture.texture.height);
        float screenRatio = ((float)Screen.width) / ((float)Screen.height);

        float ratiores = texRatio / screenRatio;
        if (ratiores < 1.0f)
        {
            // too square, extend down and up
            float resultHeight = ScreenInfo.height / ratiores;
            float down = (resultHeight - ScreenInfo.height) / 2.0f;
            guiTexture.pixelInset = new Rect(0.0F, -down, ScreenInfo.width, ScreenInfo.height + 2 * down);
        }
        else
        {
            // too rough, extend right and left
            float resultWidth = ScreenInfo.width * ratiores;
            float shift = (resultWidth - ScreenInfo.width) / 2.0f;
            guiTexture.pixelInset = new Rect(-shift, 0.0f, ScreenInfo.width + 2 * shift, ScreenInfo.height);
        }
        m_BackgroundGO.SetActive(true);
    }

    /// <summary>
    /// Builds buttons indexFrom to indexTo inclusive, appending one entry per button to each
    /// parallel list in turn, so indexFrom must equal the current count of those lists. The font
    /// and font scale are fetched again on each call from the current button height.
    /// </summary>
    private void CreateSideButtons(Transform root, int indexFrom, int indexTo)
    {
        float sideButtonHeightPix = GetSideButtonHeightPixels();
        Texture2D sbf = Resources.Load("Textures/Menus/bg_strip") as Texture2D;
        float sbfToHeightRatio = (float)sbf.width / (float)sbf.height;
        // The strip keeps its texture aspect at button height, e.g. a 4:1 strip 108 px high is 432
        // px wide.
        float sbfWidth = sideButtonHeightPix * sbfToHeightRatio;
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;
        m_FontHeight = 0.7f * sideButtonHeightPix;
        m_Font = FontsManager.GetInstance().GetFont(m_FontHeight, out m_FontScale);
        for (int i = indexFrom; i <= indexTo; i++)
        {
            SideButton sideBut = m_SideButtons[i];
            // Shifted down by half a height so that m_PosY01 * screenHeight is the button's
            // vertical centre.
            float y = sideBut.m_PosY01 * screenHeight - 0.5f * sideButtonHeightPix;
            float width = sideBut.m_WidthRatio01toHeight * sideButtonHeightPix;
            Rect buttonRect;
            // Only width pixels of the strip reach in from the screen edge; when the strip is
            // wider, the rest lies off screen. Example: width ratio 2 at 108 px gives width 216,
            // so a 432 px left strip starts at x = -216 and a right one at screenWidth - 216.
            if (sideBut.m_Left)
            {
                buttonRect = new Rect(width - sbfWidth, y, sbfWidth, sideButtonHeightPix);
            }
            else
            {
                buttonRect = new Rect(screenWidth - width, y, sbfWidth, sideButtonHeightPix);
            }

            GameObject sideButton = Menu2Helper.GetInstance().CreateTexture(sbf, buttonRect, new Color(0.5f, 0.5f, 0.5f, 0.5f * m_ButtonsAlphaMult), -80.0f);
            m_SideButsTextureGOs.Add(sideButton);

            int area = 0;
            // The touch-blocking area is clipped at x = 0, e.g. the left strip above becomes x 0,
            // width 216; right strips are registered without clipping.
            float minus = buttonRect.xMin < 0.0f ? -buttonRect.xMin : 0.0f;
            Rect rect = new Rect(buttonRect.xMin + minus, buttonRect.yMin, buttonRect.width - minus, buttonRect.height);
            TouchManager.GetInstance().UpdateDisabledArea(ref area, rect, "MenuBase side ind:" + i + " id:" + sideBut.m_Id);
            // Handles share the button index; RemoveSideButton and DestroyNotRenderStuff rely on
            // that.
            m_DisabledAreaHandles.Add(area);

            // Caption edge in viewport units: the button's reach minus 0.6 (left) or 0.5 (right)
            // heights, e.g. (216 - 0.6*108)/1920 ≈ 0.079 on a screen 1920 pixels wide.
            float xpos = (width - (sideBut.m_Left ? c_SideButtonTextShiftRatioToBackgroundHeightLeft : c_SideButtonTextShiftRatioToBackgroundHeightRight) * sideButtonHeightPix) / screenWidth;
            
            TextAlignment alignment;
            TextAnchor anchor;
            Vector3 pos3D;
            // Left captions end at xpos and right captions start at 1 - xpos; both sit 0.6 heights
            // from y, 0.1 height past the button centre, using the left constant for both sides.
            if (sideBut.m_Left)
            {
                alignment = TextAlignment.Right; anchor = TextAnchor.MiddleRight;
                pos3D = new Vector3(xpos, (y + c_SideButtonTextShiftRatioToBackgroundHeightLeft * sideButtonHeightPix) / screenHeight, -70);
            }
            else
            {
                alignment = TextAlignment.Left; anchor = TextAnchor.MiddleLeft;
                pos3D = new Vector3(1 - xpos, (y + c_SideButtonTextShiftRatioToBackgroundHeightLeft * sideButtonHeightPix) / screenHeight, -70);
            }
            
            // Disabled wins over inactive; an active, enabled button starts in the default colour
            // and an inactive one in the caption colour.
            Color col = sideBut.m_Disabled ? Menu2Colors.ButtonDisabled() : (sideBut.m_Active ? Menu2Colors.ButtonDefault() : Menu2Colors.SideCaption());

            m_SideButsTextGOs.Add(
                Menu2Helper.GetInstance().CreateText(sideBut.m_Txt, col, m_Font, sideBut.m_ForceFontScale * m_FontScale, m_FontHeight, alignment, anchor, pos3D));

            if (null != sideBut.m_BorderAllignedTxt)
            {
                // The edge caption sits 2% of the screen width in from the button's own screen
                // edge and is aligned toward that edge.
                xpos = 0.02f;
                if (sideBut.m_Left)
                {
                    alignment = TextAlignment.Left; anchor = TextAnchor.MiddleLeft;
                    pos3D = new Vector3(xpos, (y + c_SideButtonTextShiftRatioToBackgroundHeightLeft * sideButtonHeightPix) / screenHeight, -70);
                }
                else
                {
                    alignment = TextAlignment.Right; anchor = TextAnchor.MiddleRight;
                    pos3D = new Vector3(1.0f - xpos, (y + c_SideButtonTextShiftRatioToBackgroundHeightLeft * sideButtonHeightPix) / screenHeight, -70);
                }

                m_SideButsTextBorderGOs.Add(
                    Menu2Helper.GetInstance().CreateText(sideBut.m_BorderAllignedTxt, col, m_Font, sideBut.m_ForceFontScale * m_FontScale, m_FontHeight, alignment, anchor, pos3D));
            }
            else
            {
                // A null keeps the border list aligned with the other per-button lists.
                m_SideButsTextBorderGOs.Add(null);
            }

            E_ButtonType type = E_ButtonType.Invalid;
            // Applies the starting state's colours and strip alpha right away.
            SetSideButtonColors(i, false, Vector3.zero, ref type);
        }
    }

    /// <summary>
    /// Returns the first button with the id, or null.
    /// </summary>
    private SideButton FindSideButton(int id)
    {
        foreach (SideButton but in m_SideButtons)
        {
            if (but.m_Id == id)
            {
                return but;
            }
        }

        return null;
    }

	/// <summary>
	/// Also returns the position; when no button matches, index ends equal to the list count and
	/// null is returned.
	/// </summary>
	private SideButton GetSideButton(int sideButId, out int index)
	{
        index = 0;
		foreach(SideButton sideBut in m_SideButtons)
		{
			if(sideBut.m_Id == sideButId)
				return sideBut;
            index++;
		}
		return null;
	}

    /// <summary>
    /// Returns a viewport point at the top of the caption. x is the caption's right edge for left
    /// buttons and a fixed 0.98 for right buttons; y flips the top edge of the bottom-origin screen
    /// rect so it is measured from the top of the screen.
    /// </summary>
    public Vector3 GetSideButtonTextUpperRightAnchor(int sideButId)
    {
        int index;
        GetSideButton(sideButId, out index);
        Rect rect = m_SideButsTextGOs[index].m_ObjA.guiText.GetScreenRect();
        return new Vector3(
            (m_SideButtons[index].m_Left) ? ((rect.x + rect.width) / Screen.width) : 0.98f,
            1.0f - ((rect.y + rect.height) / Screen.height),
            0);
    }

    /// <summary>
    /// Mirror of the method above: x is the caption's left edge for right buttons and a fixed 0.02
    /// for left buttons, with the same y measured from the top.
    /// </summary>
    public Vector3 GetSideButtonTextUpperLeftAnchor(int sideButId)
    {
        int index;
        GetSideButton(sideButId, out index);
        Rect rect = m_SideButsTextGOs[index].m_ObjA.guiText.GetScreenRect();
        return new Vector3(
            (false == m_SideButtons[index].m_Left) ? (rect.x / Screen.width) : 0.02f,
            1.0f - ((rect.y + rect.height) / Screen.height),
            0);
    }

    /// <summary>
    /// The returned id is the list index; entries are never removed, so ids stay stable.
    /// </summary>
    public int RegisterGeneralButton(GeneralButton genBut)
    {
        int id = m_GeneralButtons.Count;
        m_GeneralButtons.Add(genBut);
        return id;
    }

    /// <summary>
    /// Unregistering only invalidates the button, so its slot and all later ids remain.
    /// </summary>
    public void UnregisterGeneralButton(int genButId)
    {
        m_GeneralButtons[genButId].Invalidate();
    }

    /// <summary>
    /// Changes the default colour of texture genButIndex on button genButId; the new colour shows
    /// at the next ModifySelection(false).
    /// </summary>
    public void SetGeneralButtonTextToModifyColor(int genButId, int genButIndex, Color color)
    {
        m_GeneralButtons[genButId].SetTextureToModifyColor(genButIndex, color);
    }

    public void SetSidebuttonTexturesToModify(int butId, List<GeneralButton.TextureItem> textures)
    {
        SideButton but = FindSideButton(butId);
        but.SetTexturesToModify(textures);
    }

    /// <summary>
    /// Pointer target defined by any GUIElement, with optional texts and textures switched between
    /// default and selected colours; disabled or invalidated buttons never report a hit.
    /// </summary>
    public class GeneralButton
    {
        public class TextItem
        {
            public readonly GUIText m_Text;
            public readonly Color m_DefaultColor;
            public readonly Color m_SelectedColor;
            public TextItem(GUIText text, Color defaultColor, Color selectedColor)
            {
                m_Text = text; m_DefaultColor = defaultColor; m_SelectedColor = selectedColor;
            }
        }
        public class TextureItem
        {
            public readonly GUITexture m_Texture;
            public Color m_DefaultColor;
            public Color m_SelectedColor;
            public Color m_DisabledColor;
            /// <summary>
            /// The three-argument form falls back to blue as the disabled colour.
            /// </summary>
            public TextureItem(GUITexture text, Color defaultColor, Color selectedColor) 
            { 
                m_Texture = text; 
                m_DefaultColor = defaultColor; 
                m_SelectedColor = selectedColor;
                m_DisabledColor = Color.blue;
            }
            public TextureItem(GUITexture text, Color defaultColor, Color selectedColor, Color disabledColor) 
            { 
                m_Texture = text; 
                m_DefaultColor = defaultColor; 
                m_SelectedColor = selectedColor;
                m_DisabledColor = disabledColor;
            }
        }
        private GUIElement m_HitTest;
        private List<TextItem> m_TextsToModify;
        private List<TextureItem> m_TexturesToModify;
        private bool m_Disabled;

        public GeneralButton(GUIElement hitTest, List<TextItem> textsToModify = null, List<TextureItem> texturesToModify = null, bool disabled = false)
        {
            m_HitTest = hitTest;
            m_TextsToModify = textsToModify;
            m_TexturesToModify = texturesToModify;
            m_Disabled = disabled;
        }

        /// <summary>
        /// Makes the button permanently unhittable and drops its recolour lists.
        /// </summary>
        public void Invalidate()
        {
            m_TextsToModify = null;
            m_TexturesToModify = null;
            m_Disabled = true;
        }

        public bool HitTest(Vector3 screenPos)
        {
            return false == m_Disabled && m_HitTest.HitTest(screenPos);
        }

        public void ModifySelection(bool selected)
        {
            if (null != m_TextsToModify)
            {
                foreach (TextItem textItem in m_TextsToModify)
                {
                    textItem.m_Text.material.color = selected ? textItem.m_SelectedColor : textItem.m_DefaultColor;
                }
            }
            if (null != m_TexturesToModify)
            {
                foreach (TextureItem texItem in m_TexturesToModify)
                {
                    texItem.m_Texture.color = selected ? texItem.m_SelectedColor : texItem.m_DefaultColor;
                }
            }
        }

        public void SetTextureToModifyColor(int textureIndex, Color defaultColor)
        {
            m_TexturesToModify[textureIndex].m_DefaultColor = defaultColor;
        }

    }

    /// <summary>
    /// Result of the last GetPressedButtonInternal call, handed out by the next GetPressedButton
    /// call.
    /// </summary>
    private int m_PressedButtonId = -1;
    private E_ButtonType m_PressedButtonType = E_ButtonType.Invalid;
    /// <summary>
    /// Main per-step poll: advances both timers by stepTimeSec, clears an expired visual press,
    /// then returns the result stored on the previous call and stores the new one, so a press is
    /// reported one call after it happens. Example: a release found on call N is returned by call
    /// N+1, while call N returns what call N-1 found.
    /// </summary>
    public int GetPressedButton(out E_ButtonType butType, float stepTimeSec = 0.02f, bool forceDisableUserInput = false)
    {
        m_AutoGameplayButtonTimer -= stepTimeSec;
        m_VisualPressSideButtonTimer -= stepTimeSec;

        if (m_VisualPressSideButtonTimer < 0.0f)
        {
            m_VisualPressSideButtonId = -1;
        }

        int wasPressed = m_PressedButtonId;
        butType = m_PressedButtonType;
        m_PressedButtonId = GetPressedButtonInternal(out m_PressedButtonType, forceDisableUserInput);

        return wasPressed;
    }

    public UnityEngine.Font GetUsedFont(out UnityEngine.Vector2 fontScale, out float fontHeight)
    {
        fontScale = m_FontScale;
        fontHeight = m_FontHeight;
        return m_Font;
    }
    public enum E_ButtonType { Side, General, Invalid };

    private readonly AutoGameplay.E_MenuBaseId m_AutoGameplayId;
    /// <summary>
    /// Per-button state; the four lists below it and m_DisabledAreaHandles are indexed in the same
    /// order.
    /// </summary>
    private List<SideButton> m_SideButtons;
    private List<GameObject> m_SideButsTextureGOs;
    private List<GameObjectCouple> m_SideButsTextGOs;
    private List<GameObjectCouple> m_SideButsTextBorderGOs;
    private GameObject m_BackgroundGO;
    private bool m_NoInputBeforeTouchRelease;
    private List<GeneralButton> m_GeneralButtons = new List<GeneralButton>();
    private List<int> m_DisabledAreaHandles = new List<int>();
    private bool m_MousePosDoReset;
    private Vector3 m_MousePosResetPos;
    private float m_ButtonsAlphaMult;
    private Font m_Font;
    private Vector2 m_FontScale;
    private float m_FontHeight;

    private int m_AutoGameplaySideButtonToPress = -1;
    private int m_AutoGameplayGeneralButtonToPress = -1;
    /// <summary>
    /// Shared countdown for both kinds of auto-gameplay press; it keeps falling below zero between
    /// requests.
    /// </summary>
    private float m_AutoGameplayButtonTimer;
    private int m_VisualPressSideButtonId = -1;
    private float m_VisualPressSideButtonTimer;
    private bool m_RegisteredToAutoGameplay;

    /// <summary>
    /// m_Color is applied as the texture tint in place of the default grey tint with alpha 0.5.
    /// </summary>
    public class CustomBackground
    {
        public Texture2D m_Tex;
        public Color m_Color;
        public CustomBackground(Texture2D tex, Color color)
        {
            m_Tex = tex;
            m_Color = color;
        }
    }
}
