using UnityEngine;
using System.Collections.Generic;

public class GuiScript : MonoBehaviour
{
    //------------------------
    //- Some pseudo-constants
    //------------------------
    static public int c_MenuDefaultHandle = 0;

    //------------------------
    //- NEW GUI (to link)
    //------------------------
    private main m_MainScript = null;         // script to call OnMyGUI at

    //------------------------
    //- Script instance
    //------------------------
    static private GuiScript m_ThisScript = null;

    //------------------------
    //- Private members
    //------------------------
    private enum E_HandleState
    {
        NotUsed,
        Disabled,
        Enabled
    }
    static List<E_HandleState> m_Handles = new List<E_HandleState>();

    //------------------------
    //- Script methods
    //------------------------
    void Start()
    {
        m_ThisScript = gameObject.GetComponent("GuiScript") as GuiScript;

        // Start adds an Enabled slot; it is c_MenuDefaultHandle (0) only if no handle was obtained
        // before. The list is static and outlives this instance.
        m_Handles.Add(E_HandleState.Enabled);
    }

    void Update()
    {
    }

    //------------------------
    //- NEW GUI (to link)
    //------------------------
    public void RegisterMain(main mainScript)
    {
        m_MainScript = mainScript;
    }

    /// <summary>
    /// Enables or disables GUI for a menu/component.
    /// </summary>
    /// <param name="handle">For which component we wanna smth to do.</param>
    /// <param name="enable">Enable?</param>
    static public void EnableGUI(int handle, bool enable)
    {
        // handle must come from ObtainEnableHandle. RecalcEnabling uses m_ThisScript, so Start
        // must have run first.
        m_Handles[handle] = enable ? E_HandleState.Enabled : E_HandleState.Disabled;
        RecalcEnabling();
    }

    /// <summary>
    /// Gets a new or obtains an unused (NotUsed) handle. This handle is Disabled and one of the component's 
    /// responsibilities is freeing it's handle when it's not needed anymore.
    /// </summary>
    /// <returns>Returns a new GUI menu/component</returns>
    static public int ObtainEnableHandle()
    {
        int handle = 0;
        // Reuse the first NotUsed slot so handles keep their index and the list grows only when
        // none is free.
        for (; handle < m_Handles.Count; handle++)
        {
            if (m_Handles[handle] == E_HandleState.NotUsed)
                break;
        }
        if (handle == m_Handles.Count)
            m_Handles.Add(E_HandleState.Disabled);
        else
            m_Handles[handle] = E_HandleState.Disabled;

        return handle;
    }

    /// <summary>
    /// Returns the handle and sets it to -1.
    /// </summary>
    /// <param name="handle">The handle to delete. -1 for nothing.</param>
    static public void ReturnEnableHandle(ref int handle)
    {
        if (handle >= 0)
        {
            // The enabled flag is not recalculated here; it changes on the next EnableGUI call.
            m_Handles[handle] = E_HandleState.NotUsed;

            handle = -1;
        }
    }

    void OnGUI()
    {
        if (null != m_MainScript)
        {
            m_MainScript.OnMyGUI();
        }
    }

    static void RecalcEnabling()
    {
        bool shouldEnable = false;
        foreach (E_HandleState state in m_Handles)
        {
            if (state == E_HandleState.Enabled)
            {
                shouldEnable = true;
                break;
            }
        }

        // Unity stops calling OnGUI on a disabled script, so OnMyGUI runs only while some handle
        // is Enabled.
        if (shouldEnable != m_ThisScript.enabled)
        {
            m_ThisScript.enabled = shouldEnable;
        }
    }
}
