using System.Collections.Generic;
using Saga.JsonUtils;

namespace Saga
{
	/// <summary>
	/// Represents the json array.
	/// </summary>
	public class JsonArray : List<object>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Saga.JsonArray"/> class.
		/// </summary>
		public JsonArray() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Saga.JsonArray"/> class.
		/// </summary>
		/// <param name="_capacity">_capacity.</param>
		public JsonArray(int _capacity) : base(_capacity) { }

		/// <summary>
		/// Tos the string.
		/// </summary>
		/// <returns>To string.</returns>
		public override string ToString()
		{
			// The fallback means ToString never returns null, even when the serializer gives null.
			return CustomJson.SerializeObject( this ) ?? string.Empty;
		}
	}
}
