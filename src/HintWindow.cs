/*
 * Builds an on-screen hint. A temporary GUIText from a prefab measures word wrapping at the
 * requested width. The wrapped lines are joined with newlines and recreated through
 * Menu2Helper.CreateText as a text couple, and then the temporary object is destroyed. The second
 * constructor also picks a font by pixel height and adds a translucent black background sized from
 * the measured text plus a border. Enable, MoveByPixels and Destroy then act on the couple and on
 * the background if there is one. Positions are screen fractions measured from the top-left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HintWindow
{
    private GameObjectCouple m_TextCouple;
    private List<string> m_Lines = new List<string>(4);

    private GameObject m_BackgroundObject;

    public HintWindow(string info, Vector2 leftTop01, float width01, Font font, Vector2 fontScale, float fontHeight)
    {
        UnityEngine.Object guiTextObj = Resources.Load("Prefabs/GuiTextNotPixelCorrect");

        GameObject tmpTextObj = UnityEngine.Object.Instantiate(guiTextObj) as GameObject;

        GUIText tmpGuiText = tmpTextObj.GetComponent<GUIText>();

        tmpGuiText.font = font;
        tmpGuiText.alignment = TextAlignment.Left;
        tmpGuiText.anchor = TextAnchor.UpperLeft;
        // GUIText y counts up from the bottom, so the top-based y is flipped: leftTop01.y of 0.2
        // becomes 0.8.
        tmpGuiText.transform.position = new Vector3(leftTop01.x, 1.0f - leftTop01.y, 2.0f);
        tmpGuiText.transform.localScale = fontScale;

        // Turns the width fraction into pixels for measuring: 0.5 on a 1024-pixel screen allows
        // 512 pixels per line.
        BuildLinesList(info, tmpGuiText, width01 * ScreenInfo.width);

        // BuildLinesList leaves its last measurement in the text, so it is cleared before the
        // lines are joined.
        tmpGuiText.text = string.Empty;
        foreach (string line in m_Lines)
        {
            if (tmpGuiText.text.Length > 0)
            {
                tmpGuiText.text += "\n";
            }
            tmpGuiText.text += line;
        }

        // Only this couple outlives the constructor; the temporary GUIText served only for
        // measuring.
        m_TextCouple = Menu2Helper.GetInstance().CreateText(tmpGuiText.text, Color.white, tmpGuiText.font, fontScale,
            fontHeight, tmpGuiText.alignment, tmpGuiText.anchor,
            new Vector3(leftTop01.x, leftTop01.y, 100.0f));

        UnityEngine.Object.Destroy(tmpTextObj);
    }

    public HintWindow(string info, Vector2 leftTop01, float width01, float fontHeight01, float borderWidth01,
        bool centerAnchor = false)
    {
        UnityEngine.Object guiTextObj = Resources.Load("Prefabs/GuiTextNotPixelCorrect");

        //font has a minimal pixel height, can't go below
        float fontHeight = fontHeight01 * ScreenInfo.height;
        // Example: fontHeight01 of 0.01 on a 600-pixel screen gives 6 pixels, which is raised to
        // the minimum if the minimum is larger.
        if (fontHeight < ScreenInfo.GetFontMinPixelSize())
            fontHeight = ScreenInfo.GetFontMinPixelSize();

        GameObject tmpTextObj = UnityEngine.Object.Instantiate(guiTextObj) as GameObject;

        GUIText tmpGuiText = tmpTextObj.GetComponent<GUIText>();

        Vector2 fontSc;
        // The font manager returns the font and, through fontSc, the scale to apply for the
        // requested height.
        tmpGuiText.font = FontsManager.GetInstance().GetFont(fontHeight, out fontSc);

        if (centerAnchor)
        {
            tmpGuiText.alignment = TextAlignment.Center;
            tmpGuiText.anchor = TextAnchor.MiddleCenter;
        }
        else
        {
            tmpGuiText.alignment = TextAlignment.Left;
            tmpGuiText.anchor = TextAnchor.UpperLeft;
        }


        tmpGuiText.transform.position = new Vector3(leftTop01.x, 1.0f - leftTop01.y, 2.0f);
        tmpGuiText.transform.localScale = fontSc;

        BuildLinesList(info, tmpGuiText, width01 * ScreenInfo.width);

        tmpGuiText.text = string.Empty;
        foreach (string line in m_Lines)
        {
            if (tmpGuiText.text.Length > 0)
            {
                tmpGuiText.text += "\n";
            }
            tmpGuiText.text += line;
        }

        m_TextCouple = Menu2Helper.GetInstance().CreateText(tmpGuiText.text, Color.white, tmpGuiText.font, fontSc,
            fontHeight, tmpGuiText.alignment, tmpGuiText.anchor,
            new Vector3(leftTop01.x, leftTop01.y, 100.0f));

        // The rect must be read before the temporary object is destroyed at the end of the
        // constructor; it holds the joined, wrapped text in pixels.
        Rect tempRect = tmpGuiText.GetScreenRect();

        m_BackgroundObject = new GameObject("hint_background");

        GUITexture tex = m_BackgroundObject.AddComponent<GUITexture>();

        // With zero scale, a GUITexture is sized purely by its pixelInset, so the rect below gives
        // its exact pixel bounds.
        m_BackgroundObject.transform.localScale = Vector3.zero;
        m_BackgroundObject.transform.position =
            new Vector3(0, 0, 99.0f);

        // Both axes use a border derived from screen width, so the padding has the same pixel size
        // on all sides. For example, 0.01 on 1024 pixels gives about 10 pixels.
        float borderSpace = ScreenInfo.width * borderWidth01;

        tex.pixelInset = new Rect(tempRect.x - borderSpace, tempRect.y - borderSpace, tempRect.width + 2 * borderSpace,
            tempRect.height + 2 * borderSpace);

        tex.texture = Resources.Load("Textures/Gui/white_square") as Texture2D;
        // Black at a quarter opacity over the white texture.
        tex.color = new Color(0.0f, 0.0f, 0.0f, 0.25f);

        UnityEngine.Object.Destroy(tmpTextObj);
    }

    /// <summary>
    /// Only the second constructor creates a background, hence the null check.
    /// </summary>
    public void Enable(bool enable)
    {
        if (m_BackgroundObject != null)
            m_BackgroundObject.SetActive(enable);
        m_TextCouple.m_ObjA.SetActive(enable);
        m_TextCouple.m_ObjB.SetActive(enable);
    }

    /// <summary>
    /// Returns the pixel height of the first text object's screen rect.
    /// </summary>
    public float GetTextHeight()
    {
        Rect rect1 = m_TextCouple.m_ObjA.guiText.GetScreenRect();
        return rect1.height;
    }

    /// <summary>
    /// Converts pixels to screen fractions. Positive y moves down: 100 pixels on a 1000-pixel
    /// screen lowers y by 0.1. The background is not moved.
    /// </summary>
    public void MoveByPixels(float x, float y)
    {
        Vector3 pos = m_TextCouple.m_ObjA.transform.position;

        pos.x = pos.x + x / UnityEngine.Screen.width;
        pos.y = pos.y - y / UnityEngine.Screen.height;

        m_TextCouple.m_ObjA.transform.position = pos;


        pos = m_TextCouple.m_ObjB.transform.position;

        pos.x = pos.x + x / UnityEngine.Screen.width;
        pos.y = pos.y - y / UnityEngine.Screen.height;

        m_TextCouple.m_ObjB.transform.position = pos;
    }


    public void Destroy()
    {
        GameObjectCouple.Destroy(ref m_TextCouple);

        UnityEngine.Object.Destroy(m_BackgroundObject);
        m_BackgroundObject = null;
    }

    /// <summary>
    /// Greedy word wrap. Words are split on spaces, and a "_n" token forces a line break. Each step
    /// measures the current line plus the next word. The inner loop stops once that width reaches
    /// maxWidth or at most one word remains. A line always takes at least one word, even one wider
    /// than maxWidth. Example, with "a b c" fitting: "a " and "a b " are built, the loop stops
    /// before "c", and "c" is appended to give "a b c".
    /// </summary>
    private void BuildLinesList(string info, GUIText guiText, float maxWidth)
    {
        string[] items = info.Split(new string[] {" "}, StringSplitOptions.RemoveEmptyEntries);

        int index = 0;
        do
        {
            string textToSet = string.Empty;

            Rect rect1;

            do
            {
                // The break marker ends the line without adding text. The maximal rect stops the
                // check after the loop from appending another word.
                if (items[index] == "_n")
                {
                    rect1 = new Rect(0.0f, 0.0f, float.MaxValue, float.MaxValue);
                    index++;
                    break;
                }

                textToSet = textToSet + items[index] + " ";

                index++;

                if (index < items.Length)
                {
                    // Measures with the next word already appended. If this is too wide, that word
                    // starts the next line instead.
                    guiText.text = textToSet + " " + items[index];
                }
                else
                {
                    guiText.text = textToSet;
                }

                rect1 = guiText.GetScreenRect();

            } while (rect1.width < maxWidth && index + 1 < items.Length);

            // Adds the final remaining word when the last measurement, which included it, still
            // fit.
            if (rect1.width < maxWidth && index < items.Length && items[index] != "_n")
            {
                textToSet = textToSet + items[index++];
            }

            m_Lines.Add(textToSet);

        } while (index < items.Length);
    }
}
