using System.Collections.Generic;
using Ionic.Zip;
using Ionic.Zlib;
using System.IO;
using System.Xml.Serialization;
using LPRCore.Devices;

namespace LPRCore.Import
{
	/// <summary>
	/// A base class for preprocessing data
	/// </summary>
	public abstract class PreProcessor
	{
		/// <summary>
		/// If the process is still converting.
		/// </summary>
		[XmlIgnore]
		public bool Converting = true;
		/// <summary>
		/// Modifies the data stream(s).
		/// </summary>
		/// <param name="basestreams">Source data stream(s).</param>
		/// <returns>Modified data streams.</returns>
		public abstract IEnumerable<Stream> GetStream(IEnumerable<Stream> basestreams);
	}
}
