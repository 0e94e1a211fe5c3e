namespace LorvoZa.Platforms.WinGDK
{
	/// <summary>
	/// States of the user sign-in state machine, listed in the order the flow moves through them.
	/// </summary>
	public enum XUserState {
		/// <summary>
		/// Currently obtaining the account.
		/// </summary>
		GetUser,
		/// <summary>
		/// Account Obtained, may need to resolve PC Policy Overrides.
		/// </summary>
		WaitForAddingUser,
		/// <summary>
		/// Getting Data like Achievements
		/// </summary>
		FetchingData,
		/// <summary>
		/// Something failed in our state.
		/// </summary>
		Error,
		/// <summary>
		/// Currently idle. Account is ready.
		/// </summary>
		Idle,
		/// <summary>
		/// The State Machine was finalized.
		/// </summary>
		End
	}
}
