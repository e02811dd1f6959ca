/*
 * Finds local game-store clients, reads and validates account and catalog data, and merges it into
 * the saved library. Steam is located from configured roots, the registry or the default install
 * folder; its profiles and signed-in user then come from the login file and registry values.
 * `CatalogSnapshot` is read from and written to catalog.json, then `Catalog.Apply` folds its
 * entries into `Library` games, which `Visible` filters for display. `DirectAccounts` keeps
 * per-account tokens protected for the current Windows user in accounts.json. `Brand` writes the
 * application's logo as PNG, ICO and SVG files.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VellaRen
{
    public sealed class SteamProfile
    {
        public string Id { get; set; }
        public string AccountName { get; set; }
        public string DisplayName { get; set; }
        public bool MostRecent { get; set; }

        public string Label
        {
            get
            {
                // With DisplayName "Ann" and AccountName "ann1" this gives "Ann  (ann1)", with two
                // spaces before the bracket. A blank name, or one equal to the account name, shows
                // the account name alone.
                return String.IsNullOrWhiteSpace(DisplayName) || DisplayName == AccountName
                    ? AccountName
                    : DisplayName + "  (" + AccountName + ")";
            }
        }

        public override string ToString() { return Label; }
    }

    public static class Accounts
    {
        public static bool IsStore(string source)
        {
            return source == "Steam" || source == "Epic" || source == "EA" || source == "Xbox";
        }

        /// <summary>
        /// Returns "" when the key or value is missing or the read throws, so callers only have to
        /// test for an empty string.
        /// </summary>
        static string Reg(string key, string value)
        {
            try { return Convert.ToString(Registry.GetValue(key, value, "")); }
            catch { return ""; }
        }

        public static string SteamRoot(Settings settings)
        {
            // Candidates are tried in order: configured roots first, then the per-user registry
            // path, the 32-bit machine install path and the default Program Files (x86) folder.
            // The first one whose folder holds steam.exe wins; if none does, the result is "",
            // which `SteamProfiles` treats as "no client".
            var candidates = new List<string>(settings.SteamRoots ?? new List<string>())
            {
                Reg("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath"),
                Reg("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")
            };
            return candidates.FirstOrDefault(p => !String.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, "steam.exe"))) ?? "";
        }

        public static List<SteamProfile> SteamProfiles(Settings settings)
        {
            var root = SteamRoot(settings);
            if (root == "") return new List<SteamProfile>();
            var file = Path.Combine(root, "config\\loginusers.vdf");
            // A missing or unreadable file gives an empty list instead of an exception.
            try { return File.Exists(file) ? ParseSteamProfiles(File.ReadAllText(file)) : new List<SteamProfile>(); }
            catch { return new List<SteamProfile>(); }
        }

        public static List<SteamProfile> ParseSteamProfiles(string text)
        {
            var found = new List<SteamProfile>();
            // Each match is a quoted 17-digit id followed by a brace block. The body may hold
            // quoted strings with escapes (which may contain braces) or other non-brace text, so a
            // block with nested braces does not match and is skipped.
            foreach (Match m in Regex.Matches(text, "\"(?<id>\\d{17})\"\\s*\\{(?<body>(?:\"(?:\\\\.|[^\"\\\\])*\"|[^{}])*)\\}"))
            {
                var body = m.Groups["body"].Value;
                var account = Scanner.VdfValue(body, "AccountName");
                // Entries without an account name are dropped; the persona name may be empty, and
                // MostRecent is true only for the exact value "1".
                if (String.IsNullOrWhiteSpace(account)) continue;
                found.Add(new SteamProfile
                {
                    Id = m.Groups["id"].Value,
                    AccountName = account,
                    DisplayName = Scanner.VdfValue(body, "PersonaName"),
                    MostRecent = Scanner.VdfValue(body, "MostRecent") == "1"
                });
            }
            return found;
        }

        public static string SteamIdFromActiveUser(object value)
        {
            try
            {
                long v = Convert.ToInt64(value);
                // A negative stored value is reread as its unsigned 32-bit pattern, so -1 becomes
                // 4294967295.
                if (v < 0) v = unchecked((uint)v);
                // Valid values run from 1 to uint.MaxValue and are added to a fixed 64-bit base.
                // For example, 5 gives 76561197960265733; 0 or anything out of range gives "".
                return v > 0 && v <= uint.MaxValue ? (76561197960265728L + v).ToString(CultureInfo.InvariantCulture) : "";
            }
            catch { return ""; }
        }

        public static string ActiveSteamId()
        {
            try
            {
                // The registry pid is trusted only if that process is still running and is named
                // steam; otherwise, or if any lookup throws, the result is "".
                int pid = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam\\ActiveProcess", "pid", 0));
                using (var p = Process.GetProcessById(pid))
                    if (p.HasExited || !p.ProcessName.Equals("steam", StringComparison.OrdinalIgnoreCase)) return "";
                return SteamIdFromActiveUser(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam\\ActiveProcess", "ActiveUser", 0));
            }
            catch { return ""; }
        }

        public static bool CanContinue(string chosen, string active, bool confirmed)
        {
            // When both ids are known, they must match exactly and the confirmation flag is
            // ignored. When either is empty, the caller's confirmation decides.
            return !String.IsNullOrEmpty(chosen) && !String.IsNullOrEmpty(active) ? chosen == active : confirmed;
        }

        public static ProcessStartInfo InstallPlan(Game game, Settings settings)
        {
            Match steam = Regex.Match(game.Id ?? "", "^steam:(\\d+)$");
            if (!steam.Success && game.Source == "Steam") steam = Regex.Match(game.Target ?? "", "steam://(?:rungameid|run)/(\\d+)");
            if (game.Source == "Steam" && steam.Success)
                return new ProcessStartInfo("steam://install/" + steam.Groups[1].Value) { UseShellExecute = true };
            // An Epic launcher URI keeps its path but has its query replaced, so
            // "...apps/x?action=launch" becomes "...apps/x?action=installer".
            if (game.Source == "Epic" && (game.Target ?? "").StartsWith("com.epicgames.launcher://apps/", StringComparison.OrdinalIgnoreCase))
                return new ProcessStartInfo(game.Target.Split('?')[0] + "?action=installer") { UseShellExecute = true };
            // Anything not handled above just opens the store client.
            return ClientPlan(game.Source, settings);
        }

        public static ProcessStartInfo ClientPlan(string source, Settings settings)
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var paths = new List<String>();
            if (source == "Steam") paths.Add(Path.Combine(SteamRoot(settings), "steam.exe"));
            if (source == "Epic") paths.Add(Path.Combine(pf86, "Epic Games\\Launcher\\Portal\\Binaries\\Win64\\EpicGamesLauncher.exe"));
            if (source == "EA")
            {
                paths.Add(Path.Combine(pf, "Electronic Arts\\EA Desktop\\EA Desktop\\EADesktop.exe"));
                paths.Add(Path.Combine(pf86, "Electronic Arts\\EA Desktop\\EA Desktop\\EADesktop.exe"));
            }
            // This source opens through a protocol URI, so no executable check applies.
            if (source == "Xbox") return new ProcessStartInfo("ms-xbox://") { UseShellExecute = true };
            // An unknown source adds no paths, so it also ends in the IOException below.
            var executable = paths.FirstOrDefault(File.Exists);
            if (executable == null) throw new IOException("Open " + source + " yourself, switch to the account you want, then return to Rally. Its launcher executable was not found in the usual location.");
            return new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) };
        }
    }

    public static class Brand
    {
        public static void Create(string folder)
        {
            Directory.CreateDirectory(folder);
            // A 64-unit drawing inside a Viewbox, scaled to fill a 256-pixel square.
            var xaml = "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='256' Height='256'>" +
                       "<Viewbox><Grid Width='64' Height='64'>" +
                       "<Border Background='#30233E' CornerRadius='17'/>" +
                       "<Path Data='M18,49 L18,15 L37,15 L48,24 L48,31 L37,38 L18,38 M34,38 L48,49' Stroke='#BB8AF7' StrokeThickness='5' StrokeLineJoin='Round' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/>" +
                       "<Path Data='M26,21 L38,27 L26,33 Z' Fill='#E4CEFF'/>" +
                       "<Path Data='M53,21 L59,27 53,33' Stroke='#8054AD' StrokeThickness='3' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/>" +
                       "</Grid></Viewbox></Grid>";
            var art = (System.Windows.Controls.Grid)System.Windows.Markup.XamlReader.Parse(xaml);
            // Measure, Arrange and UpdateLayout lay out the parsed element first, because it is
            // not in a window and RenderTargetBitmap draws only laid-out visuals.
            art.Measure(new System.Windows.Size(256, 256));
            art.Arrange(new System.Windows.Rect(0, 0, 256, 256));
            art.UpdateLayout();
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(256, 256, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(art);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var output = File.Create(Path.Combine(folder, "Rally-logo.png"))) encoder.Save(output);

            // The ICO is built around the PNG just saved, which is stored whole as the icon's
            // single image.
            byte[] png = File.ReadAllBytes(Path.Combine(folder, "Rally-logo.png"));
            using (var output = new BinaryWriter(File.Create(Path.Combine(folder, "Rally.ico"))))
            {
                // Icon header: reserved 0, type 1 (icon), one image.
                output.Write((ushort)0); output.Write((ushort)1); output.Write((ushort)1);
                // Width and height bytes of 0 mean 256 in the ICO format, followed by zero colour
                // count and a reserved byte.
                output.Write((byte)0); output.Write((byte)0); output.Write((byte)0); output.Write((byte)0);
                // One plane and 32 bits per pixel, then the image size and its offset, 22 (a
                // 6-byte header plus one 16-byte entry).
                output.Write((ushort)1); output.Write((ushort)32); output.Write(png.Length); output.Write(22); output.Write(png);
            }
            // A vector copy of the same drawing with the same coordinates and colours.
            File.WriteAllText(Path.Combine(folder, "Rally-logo.svg"),
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\"><rect width=\"64\" height=\"64\" rx=\"17\" fill=\"#30233e\"/><path d=\"M18 49V15H37L48 24V31L37 38H18M34 38L48 49\" fill=\"none\" stroke=\"#bb8af7\" stroke-width=\"5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/><path d=\"M26 21L38 27L26 33Z\" fill=\"#e4ceff\"/><path d=\"M53 21L59 27L53 33\" fill=\"none\" stroke=\"#8054ad\" stroke-width=\"3\" stroke-linecap=\"round\"/></svg>");
        }
    }

    public sealed class CatalogGame
    {
        public string StoreId { get; set; }
        public string Title { get; set; }
        public string Source { get; set; }
        public string Artwork { get; set; }
        public string ArtworkUrl { get; set; }
        public string Target { get; set; }
        public string InstallDirectory { get; set; }
        public bool Installed { get; set; }
    }

    public sealed class CatalogStore
    {
        public CatalogStore() { Games = new List<CatalogGame>(); }
        public string Source { get; set; }
        public string AccountId { get; set; }
        public string AccountLabel { get; set; }
        public string State { get; set; }
        public string UpdatedUtc { get; set; }
        public string Message { get; set; }
        public List<CatalogGame> Games { get; set; }
    }

    public sealed class CatalogSnapshot
    {
        /// <summary>
        /// New snapshots carry version 2 and this provider tag, which `Read` requires when loading.
        /// </summary>
        public CatalogSnapshot() { Version = 2; Provider = "Rally.Direct"; Stores = new List<CatalogStore>(); }
        public int Version { get; set; }
        public string Provider { get; set; }
        public List<CatalogStore> Stores { get; set; }
    }

    public static class Catalog
    {
        public static CatalogSnapshot Read(string data)
        {
            string path = Path.Combine(data, "catalog.json");
            // No file means an empty catalog rather than an error.
            if (!File.Exists(path)) return new CatalogSnapshot();
            var snapshot = Storage.Json().Deserialize<CatalogSnapshot>(File.ReadAllText(path));
            // A version 1 file is discarded and replaced by an empty snapshot. Any other mismatch,
            // or a null store list, throws.
            if (snapshot != null && snapshot.Version == 1) return new CatalogSnapshot();
            if (snapshot == null || snapshot.Version != 2 || snapshot.Provider != "Rally.Direct" || snapshot.Stores == null)
                throw new InvalidDataException("The store catalog could not be read. Your saved library is preserved.");
            return snapshot;
        }

        public static void Save(CatalogSnapshot value, string data)
        {
            Directory.CreateDirectory(data);
            string path = Path.Combine(data, "catalog.json");
            string temporary = path + ".tmp";
            // Writing to a .tmp file first means a failed write leaves catalog.json untouched; the
            // text is UTF-8 with no byte-order mark.
            File.WriteAllText(temporary, Storage.Json().Serialize(value), new System.Text.UTF8Encoding(false));
            // File.Replace swaps the new file in and keeps the old one as catalog.json.bak.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }

        public static bool ValidStoreId(string source, string id)
        {
            // Ids must have 1 to 256 characters; sources other than the three below always fail.
            if (String.IsNullOrEmpty(id) || id.Length > 256) return false;
            if (source == "Steam")
            {
                uint value;
                // Steam ids must parse as a non-zero 32-bit unsigned number, so "0", "-5" and
                // "abc" all fail.
                return UInt32.TryParse(id, out value) && value != 0;
            }
            if (source == "Epic" || source == "EA")
                return !id.Any(c => Char.IsControl(c) || "\\/\"<>|".Contains(c));
            return false;
        }

        public static void Apply(Library library, CatalogSnapshot catalog)
        {
            // Ownership and account links are cleared on every game first. Games absent from the
            // catalog therefore end up unowned, while manual ones stay listed through their own
            // flag.
            foreach (var game in library.Games) { game.Owned = false; game.ConnectorId = null; game.AccountIds = new List<string>(); }
            foreach (var store in catalog.Stores.Where(s => s.Games != null))
                foreach (var entry in store.Games)
                {
                    // Entries are skipped if the id is invalid, the title is blank, or the entry's
                    // source differs from its store's.
                    if (!ValidStoreId(entry.Source, entry.StoreId) || String.IsNullOrWhiteSpace(entry.Title) || entry.Source != store.Source) continue;
                    string stableId = entry.Source.ToLowerInvariant() + ":" + entry.StoreId;
                    // A manual game is never matched. Otherwise a game matches by store id, by the
                    // "source:id" form (for example "steam:440") or, for Epic, by the last segment
                    // of its launcher URI.
                    var game = library.Games.FirstOrDefault(g => !g.Manual && g.Source == entry.Source &&
                        (g.StoreId == entry.StoreId || g.Id == stableId || (entry.Source == "Epic" && EpicId(g.Target) == entry.StoreId)));
                    if (game == null)
                    {
                        game = new Game { Id = stableId, Source = entry.Source, Title = entry.Title, Platform = "PC", Missing = true, AccountIds = new List<string>() };
                        library.Games.Add(game);
                    }
                    else if (!game.LocalDetected && !String.IsNullOrEmpty(game.Target) && !String.IsNullOrEmpty(game.ContentPath))
                    {
                        // A game with a launch target and content path becomes locally detected.
                        // Its missing flag then follows the disk, and catalog install data no
                        // longer overrides it.
                        game.LocalDetected = true;
                        game.Missing = !Directory.Exists(game.ContentPath) && !File.Exists(game.ContentPath);
                    }
                    game.Owned = true; game.StoreId = entry.StoreId;
                    if (!String.IsNullOrEmpty(store.AccountId) && !game.AccountIds.Contains(store.AccountId)) game.AccountIds.Add(store.AccountId);
                    // Games with a custom launch keep their own title and target; otherwise the
                    // target is replaced only if `Launch.SafeTarget` accepts it.
                    if (!game.CustomLaunch)
                    {
                        game.Title = entry.Title;
                        if (Launch.SafeTarget(entry.Target)) game.Target = entry.Target;
                    }
                    // Existing artwork is kept only while its file still exists.
                    if (String.IsNullOrWhiteSpace(game.Artwork) || !File.Exists(game.Artwork)) game.Artwork = entry.Artwork;
                    // Without local detection, a game counts as missing when the store says it is
                    // not installed, or when the named install folder does not exist.
                    if (!game.LocalDetected) game.Missing = !entry.Installed || (!String.IsNullOrEmpty(entry.InstallDirectory) && !Directory.Exists(entry.InstallDirectory));
                    game.Notes = "From your connected " + entry.Source + " account. The original store handles installs, updates, and access.";
                }
        }

        public static string EpicId(string uri)
        {
            if (String.IsNullOrEmpty(uri) || !uri.StartsWith("com.epicgames.launcher://apps/", StringComparison.OrdinalIgnoreCase)) return "";
            // The path is taken before any query, unescaped, and its last colon-separated part is
            // returned. For example, "...apps/ns%3Aitem%3Aname?action=launch" becomes "name".
            string value = Uri.UnescapeDataString(uri.Substring("com.epicgames.launcher://apps/".Length).Split('?')[0]);
            return value.Split(':').Last();
        }

        public static IEnumerable<Game> Visible(Library library, string filter)
        {
            // Hidden games are removed before any filter.
            var visible = library.Games.Where(g => !library.HiddenIds.Contains(g.Id));
            // "Library" keeps owned, manual and LaunchBox games even if they are missing.
            if (filter == "Library") return visible.Where(g => g.Owned || g.Manual || g.Source == "LaunchBox");
            if (filter == "All") return visible.Where(g => !g.Missing);
            // The remaining filters drop missing games unless they are owned or manual.
            visible = visible.Where(g => !g.Missing || g.Owned || g.Manual);
            if (filter == "Favorites") return visible.Where(g => g.Favorite);
            if (filter == "Recent") return visible.Where(g => g.LastOpened > DateTime.MinValue);
            // Any other filter value is matched as a source name.
            return visible.Where(g => g.Source == filter);
        }
    }

    public sealed class AccountFilter
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public override string ToString() { return Label; }
    }

    public sealed class StoreAccount
    {
        public string Id { get; set; }
        public string Source { get; set; }
        public string AccountId { get; set; }
        public string Username { get; set; }
        public string Label { get; set; }
        public string ProtectedToken { get; set; }
        public string BrowserProfile { get; set; }
        public string SignInMethod { get; set; }
        public string Display { get { return Label + " · " + Source; } }
        public override string ToString() { return Display; }
    }

    public static class DirectAccounts
    {
        /// <summary>
        /// A fixed extra value is passed to Protect and Unprotect, so both must use it or
        /// unprotecting fails.
        /// </summary>
        static readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes("Rally.DirectAccounts.v1");
        public static string Protect(string secret)
        {
            // A null secret is stored as an empty string. The data can only be unprotected by the
            // same Windows user.
            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret ?? ""), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        public static string Reveal(StoreAccount account)
        {
            // Any failure (a null or bad token, another user, a different entropy value) becomes
            // the same InvalidOperationException.
            try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(account.ProtectedToken), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { throw new InvalidOperationException("Reconnect this account. Its saved sign-in is unavailable for this Windows user."); }
        }
        public static List<StoreAccount> Load(string data)
        {
            string path = Path.Combine(data, "accounts.json");
            // A missing file or a JSON null both give an empty list.
            return File.Exists(path) ? Storage.Json().Deserialize<List<StoreAccount>>(File.ReadAllText(path)) ?? new List<StoreAccount>() : new List<StoreAccount>();
        }
        public static void Save(List<StoreAccount> accounts, string data)
        {
            Directory.CreateDirectory(data);
            string path = Path.Combine(data, "accounts.json");
            string temp = path + ".tmp";
            File.WriteAllText(temp, Storage.Json().Serialize(accounts));
            // As with the catalog, a .tmp file is written and swapped in, but here the previous
            // file is not kept.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }

    public sealed class SteamResult
    {
        public StoreAccount Account { get; set; }
        public List<CatalogGame> Games { get; set; }
    }

}
