using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Holds the outcome of adding a user. Check HResult before using UserHandle.
    /// </summary>
    public class XAddUserResult
    {
        public XAddUserResult(int hresult, XUserHandle userHandle)
        {
            HResult    = hresult;
            UserHandle = userHandle;
        }

        /// <summary>
        /// The result code of adding the user.
        /// </summary>
        public int HResult { get; }

        /// <summary>
        /// Only provided if the user was added successfully.
        /// </summary>
        public XUserHandle UserHandle { get; }
    }
}
