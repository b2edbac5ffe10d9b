// Stand-in for Unibill (the store-billing plug-in): one product the store sells.
public class PurchasableItem
{
	public string Id { get; private set; }
	public string name { get; private set; }

	public PurchasableItem(string id, string name)
	{
		Id = id;
		this.name = name;
	}
}
