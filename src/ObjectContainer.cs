/// <summary>
/// Pairs two integer properties, id and num, with no behavior.
/// </summary>
public class ObjectContainer
{
		public int id { get; set; }

		public int num { get; set; }

		public ObjectContainer()
		{
		}
}
