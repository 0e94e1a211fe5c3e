namespace LorvoZa.Platforms.WinGDK
{
	/// <summary>
	/// Interface for all multiplayer objects
	/// </summary>
	public interface IMultiplayer
	{
	}
}
