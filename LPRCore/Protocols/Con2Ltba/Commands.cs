using System;
using System.Drawing;

namespace LPRCore.Protocols.Con2Ltba
{
	/// <summary>
	/// A Con2Ltba message. Its public fields, in declaration order, are its body on the wire.
	/// </summary>
	public abstract class Command
	{
	}

	/// <summary>
	/// A message that a host sends to the camera.
	/// </summary>
	public abstract class SendCommand : Command
	{
	}

	/// <summary>
	/// Asks the camera whether the reader is on.
	/// </summary>
	public class CON2LTBA_GETSTATUSFPM_CMD_T : SendCommand
	{
	}

	/// <summary>
	/// The camera's answer to <see cref="CON2LTBA_GETSTATUSFPM_CMD_T"/>.
	/// </summary>
	public class CON2LTBA_GETSTATUSFPM_CMD_R : Command
	{
		public CameraStatus status;
		public CameraErrorNumber result;
	}

	/// <summary>
	/// Turns the reader on or off.
	/// </summary>
	public class CON2LTBA_SETSTATUSFPM_CMD_T : SendCommand
	{
		public CameraStatus status;
	}

	/// <summary>
	/// The camera's answer to <see cref="CON2LTBA_SETSTATUSFPM_CMD_T"/>.
	/// </summary>
	public class CON2LTBA_SETSTATUSFPM_CMD_R : Command
	{
	}

	/// <summary>
	/// Asks the camera for its next queued read.
	/// </summary>
	public class CON2LTBA_TRANSITGET_CMD_T : SendCommand
	{
	}

	/// <summary>
	/// The camera's answer to <see cref="CON2LTBA_TRANSITGET_CMD_T"/>: one read and its images.
	/// </summary>
	public class CON2LTBA_TRANSITGET_CMD_R : Command
	{
		/// <summary>
		/// One image of a read.
		/// </summary>
		public class TransitImage
		{
			public byte[] Image;
			public int img_index;
			public Rectangle plate_location;
		}

		public TransitResult result;
		public int plate_confidence;
		public string ocr_result;
		public string plate_nation;
		public int vehicle_speed;
		public int plate_counter;
		public DateTime datetime;
		public string record_id;
		public TransitImage[] images;
	}

	/// <summary>
	/// Asks the camera for a live image.
	/// </summary>
	public class CON2LTBA_GETLIVEIMAGE_CMD_T : SendCommand
	{
	}

	/// <summary>
	/// The camera's answer to <see cref="CON2LTBA_GETLIVEIMAGE_CMD_T"/>.
	/// </summary>
	public class CON2LTBA_GETLIVEIMAGE_CMD_R : Command
	{
		/// <summary>
		/// One live image.
		/// </summary>
		public class LiveImage
		{
			public byte[] Image;
		}

		public LiveImage[] images;
	}

	/// <summary>
	/// Sets the camera's clock.
	/// </summary>
	public class CON2LTBA_CLOCKSET_CMD_T : SendCommand
	{
		public DateTime time;
	}

	/// <summary>
	/// The camera's answer to <see cref="CON2LTBA_CLOCKSET_CMD_T"/>.
	/// </summary>
	public class CON2LTBA_CLOCKSET_CMD_R : Command
	{
	}
}
