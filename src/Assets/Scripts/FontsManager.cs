/*
 * Loads five sizes of one font family and, for each, measures how a GUIText must be scaled so that
 * text drawn with it appears at the font's pixel size on the current screen. GetFont returns the
 * loaded font whose nominal size is closest to a requested height, optionally with that size or
 * the stored scale. The single instance is made by CreateInstance and read through GetInstance.
 */
using UnityEngine;
using System.Collections.Generic;



public class FontsManager
{
    class FontRecord
    {
        public readonly Font    m_Font;
        public readonly float   m_Size;
        public readonly Vector2 m_ScaleToPixelCorrect;
        
        /// <summary>
        /// Measures a temporary GUIText at a known scale of 0.3, with x also multiplied by
        /// height/width, then derives the scale that makes its screen height equal m_Size. Example:
        /// if the sample measures 60 pixels high and size is 12, scale = 0.3*12/60 = 0.06. The
        /// result depends on the screen size at construction.
        /// </summary>
        public FontRecord( Font font, float size )
        {
            m_Font = font;
            m_Size = size;
			Object resourcePrefab = Resources.Load("Prefabs/GuiTextNotPixelCorrect");
			GameObject go = (GameObject)Object.Instantiate(resourcePrefab, Vector3.zero, Quaternion.identity);
            GUIText guiText = go.GetComponent<GUIText>();
            guiText.text = "01ABC.,;I";
            guiText.font = font;
            guiText.alignment = TextAlignment.Right;
            guiText.anchor = TextAnchor.UpperRight;
            // Position is in viewport coordinates, placing the text at the screen center.
            guiText.transform.position = new Vector3(0.5f, 0.5f, 2.0f);
            float fontScale = 0.3f;
            float hwRatio = (float)ScreenInfo.height/(float)ScreenInfo.width;
            guiText.transform.localScale = new Vector3(fontScale*hwRatio, fontScale, 1.0f) ;
            Rect screenRect = guiText.GetScreenRect();
            float scale = fontScale * size / screenRect.height;
            m_ScaleToPixelCorrect = new Vector2(scale * hwRatio, scale);

            Object.Destroy(go);
        }
    }



    private static FontsManager s_Instance;

    private List<FontRecord>    m_Fonts = new List<FontRecord>();

    private FontsManager()
    {
        m_Fonts.Add( new FontRecord( Resources.Load("Textures/Fonts/Futura_12") as Font,  12.0f ) );
        m_Fonts.Add( new FontRecord( Resources.Load("Textures/Fonts/Futura_18") as Font,  18.0f ) );
        m_Fonts.Add( new FontRecord( Resources.Load("Textures/Fonts/Futura_27") as Font,  27.0f ) );
        m_Fonts.Add( new FontRecord( Resources.Load("Textures/Fonts/Futura_40") as Font,  40.0f ) );
        m_Fonts.Add( new FontRecord( Resources.Load("Textures/Fonts/Futura_60") as Font,  60.0f ) );
    }

    public static void CreateInstance()
    {
        s_Instance = new FontsManager();
    }

    public static void DestroyInstance()
    {
        s_Instance = null;
    }

    public static FontsManager GetInstance()
    {
        return s_Instance;
    }


	public Font GetFont( float fontSize )
	{
        float dummy;
        return GetFont(fontSize, out dummy);
    }
    
    /// <summary>
    /// Picks the record with the smallest size difference; strict &lt; keeps the earlier one on a
    /// tie, so 15 (3 from both 12 and 18) gives 12. With no records it returns null and size 0.
    /// </summary>
    public Font GetFont(float fontHeight, out float fontSize)
    {
        float bestMatch = float.MaxValue;
        Font rFont = null;
        fontSize = 0.0f;

        foreach (FontRecord fr in m_Fonts)
        {
            float diff = Mathf.Abs(fontHeight - fr.m_Size);

            if (diff < bestMatch)
            {
                bestMatch = diff;
                rFont = fr.m_Font;
                fontSize = fr.m_Size;
            }
        }

        return rFont;
    }

    public Font GetFont(float fontHeight, out Vector2 fontScale)
    {
        float fontSize;
        Font font = GetFont(fontHeight, out fontSize);
        // Exact float equality works here because fontSize was copied from one of the records.
        fontScale = m_Fonts.Find(fr => fr.m_Size == fontSize).m_ScaleToPixelCorrect;
        return font;
    }

    public void SetFontToStyle( float fontSize, GUIStyle style )
    {
        style.font = GetFont(fontSize);
    }
}
