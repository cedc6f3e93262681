using UnityEngine;
using System.Collections;
using System.Runtime.CompilerServices;

public class main : MonoBehaviour
{
	// Creates all stuff at start
	private void Start()
	{
		// Create basic managers, whithout could game not run at all
		CpuProfiler.CreateInstance();
		// AudioFromDisk is switched on only for the Audio build flavour returned by GetVersion.
		AudioFromDisk.CreateInstance(GetVersion() == E_Version.Audio);
		ScreenInfo.InitByDefault();
		JobManager.CreateInstance(4);
		GlobalRandom.CreateInstance();
		RenderHelper.CreateInstance();
		DebugControlModule.CreateInstance();
		MeshRender.CreateInstance();
		OnGuiExecution.CreateInstance();
		Updater.CreateInstance();
		TextsDB.CreateInstance();
		ScreenFading.CreateInstance();
		TouchManager.CreateInstance();
		OnlineSystems.CreateInstance();
		OnlineUserStatusHolder.CreateInstance();
		// RegionSettings and MusicController read the user status, so OnlineUserStatusHolder must
		// already exist at this point.
		RegionSettings.CreateInstance(OnlineUserStatusHolder.GetInstance().GetUserStatus());
		NamesHolder.CreateInstance();
		InputWrapper.CreateInstance();
		PerformanceStats.CreateInstance();
		MusicController.CreateInstance(OnlineUserStatusHolder.GetInstance().GetUserStatus().GetMenuMusicVolume(), OnlineUserStatusHolder.GetInstance().GetUserStatus().GetIngameMusicVolume());
		FontsManager.CreateInstance();
		CarsBasicData.CreateInstance();
		TracksManager.CreateInstance();
		Menu2Helper.CreateInstance();
		UsageStats.CreateInstance();
		AdsManager.CreateInstance();
		AppBillingAndroid.CreateInstance();
		GuiSounds.CreateInstance();
		
		// Create basic cheat manager for debug/alpha/beta versions
		if (AllowDebugOptions())
			AutoGameplay.CreateInstance();
		
		// Create instance of GameStates
		m_GameStates = new GameStates();
		
		// Retrieve GuiScript & create it
		m_GuiScript = UnityEngine.Object.FindObjectOfType(typeof(GuiScript)) as GuiScript;
		// FindObjectOfType returns null when the scene holds no GuiScript, so the scene must
		// contain one for this call to succeed.
		m_GuiScript.RegisterMain(this.gameObject.GetComponent("main") as main);
		
		// If we run audio version switch directly into ingame (with autoreload)
		E_Version ver = GetVersion();
		if (ver == E_Version.Audio)
		{
			// The Audio flavour goes straight to GameStateInGame and skips both menu paths below.
			m_GameStates.SwitchTo(new GameStateInGame(null, null, null, false));
			return;
		}
		
		// If we do not have debug features switch to gamestatesplash
		if (!AllowDebugOptions())
		{
			m_GameStates.SwitchTo(new GameStateMenu2Splash());
		}
		else
		{
			m_GameStates.SwitchTo(new GameStateMenu2Main(OnlineUserStatusHolder.GetInstance().GetUserStatus()));
		}
	}
	
	// Updates our little main app
	private void Update()
	{
		// The order below matters: the OnGui queue is cleared and touches are read before the
		// states and the Updater tick, so both see this frame's input.
		CpuProfiler.GetInstance().BeginBlock("main.Update");
		
		// Reset everything for OnGui calls
		OnGuiExecution.GetInstance().Clear();
		
		// Get delta time
		float deltaTime = Time.deltaTime;
		
		// Update mouse
		TouchManager.GetInstance().Update(deltaTime);
			
		// All states tick first
		m_GameStates.Tick(deltaTime);
		
		// Tick our little updater
		Updater.GetInstance().Update(deltaTime);
		
		// Tick debug control module
		DebugControlModule.GetInstance().Update();
		
		// A new coroutine is started every frame; waiting for the end of frame lets EndFrame run
		// after this frame's rendering and GUI.
		StartCoroutine(UpdateCpuProfilerOnFrameEnd());
	}
	
