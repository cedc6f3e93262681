// Stand-in for the Prime31 Google Play billing plug-in's GoogleSkuInfo; the store names items "<title> (<app name>)".
public class GoogleSkuInfo
{
	public string productId;
	public string title;
	public string price;

	public GoogleSkuInfo(string sku)
	{
		productId = sku;
		title = sku + " (Turn Based Racing)";
		price = "";
	}
}
