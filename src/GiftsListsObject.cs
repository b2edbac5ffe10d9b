/// <summary>
/// Holds one gift entry: string identifiers, a GiftContent payload, a message string and a from
/// string.
/// </summary>
public class GiftsListsObject
{
		public string UID { get; set; }

		public GiftContent gift { get; set; }

		public string message { get; set; }

		public string from { get; set; }

		public string giftID { get; set; }

		public GiftsListsObject()
		{
		}
}
