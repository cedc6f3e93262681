/*
 * Runs Android in-app billing as a state machine that the Updater advances through Update. It
 * waits, probes the internet by fetching an XML value, starts GoogleIAB and then queries the
 * inventory for a fixed SKU list. Once initialized, it consumes coin purchases one at a time and
 * credits money when a consume succeeds. GoogleIABManager events reach the hook methods, which
 * move the state and fill the purchase and SKU lists. Off Android it starts in initializedFake and
 * serves a fixed fake catalogue, and PurchaseProduct returns a handle that callers poll for the
 * latest purchase's outcome.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Collections.Generic;

public class AppBillingAndroid : Updater.I_ToUpdate
{
    /// <summary>
    /// Retry delay in seconds after a failed connection test while frequent testing is switched on
    /// through SetFrequentConnectionTest.
    /// </summary>
    private const float c_ConnectionTestIntervalFrequent = 3; // in sec
    /// <summary>
    /// Retry delay in seconds after a failed connection test in every other case.
    /// </summary>
    private const float c_ConnectionTestIntervalNormal = 122; // in sec


    /// <summary>
    /// Internal lifecycle moved by Update and the hooks; GetUserState folds it into the coarser
    /// E_UserState.
    /// </summary>
    private enum E_State
    {
        testingInternetConnection,
        waitingForNextConnectionTest,
        initializing,
        /// <summary>
        /// Set by the billing-supported hook; the next Update sends the inventory query.
        /// </summary>
        billingSupported,
        queryingInventory,
        queryingInventoryDone,
        initialized,
        /// <summary>
        /// Used off Android, where Update makes no plugin calls and GetUserState reports ready.
        /// </summary>
        initializedFake,
        failedToInitialize,
    }

    public enum E_UserState
    {
        undefined,
        noInternetConnection,
        initialization,
        ready,
        notAvailable,
    }

    /// <summary>
    /// Read-only description of one product for the store UI, built by GetSkuItems.
    /// </summary>
    public class SkuItem
    {
        public readonly bool m_Owned;
        public readonly string m_Name;
        public readonly string m_ProductId;
        public readonly string m_Price;

        public SkuItem(string name, string productId, string price, bool owned)
        {
            m_Name = name;
            m_ProductId = productId;
            // The displayed price is stored with diacritics stripped.
            m_Price = PtUtils.RemoveDiacritics(price);
            m_Owned = owned;
        }
    }


    /// <summary>
    /// Pollable handle for one purchase request: it starts inProgress and the billing hooks move it
    /// to Done or Failed.
    /// </summary>
    public class PurchaseNotification
    {
        public enum E_State
        {
            undefined,
            inProgress,
            Done,
            Failed,
        }

        private string m_Sku;
        private E_State m_State;
        private string m_ErrMsg;

        public PurchaseNotification(string sku)
        {
            m_Sku = sku;
            m_State = E_State.inProgress;
        }

        public E_State GetState()
        {
            return m_State;
        }

        public string GetSku()
        {
            return m_Sku;
        }

        public string GetErrorMessage()
        {
            return m_ErrMsg;
        }

        /// <summary>
        /// Leaving out errMsg sets the message back to null.
        /// </summary>
        public void SetState(E_State state, string errMsg = null)
        {
            m_State = state;
            m_ErrMsg = errMsg;
        }
    }



    private static AppBillingAndroid s_Instance;

    private E_State m_State;
    /// <summary>
    /// Seconds left before the next connection test, counted down in Update while in
    /// waitingForNextConnectionTest.
    /// </summary>
    private float m_NextConnectionTest;
    private string m_FailedMsg;
    private bool m_FrequentConnectionTest; // only in the store window


    // Test Internet
    private OnlineSystems.I_GetXMLResult m_GetdXMLTest;

    /// <summary>
    /// Purchases from the inventory query plus later successes; a coin purchase is removed as soon
    /// as its consume starts.
    /// </summary>
    private List<GooglePurchase> m_Purchases;
    /// <summary>
    /// Purchase whose consume call is in flight; while it is non-null no other consume is started.
    /// </summary>
    private GooglePurchase m_ConsumingPurchase;

    private List<GoogleSkuInfo> m_SkusInfo;

    /// <summary>
    /// Only the latest request is tracked, because each PurchaseProduct call replaces it.
    /// </summary>
    private PurchaseNotification m_PurchaseNotification; 

    private AppBillingAndroid()
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            m_State = E_State.waitingForNextConnectionTest;
        }
        else
        {
            m_State = E_State.initializedFake;
        }
        // On Android the first connection test starts about two seconds after creation.
        m_NextConnectionTest = 2; // sec

        // Registers so the Updater drives the state machine in Update; Destroy unregisters it.
        Updater.GetInstance().RegisterToUpdate(this);
    }

    void Updater.I_ToUpdate.Update(float timeSec)
    {
        switch (m_State)
        {
            case E_State.waitingForNextConnectionTest:

                m_NextConnectionTest -= timeSec;
                if (m_NextConnectionTest <= 0)
                {
                    StartConnectionTest();
                }
                break;
            case E_State.testingInternetConnection:

                // The probe only checks reachability, so Done and NoData both count as online;
                // InternalError schedules a retry after 3 or 122 seconds depending on the frequent
                // flag.
                switch (m_GetdXMLTest.GetState())
                {
                    case OnlineSystems.E_StateGetXML.InProgress:
                        break;
                    case OnlineSystems.E_StateGetXML.InternalError:
                        {
                            m_State = E_State.waitingForNextConnectionTest;
                            m_NextConnectionTest = m_FrequentConnectionTest ? c_ConnectionTestIntervalFrequent : c_ConnectionTestIntervalNormal;
                        }
                        break;
                    case OnlineSystems.E_StateGetXML.Done:
                    case OnlineSystems.E_StateGetXML.NoData:
                        InitInternal();
                        break;
                    default:
                        break;
                }
                break;
            case E_State.initializing:
                // Nothing to do until a billing-supported or billing-not-supported hook fires.
                break;
            case E_State.billingSupported:
                // Product ids queried from the store; the coin ids must match IsToBeConsumedSku
                // and ApplyConsumedPurchase.
                string[] skus = { "remove_ads", "buy_money_1", "buy_money_2", "buy_money_3", "buy_money_4", "buy_money_5" };
                // The state moves on before the query so it is sent once; the inventory hooks then
                // set initialized or failedToInitialize.
                m_State = E_State.queryingInventory;
                GoogleIAB.queryInventory(skus);
                break;
            case E_State.initialized:
                // Runs on every update while initialized, so Purchased coin packs, including ones
                // returned by the inventory query, are consumed one after another.
                TryConsumeActionablePurchase();
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// The Conditional attribute drops calls to this method unless APA_LOGGING is defined.
    /// </summary>
    [Conditional("APA_LOGGING")]
    void ApaLog(object message)
    {
    }

    public static void CreateInstance()
    {
        s_Instance = new AppBillingAndroid();
    }

    public static void DestroyInstance()
    {
        if (s_Instance != null)
        {
            s_Instance.Destroy();
            s_Instance = null;
        }
    }

    public static AppBillingAndroid GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Both connection-test states report noInternetConnection, even before the first probe ends;
    /// initializing, billingSupported and the inventory-query states report initialization.
    /// </summary>
    public E_UserState GetUserState()
    {        
        switch (m_State)
        {
            case E_State.failedToInitialize:
                {
                    return E_UserState.notAvailable;
                }
            case E_State.testingInternetConnection:
            case E_State.waitingForNextConnectionTest:
                {
                    return E_UserState.noInternetConnection;
                }
            case E_State.initialized:
                {
                    return E_UserState.ready;
                }
            case E_State.initializedFake:
                {
                    return E_UserState.ready;
                }
            default:
                return E_UserState.initialization;
        }
    }

    /// <summary>
    /// Holds the error from the billing-not-supported or inventory-failed hook, and null until one
    /// fires.
    /// </summary>
    public string GetErrorMsg()
    {
        return m_FailedMsg;
    }

    /// <summary>
    /// Turning it on makes a waiting countdown fire after 0.1 s; turning it off keeps the current
    /// countdown and only affects later retries.
    /// </summary>
    public void SetFrequentConnectionTest(bool frequent)
    {
        m_FrequentConnectionTest = frequent;
        if (m_FrequentConnectionTest)
        {
            m_NextConnectionTest = 0.1f;
        }
    }

    /// <summary>
    /// On Android the list comes from the last inventory query held in m_SkusInfo and m_Purchases.
    /// </summary>
    public List<SkuItem> GetSkuItems()
    {
        List<SkuItem> list = new List<SkuItem>();

        if (Application.platform == RuntimePlatform.Android)
        {
            foreach (GoogleSkuInfo skuInfo in m_SkusInfo)
            {
                string name = skuInfo.title;
                // Drops this suffix and the character before it from store titles: for "Coins "
                // followed by the suffix, IndexOf gives 6 and Remove(5) leaves "Coins"; a title
                // that starts with the suffix is kept whole.
                string unwanted = "(Turn Based Racing)";
                int indexOfUnwanted = name.IndexOf(unwanted);
                if (indexOfUnwanted > 0)
                {
                    name = name.Remove(indexOfUnwanted - 1);
                }

                // Owned means any purchase in m_Purchases has the same product id.
                bool owned = false;
                foreach (GooglePurchase purchase in m_Purchases)
                {
                    if (purchase.productId == skuInfo.productId)
                    {
                        owned = true;
                        break;
                    }
                }

                SkuItem skuItem = new SkuItem(name, skuInfo.productId, skuInfo.price, owned);
                list.Add(skuItem);
            }
        }
        else
        {
            // The fake entries use the same product ids as the real SKU list.
            list.Add(new SkuItem("Fake buy 4000", "buy_money_1", "1@", false));
            list.Add(new SkuItem("Fake buy 10000", "buy_money_2", "2@", false));
            list.Add(new SkuItem("Fake buy 20000", "buy_money_3", "4@", false));
            list.Add(new SkuItem("Fake buy 40000", "buy_money_4", "8@", false));
            list.Add(new SkuItem("Fake buy 100000", "buy_money_5", "16@", false));
            list.Add(new SkuItem("Fake Rem Ads", "remove_ads", "10@", false));
        }

        return list;
    }

    /// <summary>
    /// Starts the plugin purchase flow; a coin pack's handle turns Done only once its consume
    /// finishes, while any other product turns Done on purchase success.
    /// </summary>
    public PurchaseNotification PurchaseProduct(string sku)
    {
        GoogleIAB.purchaseProduct(sku);
        m_PurchaseNotification = new PurchaseNotification(sku);

        return m_PurchaseNotification;
    }

    /// <summary>
    /// Returns false until the inventory query has filled m_Purchases.
    /// </summary>
    public bool IsSkuPurchased(string sku)
    {
        if (m_Purchases != null)
        {
            foreach (GooglePurchase purchase in m_Purchases)
            {
                if (purchase.productId == sku)
                {
                    return true;
                }
            }
        }
        return false;
    }


    private void InitInternal()
    {
        m_State = E_State.initializing;
        // Hooks are attached before init so the billing-supported events have handlers.
        SetupHooks();
        GoogleIAB.enableLogging(false);
        GoogleIAB.init(AppSettings.c_AppPublicGooglePlayKey);
    }

    private void Destroy()
    {
        Updater.GetInstance().UnregisterToUpdate(this);
        GoogleIAB.unbindService();
    }

    private void StartConnectionTest()
    {
        m_State = E_State.testingInternetConnection;
        // The fetched value is not read; only the request's final state is checked in Update.
        m_GetdXMLTest = OnlineSystems.GetInstance().GetXML("latest_build_id");
    }

    /// <summary>
    /// Coin packs are consumable, so they can be bought again; remove_ads is not in this list and
    /// stays owned.
    /// </summary>
    private bool IsToBeConsumedSku(string productId)
    {
        switch (productId)
        {
            case "buy_money_1":
            case "buy_money_2":
            case "buy_money_3":
            case "buy_money_4":
            case "buy_money_5":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Takes the first Purchased coin purchase and removes it from m_Purchases so it is neither
    /// picked again nor counted as owned, then waits for a consume hook.
    /// </summary>
    private void TryConsumeActionablePurchase()
    {
        if (m_ConsumingPurchase == null)
        {
            for (int i = 0; i < m_Purchases.Count; ++i)
            {
                GooglePurchase purchase = m_Purchases[i];
                if (purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased
                    && IsToBeConsumedSku(purchase.productId))
                {
                    m_ConsumingPurchase = purchase;
                    m_Purchases.RemoveAt(i);

                    GoogleIAB.consumeProduct(purchase.productId);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Does the same as TryConsumeActionablePurchase, but for Purchased products that are not coin
    /// packs.
    /// </summary>
    public void DBGTryConsumeNONActionablePurchase()
    {
        if (m_ConsumingPurchase == null)
        {
            for (int i = 0; i < m_Purchases.Count; ++i)
            {
                GooglePurchase purchase = m_Purchases[i];
                if (purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased
                    && !IsToBeConsumedSku(purchase.productId))
                {
                    m_ConsumingPurchase = purchase;
                    m_Purchases.RemoveAt(i);

                    GoogleIAB.consumeProduct(purchase.productId);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Credits money only when the token matches the purchase whose consume is in flight.
    /// </summary>
    private void DoOnConsumeAction(GooglePurchase consumedPurchase)
    {
        if (m_ConsumingPurchase.purchaseToken == consumedPurchase.purchaseToken)
        {
            m_ConsumingPurchase = null;

            ApplyConsumedPurchase(consumedPurchase.productId);
        }
    }

    /// <summary>
    /// For example, buy_money_3 adds 20000 to the user's money; unknown ids change nothing.
    /// </summary>
    private void ApplyConsumedPurchase(string productId)
    {
        switch (productId)
        {
            case "buy_money_1":
                {
                    OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(4000);
                }
                break;
            case "buy_money_2":
                {
                    OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(10000);
                }
                break;
            case "buy_money_3":
                {
                    OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(20000);
                }
                break;
            case "buy_money_4":
                {
                    OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(40000);
                }
                break;
            case "buy_money_5":
                {
                    OnlineUserStatusHolder.GetInstance().GetUserStatus().ChangeMoney(100000);
                }
                break;
            default:
                break;
        }
    }

    //EVENTS
    private void SetupHooks()
    {
        // These subscriptions are added each time InitInternal runs.
        GoogleIABManager.billingSupportedEvent += HookBillingSupported;
        GoogleIABManager.billingNotSupportedEvent += HookBillingNotSupported;
        GoogleIABManager.queryInventorySucceededEvent += HookInventorySucceeded;
        GoogleIABManager.queryInventoryFailedEvent += HookInventoryFailed;
        GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += HookPurchaseCompleteAwaitingVerification;
        GoogleIABManager.purchaseSucceededEvent += HookPurchaseSucceededEvent;
        GoogleIABManager.purchaseFailedEvent += HookPurchaseFailedEvent;
        GoogleIABManager.consumePurchaseSucceededEvent += HookConsumePurchaseSucceeded;
        GoogleIABManager.consumePurchaseFailedEvent += HookConsumePurchaseFailedEvent;

    }

    private void HookBillingSupported()
    {
        m_State = E_State.billingSupported;
    }

    private void HookBillingNotSupported(string err)
    {
        m_State = E_State.failedToInitialize;
        m_FailedMsg = err;
    }

    /// <summary>
    /// Replaces both lists with the query result; from here Update starts consuming pending coin
    /// purchases.
    /// </summary>
    private void HookInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skusInfo)
    {
        m_Purchases = purchases;
        m_SkusInfo = skusInfo;

        foreach(GooglePurchase purchase in purchases)
        {
        }
        foreach (GoogleSkuInfo skuInfo in skusInfo)
        {
        }

        m_State = E_State.initialized;
    }

    private void HookInventoryFailed(string err)
    {
        m_State = E_State.failedToInitialize;
        m_FailedMsg = err;
    }

    private void HookPurchaseCompleteAwaitingVerification(string purchaseData, string signature)
    {
    }

    private void HookPurchaseSucceededEvent(GooglePurchase purchase)
    {
        // For coin packs the handle waits for consume success; for other products it completes
        // now.
        m_Purchases.Add(purchase); // purchase does not contain pending status, 

        if (!IsToBeConsumedSku(purchase.productId))
        {
            m_PurchaseNotification.SetState(PurchaseNotification.E_State.Done);
        }
    }

    private void HookPurchaseFailedEvent(string err)
    {
        m_PurchaseNotification.SetState(PurchaseNotification.E_State.Failed, err);
    }

    private void HookConsumePurchaseSucceeded(GooglePurchase pur)
    {
        // Money is credited before the handle is marked Done, so a poller that sees Done sees the
        // new balance.
        DoOnConsumeAction(pur);
        if (m_PurchaseNotification != null)
        {
            m_PurchaseNotification.SetState(PurchaseNotification.E_State.Done);
        }
    }

    private void HookConsumePurchaseFailedEvent(string err)
    {
        // Clearing lets a later update start another consume; the failed purchase was already
        // removed from m_Purchases, so it is not picked again until the inventory is queried
        // again.
        m_ConsumingPurchase = null;
        if (m_PurchaseNotification != null)
        {
            m_PurchaseNotification.SetState(PurchaseNotification.E_State.Done);
        }
    }
}
