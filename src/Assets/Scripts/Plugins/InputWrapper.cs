/*
 * Singleton that counts Updater ticks so that an Escape press is reported at most once per tick.
 */
using UnityEngine;

public class InputWrapper : Updater.I_ToUpdate
{
	static InputWrapper s_Instance = null;

	private int m_FrameId = 0;

	private int m_BackLastPress = -1;

	private InputWrapper()
	{
		Updater.GetInstance().RegisterToUpdate(this);
	}

	void Updater.I_ToUpdate.Update(float timeSec)
	{
		m_FrameId++;
	}

	static public void CreateInstance()
	{
		s_Instance = new InputWrapper();
	}

	static public void DestroyInstance()
	{
		Updater.GetInstance().UnregisterToUpdate(s_Instance);
		s_Instance = null;
	}

	static public InputWrapper GetInstance()
	{
		return s_Instance;
	}

	public bool IsBackPressed()
	{
		// GetKeyDown stays true for the whole frame. Recording the tick makes later callers in the
		// same tick get false.
		if (Input.GetKeyDown(KeyCode.Escape) && m_BackLastPress != m_FrameId)
		{
			m_BackLastPress = m_FrameId;
			return true;
		}
		return false;
	}

	~InputWrapper()
	{
		Updater.GetInstance().UnregisterToUpdate(this);
	}
}
