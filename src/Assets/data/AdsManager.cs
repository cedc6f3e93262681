/*
 * Decides when a bottom-centred banner ad may be shown, hidden or reloaded. The single instance
 * made by CreateInstance picks the banner size from the screen width, loads the banner and
 * registers with Updater, so Update counts its timers down each frame. ReceivedAd,
 * FailedToReceiveAd and AdShown report the banner's state back. GoodTimeToShowAd shows a ready
 * banner unless the remove_ads purchase is owned. The menu given to RegisterMenuBase decides
 * whether a banner on screen may stay visible.
 */
using UnityEngine;

public class AdsManager : Updater.I_ToUpdate
{
    public static float c_RefreshOnFailedRepeatInterval = 31f;

    public static float c_RefreshDefaultInterval = 58f;
    public static int c_RequiredPositionZeroBasedToShowAd = 3;

    public static int c_RequiredExpToShowAd = 35;

    /// <summary>
    /// m_TimeToNextAd has no lower bound and only DoHideAd lifts it back to c_AdInterval, so a
    /// banner may show again on the first Update after a hide.
    /// </summary>
    void Updater.I_ToUpdate.Update ( float timeSec )
    {
        m_TimeToNextAd -= timeSec;

        // Counts down only after FailedToReceiveAd has set a positive delay, and asks for a single
        // refresh when it runs out. The timer then stays at or below zero until the next failure,
        // so a failed load gets one refresh 31 s later, not one every 31 s.
        if ( m_RefreshBannerAdTimer > 0f )
        {
            m_RefreshBannerAdTimer -= timeSec;
            if ( m_RefreshBannerAdTimer <= 0f )
            {
                AdmobAd.Instance().RefreshBannerAd();
            }
        }

        if ( m_DisplayingAd )
        {
            // Started by GoodTimeToShowAd and cancelled when AdShown sets it to -1. If AdShown
            // does not arrive within c_TimeToWaitForAdToShow seconds, the banner is loaded again.
            if ( m_TimerToWaitForAdToShow > 0f )
            {
                m_TimerToWaitForAdToShow -= timeSec;
                if ( m_TimerToWaitForAdToShow <= 0f )
                {
                    // the waiting time for add to show, elapsed reload
                    DoLoadBanner();
                }
            }
            // A displayed banner is hidden, marked not ready and refreshed when the current menu
            // disallows ads, which includes having no registered menu. GoodTimeToShowAd then will
            // not show it again until ReceivedAd runs.
            bool displayAllowed = CanDisplayBasedOnMenu();
            if ( false == displayAllowed )
            {
                DoHideAd();
                m_AdBannerReady = false;
                AdmobAd.Instance().RefreshBannerAd();
            }
        }
    }

    public static void CreateInstance()
    {
        s_Instance = new AdsManager();
    }

    public static void DestroyInstance()
    {
        if ( null != s_Instance )
        {
            s_Instance.Destroy();
            s_Instance = null;
        }
    }

    public static AdsManager GetInstance()
    {
        return s_Instance;
    }

    public void RegisterMenuBase( MenuBase menuBase )
    {
        m_MenuBase = menuBase;
    }

    public void GoodTimeToShowAd( )
    {
        bool noAdsPurchased		= AppBillingAndroid.GetInstance().IsSkuPurchased( "remove_ads" );
        // m_TimeToNextAd must be strictly below zero, so a call made right after construction or a
        // hide, before any Update has counted time off, shows nothing.
        if ( ( false == noAdsPurchased ) && ( 0f > m_TimeToNextAd ) )
        {
            if ( m_AdBannerReady )
            {
                AdmobAd.Instance().ShowBannerAd();
                m_DisplayingAd = true;
                m_TimerToWaitForAdToShow = c_TimeToWaitForAdToShow;
            }
        }
    }

    public void ForceHideAd()
    {
        DoHideAd();
    }

    public void AdClicked()
    {
        DoHideAd();
    }

    public void ReceivedAd( )
    {
        m_AdBannerReady = true;
    }

    public void FailedToReceiveAd( )
    {
        m_RefreshBannerAdTimer = c_RefreshOnFailedRepeatInterval;
    }

    public void AdShown()
    {
        m_TimerToWaitForAdToShow = -1;
    }

    private readonly AdmobAd.BannerAdType m_BannerType;
    private bool m_DisplayingAd;
    private MenuBase m_MenuBase;
    private float m_TimeToNextAd;
    private bool m_AdBannerReady;

    /// <summary>
    /// Negative means no refresh is pending.
    /// </summary>
    private float m_RefreshBannerAdTimer = -1f;

    /// <summary>
    /// Negative means nothing is waiting for AdShown.
    /// </summary>
    private float m_TimerToWaitForAdToShow = -1f;

    private const float c_AdInterval = 0f;

    private static float c_TimeToWaitForAdToShow = 5f;

    private AdsManager()
    {
        // The comparisons are strict: a width of 1500 gets IAB_LEADERBOARD, a width of exactly
        // 1400 or of 1200 gets IAB_BANNER, and 1000 or less gets BANNER.
        int sWidth = Screen.width;
        if ( 1400 < sWidth )
        {
            m_BannerType = AdmobAd.BannerAdType.IAB_LEADERBOARD;
        }
        else if ( 1000 < sWidth )
        {
            m_BannerType = AdmobAd.BannerAdType.IAB_BANNER;
        }
        else
        {
            m_BannerType = AdmobAd.BannerAdType.BANNER;
        }
        DoLoadBanner();

        Updater.GetInstance().RegisterToUpdate( this );
    }

    private void DoLoadBanner()
    {
        AdmobAd.Instance().LoadBannerAd( m_BannerType, AdmobAd.AdLayout.BOTTOM_CENTER, true );
    }

    private void Destroy()
    {
        Updater.GetInstance().UnregisterToUpdate( this );
    }

    private static AdsManager s_Instance;
    
    /// <summary>
    /// The ad interval restarts only if an ad was actually displayed, but the hide request goes to
    /// AdmobAd on every call.
    /// </summary>
    private void DoHideAd()
    {
        if ( m_DisplayingAd )
        {
            m_TimeToNextAd = AdsManager.c_AdInterval;
        }
        m_DisplayingAd = false;
        AdmobAd.Instance().HideBannerAd();
    }



    private bool CanDisplayBasedOnMenu()
    {
        // Ads are not allowed when no menu is registered or when its id is not listed below.
        bool displayAllowed = false;
        if ( null != m_MenuBase )
        {
            switch ( m_MenuBase.GetAutoGameplayId() )
            {
                case AutoGameplay.E_MenuBaseId.Ingame_start:
                case AutoGameplay.E_MenuBaseId.Ingame_pause:
                case AutoGameplay.E_MenuBaseId.Ingame_finished:
                    // disabled
                    displayAllowed = false;
                    break;
                case AutoGameplay.E_MenuBaseId.None:
                case AutoGameplay.E_MenuBaseId.MainMenu:
                case AutoGameplay.E_MenuBaseId.RaceSelectionZone:
                case AutoGameplay.E_MenuBaseId.RaceInfo:
                case AutoGameplay.E_MenuBaseId.RaceResults:
                case AutoGameplay.E_MenuBaseId.Garage:
                case AutoGameplay.E_MenuBaseId.BuyCar:
                    displayAllowed = true;
                    break;
            }
        }
        return displayAllowed;
    }   
}
