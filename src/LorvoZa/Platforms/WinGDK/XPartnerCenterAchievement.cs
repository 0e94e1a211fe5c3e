/*
 * Reads one achievement from an XML element by matching child local names, so namespaces are
 * ignored. It then resolves the name and description ids against a localization XML root to build
 * an XLocalizedPartnerCenterAchievement with en-US text. MapToLocalizationFile relies on the id
 * properties, so FromXML must run first, or the ids must be set by hand.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace LorvoZa.Platforms.WinGDK
{
    public class XPartnerCenterAchievement
    {
        public string AchievementNameId { get; set; }
        public bool BaseAchievement { get; set; }
        public int DisplayOrder { get; set; }
        public string LockedDescriptionId { get; set; }
        public int Rewards_Gamerscore { get; set; }
        public string UnlockedDescriptionId { get; set; }
        public bool IsHidden { get; set; }
        public int AchievementId { get; set; }
        public string IconImageId { get; set; }

        /// <summary>
        /// Any exception raised while reading is rethrown as XException, carrying the message and
        /// the element's XML.
        /// </summary>
        public static XPartnerCenterAchievement FromXML(XElement parent)
        {
            try
            {
                // Each property takes the first child whose local name equals the property name.
                // First throws if a required child is missing, and int.Parse throws on non-numeric
                // text. Booleans are true only for the exact text "true", so "True" or "1" give
                // false. Rewards is optional and gives 0 when absent, but a Rewards child without
                // Gamerscore throws.
                return new XPartnerCenterAchievement()
                {
                    AchievementNameId = parent.Elements().First(x => x.Name.LocalName == nameof(AchievementNameId)).Value,
                    BaseAchievement = parent.Elements().First(x => x.Name.LocalName == nameof(BaseAchievement)).Value == "true",
                    DisplayOrder = int.Parse(parent.Elements().First(x => x.Name.LocalName == nameof(DisplayOrder)).Value),
                    LockedDescriptionId = parent.Elements().First(x => x.Name.LocalName == nameof(LockedDescriptionId)).Value,
                    Rewards_Gamerscore = int.Parse(parent.Elements().FirstOrDefault(x => x.Name.LocalName == "Rewards")?.Elements().First(x => x.Name.LocalName == "Gamerscore").Value ?? "0"),
                    UnlockedDescriptionId = parent.Elements().First(x => x.Name.LocalName == nameof(UnlockedDescriptionId)).Value,
                    IsHidden = parent.Elements().First(x => x.Name.LocalName == nameof(IsHidden))
                        .Value == "true",
                    AchievementId = int.Parse(parent.Elements().First(x => x.Name.LocalName == nameof(AchievementId)).Value),
                    IconImageId = parent.Elements().First(x => x.Name.LocalName == nameof(IconImageId))
                        .Value
                };
            }
            catch (Exception e)
            {
                throw new XException($"The achievement could not be parsed. {e.Message}\n---\n{parent}");
            }
        }

        /// <summary>
        /// For each of the three ids, scans the root's direct LocalizedString children for the
        /// first whose id attribute equals the id. It then takes that element's first child whose
        /// locale attribute is exactly en-US. First throws if either is absent, and a scanned
        /// element lacking the id or locale attribute throws NullReferenceException. None of this
        /// is wrapped in XException.
        /// </summary>
        public XLocalizedPartnerCenterAchievement MapToLocalizationFile(XElement localizationRoot)
        {
            return new XLocalizedPartnerCenterAchievement()
            {
                PartnerCenterAchievement = this,
                AchievementName = localizationRoot
                    .Elements()
                    .Where(x => x.Name.LocalName == "LocalizedString")
                    .First(x => x.Attribute("id").Value == this.AchievementNameId)
                    .Elements()
                    .First(x => x.Attribute("locale").Value == "en-US")
                    .Value,
                UnlockedDescription = localizationRoot
                    .Elements()
                    .Where(x => x.Name.LocalName == "LocalizedString")
                    .First(x => x.Attribute("id").Value == this.UnlockedDescriptionId)
                    .Elements()
                    .First(x => x.Attribute("locale").Value == "en-US")
                    .Value,
                LockedDescription = localizationRoot
                    .Elements()
                    .Where(x => x.Name.LocalName == "LocalizedString")
                    .First(x => x.Attribute("id").Value == this.LockedDescriptionId)
                    .Elements()
                    .First(x => x.Attribute("locale").Value == "en-US")
                    .Value,
            };
        }
    }
}
