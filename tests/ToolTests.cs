/*
 * Tests for the package's tools and asset data, run as plain xUnit facts. They cover CSV/TSV table
 * reading and writing, VDF conversion, Steam localization turned into achievements, the Partner
 * Center export round trip, the settings assets, string and version utilities, XLock, and
 * statistics event JSON. The tests share state: each one takes a fresh folder from
 * PlayerFixture.NewFolder, and several read or change the one resources asset that LoadResources
 * returns. ToolConsoleTests can only check the Unity log, so its constructor first requires the
 * player fixture to have booted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LorvoZa.Platforms.WinGDK;
using LorvoZa.Platforms.WinGDK.Public;
using LorvoZa.Platforms.WinGDK.Public.Editor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Microsoft.GDK.Tools;
using UnityEngine;
using Xunit;
using static LorvoZa.Platforms.WinGDK.XDataTableUtils;
using static LorvoZa.Platforms.WinGDK.XPartnerCenterUtils;

namespace WinGDK.Tests
{
    /// <summary>The package's tools: data tables, VDF, Steam and Partner Center achievements, settings, utilities.</summary>
    public sealed class ToolTests
    {
        /// <summary>
        /// Writers end each row with Environment.NewLine, so expected output is built with this
        /// value. A "\n" inside a quoted cell is written unchanged.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// Loads the platform resources asset by name. Later tests depend on its contents (locales
        /// en/de/fr/es and achievements with Xbox ids 1, 2 and 3), and one test changes a runtime
        /// setting on it.
        /// </summary>
        private static XPlatformResourcesSO LoadResources() => Resources.Load<XPlatformResourcesSO>("Platform Resources (WinGDK)");

        /// <summary>
        /// The second row has only two cells. Reading pads it to the header width of three, with ""
        /// as the missing value.
        /// </summary>
        [Fact]
        public void TableWrittenToAFileReadsBackAndTransposes()
        {
            var file = Path.Combine(PlayerFixture.NewFolder(), "table.csv");
            // The cell holds a comma, quotes and a newline, so it must be quoted and escaped to
            // come back unchanged.
            var table = new[] { new[] { "id", "text", "note" }, new[] { "1", "a, \"b\"\nc" } };
            WriteCSV(file, table);

            // WriteCSV with default options writes a UTF-8 byte order mark.
            Assert.True(HasUTF8BOM(file));
            Assert.Equal(new[] { table[0], new[] { "1", "a, \"b\"\nc", "" } }, ReadCSV(file));
            // Transpose turns each column into a row. The second row's missing "note" cell becomes
            // "" here, so every output row has two cells.
            Assert.Equal(new[] { new[] { "id", "1" }, new[] { "text", "a, \"b\"\nc" }, new[] { "note", "" } }, table.Transpose());
        }

        [Fact]
        public void ReadingUnquotesTrimsAndPadsRaggedRows()
        {
            // Traced: the quoted "a,b" keeps its comma, " c " is trimmed to "c", a doubled quote
            // becomes one, and the quoted "x\r\ny" keeps its CRLF. The last line "z" is padded
            // with "" to the widest row's two cells. Rows may end in either \r\n or \n.
            var rows = ReadCSVContent("\"a,b\", c \r\n\"say \"\"hi\"\"\",\"x\r\ny\"\nz");
            Assert.Equal(new[] { new[] { "a,b", "c" }, new[] { "say \"hi\"", "x\r\ny" }, new[] { "z", "" } }, rows);

            // With TrimCells off, " a " keeps its spaces and the quoted " b" keeps its leading
            // space. The padding value becomes "-", and the trailing newline after "c" does not
            // produce a third row.
            var raw = ReadTSVContent(" a \t\" b\"\nc\n", new XDataTableOptions { TrimCells = false, MissingColumnValue = "-" });
            Assert.Equal(new[] { new[] { " a ", " b" }, new[] { "c", "-" } }, raw);
            // Empty content gives no rows at all, not a single empty row.
            Assert.Empty(ReadCSVContent(""));
        }

        [Fact]
        public void WritingQuotesOnlyWhatNeedsIt()
        {
            // One row has five cells, including a null and a single space, and the next row has
            // one cell with a line break.
            var table = new[] { new[] { "plain", "a,b", "q\"q", null, " " }, new[] { "line\nbreak" } };
            // In minimal mode only cells with a comma, quote or newline are quoted. A null is
            // written as nothing and " " is written bare.
            Assert.Equal($"plain,\"a,b\",\"q\"\"q\",, {NL}\"line\nbreak\"{NL}", WriteCSVContent(table));
            // ForceFullQuoting quotes every non-empty cell, but the null and the whitespace-only
            // cell stay unquoted.
            Assert.Equal($"\"plain\",\"a,b\",\"q\"\"q\",, {NL}\"line\nbreak\"{NL}",
                WriteCSVContent(table, new XDataTableOptions { ForceFullQuoting = true }));
            // QuoteEmptyCells is what finally quotes them, as "" and " ".
            Assert.Equal($"\"plain\",\"a,b\",\"q\"\"q\",\"\",\" \"{NL}\"line\nbreak\"{NL}",
                WriteCSVContent(table, new XDataTableOptions { ForceFullQuoting = true, QuoteEmptyCells = true }));
            // For TSV the tab is the delimiter, so "a,b" stays bare and only the cell holding a
            // tab is quoted.
            Assert.Equal($"a,b\t\"c\td\"{NL}", WriteTSVContent(new[] { new[] { "a,b", "c\td" } }));
        }

        [Fact]
        public void EncodingAndQuotingAreDetectedFromTheFile()
        {
            var dir = PlayerFixture.NewFolder();
            // The empty middle column makes empty-cell quoting visible to the detection helpers
            // below.
            var table = new[] { new[] { "a", "", "b" }, new[] { "c", "", "d" } };
            string Write(string name, XDataTableOptions options)
            {
                var file = Path.Combine(dir, name);
                if (name.EndsWith(".tsv")) WriteTSV(file, table, options);
                else WriteCSV(file, table, options);
                return file;
            }

            // Written with UTF-8 without a BOM and with no quoting options.
            var plain = Write("plain.csv", new XDataTableOptions { Encoding = new UTF8Encoding(false) });
            // Default encoding, so this file gets the BOM, with every cell quoted, empty ones
            // included.
            var quoted = Write("quoted.csv", new XDataTableOptions { ForceFullQuoting = true, QuoteEmptyCells = true });
            // UTF-16 TSV with full quoting but no QuoteEmptyCells.
            var utf16 = Write("utf16.tsv", new XDataTableOptions { Encoding = Encoding.Unicode, ForceFullQuoting = true });

            Assert.False(HasUTF8BOM(plain));
            Assert.True(HasUTF8BOM(quoted));
            // The UTF-16 encoding is detected from the file itself, and ReadTSV decodes it back to
            // the same table.
            Assert.Equal(Encoding.Unicode.WebName, DetectEncoding(utf16).WebName);
            Assert.Equal(table, ReadTSV(utf16));
            Assert.False(IsFullQuotingCSV(plain));
            Assert.True(IsFullQuotingCSV(quoted));
            Assert.True(IsFullQuotingTSV(utf16));
            Assert.False(IsQuotingEmptyCellsCSV(plain));
            Assert.True(IsQuotingEmptyCellsCSV(quoted));
            // False because full quoting alone leaves empty cells bare, as the writing test shows.
            Assert.False(IsQuotingEmptyCellsTSV(utf16));
        }

        /// <summary>
        /// Typed target for VDF deserialization. Depots is a JObject because a serialized array
        /// comes back as a block keyed "0", "1" and so on.
        /// </summary>
        private sealed class AppBuild
        {
            public int AppID;
            public string Desc;
            public JObject Depots;
        }

        [Fact]
        public void ObjectToVdfAndBack()
        {
            // The null Skip property is omitted from the output. The number 480 is written as the
            // quoted string "480", and the array becomes a block with index keys.
            var vdf = XConvertVDF.SerializeObject(new
            {
                AppBuild = new { AppID = 480, Desc = "build", Skip = (string)null, Depots = new object[] { "d1", new { Path = "bin" } } }
            });

            // Key and value are separated by a tab and blocks are indented by depth. CRLF is
            // normalised first because the serializer's line endings can differ.
            Assert.Equal("\"AppBuild\"\n{\n\t\"AppID\"\t\"480\"\n\t\"Desc\"\t\"build\"\n\t\"Depots\"\n\t{\n\t\t\"0\"\t\"d1\"\n\t\t\"1\"\n\t\t{\n\t\t\t\"Path\"\t\"bin\"\n\t\t}\n\t}\n}\n",
                vdf.Replace("\r\n", "\n"));
            // The quoted "480" converts to the int field during typed deserialization.
            var build = XConvertVDF.DeserializeObject<AppBuild>(vdf);
            Assert.Equal((480, "build", "bin"), (build.AppID, build.Desc, (string)build.Depots["1"]["Path"]));
            // Reading into a JToken and writing it back gives exactly the original text.
            Assert.Equal(vdf, XConvertVDF.SerializeJToken(XConvertVDF.DeserializeObject(vdf)));
        }

        [Fact]
        public void VdfReadingSkipsCommentsTakesBareTokensAndRefusesAKeylessBlock()
        {
            // The header comment and the comment after "root" are skipped. bare_key and 12 are
            // unquoted tokens, "true" converts to bool, and \" inside a value becomes a plain
            // quote.
            var root = XConvertVDF.DeserializeObject("// header\n\"root\" // note\n{\n  bare_key 12\n  \"flag\" \"true\"\n  \"say\" \"a \\\"b\\\"\"\n  \"inner\" { \"x\" \"y\" }\n}\n")["root"];
            Assert.Equal((12, true, "a \"b\"", "y"), ((int)root["bare_key"], (bool)root["flag"], (string)root["say"], (string)root["inner"]["x"]));

            // A document may hold several top-level key/block pairs.
            Assert.Equal(2, XConvertVDF.DeserializeObject<Dictionary<string, JObject>>("\"a\" { \"x\" \"1\" }\n\"b\" { \"y\" \"2\" }").Count);
            // A block that opens with no key before it is rejected with a JsonException.
            Assert.Throws<JsonException>(() => XConvertVDF.DeserializeObject("{ \"a\" \"1\" }"));
        }

        [Fact]
        public void VdfReadsALongIdAndADecimalExactly()
        {
            // 76561198000000001 is above 2^53, so reading it through a double would lose the last
            // digit. The assertion shows it stays exact as a long.
            var root = XConvertVDF.DeserializeObject("\"root\" { \"id\" \"76561198000000001\" \"rate\" \"0.1\" }")["root"];
            Assert.Equal((76561198000000001L, 0.1), ((long)root["id"], (double)root["rate"]));
        }

        [Fact]
        public void VdfDecimalsUseADotUnderACommaCulture()
        {
            // CurrentCulture is saved and restored in finally, so the German culture cannot leak
            // into other tests on this thread.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // de-DE uses a comma as its decimal separator, yet "1.5" still parses, and writing
                // still uses a dot.
                Assert.Equal(1.5, (double)XConvertVDF.DeserializeObject("\"Rate\" \"1.5\"")["Rate"]);
                Assert.Contains("\"1.5\"", XConvertVDF.SerializeObject(new { Rate = 1.5 }));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void VdfKeepsADoubleSlashInsideAQuotedValue()
        {
            // "//" inside the quoted URL is part of the value. The "// link" after the closing
            // quote is a comment, so "next" is still read.
            var root = XConvertVDF.DeserializeObject("\"root\" // note\n{\n\t\"url\"\t\"https://example.com/a\" // link\n\t\"next\"\t\"1\"\n}\n")["root"];
            Assert.Equal(("https://example.com/a", 1), ((string)root["url"], (int)root["next"]));
        }

        [Fact]
        public void VdfEscapedQuoteBeforeASpaceDoesNotEndTheValue()
        {
            // The escaped quote before " c" does not end the string, so the value runs to the real
            // closing quote and "next" follows it.
            var root = XConvertVDF.DeserializeObject("\"root\" { \"say\" \"a \\\"b\\\" c\" \"next\" \"1\" }")["root"];
            Assert.Equal(("a \"b\" c", 1), ((string)root["say"], (int)root["next"]));
        }

        [Fact]
        public void VdfValueWithQuotesAndBackslashesSurvivesTheRoundTrip()
        {
            // A UNC-style path with doubled backslashes and a value with quotes both survive
            // serialize-then-deserialize.
            var vdf = XConvertVDF.SerializeObject(new { Build = new { Share = @"\\server\share", Say = "a \"b\"" } });
            var build = XConvertVDF.DeserializeObject(vdf)["Build"];
            Assert.Equal((@"\\server\share", "a \"b\""), ((string)build["Share"], (string)build["Say"]));
        }

        /// <summary>
        /// English has the name and description for FIRST_STEPS plus a name for an UNKNOWN
        /// achievement. German and latam carry only the FIRST_STEPS name.
        /// </summary>
        private const string SteamVdf = @"""lang"" { ""english"" { ""Tokens"" { ""ACH_FIRST_STEPS_NAME"" ""First Steps"" ""ACH_FIRST_STEPS_DESC"" ""Take a step.""
            ""ACH_UNKNOWN_NAME"" ""Nobody"" } } ""german"" { ""Tokens"" { ""ACH_FIRST_STEPS_NAME"" ""Erste Schritte"" } }
            ""latam"" { ""Tokens"" { ""ACH_FIRST_STEPS_NAME"" ""Primeros"" } } }";

        /// <summary>
        /// Builds the folder layout Plugins/GDK/Localization/Source under a fresh folder and writes
        /// SteamVdf under each given name. UnityPlayer.DataPath points there only while read runs
        /// and is restored in finally. With no names the source folder is left empty.
        /// </summary>
        private static string WithSteamSources(Func<string> read, params string[] files)
        {
            var dataPath = UnityPlayer.DataPath;
            var dir = PlayerFixture.NewFolder();
            var source = Directory.CreateDirectory(Path.Combine(dir, "Plugins/GDK/Localization/Source")).FullName;
            foreach (var file in files) File.WriteAllText(Path.Combine(source, file), SteamVdf);
            UnityPlayer.DataPath = dir;
            try { return read(); }
            finally { UnityPlayer.DataPath = dataPath; }
        }

        [Fact]
        public void SteamLocalizationFileBecomesLocalizedAchievements()
        {
            var resources = LoadResources();
            var map = new Dictionary<string, XLocalizedAchievement>();
            // GetSteamAchievementsLocalizations finds the single .vdf under the swapped data path,
            // and the result is parsed and mapped onto the resource locales and achievements.
            var vdf = WithSteamSources(XAchievementsUtils.GetSteamAchievementsLocalizations, "achievements.vdf");
            XAchievementsUtils.ProcessSteamAchievementLocale(XConvertVDF.DeserializeObject(vdf), resources.SystemLocales, resources.Achievements, map);

            // Only one entry results. ACH_UNKNOWN has no achievement in the resources, and the
            // other two resource achievements have no tokens.
            var achievement = Assert.Single(map.Values);
            // The internal id loses the ACH_ prefix and the _NAME suffix, and the Xbox id 1 comes
            // from the resources. With only a DESC token, the locked description repeats the
            // unlock text.
            Assert.Equal(("FIRST_STEPS", "1", "Take a step.", "Take a step."),
                (achievement.InternalAchievementId, achievement.XboxAchievementId, achievement.English.UnlockDescription, achievement.English.LockedDescription));
            // latam maps to no system locale (see the lookup test), so only english and german
            // strings remain.
            Assert.Equal(new[] { "english|First Steps", "german|Erste Schritte" }, achievement.LocalizedStrings.Select(s => s.Locale.Terms[0] + "|" + s.Name));
        }

        [Fact]
        public void SteamSourceFileMustBeTheOnlyOne()
        {
            // No source file raises FileNotFoundException, and two source files raise XException.
            Assert.Throws<FileNotFoundException>(() => WithSteamSources(XAchievementsUtils.GetSteamAchievementsLocalizations));
            Assert.Throws<XException>(() => WithSteamSources(XAchievementsUtils.GetSteamAchievementsLocalizations, "a.vdf", "b.vdf"));
        }

        [Fact]
        public void LocaleLookupTriesExactTermThenTermPatternThenLongTagThenShortTag()
        {
            // Find returns the first term of the matched locale, or null when nothing matches.
            ISystemLocales locales = LoadResources().m_SystemLocales;
            string Find(string value) => locales.TryGetLocaleMappingByString(value, out var match) ? match.Terms[0] : null;

            // Surrounding spaces and letter case do not stop an exact term match.
            Assert.Equal("english", Find(" English "));
            Assert.Equal("german", Find("deutsch (DE)"));
            // "german en" resolves to german even though it contains the tag en, so the term match
            // wins over the tag.
            Assert.Equal("german", Find("german en"));
            // Region-qualified tags such as fr-CA and es_MX still resolve to their language, with
            // an underscore accepted.
            Assert.Equal("french", Find("fr-CA"));
            Assert.Equal("spanish", Find("es_MX"));
            Assert.Equal("spanish", Find("Spanish es"));
            // latam matches no term or tag, which is why the Steam test drops its strings.
            Assert.Null(Find("latam"));
        }

        /// <summary>
        /// Writes a zip whose entries each contain their own name as text. Called with no names, it
        /// makes an empty archive.
        /// </summary>
        private static void Zip(string path, params string[] files)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var name in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
        }

        /// <summary>
        /// Builds localized strings for the Partner Center tests. A null language sets
        /// HasGDKLanguagePair to false, the name doubles as the locale term, and descriptions are
        /// the name plus " unlocked" or " locked".
        /// </summary>
        private static XLocalizedAchievement Strings(params (GameConfigLanguages? Language, string Name)[] strings) => new XLocalizedAchievement
        {
            LocalizedStrings = strings.Select(s => new XAchievementStrings
            {
                Locale = new XSystemLocale { HasGDKLanguagePair = s.Language != null, GDKLanguagePair = s.Language ?? default, Terms = new[] { s.Name } },
                Name = s.Name, UnlockDescription = s.Name + " unlocked", LockedDescription = s.Name + " locked",
            }).ToArray()
        };

        /// <summary>The round trip an editor tool makes over the newest export in the folder.</summary>
        private static (XLocalizedPartnerCenterAchievement[] Existing, string Output) UpdateExport(string dir, params (IAchievement Achievement, ILocalizedAchievement Strings)[] achievements)
        {
            // The steps run in the editor tool's order: locate the newest export, unzip it, load
            // both XML files, then read the achievements already there.
            var source = LocatePartnerCenterZip(new DirectoryInfo(dir));
            var unzipped = UnzipPartnerCenterArchive(source, out var temp);
            var achievementsXml = LoadPartnerCenterAchievementsXml(unzipped, out var achievementsDoc, out var achievementsRoot, out var achNS);
            var localizationXml = LoadPartnerCenterLocalizationXml(unzipped, out var localizationDoc, out var localizationRoot, out var locNS);
            var existing = ReadPartnerCenterAchievements(achievementsRoot, localizationRoot);
            var localized = new XLocalizedAchievements { Achievements = achievements.Select(a => a.Strings).ToArray() };

            foreach (var (achievement, strings) in achievements)
            {
                // Existing entries are matched on the numeric Xbox id, so XboxAchievementID must
                // parse as an int.
                var id = int.Parse(achievement.XboxAchievementID);
                var match = existing.FirstOrDefault(e => e.PartnerCenterAchievement.AchievementId == id);
                var guid = Guid.NewGuid();
                // A new achievement element is added only when the export has no entry with this
                // id. Localized strings are updated in both cases, with match passed as null for
                // new ones.
                if (match == null) achievementsRoot.Add(CreatePartnerCenterAchievementXml(achNS, achievement, guid, id));
                UpdateLocalizedStringsXml(locNS, localized, strings, localizationRoot, guid, PLACEHOLDER_DESCRIPTION, match);
            }

            FinalizePartnerCenterDataXml(achievementsDoc, achievementsXml, localizationDoc, localizationXml);
            // The output is named after the source with "_updated" appended.
            // LocatePartnerCenterZip skips such files, so later runs still pick the original
            // export.
            var output = new FileInfo(Path.Combine(dir, Path.GetFileNameWithoutExtension(source.Name) + "_updated.zip"));
            CreateTemporaryHiddenFolder(output, temp, unzipped);
            CreateUpdatedPartnerCenterZipFile(temp, output.FullName);
            return (existing, output.FullName);
        }

        [Fact]
        public void PartnerCenterExportGetsAchievementsAddedAndUpdated()
        {
            // Per the settings test, achievements[0] has Xbox id 1 and gamerscore 10, and
            // achievements[2] has Xbox id 3.
            var achievements = LoadResources().m_Achievements.GetData().Data;
            var first = PlayerFixture.NewFolder();
            Zip(Path.Combine(first, "export.zip"), "readme.txt");
            // The first export holds only readme.txt, so nothing exists yet and achievement 1 is
            // created.
            var (none, firstOutput) = UpdateExport(first, (achievements[0], Strings((GameConfigLanguages.default_, "First Steps"))));
            Assert.Empty(none);

            var second = PlayerFixture.NewFolder();
            // The first output becomes the input of a second run, so achievement 1 now exists and
            // is updated rather than added.
            File.Copy(firstOutput, Path.Combine(second, "export.zip"));
            var (existing, output) = UpdateExport(second,
                (achievements[0], Strings((GameConfigLanguages.default_, "First Steps!"), (GameConfigLanguages.de_DE, "Erste Schritte"), (null, "Skipped"))),
                (achievements[2], null));
            var read = Assert.Single(existing);
            // existing reflects the first run: the old name, its unlock text, gamerscore 10 taken
            // from the resources, and id 1.
            Assert.Equal(("First Steps", "First Steps unlocked", 10, 1), (read.AchievementName, read.UnlockedDescription, read.PartnerCenterAchievement.Rewards_Gamerscore, read.PartnerCenterAchievement.AchievementId));

            using var zip = ZipFile.OpenRead(output);
            // The rebuilt archive holds only the two XML files. The readme from the first export
            // is not carried over.
            Assert.Equal(new[] { "achievements2017.xml", "localization.xml" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            XElement Root(string name) { using var stream = zip.GetEntry(name).Open(); return XDocument.Load(stream).Root; }
            var localization = Root("localization.xml");
            var result = ReadPartnerCenterAchievements(Root("achievements2017.xml"), localization);
            // Id 1 gets the new name and locked text, and id 3 gets PLACEHOLDER_DESCRIPTION as its
            // locked description. Id 3's name is left out of the comparison.
            Assert.Equal(new[] { (1, "First Steps!", "First Steps! locked"), (3, null, PLACEHOLDER_DESCRIPTION) },
                result.Select(r => (r.PartnerCenterAchievement.AchievementId, r.PartnerCenterAchievement.AchievementId == 3 ? null : r.AchievementName, r.LockedDescription)));
            var name = FindLocalizedStringElement(localization, id => id == result[0].PartnerCenterAchievement.AchievementNameId);
            // The default_ language is written as en-US and de-DE is kept. The "Skipped" entry
            // with no GDK language pair is written under no locale.
            Assert.Equal(new[] { "en-US:First Steps!", "de-DE:Erste Schritte" }, name.Elements().Select(v => v.Attribute("locale").Value + ":" + v.Value));
        }

        [Fact]
        public void PartnerCenterZipIsTheNewestExportAndAchievementsMustBeComplete()
        {
            // A missing folder raises DirectoryNotFoundException. A folder holding only "_updated"
            // zips raises FileNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => LocatePartnerCenterZip(new DirectoryInfo(Path.Combine(PlayerFixture.NewFolder(), "missing"))));
            var dir = PlayerFixture.NewFolder();
            Zip(Path.Combine(dir, "a_updated.zip"));
            Assert.Throws<FileNotFoundException>(() => LocatePartnerCenterZip(new DirectoryInfo(dir)));
            foreach (var name in new[] { "a.zip", "b.zip", "b_updated.zip" })
            {
                // The pause gives each zip a later timestamp, so "newest" is well defined.
                Thread.Sleep(50);
                Zip(Path.Combine(dir, name));
            }
            // b_updated.zip was written last, yet b.zip is chosen because updated outputs are
            // skipped.
            Assert.Equal("b.zip", LocatePartnerCenterZip(new DirectoryInfo(dir)).Name);

            // XML made from a bare achievement with gamerscore 5 and id 4 still parses back with
            // its gamerscore.
            var incomplete = CreatePartnerCenterAchievementXml(XNamespace.None, new XAchievement { Gamerscore = 5 }, Guid.NewGuid(), 4);
            Assert.Equal(5, XPartnerCenterAchievement.FromXML(incomplete).Rewards_Gamerscore);
            incomplete.Elements().First(e => e.Name.LocalName == "IconImageId").Remove();
            // Once IconImageId is removed, FromXML throws an XException.
            Assert.Throws<XException>(() => XPartnerCenterAchievement.FromXML(incomplete));
        }

        [Fact]
        public void SettingsAssetsGiveTheirData()
        {
            // The expected values below come from the resources asset shipped with the tests.
            var resources = LoadResources();
            var data = resources.GetData();
            Assert.Same(resources.m_BuildSettings, data.BuildSettings);

            var locales = resources.m_SystemLocales.GetData();
            Assert.Equal(new[] { "en", "de", "fr", "es" }, locales.Data.Select(l => l.ShortIETFTag));
            Assert.Equal((GameConfigLanguages.default_, "en-GB", XSystemLanguage.English), (locales.Default.GDKLanguagePair, locales.Default.LongIETFTagAlternative, locales.Default.SystemLanguage));
            Assert.Equal(new[] { "ACH_FIRST_STEPS:1:10", "ACH_MONSTER_HUNTER:2:20", "ACH_CHAMPION:3:50" },
                resources.m_Achievements.GetData().Data.Select(a => $"{a.SteamID}:{a.XboxAchievementID}:{a.Gamerscore}"));

            // Set before GetData so the assertion shows that GetData reports the asset's current
            // field value.
            resources.m_RuntimeSettings.SyncOnDemand = true;
            var runtime = resources.m_RuntimeSettings.GetData();
            Assert.Equal((true, true, XSceneLoadingStrategy.AutoSyncLoading, LogType.Warning), (runtime.AllowOverlay, runtime.SyncOnDemand, runtime.SceneLoadingStrategy, runtime.MinimumLogLevelForUnityLogs));
            var live = resources.m_XboxLiveSettings.GetData();
            Assert.Equal(("6B3A4C2D", XGamertagStyle.UniqueModern, true), (live.TitleId, live.GamertagStyle, live.LoadUsersAvoidList));
            var multiplayer = resources.m_MultiplayerSettings.GetData();
            Assert.Equal(("GameSession", 0.1f, true), (multiplayer.MPMSessionTemplate, multiplayer.MultiplayerBurstDelay, multiplayer.AutoLoadSessionsOnJoinRequest));
            Assert.Equal("WinGDKExample.exe", resources.m_BuildSettings.GetData().GameExecutableName);
        }

        [Fact]
        public void UtilitiesConvertCaseTruncateSerializeAndGiveVersions()
        {
            // Capital runs stay together ("HTTP") and a digit is split off as its own word:
            // "MyHTTPServer2" becomes "My HTTP Server 2".
            Assert.Equal("My HTTP Server 2", XUtils.SanitizePascalCaseToNormalText("MyHTTPServer2"));
            Assert.Equal("HelloBigWorld", XUtils.SanitizeNormalToPascalCase("hello big-world"));
            Assert.Equal("myHTTPServer", XUtils.SanitizeNormalToCamelCase("my HTTP server"));
            // A leading capital run is lowered as a whole, except its last letter when a word
            // follows: "HTTPServer" becomes "httpServer", while "ABC" becomes "abc".
            Assert.Equal(("httpServer", "abc"), (XUtils.SanitizePascalToCamelCase("HTTPServer"), XUtils.SanitizePascalToCamelCase("ABC")));
            Assert.Equal("Name", XUtils.SanitizeCamelToPascalCase("name"));
            // Truncate cuts to the length, leaves shorter strings alone and passes null through.
            Assert.Equal(("abc", "ab", (string)null), ("abcdef".Truncate(3), "ab".Truncate(3), ((string)null).Truncate(3)));
            Assert.Equal("{\"a\":1}", new { a = 1 }.TryJsonSerialize());

            var build = new XBuildSettings { Release = 2, Submission = 1, QARound = 5, BuildNumber = 7 };
            // The release version joins Release, Submission, QARound and BuildNumber with dots.
            Assert.Equal("2.1.5.7", build.GetReleaseVersion());
            // With no PackageVersion, the store version is today's year and month, then the day
            // followed by the two-digit build number (7 gives "07"), then 0.
            Assert.Equal($"{DateTime.Now.Year}.{DateTime.Now.Month}.{DateTime.Now.Day}07.0", build.GetStoreVersion());
        }

        [Fact]
        public void StoreVersionIsCheckedAndSerializingFailureIsAPlaceholder()
        {
            // An explicit PackageVersion takes precedence over BuildNumber.
            Assert.Equal("1.2.3.0", new XBuildSettings { PackageVersion = "1.2.3.0", BuildNumber = 100 }.GetStoreVersion());
            // Rejected: a last part other than 0, only three parts, and a part as large as 70000.
            foreach (var bad in new[] { "1.2.3.4", "1.2.0", "70000.1.1.0" })
                Assert.Throws<InvalidDataException>(() => new XBuildSettings { PackageVersion = bad }.GetStoreVersion());
            // A build number of 100 does not fit the two digits after the day, so it is rejected.
            Assert.Throws<InvalidDataException>(() => new XBuildSettings { BuildNumber = 100 }.GetStoreVersion());

            // A dictionary containing itself cannot be serialized. TryJsonSerialize returns text
            // starting with "< Error" instead of throwing.
            var loop = new Dictionary<string, object>();
            loop["self"] = loop;
            Assert.StartsWith("< Error", loop.TryJsonSerialize());
        }

        [Fact]
        public void LockWithAutoReleaseFreesItselfAndAPlainOneStays()
        {
            // The auto-releasing lock is constructed with (true, 1). Locking it twice is allowed.
            var auto = new XLock(true, 1);
            var plain = new XLock();
            auto.Lock();
            auto.Lock();
            plain.Lock();
            var clock = Stopwatch.StartNew();
            while (auto.Locked && clock.ElapsedMilliseconds < 5000) Thread.Sleep(20);

            Assert.False(auto.Locked);
            // The wait of at least 800 ms shows the auto lock stayed held for roughly a second
            // before freeing itself.
            Assert.InRange(clock.ElapsedMilliseconds, 800, 5000);
            // The plain lock never frees itself and stays locked until Unlock is called.
            Assert.True(plain.Locked);
            plain.Unlock();
            Assert.False(plain.Locked);
        }

        [Fact]
        public void StatisticsEventDataIsJsonWithNamePropertiesAndMeasurements()
        {
            // Dimensions accepts name/value pairs and JProperty objects and supports Remove.
            var data = new XStatisticsEventData("PlayerProgress");
            data.Dimensions.Add("Score", 5);
            data.Dimensions.Add(new JProperty("Drop", true));
            data.Dimensions.Remove("Drop");
            // Measurements is filled from a JSON string.
            data.Measurements.Set("{\"Time\": 1.5}");
            // Adding a name that already exists throws ArgumentException.
            Assert.Throws<ArgumentException>(() => data.Dimensions.Add("Score", 6));

            // The serialized form has name, properties (the dimensions) and measurements, compared
            // structurally so key order does not matter.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"name\":\"PlayerProgress\",\"properties\":{\"Score\":5},\"measurements\":{\"Time\":1.5}}"), JObject.Parse(data.ToString())));
        }
    }

    /// <summary>Tools whose only output is the console, which XConsole echoes once the platform is up.</summary>
    [Collection("Player")]
    public sealed class ToolConsoleTests
    {
        /// <summary>
        /// XConsole echoes tool output to the Unity log only once the platform is up, so a booted
        /// player is required.
        /// </summary>
        public ToolConsoleTests(PlayerFixture player) { Assert.True(player.Booted); }

        /// <summary>
        /// Collects every log message containing marker that is raised while action runs. The hook
        /// is removed in finally, even when action throws.
        /// </summary>
        private static List<string> Messages(string marker, Action action)
        {
            var messages = new List<string>();
            Application.LogCallback hook = (message, _, _) => { if (message.Contains(marker)) messages.Add(message); };
            Application.logMessageReceived += hook;
            try { action(); }
            finally { Application.logMessageReceived -= hook; }
            return messages;
        }

        [Fact]
        public void ValidationCountsEveryLocalizationProblem()
        {
            // Two valid locales, english as default_ and german as de-DE.
            var en = new XSystemLocale { HasGDKLanguagePair = true, GDKLanguagePair = GameConfigLanguages.default_, Terms = new[] { "english" } };
            var de = new XSystemLocale { HasGDKLanguagePair = true, GDKLanguagePair = GameConfigLanguages.de_DE, Terms = new[] { "german" } };
            XAchievementStrings S(ISystemLocale locale, string name, string description = "d") =>
                new XAchievementStrings { Locale = locale, Name = name, LockedDescription = description, UnlockDescription = description };
            var map = new Dictionary<string, XLocalizedAchievement>
            {
                ["A"] = new XLocalizedAchievement { InternalAchievementId = "A", XboxAchievementId = "1", LocalizedStrings = new[] { S(en, "Fine"), S(de, "Gut") } },
                // fewer locales, duplicate Xbox id, no English, name over 44 characters, '&'
                ["B"] = new XLocalizedAchievement { InternalAchievementId = "B", XboxAchievementId = "2", LocalizedStrings = new[] { S(de, new string('x', 45) + "&") } },
                // duplicate Xbox id, both descriptions over 100 characters, a blank name
                ["C"] = new XLocalizedAchievement { InternalAchievementId = "C", XboxAchievementId = "2", LocalizedStrings = new[] { S(en, "C", new string('d', 101)), S(de, " ") } },
            };

            var messages = Messages("Post-Validation", () => XAchievementsUtils.ValidateAchievementLocalizations(map));
            // Nine issues in total. B has five: fewer locales, a duplicate Xbox id, no English, a
            // name over 44 characters and an '&'. C has four: the duplicate id, two descriptions
            // over 100 characters and a blank name.
            Assert.Contains("Post-Validation yielded 9 issue(s).", messages.Last());
            // Each issue is logged as its own marker message, plus one summary line at the end.
            Assert.Equal(9, messages.Count - 1);
        }

        [Fact]
        public void RuntimeSettingsWarnAboutTheKeyAndVectorOnlyWhenEncrypting()
        {
            var settings = ScriptableObject.CreateInstance<XRuntimeSettingsSO>();
            // Sets the three encryption fields, runs OnValidate, and keeps each failure message
            // after the "::" and the character that follows it.
            string[] Validate(bool encrypt, int keyLength, string vector)
            {
                (settings.EncryptContent, settings.EncryptionKey, settings.InitializationVector) = (encrypt, new string('k', keyLength), vector);
                return Messages("Validation Failure", settings.OnValidate).Select(m => m.Substring(m.IndexOf("::", StringComparison.Ordinal) + 3)).ToArray();
            }

            // With encryption off, even an empty key and vector produce no warnings.
            Assert.Empty(Validate(false, 0, ""));
            // A 32-character key and a 16-digit vector pass.
            Assert.Empty(Validate(true, 32, "1234567890123456"));
            Assert.Equal(new[] { "Encryption Key is empty", "Initialization Vector is empty" }, Validate(true, 0, "").Select(m => m.Split(',')[0]));
            // A 10-character key and a 3-character vector both fail on length.
            Assert.Equal(new[] { "Encryption Key length is invalid", "Initialization Vector length is invalid" }, Validate(true, 10, "123").Select(m => m.Split('.')[0]));
            // A 24-character key is accepted. A 16-letter vector has the right length but is not a
            // number.
            Assert.Equal(new[] { "Initialization Vector is not a valid number." }, Validate(true, 24, "abcdefghijklmnop"));
        }
    }
}
