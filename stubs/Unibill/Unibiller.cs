// Stand-in for Unibill (the store-billing plug-in): a local store that knows a short list of products and never takes payment.
using System;
using System.Collections.Generic;

public static class Unibiller
{
	/// <summary>The products this store knows.</summary>
	static readonly PurchasableItem[] s_items = new PurchasableItem[]
	{
		new PurchasableItem("gem_60", "60 gems"),
		new PurchasableItem("gem_300", "300 gems"),
		new PurchasableItem("service_30", "30 days of service"),
	};

	static Dictionary<string, int> s_purchaseCounts = new Dictionary<string, int>();
	static bool s_testPaid = false;
	static int s_receiptNumber = 0;

	public static event Action<UnibillState> onBillerReady;
	public static event Action<PurchasableItem> onPurchaseCancelled;
	public static event Action<PurchasableItem> onPurchaseFailed;
	public static event Action<PurchaseEvent> onPurchaseCompleteEvent;

	public static bool Initialised { get; private set; }

	/// <summary>Errors met at start-up; this store meets none.</summary>
	public static string[] Errors
	{
		get { return new string[0]; }
	}

	public static PurchasableItem[] AllPurchasableItems
	{
		get { return (PurchasableItem[])s_items.Clone(); }
	}

	/// <summary>
	/// For tests only: a test's own call sets whether purchases are paid. Nothing in the game or
	/// the host calls it, so purchases answer unpaid.
	/// </summary>
	public static void SetTestPaid(bool paid)
	{
		s_testPaid = paid;
	}

	public static void Initialise()
	{
		Initialised = true;
		if (onBillerReady != null)
		{
			onBillerReady(UnibillState.SUCCESS);
		}
	}

	/// <summary>Null when the store does not know the id.</summary>
	public static PurchasableItem GetPurchasableItemById(string id)
	{
		foreach (PurchasableItem item in s_items)
		{
			if (item.Id == id)
			{
				return item;
			}
		}
		return null;
	}

	public static int GetPurchaseCount(PurchasableItem item)
	{
		int count;
		return item != null && s_purchaseCounts.TryGetValue(item.Id, out count) ? count : 0;
	}

	public static void clearTransactions()
	{
		s_purchaseCounts.Clear();
	}

	/// <summary>
	/// Unpaid, the purchase fails. Only when a test has set it paid does it complete, with a local
	/// receipt naming the product.
	/// </summary>
	public static void initiatePurchase(PurchasableItem item)
	{
		if (!s_testPaid || item == null)
		{
			if (onPurchaseFailed != null)
			{
				onPurchaseFailed(item);
			}
			return;
		}

		int count;
		s_purchaseCounts.TryGetValue(item.Id, out count);
		s_purchaseCounts[item.Id] = count + 1;
		s_receiptNumber++;
		string receipt = "{\"productId\":\"" + item.Id + "\",\"transactionId\":\"local-" + s_receiptNumber + "\"}";
		if (onPurchaseCompleteEvent != null)
		{
			onPurchaseCompleteEvent(new PurchaseEvent(item, receipt));
		}
	}
}
