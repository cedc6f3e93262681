/*
 * Provides shared menu colours and a singleton helper that creates GUIText and GUITexture objects.
 * Every Menu2Colors method returns a new Color value, so callers may change the result freely.
 * Menu2Helper must be created through CreateInstance after the "_RuntimeRoot" object exists.
 * GetInstance returns null before that and after DestroyInstance. Callers pass positions measured
 * from the top of the screen, and the helper flips them into the bottom-up space Unity's GUIText
 * and GUITexture use.
 */
using UnityEngine;


/// <summary>
/// Single point to query colors from, to be able to control them as a whole for all menus
/// </summary>
public class Menu2Colors
{
	
	public static Color ButtonDefault()
	{
		return new Color(1.0f, 1.0f, 1.0f, 1.0f);
	}

	public static Color ButtonDisabled()
	{
		return new Color(0.5f, 0.5f, 0.5f, 0.5f);
	}

	/// <summary>
	/// Returns only an alpha value rather than a full colour.
	/// </summary>
	public static float ButtonDisabledBackgroundAlpha()
	{
		return 0.15f;
	}

	public static Color ButtonSelected()
	{
		return new Color(0.98039216f, 0.078431375f, 0.19607843f, 1.0f);
	}

	public static Color SideCaption()
	{
		return new Color(0.0f, 0.87843137f, 1.0f, 1.0f);
	}

	public static Color Money()
	{
		return new Color(0.9607843f, 0.8509804f, 0.03529412f, 1.0f);
	}

	public static Color Exp()
	{
		return new Color(0.0f, 0.87843137f, 1.0f, 1.0f);
	}

	public static Color CarName()
	{
		return new Color(1.0f, 1.0f, 1.0f, 1.0f);
	}

	public static Color OnlineConnected()
	{
		return new Color(0.39607844f, 0.8862745f, 0.08235294f, 1.0f);
	}

	public static Color OnlineConnecting()
	{
		return new Color(0.5f, 0.5f, 0.5f, 1.0f);
	}

	public static Color OnlineError()
	{
		return new Color(1.0f, 0.0f, 0.0f, 1.0f);
	}

	public static Color BackgroundTexture()
	{
		return new Color(0.5f, 0.5f, 0.5f, 0.5f);
	}

	public static Color BackgroundTextureSelected()
	{
		return new Color(0.5f, 0.5f, 0.5f, 0.7f);
	}

	public static Color Error()
	{
		return new Color(1.0f, 0.2f, 0.2f, 1.0f);
	}

	/// <summary>
	/// The three-argument constructor leaves alpha at 1, as with Silver and Bronze below.
	/// </summary>
	public static Color Gold()
	{
		return new Color(1.0f, 0.84313726f, 0.0f);
	}

	public static Color Silver()
	{
		return new Color(0.7490196f, 0.75686276f, 0.7607843f);
	}

	public static Color Bronze()
	{
		return new Color(0.8039216f, 0.49803922f, 0.19607843f);
	}

	/// <summary>
	/// Positions 0, 1 and 2 map to gold, silver and bronze. Any other value, negative ones
	/// included, gets the same fixed fourth colour.
	/// </summary>
	public static Color GetPositionZeroBased(int posZeroBased)
	{
		switch (posZeroBased)
		{
		case 0: return Gold();
		case 1: return Silver();
		case 2: return Bronze();
		default :return new Color(0.6862745f, 0.38039216f, 0.078431375f);
		}
	}
}

/// <summary>
/// Easy creation of various helpers.
/// Also keeps track about game objects allocated(if wanted)
/// </summary>
public class Menu2Helper
{
	static Menu2Helper	s_Instance;

	Transform					m_TransformRoot;
	Object						m_TextPrefab;

	Menu2Helper()
	{
		// GameObject.Find returns null when no such object is active, and then .transform throws.
		// The root must therefore exist when CreateInstance runs.
		m_TransformRoot = GameObject.Find("_RuntimeRoot").transform;
		m_TextPrefab = Resources.Load("Prefabs/GuiTextNotPixelCorrect");
	}

	public static void			CreateInstance()
	{
		s_Instance = new Menu2Helper();
	}
	public static void			DestroyInstance()
	{
		s_Instance = null;
	}

