/*
 * Keeps a list of named debug switches and one-shot actions, shows them as an on-screen panel, and
 * lets game code poll them by ident. Update does nothing unless main.AllowDebugOptions() is true;
 * it toggles the panel with the DebugControls button and keeps it off while nothing is registered.
 * OnMyGUI then draws one button or toggle per action. GetState reads a switch's current value or
 * consumes an action's pending press. The single instance lives in s_Instance between
 * CreateInstance and DestroyInstance and holds a GuiScript enable handle for that whole time.
 */
using UnityEngine;
using System.Collections.Generic;



public class DebugControlModule
{
    public enum E_ActionType
    {
        Switch,
        Action,
    }

    class C_Action
    {
        public readonly E_ActionType    m_Type;
        public readonly string          m_MenuName;
        public readonly string          m_Ident;
        private bool                    m_State;

        public C_Action(string menuName, string ident, E_ActionType type)
        {
            m_Type = type;
            m_MenuName = menuName;
            m_Ident = ident;
            m_State = false;
        }

        /// <summary>
        /// An Action's state is cleared when read, so a button press is reported to exactly one
        /// GetState call; a Switch keeps its value.
        /// </summary>
        public bool GetState()
        {
            bool r = m_State;

            switch (m_Type)
            {
                case E_ActionType.Action:
                {
                    m_State = false;
                }
                break;
            }

            return r;
        }

        public void SetState( bool state )
        {
            m_State = state;
        }
    }


    public static DebugControlModule    s_Instance;

    private List<C_Action>              m_Actions;
    private bool                        m_Active;
    private int                         m_GuiScriptHandle;



    public static void CreateInstance()
    {
        s_Instance = new DebugControlModule();
    }

    private DebugControlModule()
    {
        m_Actions = new List<C_Action>();
        m_Active = false;
        m_GuiScriptHandle = GuiScript.ObtainEnableHandle();
    }

    public static DebugControlModule GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Returns the GUI enable handle; CreateInstance must have run first, since s_Instance is
    /// dereferenced.
    /// </summary>
    public static void DestroyInstance()
    {
        s_Instance.Destroy();
        s_Instance = null;
    }

    public bool IsActive()
    {
        return m_Active;
    }


    public void RegisterAction(string menuName, string ident, E_ActionType type)
    {
        m_Actions.Add(new C_Action(menuName, ident, type));
    }

    /// <summary>
    /// Removes only the first action with this ident; the break also ends the foreach right after
    /// Remove changes the list.
    /// </summary>
    public void UnregisterAction(string ident)
    {
        bool foundToRemove = false;

        foreach (C_Action a in m_Actions)
        {
            if (a.m_Ident == ident)
            {
                m_Actions.Remove(a);
                foundToRemove = true;
                break;
            }
        }
    }
    
    /// <summary>
    /// Unknown idents give false; with duplicate idents the first registered one answers.
    /// </summary>
    public bool GetState( string ident )
    {
        C_Action a = m_Actions.Find(action => action.m_Ident == ident);
        bool r = false;

        if (a != null)
        {
            r = a.GetState();
        }

        return r;
    }


    public void OnMyGUI()
    {
        if( m_Active )
        {
            float x = 20.0f;
            float y = 20.0f;
            float ysize = 25.0f;
            float width = 300.0f;
            float height = 20.0f;

            // Actions are stacked top to bottom from (20, 20), 25 pixels apart, in registration
            // order.
            for (int i = 0; i < m_Actions.Count; ++i)
            {
                switch (m_Actions[i].m_Type)
                {
                    case E_ActionType.Action:
                    {
                        if (GUI.Button(new Rect(x, y, width, height), m_Actions[i].m_MenuName))
                        {
                            m_Actions[i].SetState(true);
                        }
                    }
                    break;

                    case E_ActionType.Switch:
                    {
                        // Reading a Switch here does not reset it, and writing the toggle's result
                        // back stores any click.
                        bool state = GUI.Toggle(new Rect(x, y, width, height), m_Actions[i].GetState(), m_Actions[i].m_MenuName);
                        m_Actions[i].SetState(state);
                    }
                    break;
                }

                y += ysize;
            }
        }
    }

    public void Update()
    {
        if (main.AllowDebugOptions())
        {
            if (m_Actions.Count != 0)
            {
                if (Input.GetButtonDown("DebugControls"))
                {
                    m_Active = !m_Active;
                    GuiScript.EnableGUI(m_GuiScriptHandle, m_Active);
                }
            }
            else
            {
                m_Active = false;
                GuiScript.EnableGUI(m_GuiScriptHandle, m_Active);
            }
        }
    }


    private void Destroy()
    {
        GuiScript.ReturnEnableHandle( ref m_GuiScriptHandle );
    }
}
