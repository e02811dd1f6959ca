/*
 * Finds installed games across Steam, Epic, LaunchBox, Xbox and shortcut folders, then reconciles
 * them with the saved library. Scan runs each configured source through Read, and every source
 * adds Game objects to the one shared ScanResult. Read records whether the source finished and how
 * many games it added. A bad manifest or file usually becomes a message and is skipped, while an
 * exception outside those per-file handlers fails the whole source. Merge then matches scanned
 * games to library games by Id: it updates known games, marks a game missing only when its source
 * finished, and appends new games.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace VellaRen
{
    public static class Scanner
    {
        /// <summary>
        /// Returns the first match, or "" when the key is absent, so a manifest without an appid
        /// still yields a Game with Id "steam:".
        /// </summary>
        public static string VdfValue(string text, string key)
        {
            return VdfValues(text, key).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Every value of a "key" "value" pair on one line, keys compared without regard to case,
        /// with \" and \\ unescaped.
        /// </summary>
        static IEnumerable<string> VdfValues(string text, string key)
        {
            // Only spaces or tabs may sit between the quoted key and value, so the pair must be on
            // one line; the value group accepts escaped characters or anything but a quote or
            // backslash. For the raw text "path" "D:\\Games", the capture D:\\Games unescapes to
            // D:\Games.
            foreach (Match m in Regex.Matches(text ?? "", "\"" + Regex.Escape(key) + "\"[ \\t]+\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase))
                yield return Regex.Replace(m.Groups[1].Value, "\\\\([\"\\\\])", "$1");
        }

        /// <summary>
        /// Each *.item file is read as JSON; any exception while reading one manifest becomes a
        /// message, so one broken file doesn't fail the Epic source.
        /// </summary>
        public static void Epic(string folder, ScanResult result)
        {
            foreach (var file in Directory.GetFiles(folder, "*.item"))
            {
                try
                {
                    var item = DirectStores.Object(Storage.Json().DeserializeObject(File.ReadAllText(file)));
                    string app = DirectStores.Value(item, "AppName") as string, space = DirectStores.Value(item, "CatalogNamespace") as string;
                    // true.Equals is true only for a boxed true, so a missing or non-bool value
                    // counts as complete without a cast exception; items whose CatalogNamespace is
                    // exactly "ue" are skipped too.
                    if (true.Equals(DirectStores.Value(item, "bIsIncompleteInstall")) || space == "ue") continue;
                    result.Add(new Game
                    {
                        Id = "epic:" + app, StoreId = app, Source = "Epic", Platform = "PC",
                        Title = DirectStores.Value(item, "DisplayName") as string,
                        ContentPath = DirectStores.Value(item, "InstallLocation") as string,
                        Target = DirectStores.EpicTarget(space, DirectStores.Value(item, "CatalogItemId") as string, app)
                    });
                }
                catch (Exception ex) { result.Messages.Add("Skipped the Epic manifest " + Path.GetFileName(file) + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// DTDs are prohibited so an imported file can never pull in other files or entities.
        /// </summary>
        static XDocument ReadXml(string path)
        {
            // XDocument.Load reads the whole document before the using block disposes the reader.
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return XDocument.Load(reader);
        }

        static bool Flag(XElement element, string name)
        {
            // A missing element casts to null and counts as false; "True" or "TRUE" count as true.
            return string.Equals((string)element.Element(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// All files are read first and their elements pooled, so a game can refer to an emulator
        /// defined in another file. A missing Data\Platforms folder throws from GetFiles outside
        /// the per-file try, which fails the whole LaunchBox source.
        /// </summary>
        public static void LaunchBox(string root, ScanResult result)
        {
            var emulators = new List<XElement>();
            var platforms = new List<XElement>();
            var games = new List<XElement>();
            var additional = new List<XElement>();
            var emulatorFile = Path.Combine(root, "Data", "Emulators.xml");
            var files = Directory.GetFiles(Path.Combine(root, "Data", "Platforms"), "*.xml").ToList();
            // Emulators.xml goes first, so for a duplicated emulator ID the FirstOrDefault lookups
            // below pick its entry.
            if (File.Exists(emulatorFile)) files.Insert(0, emulatorFile);
            foreach (var file in files)
            {
                try
                {
                    var xml = ReadXml(file).Root;
                    emulators.AddRange(xml.Elements("Emulator")); platforms.AddRange(xml.Elements("EmulatorPlatform"));
                    games.AddRange(xml.Elements("Game")); additional.AddRange(xml.Elements("AdditionalApplication"));
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only XML, IO and access errors are skipped per file; any other exception
                    // propagates and Read marks LaunchBox as failed.
                    result.Messages.Add("Skipped the LaunchBox file " + Path.GetFileName(file) + ": " + ex.Message);
                }
            }
            foreach (var element in games)
            {
                string id = (string)element.Element("ID"), platform = (string)element.Element("Platform");
                // ApplicationPath is taken relative to the LaunchBox root: "Games\a.iso" under
                // C:\LaunchBox gives C:\LaunchBox\Games\a.iso, an absolute path is kept as is, and
                // a missing one leaves just the root.
                string path = Path.Combine(root, (string)element.Element("ApplicationPath") ?? "");
                var game = new Game { Id = "launchbox:" + id, Source = "LaunchBox", Title = (string)element.Element("Title"), Platform = platform, LaunchBoxRoot = root, Target = path };
                var emulatorId = (string)element.Element("Emulator");
                // A game with no Emulator element, or one naming an unknown ID, keeps its own path
                // as the target and runs directly.
                var emulator = string.IsNullOrEmpty(emulatorId) ? null : emulators.FirstOrDefault(e => (string)e.Element("ID") == emulatorId);
                if (emulator != null)
                {
                    game.Target = Path.Combine(root, (string)emulator.Element("ApplicationPath") ?? "");
                    game.WorkingDirectory = Path.GetDirectoryName(game.Target);
                    // A platform row applies only when it matches both this emulator and this
                    // game's platform.
                    var platformLine = platforms.FirstOrDefault(p => (string)p.Element("Emulator") == emulatorId && (string)p.Element("Platform") == platform);
                    // The game's own command line wins when its flag is set, then the platform
                    // row's, then the emulator's default.
                    string commandLine = Flag(element, "UseCustomCommandLineParameters") ? (string)element.Element("CommandLine")
                        : platformLine != null ? (string)platformLine.Element("CommandLine") : (string)emulator.Element("CommandLine");
                    // Also sets the game's ContentPath to the ROM unless the command line has
                    // %noromfile%.
                    game.Arguments = EmulatorArguments(commandLine, path, emulator, ref game);
                    // A non-blank AutoHotkeyScript on the emulator means the game has to go
                    // through LaunchBox.
                    game.NeedsLaunchBox = !string.IsNullOrWhiteSpace((string)emulator.Element("AutoHotkeyScript"));
                }
                // Scripts and additional applications are LaunchBox's to run, never Rally's.
                if (additional.Any(a => (string)a.Element("GameID") == id && (Flag(a, "AutoRunBefore") || Flag(a, "AutoRunAfter")))) game.NeedsLaunchBox = true;
                result.Add(game);
            }
        }

        /// <summary>
        /// The ROM becomes the game's ContentPath, so Launch.Plan reports a missing ROM; with
        /// %noromfile% no ROM is passed and none is recorded.
        /// </summary>
        public static string EmulatorArguments(string commandLine, string rom, XElement emulator, ref Game game)
        {
            commandLine = commandLine ?? "";
            // Returns before ContentPath is set, so such a game records no ROM; "-boot
            // %noromfile%" becomes "-boot".
            if (commandLine.Contains("%noromfile%")) return commandLine.Replace("%noromfile%", "").Trim();
            game.ContentPath = rom;
            // With FileNameWithoutExtensionAndPath, C:\roms\mario.sfc is passed as mario.
            string value = Flag(emulator, "FileNameWithoutExtensionAndPath") ? Path.GetFileNameWithoutExtension(rom) : rom;
            string argument = Flag(emulator, "NoQuotes") ? value : Launch.Quote(value);
            // The quoted placeholder is checked first and replaced whole with a quoted value,
            // whatever NoQuotes says, so the command line never ends up with doubled quotes around
            // the ROM.
            if (commandLine.Contains("\"%romfile%\"")) return commandLine.Replace("\"%romfile%\"", Launch.Quote(value));
            if (commandLine.Contains("%romfile%")) return commandLine.Replace("%romfile%", argument);
            // Without a placeholder the ROM is appended; an empty command line yields just the
            // argument.
            return (commandLine + " " + argument).Trim();
        }

        public static ScanResult Scan(Settings settings)
        {
            var result = new ScanResult();
            // Configured roots plus the account's Steam root, with empty ones dropped and
            // duplicates removed ignoring case.
            var steamRoots = settings.SteamRoots.Concat(new[] { Accounts.SteamRoot(settings) }).Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Sources run in this fixed order, which is also the order their games appear in the
            // result.
            if (steamRoots.Count > 0) Read(result, "Steam", () => Steam(steamRoots, settings.IncludeSteamTools, result));
            if (!string.IsNullOrEmpty(settings.EpicManifestFolder)) Read(result, "Epic", () => Epic(settings.EpicManifestFolder, result));
            if (!string.IsNullOrEmpty(settings.LaunchBoxFolder)) Read(result, "LaunchBox", () => LaunchBox(settings.LaunchBoxFolder, result));
            if (settings.XboxRoots.Count > 0) Read(result, "Xbox", () => Xbox(settings.XboxRoots, result));
            if (settings.ShortcutFolders.Count > 0) Read(result, "Other", () => Shortcuts(settings.ShortcutFolders, result));
            return result;
        }

        /// <summary>
        /// A source counts as successful only when it was read to the end; a failed one keeps its
        /// games in Merge.
        /// </summary>
        static void Read(ScanResult result, string source, Action read)
        {
            // The count is taken before reading, so the message reports only this source's
            // additions, e.g. 3 before and 5 after gives "2 games found."
            int before = result.Games.Count;
            try
            {
                read();
                // On an exception the source is never added here, though any games it added before
                // failing stay in result.Games; Merge then won't mark that source's games missing.
                result.SuccessfulSources.Add(source);
                int found = result.Games.Count - before;
                result.Messages.Add(source + ": " + found + (found == 1 ? " game" : " games") + " found.");
            }
            catch (Exception ex) { result.Messages.Add(source + " couldn't be read: " + ex.Message); }
        }

        static void Steam(List<string> roots, bool includeTools, ScanResult result)
        {
            var libraries = new List<string>();
            foreach (var root in roots)
            {
                libraries.Add(root);
                var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                // Each root counts as a library itself, and every "path" value in
                // libraryfolders.vdf adds another one.
                if (File.Exists(folders)) libraries.AddRange(VdfValues(File.ReadAllText(folders), "path"));
            }
            foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var apps = Path.Combine(library, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (var manifest in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    try
                    {
                        var text = File.ReadAllText(manifest);
                        string id = VdfValue(text, "appid"), name = VdfValue(text, "name");
                        // Unless tools are included, app 228980 and names starting with
                        // Steamworks, Steam Linux Runtime, Proton or SteamVR, or ending in
                        // Redistributable(s), are skipped. \b means "Proton 8.0" is skipped but
                        // "Protonauts" is kept.
                        if (!includeTools && (id == "228980" || Regex.IsMatch(name, @"^(Steamworks|Steam Linux Runtime|Proton\b|SteamVR\b)|Redistributables?$", RegexOptions.IgnoreCase))) continue;
                        result.Add(new Game
                        {
                            Id = "steam:" + id, StoreId = id, Source = "Steam", Platform = "PC", Title = name,
                            Target = "steam://rungameid/" + id, ContentPath = Path.Combine(apps, "common", VdfValue(text, "installdir"))
                        });
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Only IO and access errors skip a manifest; any other exception fails the
                        // whole Steam source.
                        result.Messages.Add("Skipped the Steam manifest " + Path.GetFileName(manifest) + ": " + ex.Message);
                    }
                }
            }
        }

        static void Xbox(List<string> roots, ScanResult result)
        {
            // Only direct subfolders of each root are checked, and a missing root throws from
            // GetDirectories and fails the Xbox source.
            foreach (var folder in roots.SelectMany(Directory.GetDirectories))
            {
                var config = Path.Combine(folder, "Content", "MicrosoftGame.config");
                if (!File.Exists(config)) continue;
                try
                {
                    var xml = ReadXml(config);
                    // First throws InvalidOperationException when Identity or Executable is
                    // absent, which the filter below turns into a skipped game; matching on
                    // LocalName ignores XML namespaces.
                    var identity = xml.Descendants().First(e => e.Name.LocalName == "Identity");
                    var executable = xml.Descendants().First(e => e.Name.LocalName == "Executable");
                    var visuals = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "ShellVisuals");
                    // The family name is the identity name, an underscore and the 13-character
                    // publisher id from PublisherId.
                    string family = (string)identity.Attribute("Name") + "_" + PublisherId((string)identity.Attribute("Publisher"));
                    result.Add(new Game
                    {
                        Id = "xbox:" + family, Source = "Xbox", Platform = "PC",
                        Title = (visuals == null ? null : (string)visuals.Attribute("DefaultDisplayName")) ?? Path.GetFileName(folder),
                        Target = @"shell:AppsFolder\" + family + "!" + (string)executable.Attribute("Id"),
                        ContentPath = Path.Combine(folder, "Content")
                    });
                }
                catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException || ex is IOException)
                {
                    result.Messages.Add("Skipped the Xbox game " + Path.GetFileName(folder) + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The publisher id of a package family name: the first 8 bytes of the SHA-256 of the
        /// UTF-16LE publisher, as 13 base-32 characters (64 bits and one zero bit).
        /// </summary>
        static string PublisherId(string publisher)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher ?? ""));
            // The first hash byte becomes the most significant of the 64 bits.
            ulong bits = hash.Take(8).Aggregate(0UL, (value, b) => value << 8 | b);
            var id = new StringBuilder();
            // Shifts 59, 54, ..., 4 take twelve 5-bit groups from the top; the last step, -1,
            // shifts left once, so the final character holds the low 4 bits followed by a zero
            // bit, 13 characters in all.
            for (int shift = 59; shift >= -1; shift -= 5)
                id.Append("0123456789abcdefghjkmnpqrstvwxyz"[(int)((shift >= 0 ? bits >> shift : bits << 1) & 31)]);
            return id.ToString();
        }

        static void Shortcuts(List<string> folders, ScanResult result)
        {
            // Only files directly in each folder are taken, matched on .lnk or .url ignoring case;
            // the Id includes the full path, so a renamed or moved shortcut shows up as a new
            // game.
            foreach (var file in folders.SelectMany(Directory.GetFiles).Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".url", StringComparison.OrdinalIgnoreCase)))
                result.Add(new Game { Id = "shortcut:" + file, Source = "Other", Platform = "PC", Title = Path.GetFileNameWithoutExtension(file), Target = file });
        }

        /// <summary>
        /// Library games keep their order and are changed in place; scanned games with unknown Ids
        /// follow them.
        /// </summary>
        public static List<Game> Merge(Library library, ScanResult result)
        {
            var merged = new List<Game>();
            foreach (var game in library.Games)
            {
                // Matching is by Id alone, and the first scanned game with that Id is used.
                var found = result.Games.FirstOrDefault(g => g.Id == game.Id);
                // Hidden and manual games keep their data; the user restores or edits them.
                if (game.Manual || library.HiddenIds.Contains(game.Id)) { }
                else if (found != null)
                {
                    // With CustomLaunch the user's title and launch settings are kept; the store
                    // details below are refreshed either way.
                    if (!game.CustomLaunch)
                    {
                        game.Title = found.Title; game.Target = found.Target;
                        game.Arguments = found.Arguments; game.WorkingDirectory = found.WorkingDirectory;
                    }
                    game.Source = found.Source; game.Platform = found.Platform; game.ContentPath = found.ContentPath;
                    game.LaunchBoxRoot = found.LaunchBoxRoot; game.NeedsLaunchBox = found.NeedsLaunchBox;
                    // A null StoreId in the scan never erases a known one.
                    if (found.StoreId != null) game.StoreId = found.StoreId;
                    game.Missing = false; game.LocalDetected = true;
                }
                else if (result.SuccessfulSources.Contains(game.Source ?? "")) game.Missing = true;
                merged.Add(game);
            }
            // New games are those whose Id isn't in the library at all, including hidden ones, so
            // a hidden game isn't added again.
            foreach (var game in result.Games.Where(g => !library.Games.Any(known => known.Id == g.Id)))
            {
                game.LocalDetected = true;
                merged.Add(game);
            }
            return merged;
        }
    }
}
