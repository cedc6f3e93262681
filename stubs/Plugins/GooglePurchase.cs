// Stand-in for the Prime31 Google Play billing plug-in's GooglePurchase.
public class GooglePurchase
{
	public enum GooglePurchaseState { Purchased, Canceled, Refunded }

	public string productId;
	public string purchaseToken;
	public GooglePurchaseState purchaseState;

	public GooglePurchase(string sku)
	{
		productId = sku;
		purchaseToken = System.Guid.NewGuid().ToString();
		purchaseState = GooglePurchaseState.Purchased;
	}
}
