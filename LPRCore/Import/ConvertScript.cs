namespace LPRCore.Import
{
	/// <summary>
	/// The compiled conversion script of a source.
	/// </summary>
	public class ConvertScript
	{
	}
}
