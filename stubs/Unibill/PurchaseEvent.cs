// Stand-in for Unibill (the store-billing plug-in): a completed purchase and its receipt.
public class PurchaseEvent
{
	public PurchasableItem PurchasedItem { get; private set; }
	public string Receipt { get; private set; }

	public PurchaseEvent(PurchasableItem purchasedItem, string receipt)
	{
		PurchasedItem = purchasedItem;
		Receipt = receipt;
	}
}
