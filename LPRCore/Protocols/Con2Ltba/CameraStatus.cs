namespace LPRCore.Protocols.Con2Ltba
{
	/// <summary>
	/// Whether the camera's reader is on.
	/// </summary>
	public enum CameraStatus
	{
		Off,
		On
	}

	/// <summary>
	/// The error the camera reports with its status.
	/// </summary>
	public enum CameraErrorNumber
	{
		BusyProcessingRead
	}

	/// <summary>
	/// The outcome of a transit get.
	/// </summary>
	public enum TransitResult
	{
		Success,
		NoPlatesAvailable
	}
}
