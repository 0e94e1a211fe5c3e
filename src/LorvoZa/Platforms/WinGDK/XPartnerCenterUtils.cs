/*
 * Round-trips a Partner Center configuration export. It finds the newest export ZIP in a folder,
 * extracts it, loads or creates its achievements2017.xml and localization.xml documents, adds or
 * rewrites achievement entries and their localized strings, saves both documents and zips the XML
 * files again. Each step takes what an earlier one returns: LocatePartnerCenterZip gives the ZIP,
 * UnzipPartnerCenterArchive the extracted and temp folder paths, the two Load methods the
 * documents, roots and namespaces, and FinalizePartnerCenterDataXml, CreateTemporaryHiddenFolder
 * and CreateUpdatedPartnerCenterZipFile write the result. ExternalLogger is the only static state;
 * every document and path is passed in and out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    public class XPartnerCenterUtils
    {
        /// <summary>
        /// Text a caller can pass as placeholderDescription when an achievement has no localization
        /// data.
        /// </summary>
        public const string PLACEHOLDER_DESCRIPTION = "This achievement is not yet localized and serves only as a placeholder.";

        /// <summary>
        /// Static, so it applies to every call that logs with isExternalTool true; it writes to the
        /// console by default.
        /// </summary>
        public static Action<string> ExternalLogger { get; set; } = Console.WriteLine;

        public static void CreateUpdatedPartnerCenterZipFile(string partnerCenterUnzippedDirectoryTemp, string partnerCenterZipDestination, bool isExternalTool = false)
        {
            // CreateFromDirectory throws if the destination file already exists, which is why
            // CreateTemporaryHiddenFolder deletes it first; the temp folder is removed recursively
            // afterwards.
            ZipFile.CreateFromDirectory(partnerCenterUnzippedDirectoryTemp, partnerCenterZipDestination);
            Directory.Delete(partnerCenterUnzippedDirectoryTemp, true);

            // The completion message is written only when not running as the external tool.
            if (!isExternalTool) Log(string.Format("Done. :: {0}", partnerCenterZipDestination));
        }

        public static FileInfo LocatePartnerCenterZip(DirectoryInfo partnerCenterDir, bool isExternalTool = false)
        {
            if (!partnerCenterDir.Exists) throw new DirectoryNotFoundException(partnerCenterDir.FullName);

            // Takes the most recently created ZIP whose name does not contain "_updated", so a ZIP
            // with that marker in the same folder is never chosen as the source.
            var partnerCenterZipSource = partnerCenterDir.EnumerateFiles("*.zip")
                .Where(x => !x.Name.Contains("_updated"))
                .OrderByDescending(x => x.CreationTime)
                .FirstOrDefault();

            // Null means no matching ZIP was found, and the file name given to the exception is
            // then null as well.
            if (partnerCenterZipSource == null || !partnerCenterZipSource.Exists)
                throw new FileNotFoundException(string.Format("Unable to find any .zip files in this directory {0}. " +
                    "Make sure you install the export of the Partner Center in this directory.", partnerCenterDir.FullName),
                    partnerCenterZipSource?.FullName);

            Log(string.Format("Found Partner Center configuration ZIP :: {0}", partnerCenterZipSource.FullName), isExternalTool);
            return partnerCenterZipSource;
        }

        public static void CreateTemporaryHiddenFolder(FileInfo partnerCenterZipDestination, string partnerCenterUnzippedDirectoryTemp, string partnerCenterUnzippedDirectory, bool isExternalTool = false)
        {
            Log("Zipping updated Partner Center configuration", isExternalTool);
            // Clears any output ZIP and temp folder left by an earlier run, then copies only the
            // top-level *.xml files of the extracted folder into a fresh temp folder.
            if (partnerCenterZipDestination.Exists)
            {
                partnerCenterZipDestination.Delete();
            }

            if (Directory.Exists(partnerCenterUnzippedDirectoryTemp))
            {
                Directory.Delete(partnerCenterUnzippedDirectoryTemp, true);
            }

            Directory.CreateDirectory(partnerCenterUnzippedDirectoryTemp);
            foreach (var fileToCopy in Directory.GetFiles(partnerCenterUnzippedDirectory, "*.xml"))
            {
                File.Copy(fileToCopy, Path.Combine(partnerCenterUnzippedDirectoryTemp, Path.GetFileName(fileToCopy)), true);
            }
        }

        public static void FinalizePartnerCenterDataXml(XDocument achievementsDoc, string achievementsXml, XDocument localizationDoc, string localizationXml)
        {
            // Must run before CreateTemporaryHiddenFolder, which copies the XML files from disk;
            // saving later would leave the old versions in the new ZIP.
            achievementsDoc.Save(achievementsXml);
            localizationDoc.Save(localizationXml);
        }

        public static void UpdateLocalizedStringsXml(XNamespace locNS, ILocalizedAchievements xLocalizedAchievements, ILocalizedAchievement xLocalizedAchievement, XElement localizationsRoot, Guid achievementGuid, string placeholderDescription, XLocalizedPartnerCenterAchievement partnerCenterMatch)
        {
            // Built once in the document's namespace so new LocalizedString elements match the
            // existing ones.
            XName localizedStringXName = XName.Get("LocalizedString", locNS.NamespaceName);

            // Three cases: with no localization data, English placeholders are written with the
            // GUID as the title; with data but no existing Partner Center match, three new
            // LocalizedString elements are appended; with a match, the existing three elements are
            // rewritten in place and keep their ids.
            if (xLocalizedAchievements == null || xLocalizedAchievement == null)
            {
                CreatePlaceholderLocalizedStrings(locNS, localizationsRoot, localizedStringXName, achievementGuid, placeholderDescription);
            }
            else
            {
                CreateLocalizedStringsXml(xLocalizedAchievement, locNS,
                    out XElement[] localeElementsTitle, out XElement[] localeElementsUnlocked, out XElement[] localeElementsLocked);

                if (partnerCenterMatch == null)
                {
                    AddLocalizedStringXmlElements(localizationsRoot, localizedStringXName, achievementGuid, localeElementsTitle, localeElementsUnlocked, localeElementsLocked);
                }
                else
                {
                    UpdateLocalizedStringXmlElements(localizationsRoot, partnerCenterMatch, localeElementsTitle, localeElementsUnlocked, localeElementsLocked);
                }
            }
        }

        public static void UpdateLocalizedStringXmlElements(XElement localizationsRoot, XLocalizedPartnerCenterAchievement partnerCenterMatch, XElement[] localeElementsTitle, XElement[] localeElementsUnlocked, XElement[] localeElementsLocked)
        {
            // Finds the existing elements by the ids stored on the matched achievement; First
            // throws InvalidOperationException if any of the three ids is missing.
            var localizedStringTitle = FindLocalizedStringElement(localizationsRoot, (x) => x == partnerCenterMatch.PartnerCenterAchievement.AchievementNameId);
            // Removing the children before adding drops every earlier locale value, so a locale
            // missing from the new data is gone afterwards.
            localizedStringTitle.RemoveNodes();
            localizedStringTitle.Add(localeElementsTitle);

            var localizedStringUnlocked = FindLocalizedStringElement(localizationsRoot, (x) => x == partnerCenterMatch.PartnerCenterAchievement.UnlockedDescriptionId);
            localizedStringUnlocked.RemoveNodes();
            localizedStringUnlocked.Add(localeElementsUnlocked);

            var localizedStringLocked = FindLocalizedStringElement(localizationsRoot, (x) => x == partnerCenterMatch.PartnerCenterAchievement.LockedDescriptionId);
            localizedStringLocked.RemoveNodes();
            localizedStringLocked.Add(localeElementsLocked);
        }

        public static void AddLocalizedStringXmlElements(XElement localizationsRoot, XName localizedStringXName, Guid achievementGuid, XElement[] localeElementsTitle, XElement[] localeElementsUnlocked, XElement[] localeElementsLocked)
        {
            // Ids follow Prefix_{guid}, the same ids CreatePartnerCenterAchievementXml writes into
            // the achievement element, which is how the two files refer to each other.
            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("AchievementNameId_{0}", achievementGuid)),
                    localeElementsTitle.ToArray()
                )
            );
            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("UnlockedDescriptionId_{0}", achievementGuid)),
                    localeElementsUnlocked.ToArray()
                )
            );
            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("LockedDescriptionId_{0}", achievementGuid)),
                    localeElementsLocked.ToArray()
                )
            );
        }

        public static void CreatePlaceholderLocalizedStrings(XNamespace locNS, XElement localizationsRoot, XName localizedStringXName, Guid achievementGuid, string placeholderDescription)
        {
            // Wraps one string in a single en-US Value element in the localization namespace.
            Func<string, XElement> enUsValue = (x) =>
                 new XElement(XName.Get("Value", locNS.NamespaceName), new XAttribute("locale", "en-US"), x);

            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("AchievementNameId_{0}", achievementGuid)),
                    enUsValue(achievementGuid.ToString())
                )
            );
            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("UnlockedDescriptionId_{0}", achievementGuid)),
                    enUsValue(placeholderDescription)
                )
            );
            localizationsRoot.Add(
                new XElement(localizedStringXName,
                    new XAttribute("id", string.Format("LockedDescriptionId_{0}", achievementGuid)),
                    enUsValue(placeholderDescription)
                )
            );
        }

        public static XElement FindLocalizedStringElement(XElement localizationsRoot, Func<string, bool> predicate)
        {
            // Matches on the local name, so LocalizedString elements in any namespace are
            // searched; an element with no id attribute makes Attribute return null and the .Value
            // access throws.
            return localizationsRoot.Elements()
                                  .Where(x => x.Name.LocalName == "LocalizedString")
                                  .Where(x => predicate(x.Attribute("id").Value))
                                  .First();
        }

        public static void CreateLocalizedStringsXml(ILocalizedAchievement xLocalizedAchievement, XNamespace locNS,
            out XElement[] localeElementsTitle, out XElement[] localeElementsUnlocked, out XElement[] localeElementsLocked)
        {
            var listLocalizedStringsTitle = new List<XElement>();
            var listLocalizedStringsUnlocked = new List<XElement>();
            var listLocalizedStringsLocked = new List<XElement>();

            // Locales without a GDK language pair are skipped entirely, so the three arrays always
            // have the same length and order, one Value per kept locale.
            foreach (var localisedStrings in xLocalizedAchievement.LocalizedStrings)
            {
                if (localisedStrings.Locale.HasGDKLanguagePair)
                {
                    // The language pair name uses underscores while the XML locale attribute uses
                    // hyphens, so a value such as en_US becomes en-US; default_ (English) is en-US.
                    var currentLocale = localisedStrings.Locale.GDKLanguagePair == GameConfigLanguages.default_ ? "en-US" : localisedStrings.Locale.GDKLanguagePair.ToString().Replace("_", "-");

                    var valueXName = XName.Get("Value", locNS.NamespaceName);
                    var valueTitle = new XElement(valueXName,
                        new XAttribute("locale", currentLocale),
                        localisedStrings.Name
                    );
                    var valueUnlocked = new XElement(valueXName,
                        new XAttribute("locale", currentLocale),
                        localisedStrings.UnlockDescription
                    );
                    var valueLocked = new XElement(valueXName,
                        new XAttribute("locale", currentLocale),
                        localisedStrings.LockedDescription
                    );

                    listLocalizedStringsTitle.Add(valueTitle);
                    listLocalizedStringsUnlocked.Add(valueUnlocked);
                    listLocalizedStringsLocked.Add(valueLocked);
                }
            }

            localeElementsTitle = listLocalizedStringsTitle.ToArray();
            localeElementsUnlocked = listLocalizedStringsUnlocked.ToArray();
            localeElementsLocked = listLocalizedStringsLocked.ToArray();
        }

        public static XElement CreatePartnerCenterAchievementXml(XNamespace achNS, IAchievement xAchievement, Guid achievementGuid, int achievementId)
        {
            // The name and description ids use the same Prefix_{guid} scheme as the localization
            // strings, and achievementId is used both as DisplayOrder and as AchievementId.
            var xmlAchievement = new XElement(XName.Get("Achievement", achNS.NamespaceName));

            // Gamerscore sits inside the Rewards element added below.
            var rewards = new XElement(XName.Get("Gamerscore", achNS.NamespaceName), xAchievement.Gamerscore);

            xmlAchievement.Add(new XElement(XName.Get("AchievementNameId", achNS.NamespaceName), string.Format("AchievementNameId_{0}", achievementGuid)));
            // Every generated achievement is a visible base achievement.
            xmlAchievement.Add(new XElement(XName.Get("BaseAchievement", achNS.NamespaceName), true));
            xmlAchievement.Add(new XElement(XName.Get("DisplayOrder", achNS.NamespaceName), achievementId));
            xmlAchievement.Add(new XElement(XName.Get("LockedDescriptionId", achNS.NamespaceName), string.Format("LockedDescriptionId_{0}", achievementGuid)));
            xmlAchievement.Add(new XElement(XName.Get("Rewards", achNS.NamespaceName), rewards));
            xmlAchievement.Add(new XElement(XName.Get("UnlockedDescriptionId", achNS.NamespaceName), string.Format("UnlockedDescriptionId_{0}", achievementGuid)));
            xmlAchievement.Add(new XElement(XName.Get("IsHidden", achNS.NamespaceName), false));
            xmlAchievement.Add(new XElement(XName.Get("AchievementId", achNS.NamespaceName), achievementId));
            // Each call makes a new random icon id, so building the same achievement twice gives
            // two different IconImageId values.
            xmlAchievement.Add(new XElement(XName.Get("IconImageId", achNS.NamespaceName), Guid.NewGuid().ToString()));
            return xmlAchievement;
        }

        public static XLocalizedPartnerCenterAchievement[] ReadPartnerCenterAchievements(XElement achievementsRoot, XElement localizationsRoot, bool isExternalTool = false)
        {
            // Log existing achievements and localizations.
            Log("Reading existing achievements...", isExternalTool);
            // Every direct child of the root goes through XPartnerCenterAchievement.FromXML and
            // then MapToLocalizationFile against the localization root; ToArray runs this at once,
            // so parsing errors surface here.
            var existingAchievements = achievementsRoot.Elements()
                    .Select(XPartnerCenterAchievement.FromXML)
                    .Select(x => x.MapToLocalizationFile(localizationsRoot))
                    .ToArray();
            Log(string.Format("Found {0} existing achievements in Partner Center configuration.", existingAchievements.Length), isExternalTool);
            return existingAchievements;
        }

        public static string LoadPartnerCenterLocalizationXml(string partnerCenterUnzippedDirectory, out XDocument localizationDoc, out XElement localizationsRoot, out XNamespace locNS, bool isExternalTool = false)
        {
            // Load the loc file.
            var localizationsXmlPath = Directory.GetFiles(partnerCenterUnzippedDirectory, "localization.xml").FirstOrDefault();
            Log("Loading localization XML :: " + localizationsXmlPath, isExternalTool);

            // When the file is missing, a new document is built in memory with the localization
            // schema namespace and an en-US DevDisplayLocale; the returned path is where
            // FinalizePartnerCenterDataXml will save it.
            if (localizationsXmlPath == null)
            {
                Log("File localization.xml not found. Creating new document.", isExternalTool);

                localizationsXmlPath = Path.Combine(partnerCenterUnzippedDirectory, "localization.xml");
                locNS = XNamespace.Get("http://config.mgt.xboxlive.com/schema/localization/1");
                localizationsRoot = new XElement(XName.Get("Localization", locNS.NamespaceName),
                    new XElement(XName.Get("DevDisplayLocale", locNS.NamespaceName), new XAttribute("locale", "en-US"))
                );
                localizationDoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    localizationsRoot
                );
            }
            else
            {
                localizationDoc = XDocument.Load(localizationsXmlPath);
                localizationsRoot = localizationDoc.Document.Root;
                // Returning the default namespace lets callers create new elements in the same
                // namespace as the loaded ones.
                locNS = localizationsRoot.GetDefaultNamespace();
            }

            return localizationsXmlPath;
        }

        public static string LoadPartnerCenterAchievementsXml(string partnerCenterUnzippedDirectory, out XDocument achievementsDoc, out XElement achievementsRoot, out XNamespace achNS, bool isExternalTool = false)
        {
            // Load the achievements file.
            var achievementsXmlPath = Directory.GetFiles(partnerCenterUnzippedDirectory, "achievements2017.xml").FirstOrDefault();
            Log("Loading achievements XML :: " + achievementsXmlPath, isExternalTool);

            // As with localization.xml, a missing file gives an in-memory document and a path
            // where it will later be saved.
            if (achievementsXmlPath == null)
            {
                Log("File achievements2017.xml not found. Creating new document.", isExternalTool);
                achievementsXmlPath = Path.Combine(partnerCenterUnzippedDirectory, "achievements2017.xml");
                achNS = XNamespace.Get("http://config.mgt.xboxlive.com/schema/achievements2017/1");
                // A new achievements root starts empty; elements built by
                // CreatePartnerCenterAchievementXml are added to it.
                achievementsRoot = new XElement(XName.Get("Achievements2017", achNS.NamespaceName));
                achievementsDoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    achievementsRoot
                );
            }
            else
            {
                achievementsDoc = XDocument.Load(achievementsXmlPath);
                achievementsRoot = achievementsDoc.Document.Root;
                // Returned so new Achievement elements share the loaded document's namespace.
                achNS = achievementsRoot.GetDefaultNamespace();
            }
            return achievementsXmlPath;
        }

        public static string UnzipPartnerCenterArchive(FileInfo partnerCenterZipSource, out string partnerCenterUnzippedDirectoryTemp, bool isExternalTool = false)
        {
            // For an archive Export.zip this gives the sibling folders Export and Export~; the
            // second is the staging folder that CreateUpdatedPartnerCenterZipFile zips.
            var partnerCenterUnzippedDirectory = Path.Combine(partnerCenterZipSource.DirectoryName, Path.GetFileNameWithoutExtension(partnerCenterZipSource.FullName));
            partnerCenterUnzippedDirectoryTemp = Path.Combine(partnerCenterZipSource.DirectoryName, Path.GetFileNameWithoutExtension(partnerCenterZipSource.FullName) + "~");

            if (Directory.Exists(partnerCenterUnzippedDirectory))
            {
                // A previous extraction is deleted first because ExtractToDirectory throws when a
                // target file already exists.
                Directory.Delete(partnerCenterUnzippedDirectory, true);
            }

            Log("Extracting PartnerCenter .zip folder...", isExternalTool);
            ZipFile.ExtractToDirectory(partnerCenterZipSource.FullName, partnerCenterUnzippedDirectory);
            Log(string.Format("Unzipped. :: {0}", partnerCenterUnzippedDirectory), isExternalTool);
            return partnerCenterUnzippedDirectory;
        }

        public static void Log(string message, bool isExternalTool = false)
        {
            // Sends the message to ExternalLogger for the external tool, otherwise to XConsole.Log
            // typed with this class.
            if (isExternalTool)
            {
                ExternalLogger(message);
            }
            else
            {
                XConsole.Log<XPartnerCenterUtils>(message);
            }
        }
    }
}
