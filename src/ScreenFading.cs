/*
 * Darkens the screen with a single overlay driven by any number of independent fade requests. Each
 * owner takes a slot id from ObtainFaderId, sets a direction with SetFader and gives the id back
 * with ReturnFaderId. On every update each live fader moves toward black or clear, and the
 * overlay's alpha is half of the darkest state. The singleton must be created with CreateInstance
 * before GetInstance returns anything other than null.
 */
using UnityEngine;
using System.Collections.Generic;

public class ScreenFading : Updater.I_ToUpdate
{
    public float GetFadeOutTime()
    {
        return Fader.c_FadeOutTimeSec;
    }

    public int ObtainFaderId(string dbgOwner)
    {
        // Reuses the first empty slot, otherwise appends: with slots A, empty, C the new fader
        // gets id 1. A new fader starts fully clear.
        int idx = 0;
        int count = m_Faders.Count;

        for (; idx<count; ++idx)
        {
            if (null == m_Faders[idx]) break;
        }

        Fader newF = new Fader(dbgOwner);
        if (idx == count)
        {
            m_Faders.Add(newF);
        }
        else
        {
            m_Faders[idx] = newF;
        }

        return idx;
    }

    public void ReturnFaderId(ref int id)
    {
        // Frees the slot for reuse and sets the caller's variable to -1.
        m_Faders[id] = null;
        id = -1;
    }

    public void SetFader(int id, bool toBlack, bool immediatelly = false)
    {
        m_Faders[id].SetRequest(toBlack, immediatelly);
    }

    private class Fader
    {
        public const float c_FadeInTimeSec = 0.4f;
        public const float c_FadeOutTimeSec = 0.4f;

        public Fader(string dbgOwner)
        {
            m_DbgOwner = dbgOwner;
            m_ToBlack = false;
            m_State = 0.0f;
        }

        public float GetState() { return m_State; }
        public void SetRequest(bool toBlack, bool immediatelly)
        {
            m_ToBlack = toBlack; 

            if (immediatelly)
            {
                // An immediate request jumps straight to the end state; otherwise Tick moves
                // toward it.
                m_State = toBlack ? 1.0f : 0.0f;
            }
        }
        public void Tick(float timeStepSec)
        {
            if (m_ToBlack)
            {
                // A full fade takes 0.4 s. A 0.1 s step adds 0.25, and the clamp below keeps the
                // state between 0 and 1.
                m_State += timeStepSec / c_FadeInTimeSec;
            }
            else
            {
		    	m_State -= timeStepSec / c_FadeOutTimeSec;
            }
            m_State = MathUtils.Clamp(m_State, 0.0f, 1.0f);
        }

        public string DbgGetOwner() { return m_DbgOwner; }

        private string m_DbgOwner;
        private bool m_ToBlack;
        private float m_State;
    }

    //-----

	// private constructor
	private ScreenFading()
	{
        Updater.GetInstance().RegisterToUpdate(this);

        m_GameObjectBlack = new GameObject("FaderTexQuad");
        m_GuiTextureBlack = m_GameObjectBlack.AddComponent<GUITexture>();
        // With zero scale, the GUITexture's size comes only from the pixel inset, which covers the
        // whole screen.
        m_GameObjectBlack.transform.localScale = Vector3.zero;
		m_GameObjectBlack.transform.position = new Vector3(0.00f, 0.00f, 100.0f);
		m_GuiTextureBlack.pixelInset = new Rect(0, 0, ScreenInfo.width, ScreenInfo.height);
        m_GuiTextureBlack.texture = Resources.Load("Textures/Gui/fader") as Texture2D; 
        // The overlay stays hidden until an update finds a non-zero state, and that update
        // replaces this color.
        m_GuiTextureBlack.color = new Color(1.0f, 0, 0, 0.25f);
        m_GameObjectBlack.SetActive(false);
    
	}

    // I_ToUpdate implementation
    void Updater.I_ToUpdate.Update(float timeSec)
    {
        float black = 0.0f;
        foreach (Fader f in m_Faders)
        {
            if (null == f) continue;

            f.Tick(timeSec);
            float state = f.GetState();
            // Keeps the darkest state among all faders.
            if (state > black) black = state;
        }

        if (black > 0)
        {
            m_GameObjectBlack.SetActive(true);
            // Alpha is half the state, so at full black the overlay is 50 percent opaque.
            m_GuiTextureBlack.color = new Color(0, 0, 0, black / 2);
        }
        else
        {
            m_GameObjectBlack.SetActive(false);
	    }
    }

	// Create the singleton instance
	public static void CreateInstance()
	{
		s_Instance = new ScreenFading();
	}

    public static void DestroyInstance()
    {
        // Unregisters from the updater and destroys the overlay object before the instance is
        // dropped.
        s_Instance.Destroy();
        s_Instance = null;
    }

    // Get the singleton instance
    public static ScreenFading GetInstance()
	{
		return s_Instance;
	}

    private void Destroy()
    {
        Updater.GetInstance().UnregisterToUpdate(this);
        GameObject.Destroy(m_GameObjectBlack);
    }

	private static ScreenFading s_Instance;
    private GameObject m_GameObjectBlack;
    private GUITexture m_GuiTextureBlack;
    private List<Fader> m_Faders = new List<Fader>(); 
}