	private IEnumerator UpdateCpuProfilerOnFrameEnd()
	{
		yield return new WaitForEndOfFrame();
		
		CpuProfiler.GetInstance().EndFrame();
		
		yield return null;
	}
	
	// Called for scene gui calls
	public void OnMyGUI()
	{
		CpuProfiler.GetInstance().BeginBlock("main.OnMyGUI");
		
		bool audioEnabled = true;
		// Only Windows and Android pause audio; on every other platform audioEnabled stays true.
		switch (Application.platform)
		{
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WindowsWebPlayer:
			case RuntimePlatform.WindowsEditor:
				audioEnabled = !m_AppPaused;
				break;
			case RuntimePlatform.Android:
				audioEnabled = m_AppInFocus;
				break;
		}
		AudioListener.pause = !audioEnabled;
		
		// Execute all game states
		m_GameStates.OnMyGUI();
		
		// Tick debug control module
		DebugControlModule.GetInstance().OnMyGUI();
		
		// Execute all stuff stored in OnGuiExecution
		OnGuiExecution.GetInstance().Execute();
	}
	
	// called on application end
	private void OnDisable()
	{
		// Managers are destroyed in the exact reverse of their creation order in Start, so
		// CpuProfiler, created first, goes last.
		GuiSounds.DestroyInstance();
		AppBillingAndroid.DestroyInstance();
		AdsManager.DestroyInstance();
		UsageStats.DestroyInstance();
		Menu2Helper.DestroyInstance();
		TracksManager.DestroyInstance();
		CarsBasicData.DestroyInstance();
		FontsManager.DestroyInstance();
		MusicController.DestroyInstance();
		PerformanceStats.DestroyInstance();
		InputWrapper.DestroyInstance();
		NamesHolder.DestroyInstance();
		RegionSettings.DestroyInstance();
		OnlineUserStatusHolder.DestroyInstance();
		OnlineSystems.DestroyInstance();
		TouchManager.DestroyInstance();
		ScreenFading.DestroyInstance();
		TextsDB.DestroyInstance();
		Updater.DestroyInstance();
		OnGuiExecution.DestroyInstance();
		MeshRender.DestroyInstance();
		DebugControlModule.DestroyInstance();
		RenderHelper.DestroyInstance();
		GlobalRandom.DestroyInstance();
		JobManager.DestroyInstance();
		AudioFromDisk.DestroyInstance();
		CpuProfiler.DestroyInstance();
		// Disabling this component also quits the application.
		Application.Quit();
	}
	
	private void OnApplicationFocus(bool focus)
	{
		m_AppInFocus = focus;
	}
	
	private void OnApplicationPause(bool paused)
	{
		m_AppPaused = paused;
	}
	
	//
	// Debug stuff
	//
	
	// There currently exist debug & audio versions
	public enum E_Version
	{
		Developer,
		Audio,     // switches directly to ingame and loads audio from disk
		Alpha,
		Beta,
		Offline,
	}
	
	public static E_Version GetVersion()
	{
		// The flavour is fixed in code; Beta together with AllowDebugOptions returning false
		// starts at the splash screen without AutoGameplay.
		return E_Version.Beta;
	}
	
	// Allows debug features / profiling
	public static bool AllowDebugOptions()
	{
		return false;
	}
	
	// Returns build number (current revision)
	public static int GetBuildID()
	{
		return 12;
	}
	
	private GameStates m_GameStates;
	
	/// <summary>
	/// Starts true so that audio plays on Android before the first focus callback arrives.
	/// </summary>
	private bool m_AppInFocus = true;
	private bool m_AppPaused = false;
	
	private GuiScript m_GuiScript;
}
