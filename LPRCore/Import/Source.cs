using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;

namespace LPRCore.Import
{
	/// <summary>
	/// A class to be used in collections of Source classes.
	/// </summary>
	public abstract class Source
	{
		/// <summary>
		/// Create a source that does not need stream reading
		/// </summary>
		public Source()
		{
		}

		/// <summary>
		/// Creates a source with a format.
		/// </summary>
		/// <param name="SourceFormat"></param>
		public Source(Guid SourceFormat)
		{
			// The Guid selects which format parses this source's data.
			this.SourceFormat = SourceFormat;
		}

		/// <summary>
		/// The compiled script to use
		/// </summary>
		[XmlIgnore]
		internal ConvertScript script;

		/// <summary>
		/// Get the current status of the import
		/// </summary>
		/// <returns>The status</returns>
		public virtual string Status()
		{
			// The base class reports no status. Subclasses override this to report progress.
			return "";
		}

		/// <summary>
		/// Stop the conversion
		/// </summary>
		public void StopConversion()
		{
			// This only clears the flag, and nothing here sets it back to true, so a stopped
			// source stays stopped.
			Converting = false;
		}

		/// <summary>
		/// Get the converting status
		/// </summary>
		[XmlIgnore]
		public bool Converting = true;

		/// <summary>
		/// The format to use for parsing the data.
		/// </summary>
		public Guid SourceFormat;

		/// <summary>
		/// Any decompresoring for the file.
		/// </summary>
		public PreProcessor PreProcessor;

		/// <summary>
		/// Get the date for the source file
		/// </summary>
		[XmlIgnore]
		public virtual Nullable<DateTime> InputDate { get { return null; } }

		/// <summary>
		/// The encoding standard of this file (if it is a text file)
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "StreamEncoding")]
		public string XMLStreamEncoding { get { return StreamEncoding.WebName; } set { StreamEncoding = Encoding.GetEncoding(value); } }
		/// <summary>
		/// The standard of this file when it is a text file.
		/// </summary>
		[XmlIgnore]
		public System.Text.Encoding StreamEncoding = System.Text.Encoding.GetEncoding("windows-1252");

		/// <summary>
		/// Get the memory stream from this source
		/// </summary>
		/// <returns>The stream, preprocessed if nessesaary</returns>
		public abstract IEnumerable<Stream> GetStream();

		/// <summary>
		/// Add a preprocessor
		/// </summary>
		/// <param name="basestreams">The stream</param>
		/// <returns>The stream, preprocessed if nessesaary</returns>
		protected IEnumerable<Stream> AddPreprocessor(IEnumerable<Stream> basestreams)
		{
			// With no preprocessor, the raw streams pass through unchanged.
			if (this.PreProcessor == null)
				return basestreams;
			// The preprocessor wraps the streams lazily. Nothing is read until the result is
			// enumerated.
			return this.PreProcessor.GetStream(basestreams);
		}

		/// <summary>
		/// Get a string version of the source.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Only the format Guid is shown, after a " - " prefix.
			return " - " + SourceFormat;
		}
	}
}
