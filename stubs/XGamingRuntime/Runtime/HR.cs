// Stand-in for the Xbox PC runtime (GDK): not the real runtime. The result codes (HRESULTs) that the
// stand-in returns, with the real code values. XAPI reads the public int fields of HR and of its base
// class by reflection to name a code, so both classes hold int constants only (and need a public
// parameterless constructor). The base class is also named HR: code that imports only the Interop
// namespace reaches the success test through it.
namespace Unity.XGamingRuntime.Interop
{
    /// <summary>The general Windows result codes and the success test.</summary>
    public class HR
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_PENDING = unchecked((int)0x8000000A);
        public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);
        public const int E_POINTER = unchecked((int)0x80004003);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_BOUNDS = unchecked((int)0x8000000B);
        public const int E_ILLEGAL_METHOD_CALL = unchecked((int)0x8000000E);
        public const int E_NOT_SUPPORTED = unchecked((int)0x80070032);        // HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED)
        public const int E_NOT_SUFFICIENT_BUFFER = unchecked((int)0x8007007A); // HRESULT_FROM_WIN32(ERROR_INSUFFICIENT_BUFFER)
        public const int E_NOT_FOUND = unchecked((int)0x80070490);            // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
        public const int E_NOT_VALID_STATE = unchecked((int)0x8007139F);      // HRESULT_FROM_WIN32(ERROR_INVALID_STATE)
        public const int E_CANCELLED = unchecked((int)0x800704C7);            // HRESULT_FROM_WIN32(ERROR_CANCELLED)
        public const int E_TIMEOUT = unchecked((int)0x800705B4);              // HRESULT_FROM_WIN32(ERROR_TIMEOUT)
        public const int E_NETWORK_UNREACHABLE = unchecked((int)0x800704CF);  // HRESULT_FROM_WIN32(ERROR_NETWORK_UNREACHABLE)

        /// <summary>True when the code is a success (sign bit clear).</summary>
        public static bool SUCCEEDED(int hr) => hr >= 0;

        /// <summary>True when the code is a failure (sign bit set).</summary>
        public static bool FAILED(int hr) => hr < 0;
    }
}

namespace Unity.XGamingRuntime
{
    /// <summary>The runtime's and Xbox Live's result codes; the general ones and the success test are inherited.</summary>
    public class HR : Interop.HR
    {
        // Game runtime
        public const int E_GAMERUNTIME_NOT_INITIALIZED = unchecked((int)0x89240100);
        public const int E_GAMERUNTIME_DLL_NOT_FOUND = unchecked((int)0x89240101);
        public const int E_GAMERUNTIME_VERSION_MISMATCH = unchecked((int)0x89240102);

        // Users (XUser)
        public const int E_GAMEUSER_MAX_USERS_ADDED = unchecked((int)0x89245100);
        public const int E_GAMEUSER_SIGNED_OUT = unchecked((int)0x89245101);
        public const int E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED = unchecked((int)0x89245102);
        public const int E_GAMEUSER_DEFERRAL_NOT_AVAILABLE = unchecked((int)0x89245103);
        public const int E_GAMEUSER_USER_NOT_FOUND = unchecked((int)0x89245104);
        public const int E_GAMEUSER_NO_TOKEN_REQUIRED = unchecked((int)0x89245105);
        public const int E_GAMEUSER_NO_DEFAULT_USER = unchecked((int)0x89245106);
        public const int E_GAMEUSER_FAILED_TO_RESOLVE = unchecked((int)0x89245107);

        // Game saves (XGameSave)
        public const int E_GS_INVALID_CONTAINER_NAME = unchecked((int)0x80830001);
        public const int E_GS_NO_ACCESS = unchecked((int)0x80830002);
        public const int E_GS_OUT_OF_LOCAL_STORAGE = unchecked((int)0x80830003);
        public const int E_GS_USER_CANCELED = unchecked((int)0x80830004);
        public const int E_GS_UPDATE_TOO_BIG = unchecked((int)0x80830005);
        public const int E_GS_QUOTA_EXCEEDED = unchecked((int)0x80830006);
        public const int E_GS_PROVIDED_BUFFER_TOO_SMALL = unchecked((int)0x80830007);
        public const int E_GS_BLOB_NOT_FOUND = unchecked((int)0x80830008);
        public const int E_GS_NO_SERVICE_CONFIGURATION = unchecked((int)0x80830009);
        public const int E_GS_CONTAINER_NOT_IN_SYNC = unchecked((int)0x8083000A);
        public const int E_GS_CONTAINER_SYNC_FAILED = unchecked((int)0x8083000B);
        public const int E_GS_USER_NOT_REGISTERED_IN_SERVICE = unchecked((int)0x8083000C);
        public const int E_GS_HANDLE_EXPIRED = unchecked((int)0x8083000D);

        // Xbox Live
        public const int E_XBL_RUNTIME_ERROR = unchecked((int)0x89235200);
        public const int E_XBL_RTA_GENERIC_ERROR = unchecked((int)0x89235201);
        public const int E_XBL_RTA_SUBSCRIPTION_LIMIT_REACHED = unchecked((int)0x89235202);
        public const int E_XBL_RTA_ACCESS_DENIED = unchecked((int)0x89235203);
        public const int E_XBL_AUTH_UNKNOWN_ERROR = unchecked((int)0x89235204);
        public const int E_XBL_AUTH_RUNTIME_ERROR = unchecked((int)0x89235205);
        public const int E_XBL_AUTH_NO_TOKEN = unchecked((int)0x89235206);
        public const int E_XBL_ALREADY_INITIALIZED = unchecked((int)0x89235207);
        public const int E_XBL_NOT_INITIALIZED = unchecked((int)0x89235208);
        public const int E_XBL_RTA_NOT_ACTIVATED = unchecked((int)0x89235209);

        // HTTP status failures (0x80190000 + status)
        public const int HTTP_E_STATUS_BAD_REQUEST = unchecked((int)0x80190190);
        public const int HTTP_E_STATUS_DENIED = unchecked((int)0x80190191);
        public const int HTTP_E_STATUS_FORBIDDEN = unchecked((int)0x80190193);
        public const int HTTP_E_STATUS_NOT_FOUND = unchecked((int)0x80190194);
        public const int HTTP_E_STATUS_REQUEST_TIMEOUT = unchecked((int)0x80190198);
        public const int HTTP_E_STATUS_CONFLICT = unchecked((int)0x80190199);
        public const int HTTP_E_STATUS_GONE = unchecked((int)0x8019019A);
        public const int HTTP_E_STATUS_PRECOND_FAILED = unchecked((int)0x8019019C);
        public const int HTTP_E_STATUS_429_TOO_MANY_REQUESTS = unchecked((int)0x801901AD);
        public const int HTTP_E_STATUS_SERVER_ERROR = unchecked((int)0x801901F4);
        public const int HTTP_E_STATUS_SERVICE_UNAVAIL = unchecked((int)0x801901F7);
    }
}
