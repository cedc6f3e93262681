/*
 * Keeps a single instance that measures frame rate, peak frame time and managed memory over
 * half-second windows and turns them into display strings. CreateInstance must run before
 * GetInstance or DestroyInstance. The constructor registers with Updater for per-frame Update
 * calls, and Destroy unregisters. The caller feeds FrameEnd every frame, and GetNewFpsInfo hands
 * out each new FPS string once.
 */
using System;
using UnityEngine;

public class PerformanceStats  : Updater.I_ToUpdate
{
	private const float c_MeasureInterval = 0.5f;
	private const float c_SysInfoRenderTimeLimit = 0f;

	private static PerformanceStats s_Instance = null;
	
	private PerformanceStats()
	{
		Updater.GetInstance().RegisterToUpdate( this );
		
		m_SystemInfo = SystemInfo.deviceModel + " / " + SystemInfo.graphicsDeviceName + " / " + SystemInfo.operatingSystem;
		this.m_SystemInfo += " sysmem:" + SystemInfo.systemMemorySize + " gfxmem:" + SystemInfo.graphicsMemorySize
							+ " procCount:" + SystemInfo.processorCount + " " + SystemInfo.processorType;
	}
	
	void Updater.I_ToUpdate.Update ( float timeSec )
	{
		// The F toggle works only when debug options are allowed. While the display is on, a GUI
		// action is queued on every update.
		if( main.AllowDebugOptions() )
		{
			if( Input.GetKeyDown( KeyCode.F ) )
			{
				m_DisplayEnabled = !m_DisplayEnabled;
				if( m_DisplayEnabled )
					m_SysInfoRenderTime = PerformanceStats.c_SysInfoRenderTimeLimit;
			}
			
			if( m_DisplayEnabled )
			{
				OnGuiExecution.GetInstance().AddAction( () => { OnGuiAction(); } );
			}
		}
	}
	
	public static void CreateInstance()
	{
		s_Instance = new PerformanceStats();
	}
	
	public static void DestroyInstance()
	{
		// Throws NullReferenceException if no instance exists.
		s_Instance.Destroy();
		s_Instance = null;
	}
	
	public static PerformanceStats GetInstance()
	{
		return s_Instance;
	}
	
	public void FrameEnd( float stepTimeWithoutProfiler, float measuredFrameTime )
	{
		m_SysInfoRenderTime -= measuredFrameTime;

		m_MeasureIntervalTimeCounter += measuredFrameTime;
		m_MeasureIntervalMaxFrame = MathUtils.MaxValue( m_MeasureIntervalMaxFrame, stepTimeWithoutProfiler );
		m_MeasureIntervalFramesCounter++;
		// Example: 30 frames summing to 0.5 s give 60.0fps, and a worst step of 0.0215 s shows as
		// 21.5 ms.
		if( m_MeasureIntervalTimeCounter >= c_MeasureInterval )
		{
			m_ToDisplayFPS = m_MeasureIntervalFramesCounter / m_MeasureIntervalTimeCounter;
			m_ToDisplayMaxFrameTime = m_MeasureIntervalMaxFrame;
			
			m_MeasureIntervalFramesCounter = 0;
			m_MeasureIntervalTimeCounter = 0f;
			m_MeasureIntervalMaxFrame = 0f;
			
			m_FpsInfo = m_ToDisplayFPS.ToString("0.0") + "fps [peak: " + (1000.0f*m_ToDisplayMaxFrameTime).ToString("0.0") + " ms]";

			m_UpdatedFpsInfo = m_FpsInfo;
			
			// Passing true makes GetTotalMemory run a collection before measuring, so this happens
			// only once per window. Both values are converted from bytes to MB.
			float GCalloc = System.GC.GetTotalMemory(true) / (1024.0f * 1024.0f);
			float UnityUsed = Profiler.usedHeapSize / (1024.0f * 1024.0f);
			m_MemoryInfo = "GC: " + GCalloc.ToString("0.00") + "MB Unity: " + UnityUsed.ToString("0.00") +"MB";			
		}
	}
	
	public string GetNewFpsInfo()
	{
		// Returns each new string once, then null until the next window completes.
		string result = m_UpdatedFpsInfo;
		m_UpdatedFpsInfo= null;
		return result;
	}
	
	private void OnGuiAction()
	{
	}
	
	private void Destroy()
	{
		Updater.GetInstance().UnregisterToUpdate( this );
	}
	
	private float m_MeasureIntervalTimeCounter = 0f;
	private int m_MeasureIntervalFramesCounter = 0;
	private float m_MeasureIntervalMaxFrame = 0f;
	
	bool m_DisplayEnabled = false;
	float m_ToDisplayFPS = 0f;
	float m_ToDisplayMaxFrameTime = 0f;
	string m_FpsInfo = "";
	string m_MemoryInfo = "";
	string m_SystemInfo = "";
	private string m_UpdatedFpsInfo = null;

	float m_SysInfoRenderTime = 0.0f;
}
