/// <summary>
/// Holds a gift's type string together with integer value and amount properties.
/// </summary>
public class GiftContent
{
		public string type { get; set; }

		public int value { get; set; }

		public int amount { get; set; }

		public GiftContent()
		{
		}
}
