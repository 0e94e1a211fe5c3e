/*
 * Describes one system language: its enum value, a short IETF tag, a long tag and an alternative
 * long tag, an optional matching GDK game-config language, and a list of terms. GetData copies
 * these into a plain XSystemLocale.
 */
using Unity.Microsoft.GDK.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XSystemLocale", menuName = "GDK/XSystemLocale")]
    public class XSystemLocaleSO : ScriptableObject, ISystemLocale
    {
        [field: SerializeField] public XSystemLanguage SystemLanguage { get; set; }
        /// <summary>
        /// FormerlySerializedAs makes Unity load data stored under the SystemIETFTag backing-field
        /// name into ShortIETFTag, so assets saved under that name keep their tag.
        /// </summary>
        [field: FormerlySerializedAs("<SystemIETFTag>k__BackingField")]
        [field: SerializeField] public string ShortIETFTag { get; set; }
        [field: SerializeField] public string LongIETFTag { get; set; }
        [field: SerializeField] public string LongIETFTagAlternative { get; set; }
        [field: SerializeField] public bool HasGDKLanguagePair { get; set; }
        [field: SerializeField] public GameConfigLanguages GDKLanguagePair { get; set; }
        /// <summary>
        /// GetData passes this array itself rather than a copy, so element changes made through
        /// either object show in both.
        /// </summary>
        [field: SerializeField] public string[] Terms { get; set; }

        public XSystemLocale GetData() => new XSystemLocale
        {
            SystemLanguage = SystemLanguage,
            ShortIETFTag = ShortIETFTag,
            LongIETFTag = LongIETFTag,
            LongIETFTagAlternative = LongIETFTagAlternative,
            HasGDKLanguagePair = HasGDKLanguagePair,
            GDKLanguagePair = GDKLanguagePair,
            Terms = Terms,
        };
    }
}
