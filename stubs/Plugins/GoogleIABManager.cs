// Stand-in for the Prime31 Google Play billing plug-in's GoogleIABManager: raises the billing events on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GoogleIABManager : MonoBehaviour
{
	public enum E_Event { billingSupported, queryInventorySucceeded, purchaseSucceeded, purchaseFailed, consumePurchaseSucceeded, consumePurchaseFailed }

	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent, queryInventoryFailedEvent, purchaseFailedEvent, consumePurchaseFailedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent, consumePurchaseSucceededEvent;

	public static readonly List<GooglePurchase> s_Owned = new List<GooglePurchase>();
	static GoogleIABManager s_Manager;
	readonly List<KeyValuePair<E_Event, object>> m_Pending = new List<KeyValuePair<E_Event, object>>();

	public static void Post(E_Event e, object arg)
	{
		if (s_Manager == null) s_Manager = new GameObject("GoogleIABManager").AddComponent<GoogleIABManager>();
		s_Manager.m_Pending.Add(new KeyValuePair<E_Event, object>(e, arg));
	}

	// The service is gone: nothing pending is delivered and the listeners of this connection are dropped.
	public static void Unbind()
	{
		if (s_Manager != null) s_Manager.m_Pending.Clear();
		billingSupportedEvent = null; billingNotSupportedEvent = queryInventoryFailedEvent = purchaseFailedEvent = consumePurchaseFailedEvent = null;
		queryInventorySucceededEvent = null; purchaseCompleteAwaitingVerificationEvent = null; purchaseSucceededEvent = consumePurchaseSucceededEvent = null;
	}

	// Only tests call this: the store reports the purchase of sku as paid.
	public static void TestPurchasePaid(string sku)
	{
		GooglePurchase p = new GooglePurchase(sku);
		s_Owned.Add(p);
		Post(E_Event.purchaseSucceeded, p);
	}

	void Update()
	{
		var now = m_Pending.ToArray();
		m_Pending.Clear();
		foreach (var kv in now)
		{
			object[] args = kv.Value as object[];
			switch (kv.Key)
			{
				case E_Event.billingSupported: billingSupportedEvent?.Invoke(); break;
				case E_Event.queryInventorySucceeded: queryInventorySucceededEvent?.Invoke((List<GooglePurchase>)args[0], (List<GoogleSkuInfo>)args[1]); break;
				case E_Event.purchaseSucceeded: purchaseSucceededEvent?.Invoke((GooglePurchase)kv.Value); break;
				case E_Event.purchaseFailed: purchaseFailedEvent?.Invoke((string)kv.Value); break;
				case E_Event.consumePurchaseSucceeded: consumePurchaseSucceededEvent?.Invoke((GooglePurchase)kv.Value); break;
				case E_Event.consumePurchaseFailed: consumePurchaseFailedEvent?.Invoke((string)kv.Value); break;
			}
		}
	}
}
