/// <summary>
/// The purchase data sent with a store payment: which product, for which player.
/// </summary>
public class PurchaseInfo
{
	public string productId;
	public string userID;
}
