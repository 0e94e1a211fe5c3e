/*
 * Concrete ISystemLocales asset. Every read of the interface Data builds a new ISystemLocale array
 * from the stored XSystemLocale array.
 */
using System.Linq;
using LorvoZa.Platforms.WinGDK.Public;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSystemLocales : ISystemLocales, IAsset
    {
        public XSystemLocale Default { get; set; }
        public XSystemLocale[] Data { get; set; }

        ISystemLocale ISystemLocales.Default => this.Default;

        ISystemLocale[] ISystemLocales.Data => this.Data.Cast<ISystemLocale>().ToArray();
    }
}
