using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Adds a comparison between the package's language enum and Unity's SystemLanguage.
    /// </summary>
    public static class XSystemLanguageExtension
    {
        /// <summary>
        /// Checks if the <see cref="XSystemLanguage"/> is equal to the <see cref="SystemLanguage"/>.
        /// </summary>
        /// <param name="a">The <see cref="XSystemLanguage"/>.</param>
        /// <param name="b">The <see cref="SystemLanguage"/> to compare to.</param>
        /// <returns>True if both values are equal, otherwise false.</returns>
        public static bool IsEqualTo(this XSystemLanguage a, SystemLanguage b)
        {
            // Casts the Unity value and compares the numbers, so this only holds while both enums
            // share the same underlying values.
            return a == (XSystemLanguage)b;
        }
    }
}
