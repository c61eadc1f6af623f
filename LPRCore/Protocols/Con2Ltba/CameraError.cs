using System;

namespace LPRCore.Protocols.Con2Ltba
{
	/// <summary>
	/// A message came with a non-zero status in its header.
	/// </summary>
	public class CameraError : Exception
	{
		/// <summary>
		/// Creates the error for a header status.
		/// </summary>
		/// <param name="status">The status from the header</param>
		public CameraError(int status)
			: base("Con2Ltba message with status " + status + ".")
		{
		}
	}
}
