
namespace LorvoZa.Platforms.WinGDK
{
	/// <summary>
	/// Result of a sign-in request; each value other than Success names the blocking cause the
	/// caller must handle.
	/// </summary>
	public enum XUserResult
	{
		/// <summary>
		/// The request was completed successfully.
		/// </summary>
		Success,
		/// <summary>
		/// Child Account usage is blocked, need to Resolve Issue
		/// </summary>
		ResolveUserIssueRequired,
		/// <summary>
		/// Cross Network Communication is blocked, need to set Veto
		/// </summary>
		UnclearedVetoes,
		/// <summary>
		/// Unknown Error
		/// </summary>
		UnknownError,
	}
}
