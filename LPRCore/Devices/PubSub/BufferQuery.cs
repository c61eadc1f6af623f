namespace LPRCore.Devices.PubSub
{
	/// <summary>
	/// A query of the items in a message buffer.
	/// </summary>
	public class BufferQuery
	{
		/// <summary>
		/// The EventType of the items to return.
		/// </summary>
		public string DataType { get; set; }

		/// <summary>
		/// The most items to return.
		/// </summary>
		public int Count { get; set; }
	}
}
