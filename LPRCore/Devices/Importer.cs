using System.IO;

namespace LPRCore.Devices
{
	/// <summary>
	/// Helpers of the import.
	/// </summary>
	public static class Importer
	{
		/// <summary>
		/// Creates a new empty temporary file and returns its path.
		/// </summary>
		public static string GetTempFileName()
		{
			return Path.GetTempFileName();
		}
	}
}
