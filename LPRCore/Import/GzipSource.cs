using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;
using Ionic.Zlib;
using System.IO;
using System.Xml.Serialization;
using LPRCore.Devices;

namespace LPRCore.Import
{
	/// <summary>
	/// A proccessor class for extracting a file from a zip archive
	/// </summary>
	public class GZipProcessor : PreProcessor
	{
		/// <summary>
		/// The path for extracting the data from the zip file in a directory structure.
		/// </summary>
		public string CompressionPath;
		/// <summary>
		/// A password for the ZIP file, if it is required
		/// </summary>
		public string FilePassword;

		/// <summary>
		/// Modifies the data stream(s) by extracting an entry from each ZIP archive.
		/// </summary>
		/// <param name="basestreams">Source data stream(s).</param>
		/// <returns>Modified data streams.</returns>
		/// <exception cref="T:System.IO.FileNotFoundException"/>
		public override IEnumerable<Stream> GetStream(IEnumerable<Stream> basestreams)
		{
			// Errors are collected per archive and reported only if no archive produced a stream.
			List<Exception> readexceptions = new List<Exception>();
			bool found = false;
			using (IEnumerator<Stream> sources = basestreams.GetEnumerator())
				while (true)
				{
					if (!Converting)
						yield break;
					try
					{
						// A source that throws while advancing is skipped, and the loop tries the
						// next one.
						if (!sources.MoveNext()) break;
					}
					catch (Exception e) { readexceptions.Add(e); continue; }
					string tempfilename = Importer.GetTempFileName();
					ZipFile source = null;
					Stream reader = null;
					try
					{
						try
						{
							// Each archive is copied to a temporary file so that ZipFile.Read can open
							// it by path; the source stream is closed once copied, as GZProcessor does.
							using (Stream current = sources.Current)
							using (FileStream tempfile = File.Open(tempfilename, FileMode.Create))
								current.CopyTo(tempfile);
							source = ZipFile.Read(tempfilename);
							// Only the first entry matching CompressionPath is used. If nothing
							// matches, First throws, and that error is recorded for this archive.
							ZipEntry zitem = source.SelectEntries(CompressionPath).First();
							if (string.IsNullOrEmpty(FilePassword))
								reader = zitem.OpenReader();
							else
								reader = zitem.OpenReader(FilePassword);
						}
						catch (Exception e)
						{
							readexceptions.Add(e);
							continue;
						}
						// The yielded stream is valid only until the consumer asks for the next
						// one. When it does, the finally block disposes the reader and the archive
						// and deletes the temporary file.
						yield return reader;
					}
					finally
					{
						if (reader != null)
							reader.Dispose();
						if (source != null)
							source.Dispose();
						if (File.Exists(tempfilename))
							File.Delete(tempfilename);
					}
					// This is reached only after the consumer resumes past the yield, so a stream
					// that was handed out counts as found.
					found = true;
				}
			// This throws only after all sources are used up. An empty input sequence also ends
			// here.
			if (!found)
				throw new FileNotFoundException("Failed reading ZIP file: '" + CompressionPath + "'\n" + new AggregateException(readexceptions));
		}
	}
	/// <summary>
	/// The processor for a gz formatted file.
	/// </summary>
	public class GZProcessor : PreProcessor
	{
		/// <summary>
		/// Modifies the data stream(s) using the GZip file extension.
		/// </summary>
		/// <param name="basestreams">Source data stream(s).</param>
		/// <returns>Modified data streams.</returns>
		public override IEnumerable<Stream> GetStream(IEnumerable<Stream> basestreams)
		{
			// Each GZipStream is created with leaveOpen false. It is disposed when the consumer
			// moves on, which also closes the source stream.
			foreach (Stream curStream in basestreams)
			{
				// Converting is checked before each stream. A stream that is already being read is
				// not interrupted.
				if (!Converting)
					break;
				// GZipStream is not seekable, but that is ok :-)
				using (GZipStream unzipper = new GZipStream(curStream, CompressionMode.Decompress, false))
					yield return unzipper; // pass the uncompressed stream up...
			}
		}
	}
}
