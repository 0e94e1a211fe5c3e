/*
 * Collects named error codes as uint constants so callers can compare returned result codes by
 * name instead of by number. The codes fall into general failures, HTTP status failures and a few
 * web or online failures.
 */
namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Members are const, so their values are copied into calling assemblies at compile time, and
    /// changing one requires rebuilding those callers.
    /// </summary>
    public class XHRConstants
    {
        /// <summary>
        /// The values are unsigned, so a result held in a signed int must be converted, for example
        /// with unchecked((uint)hr), before comparing; otherwise both sides are widened to long and
        /// the values never match.
        /// </summary>
        public const uint E_NOTIMPL = 2147500033;
        public const uint E_OUTOFMEMORY = 2147942414;
        public const uint E_INVALIDARG = 2147942487;
        public const uint E_ABORT = 2147500036;
        public const uint E_FAIL = 2147500037;
        public const uint E_ACCESSDENIED = 2147942405;
        public const uint E_PENDING = 2147483658;
        public const uint E_UNEXPECTED = 2147549183;
        public const uint E_POINTER = 2147500035;
        public const uint E_TIME_CRITICAL_THREAD = 2147942816;
        public const uint E_NO_TASK_QUEUE = 2147942827;
        public const uint E_NOT_SUPPORTED = 2147942450;
        public const uint E_NOT_SUFFICIENT_BUFFER = 2147942522;
        public const uint E_NOINTERFACE = 2147500034;
        public const uint E_BOUNDS = 2147483659;
        public const uint E_ILLEGAL_METHOD_CALL = 2147483662;
        /// <summary>
        /// The HTTP_E_STATUS_ group names HTTP response conditions such as a request timeout or too
        /// many requests, so a caller can branch on the kind of HTTP failure by name.
        /// </summary>
        public const uint HTTP_E_STATUS_AMBIGUOUS = 2149122348;
        public const uint HTTP_E_STATUS_BAD_GATEWAY = 2149122550;
        public const uint HTTP_E_STATUS_BAD_METHOD = 2149122453;
        public const uint HTTP_E_STATUS_BAD_REQUEST = 2149122448;
        public const uint HTTP_E_STATUS_CONFLICT = 2149122457;
        public const uint HTTP_E_STATUS_DENIED = 2149122449;
        public const uint HTTP_E_STATUS_EXPECTATION_FAILED = 2149122465;
        public const uint HTTP_E_STATUS_429_TOO_MANY_REQUESTS = 2149122477;
        public const uint HTTP_E_STATUS_FORBIDDEN = 2149122451;
        public const uint HTTP_E_STATUS_GATEWAY_TIMEOUT = 2149122552;
        public const uint HTTP_E_STATUS_GONE = 2149122458;
        public const uint HTTP_E_STATUS_LENGTH_REQUIRED = 2149122459;
        public const uint HTTP_E_STATUS_MOVED = 2149122349;
        public const uint HTTP_E_STATUS_NONE_ACCEPTABLE = 2149122454;
        public const uint HTTP_E_STATUS_NOT_FOUND = 2149122452;
        public const uint HTTP_E_STATUS_NOT_MODIFIED = 2149122352;
        public const uint HTTP_E_STATUS_NOT_SUPPORTED = 2149122549;
        public const uint HTTP_E_STATUS_PAYMENT_REQ = 2149122450;
        public const uint HTTP_E_STATUS_PRECOND_FAILED = 2149122460;
        public const uint HTTP_E_STATUS_PROXY_AUTH_REQ = 2149122455;
        public const uint HTTP_E_STATUS_RANGE_NOT_SATISFIABLE = 2149122464;
        public const uint HTTP_E_STATUS_REDIRECT = 2149122350;
        public const uint HTTP_E_STATUS_REDIRECT_KEEP_VERB = 2149122355;
        public const uint HTTP_E_STATUS_REDIRECT_METHOD = 2149122351;
        public const uint HTTP_E_STATUS_REQUEST_TIMEOUT = 2149122456;
        public const uint HTTP_E_STATUS_REQUEST_TOO_LARGE = 2149122461;
        public const uint HTTP_E_STATUS_SERVER_ERROR = 2149122548;
        public const uint HTTP_E_STATUS_SERVICE_UNAVAILABLE = 2149122551;
        public const uint HTTP_E_STATUS_UNEXPECTED = 2149122049;
        public const uint HTTP_E_STATUS_UNEXPECTED_SERVER_ERROR = 2149122053;
        public const uint HTTP_E_STATUS_UNSUPPORTED_MEDIA = 2149122463;
        public const uint HTTP_E_STATUS_URI_TOO_LONG = 2149122462;
        public const uint HTTP_E_STATUS_USE_PROXY = 2149122353;
        public const uint HTTP_E_STATUS_VERSION_NOT_SUP = 2149122553;
        /// <summary>
        /// The last three entries name an action-required condition and two web content failures:
        /// text that is not valid JSON, and unexpected content.
        /// </summary>
        public const uint ONL_E_ACTION_REQUIRED = 2156265484;
        public const uint WEB_E_INVALID_JSON_STRING = 2205483015;
        public const uint WEB_E_UNEXPECTED_CONTENT = 2205483013;

        /// <summary>
        /// Every member is const, so an instance holds no state.
        /// </summary>
        public XHRConstants()
        {
        }
    }
}