	public static Menu2Helper	GetInstance()
	{
		return s_Instance;
	}

	/// <summary>
	/// pos is in 0..1 screen fractions with y from the top. Returns the main text and a
	/// half-transparent black shadow copy as one couple, which the caller is expected to keep and
	/// destroy.
	/// </summary>
	public GameObjectCouple		CreateText(string text, Color color, Font font, Vector2 fontScale, float fontHeight, TextAlignment allign, TextAnchor anchor, Vector3 pos)
	{
		GameObject textObject = Object.Instantiate(m_TextPrefab) as GameObject;
		textObject.name = "TxtObj " + text;//for debug
		textObject.transform.parent = m_TransformRoot;

		GUIText guiText = textObject.GetComponent<GUIText>();
		guiText.text = text;
		guiText.font = font;
		guiText.alignment = allign;
		guiText.anchor = anchor;
		guiText.transform.position = new Vector3(pos.x, 1.0f - pos.y, pos.z);
		guiText.transform.localScale = fontScale;
		guiText.material.color = color;

		//NOTE: positive x is left to right as normal; positive Y is from bottom to top UNLIKE this texture rendering - asymetrix

		pos.x += 0.3f * fontScale.x * (fontHeight/Screen.width);
		pos.y += 0.2f*fontScale.y * (fontHeight/Screen.height);

		//create shadow - 2 text objects
		GameObject textShadow = Object.Instantiate(m_TextPrefab) as GameObject;
		textShadow.name = "TxtObjSh " + text;//for debug
		textShadow.transform.parent = m_TransformRoot;//can do parent again, to be in same 3D position

		guiText = textShadow.GetComponent<GUIText>();
		guiText.text = text;
		guiText.font = font;
		guiText.alignment = allign;
		guiText.anchor = anchor;
		// One unit lower z, so the shadow is layered behind its main text.
		guiText.transform.position = new Vector3(pos.x, 1.0f - pos.y, pos.z-1.0f);
		guiText.transform.localScale = fontScale;
		guiText.material.color = new Color(0.0f,0.0f,0.0f, 0.5f);

		return new GameObjectCouple(textObject, textShadow);
	}

	/// <summary>
	/// Unlike CreateText, it makes a bare GUIText with no prefab, no scale and no shadow, and
	/// returns that single object.
	/// </summary>
	public GameObject CreateTextNoScale(string text, Color color, Font font, TextAlignment allign, TextAnchor anchor, Vector3 pos)
	{
		GameObject textObject = new GameObject("GuiTextNoScale");
		GUIText guiText = textObject.AddComponent<GUIText>();
		textObject.transform.parent = m_TransformRoot;

		guiText.text = text;
		guiText.font = font;
		guiText.alignment = allign;
		guiText.anchor = anchor;
		guiText.transform.position = new Vector3(pos.x, 1.0f - pos.y, pos.z);
		guiText.material.color = color;

		//NOTE: positive x is left to right as normal; positive Y is from bottom to top UNLIKE this texture rendering - asymetrix
		return textObject;
	}

	/// <summary>
	/// pixelInset is a top-down screen-pixel rectangle. zCoord sets layering: callers use -40 for
	/// content and -200 for invisible hit areas.
	/// </summary>
	public GameObject CreateTexture(Texture2D tex, Rect pixelInset, Color color, float zCoord = -80.0f)
	{
		GameObject guiObject = new GameObject("GuiTex");
		GUITexture guiTexture = guiObject.AddComponent<GUITexture>();

		// With a zero scale, the GUITexture's size and place come from pixelInset alone.
		guiObject.transform.localScale = Vector3.zero;
		guiObject.transform.parent = m_TransformRoot;
		guiObject.transform.position = new Vector3(0, 0, zCoord);

		guiTexture.texture = tex;
		guiTexture.color = color;
		// Flips to bottom-up. Example: on an 800 px screen, a rect at y=100 with height 50 gets
		// inset y = 800-100-50 = 650.
		guiTexture.pixelInset = new Rect(pixelInset.xMin, Screen.height - pixelInset.yMin - pixelInset.height, pixelInset.width, pixelInset.height);

		guiObject.SetActive(true);

		return guiObject;
	}
	
} // public class Menu2Helper
