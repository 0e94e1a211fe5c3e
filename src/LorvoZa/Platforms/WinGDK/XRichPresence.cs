using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    public class XRichPresence
    {
        public string CurrentPresence { get; set; }
        public XblPresenceTitleRecord Record { get; set; }

        public override string ToString()
        {
            // If Record is null, only the separator and presence are shown.
            return $"{Record?.TitleName} - {CurrentPresence}";
        }
    }
}
