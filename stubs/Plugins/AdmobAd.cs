// Stand-in for the AdMob plug-in's AdmobAd: keeps the banner's state, shows nothing; events come through AdmobAdAgent.
public class AdmobAd
{
	public enum BannerAdType { BANNER, IAB_BANNER, IAB_LEADERBOARD }
	public enum AdLayout { BOTTOM_CENTER }

	static AdmobAd s_Instance;
	public BannerAdType m_Type;
	public AdLayout m_Layout;
	public bool m_Loaded, m_Shown;

	public static AdmobAd Instance()
	{
		if (s_Instance == null || !AdmobAdAgent.Exists()) s_Instance = new AdmobAd(); // a new scene starts the plug-in anew
		AdmobAdAgent.Get();
		return s_Instance;
	}

	public void LoadBannerAd(BannerAdType type, AdLayout layout, bool autoRefresh)
	{
		m_Type = type; m_Layout = layout;
		RefreshBannerAd();
	}

	public void RefreshBannerAd()
	{
		m_Loaded = false;
		AdmobAdAgent.Get().Post(() => { m_Loaded = true; AdmobAdAgent.Raise(AdmobAdAgent.E_Event.ReceiveAd); });
	}

	public void ShowBannerAd()
	{
		if (!m_Loaded || m_Shown) return;
		m_Shown = true;
		AdmobAdAgent.Get().Post(() => AdmobAdAgent.Raise(AdmobAdAgent.E_Event.AdShown));
	}

	public void HideBannerAd()
	{
		if (!m_Shown) return;
		m_Shown = false;
		AdmobAdAgent.Get().Post(() => AdmobAdAgent.Raise(AdmobAdAgent.E_Event.AdHidden));
	}
}
