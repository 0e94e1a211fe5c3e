/*
 * Declares an empty activity service class that holds no state.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XActivityService
    {
        public XActivityService()
        {
        }
    }
}
