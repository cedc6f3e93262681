/*
 * Relays the static ad events raised by AdmobAdAgent to AdsManager and, when debug is set, logs
 * each one. Awake runs the agent's retain call and AdmobAd.Instance() before any event can arrive.
 * OnEnable and OnDisable add and remove the same twelve handlers, so only an enabled listener
 * receives events. Only banner receipt, banner failure, leaving the application and ad shown reach
 * AdsManager; the interstitial, present, dismiss and hidden events are only logged.
 */
using UnityEngine;

public class AdmobAdListener : MonoBehaviour {

    public bool debug;

    /// <summary>
    /// Static, so it is shared by every AdmobAdListener; it is passed by reference so
    /// RetainGameObject can read and set the one shared value.
    /// </summary>
    private static bool _instanceFound = false;

    void Awake()
    {
        AdmobAdAgent.RetainGameObject(ref _instanceFound, gameObject, null);
        AdmobAd.Instance();          //important to call this to init proper AdmobAdAgent object
    }

    void OnEnable()
    {
        AdmobAdAgent.OnReceiveAd += OnReceiveAd;
        AdmobAdAgent.OnFailedToReceiveAd += OnFailedToReceiveAd;
        AdmobAdAgent.OnPresentScreen += OnPresentScreen;
        AdmobAdAgent.OnDismissScreen += OnDismissScreen;
        AdmobAdAgent.OnLeaveApplication += OnLeaveApplication;

        AdmobAdAgent.OnReceiveAdInterstitial += OnReceiveAdInterstitial;
        AdmobAdAgent.OnFailedToReceiveAdInterstitial += OnFailedToReceiveAdInterstitial;
        AdmobAdAgent.OnPresentScreenInterstitial += OnPresentScreenInterstitial;
        AdmobAdAgent.OnDismissScreenInterstitial += OnDismissScreenInterstitial;
        AdmobAdAgent.OnLeaveApplicationInterstitial += OnLeaveApplicationInterstitial;

        AdmobAdAgent.OnAdShown += OnAdShown;
        AdmobAdAgent.OnAdHidden += OnAdHidden;
    }

    void OnDisable()
    {
        // Each -= mirrors a += in OnEnable; the events are static, so a handler left subscribed
        // would keep this component referenced after it is disabled or destroyed and keep
        // receiving events.
        AdmobAdAgent.OnReceiveAd -= OnReceiveAd;
        AdmobAdAgent.OnFailedToReceiveAd -= OnFailedToReceiveAd;
        AdmobAdAgent.OnPresentScreen -= OnPresentScreen;
        AdmobAdAgent.OnDismissScreen -= OnDismissScreen;
        AdmobAdAgent.OnLeaveApplication -= OnLeaveApplication;

        AdmobAdAgent.OnReceiveAdInterstitial -= OnReceiveAdInterstitial;
        AdmobAdAgent.OnFailedToReceiveAdInterstitial -= OnFailedToReceiveAdInterstitial;
        AdmobAdAgent.OnPresentScreenInterstitial -= OnPresentScreenInterstitial;
        AdmobAdAgent.OnDismissScreenInterstitial -= OnDismissScreenInterstitial;
        AdmobAdAgent.OnLeaveApplicationInterstitial -= OnLeaveApplicationInterstitial;

        AdmobAdAgent.OnAdShown -= OnAdShown;
        AdmobAdAgent.OnAdHidden -= OnAdHidden;
    }

    void OnReceiveAd()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnReceiveAd() Fired.");

        // AdsManager may not exist at this point; the event is then only logged and dropped, and
        // every forwarding handler behaves the same way.
        if (AdsManager.GetInstance() != null)
        {
            AdsManager.GetInstance().ReceivedAd();
        }
    }

    void OnFailedToReceiveAd(string err)
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnFailedToReceiveAd() Fired. Error: " + err);

        if (AdsManager.GetInstance() != null)
        {
            AdsManager.GetInstance().FailedToReceiveAd();
        }
    }

    void OnPresentScreen()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnPresentScreen() Fired.");
    }

    void OnDismissScreen()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnDismissScreen() Fired.");
    }

    void OnLeaveApplication()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnLeaveApplication() Fired.");

        if (AdsManager.GetInstance() != null)
        {
            // Leaving the application from a banner is reported to AdsManager as a click.
            AdsManager.GetInstance().AdClicked();
        }
    }

    void OnReceiveAdInterstitial()
    {
        // Interstitial events are logged when debug is set and otherwise do nothing.
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnReceiveAdInterstitial() Fired.");
    }

    void OnFailedToReceiveAdInterstitial(string err)
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnFailedToReceiveAdInterstitial() Fired. Error: " + err);
    }

    void OnPresentScreenInterstitial()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnPresentScreenInterstitial() Fired.");
    }

    void OnDismissScreenInterstitial()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnDismissScreenInterstitial() Fired.");
    }

    void OnLeaveApplicationInterstitial()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnLeaveApplicationInterstitial() Fired.");
    }

    void OnAdShown()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnAdShown() Fired.");

        if (AdsManager.GetInstance() != null)
        {
            // Only OnAdShown is forwarded, not OnAdHidden, so AdsManager hears when an ad appears
            // but not when it goes away.
            AdsManager.GetInstance().AdShown();
        }
    }

    void OnAdHidden()
    {
        if (debug)
            Debug.Log(GetType().ToString() + " - ads OnAdHidden() Fired.");
    }
}
