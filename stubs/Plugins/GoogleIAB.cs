// Stand-in for the Prime31 Google Play billing plug-in's GoogleIAB: a store where nothing gets paid.
using System.Collections.Generic;

public static class GoogleIAB
{
	public static void enableLogging(bool shouldEnable) { }

	public static void init(string publicKey)
	{
		GoogleIABManager.Post(GoogleIABManager.E_Event.billingSupported, null);
	}

	public static void unbindService()
	{
		GoogleIABManager.Unbind();
	}

	public static void queryInventory(string[] skus)
	{
		List<GoogleSkuInfo> infos = new List<GoogleSkuInfo>();
		foreach (string sku in skus) infos.Add(new GoogleSkuInfo(sku));
		GoogleIABManager.Post(GoogleIABManager.E_Event.queryInventorySucceeded, new object[] { new List<GooglePurchase>(GoogleIABManager.s_Owned), infos });
	}

	public static void purchaseProduct(string sku)
	{
		// Every purchase fails here, unlike the real plug-in, which starts a Google Play purchase.
		GoogleIABManager.Post(GoogleIABManager.E_Event.purchaseFailed, "Purchase of " + sku + " was not paid");
	}

	public static void consumeProduct(string sku)
	{
		GooglePurchase p = GoogleIABManager.s_Owned.Find(x => x.productId == sku);
		if (p != null) GoogleIABManager.s_Owned.Remove(p);
		GoogleIABManager.Post(p != null ? GoogleIABManager.E_Event.consumePurchaseSucceeded : GoogleIABManager.E_Event.consumePurchaseFailed, p != null ? (object)p : "Item not owned: " + sku);
	}
}
