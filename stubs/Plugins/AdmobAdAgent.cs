// Stand-in for the AdMob plug-in's AdmobAdAgent: the hidden object that raises the plug-in's events on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AdmobAdAgent : MonoBehaviour
{
	public enum E_Event { ReceiveAd, AdShown, AdHidden }

	public static event Action OnReceiveAd, OnPresentScreen, OnDismissScreen, OnLeaveApplication;
	public static event Action OnReceiveAdInterstitial, OnPresentScreenInterstitial, OnDismissScreenInterstitial, OnLeaveApplicationInterstitial;
	public static event Action OnAdShown, OnAdHidden;
	public static event Action<string> OnFailedToReceiveAd, OnFailedToReceiveAdInterstitial;

	static AdmobAdAgent s_Agent;
	static GameObject s_Retained;
	readonly List<Action> m_Pending = new List<Action>();

	// keeps the first listener object of a scene; a later one is destroyed while it lives
	public static void RetainGameObject(ref bool instanceFound, GameObject go, GameObject[] children)
	{
		if (instanceFound && s_Retained != null) UnityEngine.Object.Destroy(go);
		else s_Retained = go;
		instanceFound = true;
	}

	public static bool Exists() { return s_Agent != null; }

	public static AdmobAdAgent Get()
	{
		if (s_Agent == null) s_Agent = new GameObject("AdmobAdAgent").AddComponent<AdmobAdAgent>();
		return s_Agent;
	}

	public void Post(Action a) { m_Pending.Add(a); }

	public static void Raise(E_Event e)
	{
		Action a = e == E_Event.ReceiveAd ? OnReceiveAd : e == E_Event.AdShown ? OnAdShown : OnAdHidden;
		if (a != null) a();
	}

	void Update()
	{
		Action[] now = m_Pending.ToArray();
		m_Pending.Clear();
		foreach (Action a in now) a();
	}
}
