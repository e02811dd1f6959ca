/*
 * Defines the saved library (games, settings and a version number) and reads and writes it as
 * library.json with JavaScriptSerializer. Storage.Load returns an empty Library when no file
 * exists, and throws for a file whose version is not 1 or that lacks games or settings.
 * Storage.Save writes to a temporary file first and then swaps it in. Game properties marked
 * ScriptIgnore are worked out from stored fields and are never written out. ScanResult gathers
 * games, messages and source names from a scan, dropping games with a blank Id or Title and any Id
 * already added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace VellaRen
{
    public sealed class Game
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Source { get; set; }
        public string Platform { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string ContentPath { get; set; }
        public string Artwork { get; set; }
        public string Notes { get; set; }
        public string LaunchBoxRoot { get; set; }
        public bool NeedsLaunchBox { get; set; }
        public bool Favorite { get; set; }
        public bool Manual { get; set; }
        public bool CustomLaunch { get; set; }
        public bool Missing { get; set; }
        public bool Owned { get; set; }
        public string StoreId { get; set; }
        public string ConnectorId { get; set; }
        public bool LocalDetected { get; set; }
        public List<string> AccountIds { get; set; }
        /// <summary>
        /// Null until the game is first played; an unset date would not come back from library.json
        /// as DateTime.MinValue.
        /// </summary>
        public DateTime? LastOpened { get; set; }
        /// <summary>
        /// ScriptIgnore keeps this flag out of library.json, so every loaded game starts
        /// unselected.
        /// </summary>
        [ScriptIgnore] public bool Selected { get; set; }
        /// <summary>
        /// Takes the title's first character in upper case, giving "?" for a blank title; "portal"
        /// gives "P", but " portal" gives a space.
        /// </summary>
        [ScriptIgnore] public string Initial { get { return string.IsNullOrWhiteSpace(Title) ? "?" : Title.Substring(0, 1).ToUpperInvariant(); } }
        /// <summary>
        /// Adds Platform only when it is set and not "PC": Source "LaunchBox" with Platform "SNES"
        /// gives "LaunchBox · SNES", while Platform "PC" gives just "LaunchBox".
        /// </summary>
        [ScriptIgnore] public string Badge { get { return Source + (string.IsNullOrEmpty(Platform) || Platform == "PC" ? "" : " · " + Platform); } }
        /// <summary>
        /// A missing manual entry whose Target fails Launch.IsUri reads "Path unavailable"; any
        /// other missing game reads "Not installed". A present game reads "Open in LaunchBox" or
        /// "Ready to launch" depending on NeedsLaunchBox.
        /// </summary>
        [ScriptIgnore] public string Availability { get { return Missing ? (Manual && !Launch.IsUri(Target) ? "Path unavailable" : "Not installed") : (NeedsLaunchBox ? "Open in LaunchBox" : "Ready to launch"); } }
        [ScriptIgnore] public string Accent
        {
            get
            {
                // Matching is exact and case-sensitive, so any other Source, including "steam",
                // gets the default colour.
                switch (Source)
                {
                    case "Steam": return "#B9B0CA";
                    case "Epic": return "#CAC6D2";
                    case "EA": return "#F0AEA7";
                    case "Xbox": return "#9DC8A4";
                    case "LaunchBox": return "#BDA2ED";
                    default: return "#CBB687";
                }
            }
        }
        [ScriptIgnore] public string FavoriteLabel { get { return Favorite ? "★ Favorited" : "☆ Favorite"; } }
    }
    public sealed class Settings
    {
        public List<string> SteamRoots { get; set; }
        public string EpicManifestFolder { get; set; }
        public string LaunchBoxFolder { get; set; }
        public List<string> XboxRoots { get; set; }
        public List<string> ShortcutFolders { get; set; }
        public bool IncludeSteamTools { get; set; }
        public bool AskBeforeLaunch { get; set; }
        public bool UseInAppSignIn { get; set; }
        public bool AutoCheckUpdates { get; set; }
        public DateTime LastUpdateCheckUtc { get; set; }
        public string AvailableUpdateVersion { get; set; }
        public List<string> LocalGameFolders { get; set; }
        public List<string> ExcludedLaunchFiles { get; set; }
        /// <summary>
        /// Apart from the Epic manifest folder, AskBeforeLaunch and AutoCheckUpdates, every setting
        /// starts empty, false or at its default value.
        /// </summary>
        public Settings()
        {
            SteamRoots = new List<string>(); XboxRoots = new List<string>(); ShortcutFolders = new List<string>();
            EpicManifestFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            LaunchBoxFolder = ""; AskBeforeLaunch = true; AutoCheckUpdates = true;
            LocalGameFolders = new List<string>(); ExcludedLaunchFiles = new List<string>();
        }
    }
    public sealed class Library
    {
        public int Version { get; set; }
        public Settings Settings { get; set; }
        public List<Game> Games { get; set; }
        public List<string> HiddenIds { get; set; }
        /// <summary>
        /// Version 1 is the only version that Load accepts.
        /// </summary>
        public Library() { Version = 1; Settings = new Settings(); Games = new List<Game>(); HiddenIds = new List<string>(); }
    }
    public static class Storage
    {
        public static JavaScriptSerializer Json()
        {
            // MaxJsonLength is raised to 64,000,000 characters so that large libraries still
            // serialize. A new serializer is built on each call.
            return new JavaScriptSerializer { MaxJsonLength = 64000000, RecursionLimit = 100 };
        }

        public static Library Load(string directory)
        {
            var path = Path.Combine(directory, "library.json");
            if (!File.Exists(path)) return new Library();
            var library = Json().Deserialize<Library>(File.ReadAllText(path));
            // A file that is missing is not an error, but a file that is malformed throws and is
            // left as it is. HiddenIds alone is repaired when absent.
            if (library == null || library.Version != 1 || library.Games == null || library.Settings == null)
                throw new InvalidDataException("This library file is invalid or from an unsupported version. Your existing file has been preserved.");
            if (library.HiddenIds == null) library.HiddenIds = new List<string>();
            return library;
        }

        public static void Save(Library lib, string directory)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "library.json");
            var tmp = path + ".tmp";
            // UTF8Encoding(false) writes the JSON without a byte order mark.
            File.WriteAllText(tmp, Json().Serialize(lib), new UTF8Encoding(false));
            // File.Replace swaps in the new file and keeps the previous one as library.json.bak.
            // On the first save there is nothing to replace, so the temporary file is moved into
            // place.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }
    }
    public sealed class ScanResult
    {
        public readonly List<Game> Games = new List<Game>();
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Source names are compared ignoring case, so "Steam" and "steam" count once.
        /// </summary>
        public readonly HashSet<string> SuccessfulSources = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first game added with a given Id wins. Ids are compared case-sensitively, and every
        /// add scans the whole list.
        /// </summary>
        public void Add(Game game) { if (!string.IsNullOrWhiteSpace(game.Id) && !string.IsNullOrWhiteSpace(game.Title) && !Games.Any(g => g.Id == game.Id)) Games.Add(game); }
    }
}
