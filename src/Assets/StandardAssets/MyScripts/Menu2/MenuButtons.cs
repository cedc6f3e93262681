/*
 * Computes a uniform grid of button rectangles that fills the screen minus an outer border and the
 * status bar height, with a gap inside each cell; both borders are fractions of ScreenInfo.width.
 */
using UnityEngine;

public class MenuButtonsPos
{
    public readonly float m_ScreenBorderPerc;
    public readonly float m_ButtonsBorderPerc;
    public readonly int m_ButtonsCountWidth;
    public readonly int m_ButtonsCountHeight;
    public readonly float m_ScreenBorderPix;
    public readonly float m_ButtonBorderPix;
    public readonly float m_ButtonsDistanceX;
    public readonly float m_ButtonsDistanceY;
    public readonly float m_ButtonWidth;
    public readonly float m_ButtonHeight;

    public MenuButtonsPos(float screenBorderPerc, float buttonsBorderPerc, int buttonsCountWidth, int buttonsCountHeight)
    {
        m_ScreenBorderPerc = screenBorderPerc;
        m_ButtonsBorderPerc = buttonsBorderPerc;
        m_ButtonsCountWidth = buttonsCountWidth;
        m_ButtonsCountHeight = buttonsCountHeight;
        m_ScreenBorderPix = screenBorderPerc * ScreenInfo.width;
        float totalWidth = ScreenInfo.width - 2 * m_ScreenBorderPix;
        float totalHeight = ScreenInfo.height - 2 * m_ScreenBorderPix - MenuStatusBar.c_StatusBarHeightPix; // status bar size

        // Example: width 1000, height 600, borders 0.02 and 0.01, a 4x2 grid: 20 px outer border,
        // 240x256 cells, 220x236 buttons.
        m_ButtonsDistanceX = totalWidth / m_ButtonsCountWidth;
        m_ButtonsDistanceY = totalHeight / m_ButtonsCountHeight;
        m_ButtonBorderPix = m_ButtonsBorderPerc * ScreenInfo.width;
        m_ButtonWidth = m_ButtonsDistanceX - 2 * m_ButtonBorderPix;
        m_ButtonHeight = m_ButtonsDistanceY - 2 * m_ButtonBorderPix;
    }

    /// <summary>
    /// Column and row are zero-based, e.g. column 1 starts at x 270 in the example above.
    /// </summary>
    public Rect GetButtonRect(int column, int row)
    {
        return new Rect(
            m_ScreenBorderPix + m_ButtonBorderPix + m_ButtonsDistanceX*column,
            m_ScreenBorderPix + m_ButtonBorderPix + m_ButtonsDistanceY*row,
            m_ButtonWidth,
            m_ButtonHeight
            );
    }

}
