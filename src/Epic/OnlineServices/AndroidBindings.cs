using System.Runtime.InteropServices;

namespace Epic.OnlineServices
{
    /// <summary>
    /// Despite the class name, the import targets the Win64 shipping library and passes Android
    /// initialization options.
    /// </summary>
    public static class AndroidBindings
    {
        /// <summary>
        /// Initializes the Epic Online Services SDK with operating system - specific options.
        /// </summary>
        /// <param name="options">structure containing operating system - specific initialization options.</param>
        /// <returns><see cref="Result.Success" /> if the SDK is successfully initialized, otherwise an error result.</returns>
        /// <remarks>Call this function at the start of your program, before using any of the other Epic Online Services SDK functions.</remarks>
        [DllImport("EOSSDK-Win64-Shipping", EntryPoint = "EOS_Initialize")]
        internal static extern Result EOS_Initialize(ref Epic.OnlineServices.Platform.AndroidInitializeOptionsInternal options);

    }
}
