using System.Xml.Serialization;

namespace LPRCore.Protocols.Con2Ltba
{
	/// <summary>
	/// The documents of the camera's discovery (zero configuration) answer.
	/// </summary>
	public static class LPRInterfaceZeroConf
	{
		/// <summary>
		/// The camera's description: named groups of named values.
		/// </summary>
		public class CameraXML
		{
			/// <summary>
			/// A named group of items.
			/// </summary>
			public class Group
			{
				[XmlAttribute]
				public string Name;

				[XmlElement("Item")]
				public Item[] Items;
			}

			/// <summary>
			/// A named value.
			/// </summary>
			public class Item
			{
				[XmlAttribute]
				public string Name;

				[XmlAttribute]
				public string Value;
			}

			[XmlAttribute]
			public string Version;

			[XmlElement("Group")]
			public Group[] Groups;
		}
	}
}
