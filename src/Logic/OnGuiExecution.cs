/*
 * Holds a process-wide list of callbacks that stay registered until Clear and run in insertion
 * order on each Execute call.
 */
using System;
using System.Collections.Generic;

// Singleton.
public class OnGuiExecution
{
    private static OnGuiExecution s_Instance;

    private List<Action> m_Actions;

	private OnGuiExecution()
	{
        m_Actions = new List<Action>();
	}

	public static void CreateInstance()
    {
        s_Instance = new OnGuiExecution();
    }

    public static void DestroyInstance()
    {
        s_Instance = null;
    }

    public static OnGuiExecution GetInstance()
    {
        return s_Instance;
    }
    
    public void AddAction(Action action)
    {
        m_Actions.Add(action);
    }

    public void Execute()
    {
        // Count is reread on each pass, so actions added while executing also run in this pass.
        for (int i = 0; i < m_Actions.Count; i++)
        {
            m_Actions[i]();
        }
        
    }

    public void Clear()
    {
        m_Actions.Clear();
    }
}
