/// <summary>
/// Holds a notice as five strings: title, msg, command, type and imgURL.
/// </summary>
public class NoticeMsgResult
{
		public string title { get; set; }

		public string msg { get; set; }

		public string command { get; set; }

		public string type { get; set; }

		public string imgURL { get; set; }

		public NoticeMsgResult()
		{
		}
}
