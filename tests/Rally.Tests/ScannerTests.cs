/*
 * Tests the local library scan and the CSV import against a made-up PC built from files in a
 * temporary folder. MadeUpPc writes Steam, Epic, LaunchBox, Xbox and shortcut data, then returns
 * Settings pointing at them. Each test runs Scanner.Scan and then Scanner.Merge, which turn the
 * files into games and fold them into an existing Library. The tests then check ids, launch
 * targets, favorites, missing flags and messages. The import test reads a CSV through LocalImports
 * and adds only the rows that pass validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VellaRen.Tests
{
    public class ScannerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "rally-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The recursive delete removes everything a test wrote, including the saved library.
        /// </summary>
        public void Dispose() { Directory.Delete(root, true); }

        string Write(string relative, string text)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds a minimal Steam app manifest in tab-separated key-value form, with installdir set
        /// to the id.
        /// </summary>
        static string Manifest(string id, string name) { return "\"appid\"\t\"" + id + "\"\n\"name\"\t\"" + name + "\"\n\"installdir\"\t\"" + id + "\""; }

        Settings MadeUpPc()
        {
            Write("Steam/steam.exe", "");
            // Points to a second library under root, so the scan must follow this file to find app
            // 228980.
            Write("Steam/steamapps/libraryfolders.vdf", "\"1\"\n{\n\t\"path\"\t\t\"" + Path.Combine(root, "Library") + "\"\n}");
            Write("Steam/steamapps/appmanifest_4010.acf", Manifest("4010", "Lantern Valley"));
            // App 228980 is left out by default; RefreshRules sets IncludeSteamTools to make it
            // appear.
            Write("Library/steamapps/appmanifest_228980.acf", Manifest("228980", "Steamworks Common Redistributables"));
            Write("Epic/game.item", "{\"DisplayName\":\"Fixture Game\",\"AppName\":\"Fixture\",\"CatalogNamespace\":\"sandbox\",\"CatalogItemId\":\"catalog\",\"bIsIncompleteInstall\":false}");
            Write("LaunchBox/Data/Platforms/Windows.xml", "<LaunchBox><Game><ID>pc</ID><Title>PC Game</Title><ApplicationPath>pc.exe</ApplicationPath><Platform>Windows</Platform></Game></LaunchBox>");
            // The expected target opens the app through shell:AppsFolder, using the Executable Id
            // "Game".
            Write("Xbox/Orbit/Content/MicrosoftGame.config", "<Game><Identity Name=\"Orbit.Couriers\" Publisher=\"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US\"/><ExecutableList><Executable Name=\"orbit.exe\" Id=\"Game\"/></ExecutableList><ShellVisuals DefaultDisplayName=\"Orbit Couriers\"/></Game>");
            // A shortcut's id is "shortcut:" plus its full path, and its target is that same path.
            Write("Shortcuts/Tiny Racer.url", "[InternetShortcut]");
            var settings = new Settings { EpicManifestFolder = Path.Combine(root, "Epic"), LaunchBoxFolder = Path.Combine(root, "LaunchBox") };
            settings.SteamRoots.Add(Path.Combine(root, "Steam"));
            settings.XboxRoots.Add(Path.Combine(root, "Xbox"));
            settings.ShortcutFolders.Add(Path.Combine(root, "Shortcuts"));
            return settings;
        }

        [Fact]
        public void RefreshFindsEveryLocalSourceAndKeepsFavorites()
        {
            var library = new Library { Settings = MadeUpPc() };
            // The favorite flag set before the scan must survive both Merge and the Save/Load
            // round trip.
            library.Games.Add(new Game { Id = "steam:4010", Title = "Lantern Valley", Source = "Steam", Favorite = true });
            var result = Scanner.Scan(library.Settings);
            library.Games = Scanner.Merge(library, result);
            Storage.Save(library, Path.Combine(root, "data"));

            // Loading from the saved folder checks that the merged list is kept.
            var loaded = Storage.Load(Path.Combine(root, "data")).Games;
            var games = loaded.ToDictionary(g => g.Id, g => g.Target);
            var shortcut = Path.Combine(root, "Shortcuts", "Tiny Racer.url");
            // Exactly five games: 228980 is absent because IncludeSteamTools is off here. The Epic
            // target joins namespace, catalog item and app name with encoded colons (%3A).
            Assert.Equal(new Dictionary<string, string>
            {
                { "steam:4010", "steam://rungameid/4010" },
                { "epic:Fixture", "com.epicgames.launcher://apps/sandbox%3Acatalog%3AFixture?action=launch&silent=true" },
                { "launchbox:pc", Path.Combine(root, "LaunchBox", "pc.exe") },
                { "xbox:Orbit.Couriers_8wekyb3d8bbwe", @"shell:AppsFolder\Orbit.Couriers_8wekyb3d8bbwe!Game" },
                { "shortcut:" + shortcut, shortcut }
            }, games);
            Assert.True(loaded.Single(g => g.Id == "steam:4010").Favorite);
        }

        [Fact]
        public void RefreshRules()
        {
            var settings = MadeUpPc();
            settings.IncludeSteamTools = true;
            // An unreadable LaunchBox folder yields a message. Its known games must not be marked
            // missing, whereas steam:999, absent from a Steam root that was read, must be.
            settings.LaunchBoxFolder = Path.Combine(root, "No LaunchBox");
            var library = new Library();
            library.Games.Add(new Game { Id = "launchbox:old", Title = "Old", Source = "LaunchBox" });
            library.Games.Add(new Game { Id = "steam:999", Title = "Uninstalled", Source = "Steam" });
            var result = Scanner.Scan(settings);
            library.Games = Scanner.Merge(library, result);

            Assert.Contains(result.Messages, m => m.StartsWith("LaunchBox couldn't be read"));
            Assert.False(library.Games.Single(g => g.Id == "launchbox:old").Missing);
            Assert.True(library.Games.Single(g => g.Id == "steam:999").Missing);
            Assert.Contains(library.Games, g => g.Id == "steam:228980");
        }

        [Fact]
        public void ImportedListBecomesManualGamesAndReportsBadRows()
        {
            // The rows are a full row, a quoted path containing a space, and a row with an empty
            // title.
            var csv = Write("friend.csv", "Title,LaunchPath,Arguments,WorkingDirectory,Source,Confidence,Notes\r\n"
                + "Lantern Valley,C:\\Games\\lantern.exe,-w,C:\\Games,Other,High,\r\n"
                + "Orbit,\"D:\\My Games\\orbit.exe\",,,Other,Low,x\r\n"
                + ",C:\\Games\\a.exe,,,Other,High,\r\n");
            var rows = LocalImports.ReadCsv(csv);
            var library = new Library();
            var invalid = new List<string>();
            foreach (var row in rows)
            {
                // Validate gives null for a usable row, or otherwise the reason text.
                var status = LocalImports.Validate(row);
                if (status != null) invalid.Add(row.Title + ": " + status);
                else { row.Selected = true; LocalImports.AddSelected(library, new[] { row }); }
            }
            Assert.Equal(new[] { "Lantern Valley", "Orbit" }, library.Games.Select(g => g.Title));
            // Imported games are manual, have ids starting with "manual:", and are all marked
            // Missing.
            Assert.All(library.Games, g => Assert.True(g.Manual && g.Id.StartsWith("manual:") && g.Missing));
            // The quotes around the CSV field are removed from the target.
            Assert.Equal(@"D:\My Games\orbit.exe", library.Games[1].Target);
            // The rejected row is reported with its empty title, so the text starts with ": ".
            Assert.Equal(new[] { ": Enter a title" }, invalid);
        }
    }
}
