namespace LorvoZa.Platforms.WinGDK
{
	/// <summary>
	/// Describes the potential requests when others request to join your session.
	/// </summary>
	public enum XJoinRequestResult
	{
		/// <summary>
		/// Result of a successful join.
		/// </summary>
		Success = 0,
		/// <summary>
		/// The join failed due to some unknown reason.
		/// </summary>
		Fail_UnknownError = 1,
		/// <summary>
		/// The join failed because the session was not found.
		/// </summary>
		Fail_NotFound = 2,
		/// <summary>
		/// The join failed because the session was full.
		/// </summary>
		Fail_Full = 3,
		/// <summary>
		/// The join failed due to account restrictions that prevents the user from joining.
		/// </summary>
		Fail_AccountRestrictions = 4
	}
}
