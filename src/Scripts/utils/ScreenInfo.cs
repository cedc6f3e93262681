/*
 * Converts between millimetres, inches and pixels using the display DPI cached by InitByDefault,
 * and derives minimum button and font pixel sizes from it. InitByDefault must run before any
 * conversion, because until then the cached DPI is 0 and the float divisions give infinity.
 */
using UnityEngine;

public class ScreenInfo
{
    private static float m_DisplayDpi;
    private static int m_FontMinSizePixels;

    public ScreenInfo()
    {
    }

    public static void InitByDefault()
    {
        // Unity reports Screen.dpi as 0 when it cannot tell, so it is raised to at least 1 here.
        m_DisplayDpi = MathUtils.MaxValue(Screen.dpi, 1.0f);
        float displaySizeInches = GetDisplaySizeInches();
        // The minimum font height scales with the diagonal: a 4-inch screen gives about 2.89 mm,
        // and a 5-inch screen gives 3.61 mm, which is capped at 3.1 mm.
        float fontMinSizeMm = 0.7222222f * displaySizeInches;
        if (fontMinSizeMm > 3.1f)
            fontMinSizeMm = 3.1f;
        m_FontMinSizePixels = ConvertMmToPixels(fontMinSizeMm);

        UpdateMainCameraViewport();
    }

    public static Vector3 SwapInputAndGuiCoord(Vector3 pos)
    {
        // Flips y between the bottom-up input origin and the top-down GUI origin. For example,
        // with a height of 800, y 0 becomes 799.
        return new Vector3(pos.x, Screen.height - pos.y - 1, pos.z);
    }

    public static int ConvertMmToPixels(float mm)
    {
        // 25.4 mm per inch, and the result is truncated: at 160 dpi, 10 mm gives 62.99, so 62.
        return (int)(m_DisplayDpi * mm / 25.4f);
    }

    public static float ConvertPixelsToMm(float pixels)
    {
        return (25.4f * pixels / m_DisplayDpi);
    }

    public static float ConvertPixelsToInches(float pixels)
    {
        return (pixels / m_DisplayDpi);
    }

    public static int GetButtonMinPixelSize()
    {
        return ConvertMmToPixels(10f);
    }

    public static int GetFontMinPixelSize()
    {
        return m_FontMinSizePixels;
    }

    public static float GetDisplaySizeInches()
    {
        // The diagonal in pixels, for example sqrt(1280² + 800²) ≈ 1509 for 1280x800.
        float displaySizePx = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
        return ConvertPixelsToInches(displaySizePx);
    }

    public static bool IsTabletSize()
    {
        return (GetDisplaySizeInches() > 5.5f);
    }

    public static int width
    {
        get { return Screen.width; }
    }

    public static int height
    {
        get { return Screen.height; }
    }

    private static void UpdateMainCameraViewport()
    {
        var cam = Camera.main;
        // Because height is Screen.height, the rect starts at y 0 and covers the full screen.
        cam.pixelRect = new Rect(0, Screen.height - height, width, height);
    }
}
