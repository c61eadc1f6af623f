using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LPRCore.Properties;

namespace LPRCore.Devices.PubSub
{
	/// <summary>
	/// A store of items kept as an XML file: an "Items" root holding the items' own elements
	/// ("site", "read", "alarm", ... in the "valnovel:lprcore" namespace).
	/// </summary>
	public class MessageBuffer
	{
		/// <summary>
		/// The XML file that holds the items.
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// The layout of the file.
		/// </summary>
		[XmlRoot("Items")]
		public class Contents
		{
			[XmlElement("site", typeof(Site), Namespace = "valnovel:lprcore")]
			[XmlElement("read", typeof(Read), Namespace = "valnovel:lprcore")]
			[XmlElement("alarm", typeof(Alarm), Namespace = "valnovel:lprcore")]
			[XmlElement("snapshot", typeof(Snapshot), Namespace = "valnovel:lprcore")]
			[XmlElement("entry", typeof(HotListEntry), Namespace = "valnovel:lprcore")]
			[XmlElement("user", typeof(UserData), Namespace = "valnovel:lprcore")]
			public List<IDableObject> Items = new List<IDableObject>();
		}

		/// <summary>
		/// Returns the stored items whose EventType is the query's DataType, at most Count of them.
		/// </summary>
		public BufferContinuation BufferQuery(BufferQuery query)
		{
			Contents contents;
			using (FileStream file = File.OpenRead(Path))
				contents = (Contents)new XmlSerializer(typeof(Contents)).Deserialize(file);
			return new BufferContinuation
			{
				Results = contents.Items.Where(item => item.EventType == query.DataType).Take(query.Count).ToList()
			};
		}
	}

	/// <summary>
	/// The answer to a buffer query.
	/// </summary>
	public class BufferContinuation
	{
		/// <summary>
		/// The items found.
		/// </summary>
		public IEnumerable<IDableObject> Results { get; set; }
	}
}
