/*
 * Self-checks for the launcher. Run drives the scanner, launch-planning, storage, catalog,
 * account, import and update code against files it writes under the given folder. The Run*Ui
 * methods open the real main window off-screen and drive it through named controls and private
 * methods reached by reflection. Every assertion goes through Check, which appends to one static
 * report and throws on the first false condition, so each entry point stops at its first failure
 * and writes the report and exception to a results file. Many checks reuse objects built or
 * mutated by earlier ones, so steps cannot be reordered freely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace VellaRen {
  public static class Tests {
    /// <summary>
    /// Shared by every entry point in the process and never cleared, so a later entry point in the
    /// same process also writes the lines gathered before it.
    /// </summary>
    static readonly List<string> report = new List<string>();
    /// <summary>
    /// Records a pass line or throws; callers rely on the exception to abort the remaining checks
    /// and reach their catch block.
    /// </summary>
    static void Check(bool condition, string name) {
      if (!condition) throw new Exception("FAILED: " + name);
      report.Add("PASS: " + name);
    }
    /// <summary>
    /// Returns a process exit code: 0 after every check passes, 1 after the first failure, with the
    /// report written to test-results.txt either way. The folder is made absolute first, so every
    /// path built from it is fully qualified, as the local-import checks require.
    /// </summary>
    public static int Run(string folder) {
      folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
      try {
        // After C# unescaping, the text holds VDF-escaped quotes and a doubled backslash, so
        // VdfValue must turn \" into a quote and \\ into one backslash.
        var sample = "\"name\" \"A \\\"Quoted\\\" Game\"\n\"path\" \"D:\\\\SteamLibrary\"";
        Check(Scanner.VdfValue(sample, "name") == "A \"Quoted\" Game", "Steam VDF escaped titles");
        Check(Scanner.VdfValue(sample, "path") == @"D:\SteamLibrary", "Steam VDF escaped Windows paths");
        // A web link, a script link and a bare command name must all be refused, so only the two
        // accepted forms in the next check are launchable targets.
        Check(!Launch.SafeTarget("javascript:alert(1)") && !Launch.SafeTarget("https://example.com") && !Launch.SafeTarget("cmd.exe"), "Reject unsupported links and relative shell commands");
        Check(Launch.SafeTarget("steam://rungameid/123") && Launch.SafeTarget(@"shell:AppsFolder\Test.Family_abc!Game"), "Accept Steam links and Windows app IDs");
        // A trailing backslash is doubled so it cannot escape the closing quote under Windows
        // argument parsing: C:\A folder\ becomes "C:\A folder\\" with the surrounding quotes.
        Check(Launch.Quote("C:\\A folder\\") == "\"C:\\A folder\\\\\"", "Windows command quoting preserves trailing backslashes");
        Check(Launch.Quote("a\"b") == "\"a\\\"b\"", "Windows command quoting escapes embedded quotes");

        // Three manifests share the same install folder and differ only in the fields changed
        // between writes, so each skip rule is tested on its own.
        var epic = Path.Combine(folder, "Epic"); Directory.CreateDirectory(epic);
        var installDir = Path.Combine(folder, "EpicGame"); Directory.CreateDirectory(installDir);
        var item = new Dictionary<string, object> { { "DisplayName", "Fixture Game" }, { "AppName", "Fixture" }, { "CatalogNamespace", "sandbox" }, { "CatalogItemId", "catalog" }, { "InstallLocation", installDir }, { "LaunchExecutable", "game.exe" }, { "bIsIncompleteInstall", false } };
        File.WriteAllText(Path.Combine(epic, "game.item"), Storage.Json().Serialize(item));
        // The same dictionary is mutated and re-serialized, so each write carries all earlier
        // field values plus the changes on its line.
        item["AppName"] = "Incomplete"; item["bIsIncompleteInstall"] = true; File.WriteAllText(Path.Combine(epic, "partial.item"), Storage.Json().Serialize(item));
        item["AppName"] = "UE_5"; item["bIsIncompleteInstall"] = false; item["CatalogNamespace"] = "ue"; File.WriteAllText(Path.Combine(epic, "engine.item"), Storage.Json().Serialize(item));
        // Only game.item may survive: partial.item is flagged incomplete and engine.item has the
        // UE_5 name and the ue namespace.
        var epicResult = new ScanResult(); Scanner.Epic(epic, epicResult);
        // The launch URI joins namespace, catalog item and app name with URL-encoded colons (%3A),
        // here sandbox, catalog and Fixture, followed by the silent launch query.
        Check(epicResult.Games.Count == 1 && epicResult.Games[0].Target == "com.epicgames.launcher://apps/sandbox%3Acatalog%3AFixture?action=launch&silent=true", "Epic qualified launch URI; skip incomplete installs and Unreal tooling");

        var lb = Path.Combine(folder, "LaunchBox");
        // The scanner reads Data\Emulators.xml and every XML file under Data\Platforms, and
        // resolves relative application paths from this root.
        Directory.CreateDirectory(Path.Combine(lb, @"Data\Platforms")); Directory.CreateDirectory(Path.Combine(lb, "Emulators")); Directory.CreateDirectory(Path.Combine(lb, "Games"));
        File.WriteAllText(Path.Combine(lb, @"Emulators\retro.exe"), "fixture only");
        File.WriteAllText(Path.Combine(lb, @"Games\space game.rom"), "fixture only");
        File.WriteAllText(Path.Combine(lb, @"Games\pc.exe"), "fixture only");
        // LaunchBox.exe must exist at the root because entries that need the host application are
        // planned to launch it.
        File.WriteAllText(Path.Combine(lb, "LaunchBox.exe"), "fixture only");
        // Two emulators share one executable. The first has a default command line overridden per
        // platform by the EmulatorPlatform entry for Retro. The second carries a script, which
        // must force delegation to the host application.
        var emulators = new XDocument(new XElement("LaunchBox",
          new XElement("Emulator", new XElement("ID", "retro"), new XElement("ApplicationPath", @"Emulators\retro.exe"), new XElement("CommandLine", "--default")),
          new XElement("Emulator", new XElement("ID", "scripted"), new XElement("ApplicationPath", @"Emulators\retro.exe"), new XElement("AutoHotkeyScript", "fixture-script")),
          new XElement("EmulatorPlatform", new XElement("Emulator", "retro"), new XElement("Platform", "Retro"), new XElement("CommandLine", "-L core.dll"))));
        emulators.Save(Path.Combine(lb, @"Data\Emulators.xml"));
        // Five Game records cover a PC game, an emulated ROM, a per-game command-line override, a
        // scripted emulator, and a game with an additional application that runs before it.
        var platform = new XDocument(new XElement("LaunchBox",
          LbGame("pc", "PC Game", @"Games\pc.exe", "Windows", ""),
          LbGame("rom", "Space Game", @"Games\space game.rom", "Retro", "retro"),
          new XElement("Game", new XElement("ID", "custom"), new XElement("Title", "Custom"), new XElement("ApplicationPath", @"Games\space game.rom"), new XElement("Platform", "Retro"), new XElement("Emulator", "retro"), new XElement("UseCustomCommandLineParameters", "true"), new XElement("CommandLine", "--custom \"%romfile%\"")),
          LbGame("script", "Scripted Game", @"Games\space game.rom", "Retro", "scripted"),
          LbGame("app", "With Additional App", @"Games\pc.exe", "Windows", ""),
          new XElement("AdditionalApplication", new XElement("GameID", "app"), new XElement("AutoRunBefore", "true"))));
        platform.Save(Path.Combine(lb, @"Data\Platforms\Fixture.xml"));
        var launchbox = new ScanResult(); Scanner.LaunchBox(lb, launchbox);
        // The count of five is also the baseline for the DTD check below, which rescans the same
        // folder.
        Check(launchbox.Games.Count == 5, "LaunchBox XML games imported without modifying the source library");
        var pc = launchbox.Games.Single(g => g.Id == "launchbox:pc");
        // An empty Emulator element makes this a direct executable, joined to the library root
        // instead of an emulator folder.
        Check(pc.Target == Path.Combine(lb, @"Games\pc.exe") && !pc.NeedsLaunchBox, "LaunchBox relative PC game paths resolve from its root");
        var rom = launchbox.Games.Single(g => g.Id == "launchbox:rom");
        // The platform-specific "-L core.dll" replaces the emulator's "--default", the quoted
        // absolute ROM path is appended, and the working folder is the emulator executable's
        // folder.
        Check(rom.Arguments == "-L core.dll " + Launch.Quote(Path.Combine(lb, @"Games\space game.rom")) && rom.WorkingDirectory == Path.Combine(lb, "Emulators"), "LaunchBox platform parameters and emulator working folder");
        // The ROM placeholder is already wrapped in quotes in the custom command line, so
        // substitution must yield exactly one pair of quotes around the path.
        Check(launchbox.Games.Single(g => g.Id == "launchbox:custom").Arguments == "--custom " + Launch.Quote(Path.Combine(lb, @"Games\space game.rom")), "LaunchBox game override takes precedence; quoted ROM placeholders avoid double quotes");
        var script = launchbox.Games.Single(g => g.Id == "launchbox:script");
        // The plan runs LaunchBox.exe from the library root, so no imported script is run directly
        // by this code.
        Check(script.NeedsLaunchBox && Launch.Plan(script).FileName == Path.Combine(lb, "LaunchBox.exe"), "Scripted entries delegate to LaunchBox without executing imported scripts");
        Check(launchbox.Games.Single(g => g.Id == "launchbox:app").NeedsLaunchBox, "Additional before/after applications require LaunchBox");

        // Both flags are set, so the ROM is reduced to its bare file name with no extension and no
        // quotes: D:\Roms\pacman.zip becomes pacman.
        var noParams = new Game(); var namedEmulator = new XElement("Emulator", new XElement("FileNameWithoutExtensionAndPath", "true"), new XElement("NoQuotes", "true"));
        Check(Scanner.EmulatorArguments("-window", @"D:\Roms\pacman.zip", namedEmulator, ref noParams) == "-window pacman", "MAME-style filename-only ROM launch");
        // The no-ROM placeholder drops the ROM argument entirely; the expected "--menu" also shows
        // that the leftover trailing space is trimmed.
        Check(Scanner.EmulatorArguments("--menu %noromfile%", "ignored", namedEmulator, ref noParams) == "--menu", "LaunchBox no-ROM placeholder");

        // The document type declares an external entity. Saving it next to the healthy platform
        // file checks that one bad file produces a message mentioning DTD without losing the five
        // good games.
        var danger = new XDocument(new XDocumentType("LaunchBox", null, null, "<!ENTITY read SYSTEM 'file:///nonexistent'>"), new XElement("LaunchBox"));
        danger.Save(Path.Combine(lb, @"Data\Platforms\DTD.xml"));
        var blocked = new ScanResult(); Scanner.LaunchBox(lb, blocked);
        Check(blocked.Messages.Any(s => s.Contains("DTD")) && blocked.Games.Count == 5, "Reject external-entity XML while importing healthy files");

        // pc comes from the LaunchBox scan above. Favorite and LastOpened are set here so the
        // refresh can be shown to keep them even though the refreshed record carries neither.
        var library = new Library(); pc.Favorite = true; pc.LastOpened = new DateTime(2026, 10, 9, 12, 0, 0); library.Games.Add(pc);
        // LaunchBox is marked as a source that scanned successfully, which lets Merge treat the
        // scan as authoritative for that source.
        var refreshed = new Game { Id = pc.Id, Title = "PC Game", Source = "LaunchBox", Target = pc.Target }; var replacement = new ScanResult(); replacement.Add(refreshed); replacement.SuccessfulSources.Add("LaunchBox");
        library.Games = Scanner.Merge(library, replacement);
        Check(library.Games[0].Favorite && library.Games[0].LastOpened != DateTime.MinValue, "Refresh preserves favorites and launch history");
        // A successful scan that returns no games must not delete the entry; it is kept and
        // flagged Missing.
        var failure = new ScanResult(); failure.SuccessfulSources.Add("LaunchBox"); library.Games = Scanner.Merge(library, failure);
        Check(library.Games.Count == 1 && library.Games[0].Missing, "Disconnected game files retain the library entry");
        // The hidden id stays in HiddenIds and the game stays in Games, so unhiding restores its
        // metadata.
        library.HiddenIds.Add(pc.Id); library.Games = Scanner.Merge(library, replacement);
        Check(library.Games.Count == 1 && library.HiddenIds.Contains(pc.Id), "Hidden games retain their metadata through refresh");
        var manual = new Game { Id = "manual:test", Title = "Manual game", Manual = true, Source = "Other", Target = pc.Target };
        library.Games.Add(manual); library.HiddenIds.Add(manual.Id);
        // An empty result names no successful sources, and the hidden manual entry must still
        // survive the merge.
        library.Games = Scanner.Merge(library, new ScanResult());
        Check(library.Games.Any(g => g.Id == manual.Id), "Hidden manual games remain recoverable without rescanning a store");
        // The library is reset to one emulated game with a LaunchBox folder, so the round trip
        // covers arguments and settings.
        library.HiddenIds.Clear(); library.Games.Clear(); library.Games.Add(rom); library.Settings.LaunchBoxFolder = lb;
        var dataFolder = Path.Combine(folder, "data"); Storage.Save(library, dataFolder);
        var loaded = Storage.Load(dataFolder);
        Check(loaded.Games.Count == 1 && loaded.Games[0].Arguments == rom.Arguments && loaded.Settings.LaunchBoxFolder == lb, "Library JSON persistence round-trip");
        // The second save over an existing library.json must leave a .bak copy of the previous
        // file.
        Storage.Save(loaded, dataFolder); Check(File.Exists(Path.Combine(dataFolder, "library.json.bak")), "Saving preserves a previous library backup");
        var plan = Launch.Plan(rom);
        // Arguments stay in their own field instead of being joined to the file name.
        Check(plan.FileName == rom.Target && plan.Arguments == rom.Arguments && plan.UseShellExecute, "Game launches pass executable and arguments separately");
        // Planning a game whose executable does not exist must throw FileNotFoundException instead
        // of producing a plan.
        var missing = false; try { Launch.Plan(new Game { Target = Path.Combine(folder, "missing.exe") }); } catch (FileNotFoundException) { missing = true; }
        Check(missing, "Missing executable produces an actionable failure");
        // Storage.Load must throw on unreadable JSON, and the broken file must stay byte-for-byte
        // as written.
        File.WriteAllText(Path.Combine(dataFolder, "library.json"), "{broken");
        var preserved = false; try { Storage.Load(dataFolder); } catch { preserved = true; }
        Check(preserved && File.ReadAllText(Path.Combine(dataFolder, "library.json")) == "{broken", "Corrupt library is preserved rather than silently overwritten");
        // From these expectations, the first argument is the selected account and the second the
        // active one. A match passes without confirmation; a mismatch fails even when confirmed.
        Check(Accounts.CanContinue("account-a", "account-a", false) && !Accounts.CanContinue("account-b", "account-a", true), "Steam selected account must match the active account; confirmation cannot override a mismatch");
        // An empty active account fails unless the confirmation flag is true.
        Check(!Accounts.CanContinue("account-a", "", false) && Accounts.CanContinue("account-a", "", true), "Unknown active account requires explicit confirmation");
        // A missing Steam game with id steam:123 must produce the install URI for app 123.
        Check(Accounts.InstallPlan(new Game { Id = "steam:123", Source = "Steam", Missing = true }, new Settings()).FileName == "steam://install/123", "Steam install URI targets the selected game");
        // Reuses the scanned Epic game, so the installer URI keeps the same encoded namespace,
        // catalog and app name as the launch URI.
        Check(Accounts.InstallPlan(epicResult.Games[0], new Settings()).FileName == "com.epicgames.launcher://apps/sandbox%3Acatalog%3AFixture?action=installer", "Epic install uses the documented installer action");

        // steam:100 is installed and a favorite; steam:999 is only local history and appears in no
        // catalog, so it must not count as owned.
        var owned = new Library();
        owned.Games.Add(new Game { Id = "steam:100", Title = "Installed", Source = "Steam", Target = "steam://rungameid/100", LocalDetected = true, Favorite = true });
        owned.Games.Add(new Game { Id = "steam:999", Title = "Deleted history only", Source = "Steam", Missing = true });
        var snapshot = new CatalogSnapshot();
        var store = new CatalogStore { Source = "Steam", State = "ready" }; snapshot.Stores.Add(store);
        store.AccountId = "account-a";
        // Both catalog entries are marked not installed; installation state for 100 comes from the
        // local library record, not from the catalog.
        store.Games.Add(new CatalogGame { StoreId = "100", Title = "Installed", Source = "Steam", Installed = false, Target = "steam://rungameid/100" });
        store.Games.Add(new CatalogGame { StoreId = "200", Title = "Never installed", Source = "Steam", Installed = false, Target = "steam://rungameid/200" });
        Catalog.Apply(owned, snapshot);
        // The Library view holds steam:100 and the never-installed steam:200 but not steam:999, so
        // it is built from catalog ownership instead of local records.
        Check(Catalog.Visible(owned, "Library").Count() == 2 && Catalog.Visible(owned, "Library").Any(g => g.Title == "Never installed") && !Catalog.Visible(owned, "Library").Any(g => g.Id == "steam:999"), "Full Library comes from owned catalogs, includes never-installed games, and excludes local history");
        // The All view counts only steam:100, the one locally detected game, showing the catalog
        // entry merged into the existing record instead of adding a duplicate.
        Check(Catalog.Visible(owned, "All").Count() == 1 && owned.Games.Single(g => g.Id == "steam:100").Favorite, "Catalog merges installed games without duplicates and preserves favorites");
        // A successful Steam scan with no games marks steam:100 as not installed. Catalog.Apply is
        // then rerun so ownership is recomputed on the merged records.
        var noInstalls = new ScanResult(); noInstalls.SuccessfulSources.Add("Steam"); owned.Games = Scanner.Merge(owned, noInstalls);
        Catalog.Apply(owned, snapshot);
        Check(Catalog.Visible(owned, "All").Count() == 0 && Catalog.Visible(owned, "Library").Count() == 2, "Uninstall removes a game from Installed while preserving its owned library entry");
        // Dropping 100 from the same store and reapplying shows the snapshot replacing that
        // account's ownership, while the Favorite flag on the library record survives.
        store.Games.RemoveAt(0); Catalog.Apply(owned, snapshot);
        Check(Catalog.Visible(owned, "Library").Count() == 1 && owned.Games.Single(g => g.Id == "steam:100").Favorite, "Account catalog replacement removes stale ownership while retaining personal metadata");
        // For the scanned launch URI, EpicId must return the app-name part, Fixture, which is the
        // key that matches installed and owned Epic records.
        Check(Catalog.EpicId(epicResult.Games[0].Target) == "Fixture", "Epic installed and owned records match using their artifact ID");
        // A command name, a path with a parent-directory step, and a plain hyphenated id test the
        // per-store id rules.
        Check(!Catalog.ValidStoreId("Steam", "cmd.exe") && !Catalog.ValidStoreId("EA", "../bad") && Catalog.ValidStoreId("Epic", "sample-artifact"), "Direct catalogs validate store IDs before creating launch targets");
        Check(DirectStores.ParseEpicCode("{\"authorizationCode\":\"fixture-code\"}") == "fixture-code", "Epic sign-in accepts the returned authorization response");
        // A URL from another site must be refused with ArgumentException instead of having a code
        // extracted from its query string.
        var invalidEpic = false; try { DirectStores.ParseEpicCode("https://example.com/?code=fixture"); } catch (ArgumentException) { invalidEpic = true; }
        Check(invalidEpic, "Epic sign-in refuses authorization URLs from unrelated sites");
        // A JSON array is deserialized into the library's generic object form, which is the input
        // ParseEaGames takes.
        var eaSource = Storage.Json().DeserializeObject("[{\"originOfferId\":\"EA:123\",\"product\":{\"name\":\"Never installed EA game\"}}]");
        Check(DirectStores.ParseEaGames(eaSource).Single().Title == "Never installed EA game", "EA owned catalog includes never-installed products");
        var otherAccount = new CatalogStore { Source = "Steam", AccountId = "account-b", State = "ready" };
        otherAccount.Games.Add(new CatalogGame { Source = "Steam", StoreId = "200", Title = "Never installed", Target = "steam://rungameid/200" });
        // A second account owning steam:200 must add its id to the same game's AccountIds, leaving
        // one card in the Library view.
        snapshot.Stores.Add(otherAccount); Catalog.Apply(owned, snapshot);
        Check(owned.Games.Single(g => g.Id == "steam:200").AccountIds.Count == 2 && Catalog.Visible(owned, "Library").Count() == 1, "Two account catalogs retain ownership separately while sharing one game card");
        // The catalog is saved under the test root and read back to confirm the provider value
        // Read reports.
        Catalog.Save(snapshot, folder); Check(Catalog.Read(folder).Provider == "Rally.Direct", "Independent catalog persists without a helper engine");
        // The token is stored only through DirectAccounts.Protect, and the check below confirms
        // the plain text never reaches accounts.json.
        var account = new StoreAccount { Id = "privacy-fixture", Source = "Steam", AccountId = "123", Label = "Test account", ProtectedToken = DirectAccounts.Protect("test-secret-never-an-actual-token") };
        var accountFolder = Path.Combine(folder, "private"); DirectAccounts.Save(new List<StoreAccount> { account }, accountFolder);
        Check(DirectAccounts.Reveal(DirectAccounts.Load(accountFolder).Single()) == "test-secret-never-an-actual-token" && !File.ReadAllText(Path.Combine(accountFolder, "accounts.json")).Contains("test-secret-never-an-actual-token"), "Saved sign-in round-trips through Windows user protection without plaintext on disk");
        // The serialized library must not contain the protected token, so library exports carry no
        // sign-in data.
        Check(!Storage.Json().Serialize(owned).Contains(account.ProtectedToken), "Library exports exclude account sign-in material");
        // The catalog file uses Version 1 with no provider field, and Read must upgrade it to the
        // current provider with its empty store list kept.
        var legacyCatalogFolder = Path.Combine(folder, "legacy"); Directory.CreateDirectory(legacyCatalogFolder); File.WriteAllText(Path.Combine(legacyCatalogFolder, "catalog.json"), "{\"Version\":1,\"Stores\":[]}");
        Check(Catalog.Read(legacyCatalogFolder).Stores.Count == 0 && Catalog.Read(legacyCatalogFolder).Provider == "Rally.Direct", "Retired helper catalogs migrate to the independent format");
        LocalImportChecks(folder);
        UpdateChecks();
        // report.Count is evaluated before the summary line is added, so the number counts only
        // the pass lines.
        report.Add("All " + report.Count + " checks passed. No games were executed.");
        File.WriteAllLines(Path.Combine(folder, "test-results.txt"), report);
        Console.WriteLine(string.Join(Environment.NewLine, report));
        return 0;
      } catch (Exception ex) {
        // The report so far, followed by the exception text, tells which check failed, because the
        // last PASS line is the one just before it.
        report.Add(ex.ToString()); File.WriteAllLines(Path.Combine(folder, "test-results.txt"), report); Console.Error.WriteLine(ex); return 1;
      }
    }
    /// <summary>
    /// Wraps text in quotes and doubles any inner quote, so a"b becomes "a""b". Commas and line
    /// breaks then stay inside one CSV field.
    /// </summary>
    static string CsvField(string text) { return "\"" + text.Replace("\"", "\"\"") + "\""; }
    /// <summary>
    /// Uses a fixed UTC instant instead of the clock, so the due-interval results are repeatable.
    /// </summary>
    static void UpdateChecks() {
      var settings = new Settings(); var now = new DateTime(2026, 10, 10, 1, 0, 0, DateTimeKind.Utc);
      // A new Settings has no previous check time and automatic checks on, so a check is due at
      // once.
      Check(UpdateService.IsDue(settings, now), "Automatic update checks start enabled for a new library");
      settings.LastUpdateCheckUtc = now;
      // Due status flips between 23 and 24 hours after the last check.
      Check(!UpdateService.IsDue(settings, now.AddHours(23)) && UpdateService.IsDue(settings, now.AddHours(24)), "Automatic update checks respect the once-per-day interval");
      settings.AutoCheckUpdates = false; Check(!UpdateService.IsDue(settings, now.AddDays(2)), "Automatic update checks honor opt-out");
      // A current time one day before the recorded check must count as due, so a backwards clock
      // cannot block checks indefinitely.
      settings.AutoCheckUpdates = true; Check(UpdateService.IsDue(settings, now.AddDays(-1)), "Update checks recover when the system clock moves backwards");
      // The payload supplies its own download URL, which must be ignored in favour of the fixed
      // URL built from the version.
      var parsed = UpdateService.Parse("{\"schema\":1,\"version\":\"9.0.0\",\"downloadUrl\":\"https://unrelated.invalid/evil.exe\"}");
      Check(parsed.Version > UpdateService.CurrentVersion && parsed.DownloadUrl == "https://updates.example/downloads/rally/9.0.0/Rally-9.0.0-Windows.zip", "Newer update versions produce only the fixed official ZIP URL");
      Check(UpdateService.Parse("{\"schema\":1,\"version\":\"0.1.0\"}").Version < UpdateService.CurrentVersion, "Version comparison recognizes older releases without offering a downgrade");
      // A version with a slash must raise InvalidDataException instead of reaching the URL or file
      // names.
      var rejected = false; try { UpdateService.Parse("{\"schema\":1,\"version\":\"1.2.3/evil\"}"); } catch (InvalidDataException) { rejected = true; }
      Check(rejected, "Update version strings cannot inject paths or commands");
      rejected = false; try { UpdateService.Parse("{\"schema\":2,\"version\":\"1.2.3\"}"); } catch (InvalidDataException) { rejected = true; }
      Check(rejected, "Unknown update schemas are rejected");
      // One string of 8193 characters must be refused on size before any JSON parsing.
      rejected = false; try { UpdateService.Parse(new string('x', 8193)); } catch (InvalidDataException) { rejected = true; }
      Check(rejected, "Update metadata size is bounded");
      // The handler replaces the network, so CheckAsync runs against the handler's canned reply
      // and records what the request looked like.
      var handler = new UpdateHandler(); var available = UpdateService.CheckAsync(CancellationToken.None, handler).GetAwaiter().GetResult();
      Check(handler.SafeRequest && available.VersionText == "9.0.0", "Update request sends no library, account credentials, cookies, or paths");
      handler = new UpdateHandler { Payload = new string('x', 8193) };
      rejected = false; try { UpdateService.CheckAsync(CancellationToken.None, handler).GetAwaiter().GetResult(); } catch (InvalidDataException) { rejected = true; }
      Check(rejected, "Oversized server responses are rejected before parsing");
      // A 302 reply must surface as HttpRequestException instead of being followed to another
      // location.
      handler = new UpdateHandler { Status = System.Net.HttpStatusCode.Found };
      rejected = false; try { UpdateService.CheckAsync(CancellationToken.None, handler).GetAwaiter().GetResult(); } catch (System.Net.Http.HttpRequestException) { rejected = true; }
      Check(rejected, "Redirect responses cannot move the update check off the official endpoint");
      // The handler throws before replying, and CheckAsync must let the HttpRequestException reach
      // the caller.
      handler = new UpdateHandler { Fail = true };
      rejected = false; try { UpdateService.CheckAsync(CancellationToken.None, handler).GetAwaiter().GetResult(); } catch (System.Net.Http.HttpRequestException) { rejected = true; }
      Check(rejected, "Offline update checks fail without changing the game library");
    }
    /// <summary>
    /// Builds a folder of five non-runnable files and a one-row CSV, then checks parsing,
    /// discovery, planning and adding to a library.
    /// </summary>
    static void LocalImportChecks(string folder) {
      var gamesFolder = Path.Combine(folder, "local games"); var nested = Path.Combine(gamesFolder, "nested");
      Directory.CreateDirectory(nested);
      // The file name mixes non-ASCII characters, a no-break space and a private-use character, so
      // any normalization or trimming of paths would break the equality checks.
      var weird = Path.Combine(gamesFolder, "テスト\u00A0泣(c1)\uE100.exe");
      var wrapper = Path.Combine(gamesFolder, "th07 (thpatch-en).exe"); var shortcut = Path.Combine(gamesFolder, "game.lnk");
      var helper = Path.Combine(gamesFolder, "UnityCrashHandler64.exe"); var child = Path.Combine(nested, "child.exe");
      // Exactly five files exist, one of them nested, which fixes the candidate count Discover
      // must report.
      foreach (var path in new[] { weird, wrapper, shortcut, helper, child }) File.WriteAllText(path, "fixture only — never run");
      var csv = Path.Combine(folder, "local-import.csv");
      // The arguments contain a quote, a comma and a CRLF line break, so the CSV reader must keep
      // quoted fields that span lines.
      var arguments = "--name \"comma, quote\"\r\n--next"; var note = "Review this note";
      var row = string.Join(",", new[] { "テスト, Game", weird, arguments, gamesFolder, "Other", "High", note }.Select(CsvField));
      // UTF8Encoding(true) writes a byte-order mark, so ReadCsv must still recognize Title as the
      // first header.
      File.WriteAllText(csv, "Title,LaunchPath,Arguments,WorkingDirectory,Source,Confidence,Notes\r\n" + row + "\r\n", new System.Text.UTF8Encoding(true));
      var rows = LocalImports.ReadCsv(csv); var first = rows.Single();
      Check(first.Title == "テスト, Game" && first.LaunchPath == weird && first.WorkingDirectory == gamesFolder && first.Arguments == arguments, "CSV preserves quoted commas, multiline arguments, and exact Unicode paths including NBSP, C1 and private-use characters");
      var plan = Launch.Plan(LocalImports.CreateGame(first));
      Check(plan.FileName == weird && plan.Arguments == arguments && plan.WorkingDirectory == gamesFolder, "Imported launch plan keeps path, arguments and working folder separately");
      // The empty second argument is the exclusion list; the later call passes weird there to show
      // excluded files are skipped.
      var discovered = LocalImports.Discover(new[] { gamesFolder }, new string[0], CancellationToken.None);
      Check(discovered.Candidates.Count == 5 && discovered.Candidates.Any(r => r.LaunchPath == weird) && discovered.Candidates.Any(r => r.LaunchPath == wrapper) && discovered.Candidates.Any(r => r.LaunchPath == child), "Folder discovery finds multiple games per folder and nested games");
      // No candidate starts selected. The crash-handler executable is flagged Helper, while the
      // wrapper, whose name only carries a patch suffix, is not.
      Check(discovered.Candidates.All(r => !r.Selected) && discovered.Candidates.Single(r => r.LaunchPath == helper).Helper && !discovered.Candidates.Single(r => r.LaunchPath == wrapper).Helper, "Discovery requires selection and distinguishes crash helpers from patch wrappers");
      Check(File.ReadAllText(weird) == "fixture only — never run" && File.ReadAllText(wrapper) == "fixture only — never run", "Scanning and CSV parsing leave game files unchanged");
      Check(!LocalImports.Discover(new[] { gamesFolder }, new[] { weird }, CancellationToken.None).Candidates.Any(r => r.LaunchPath == weird), "Excluded files stay omitted on later folder scans");
      var shortcutRow = discovered.Candidates.Single(r => r.LaunchPath == shortcut); var shortcutPlan = Launch.Plan(LocalImports.CreateGame(shortcutRow));
      // With no working-folder override, the plan leaves WorkingDirectory empty and uses shell
      // execution, so the shortcut's own settings apply.
      Check(shortcutPlan.FileName == shortcut && shortcutPlan.UseShellExecute && shortcutPlan.WorkingDirectory == "", "Shortcut launches retain shell behavior and embedded working folder when no override is supplied");
      var wrapperRow = discovered.Candidates.Single(r => r.LaunchPath == wrapper); wrapperRow.WorkingDirectory = folder;
      Check(Launch.Plan(LocalImports.CreateGame(wrapperRow)).WorkingDirectory == folder, "Wrapper working directory can be overridden to its parent");
      // AddSelected returns how many games it added; only first is selected in rows.
      var library = new Library(); first.Selected = true; Check(LocalImports.AddSelected(library, rows) == 1, "Selected CSV entries become manual games");
      // The row is identical to the one already added, so nothing is added and the Favorite set on
      // the existing game remains.
      library.Games[0].Favorite = true; Check(LocalImports.AddSelected(library, rows) == 0 && library.Games[0].Favorite, "Repeated import skips duplicate launch settings without overwriting favorites");
      // Launch settings, not the executable alone, decide duplicates, so changed arguments count
      // as a new game.
      first.Arguments = "--different-game"; Check(LocalImports.AddSelected(library, rows) == 1, "The same executable with different arguments remains a separate game");
      var invalid = new ImportCandidate { Title = "Invalid", LaunchPath = "cmd.exe", Source = "Other", Selected = true };
      var atomic = false; var previousCount = library.Games.Count;
      // first is valid and listed before the invalid entry; an unchanged game count shows
      // validation runs over the whole batch before any game is added.
      try { LocalImports.AddSelected(library, new[] { first, invalid }); } catch (InvalidDataException) { atomic = true; }
      Check(atomic && library.Games.Count == previousCount, "Invalid selected entries are rejected before any library mutation");
      // A drive-relative path and a root-relative path are refused, while a UNC path counts as
      // fully qualified.
      Check(!Launch.SafeTarget("C:relative.exe") && !Launch.SafeTarget(@"\relative.exe") && Launch.SafeTarget(@"\\server\share\game.exe"), "Local imports require fully qualified paths rather than drive-relative paths");
      // The executable is never written, so the added game is expected to be Missing.
      var offline = new ImportCandidate { Title = "Offline game", LaunchPath = Path.Combine(gamesFolder, "offline.exe"), Source = "Other", Selected = true };
      LocalImports.AddSelected(library, new[] { offline });
      Check(Catalog.Visible(library, "Other").Any(g => g.Title == "Offline game" && g.Missing) && !Catalog.Visible(library, "All").Any(g => g.Title == "Offline game"), "Offline manual games remain repairable in Other games while absent from Installed");
      // first now names a folder that does not exist, and planning must throw
      // DirectoryNotFoundException.
      first.WorkingDirectory = Path.Combine(folder, "missing-workdir");
      var missingDirectory = false; try { Launch.Plan(LocalImports.CreateGame(first)); } catch (DirectoryNotFoundException) { missingDirectory = true; }
      Check(missingDirectory, "Missing explicit working folders produce an actionable launch failure");
      Check(!new Settings().UseInAppSignIn, "Default sign-in preference is the user's normal browser");
      Check(DirectStores.ParseEaToken("{\"access_token\":\"fixture-session-response-token\"}") == "fixture-session-response-token", "EA browser connection accepts its returned session response");
      var rejectedEaResponse = false;
      // The pass condition is that the exception message does not include any part of the response
      // body.
      try { DirectStores.ParseEaToken("{\"error\":\"secret-fixture-not-for-error-text\"}"); } catch (ArgumentException ex) { rejectedEaResponse = !ex.Message.Contains("secret-fixture"); }
      Check(rejectedEaResponse, "Invalid EA connection responses are rejected without echoing their contents");
    }
    /// <summary>
    /// Validates a CSV without touching the user's library and writes a plain-text summary to
    /// output. Returns 0 only when every row is valid; any exception is written to output and
    /// returns 1.
    /// </summary>
    public static int CheckCsv(string csv, string output) {
      try {
        var rows = LocalImports.ReadCsv(csv); var library = new Library(); var invalid = new List<string>();
        // Validate returns null for a good row. Valid rows are added one at a time into a
        // throwaway library, so duplicate launch settings collapse and the library count gives the
        // unique total.
        foreach (var row in rows) { var status = LocalImports.Validate(row); if (status != null) invalid.Add(row.Title + ": " + status); else { row.Selected = true; LocalImports.AddSelected(library, new[] { row }); } }
        var outputLines = new List<string> { "# Rally game list check", "", "Entries: " + rows.Count, "Unique launch settings: " + library.Games.Count, "Invalid entries: " + invalid.Count, "" };
        // Rows are grouped by their Confidence text, giving one count line for each distinct value
        // in file order.
        outputLines.AddRange(rows.GroupBy(r => r.Confidence).Select(g => "- " + g.Key + " confidence: " + g.Count()));
        outputLines.Add(""); outputLines.Add("All paths, arguments, notes and working folders were parsed without importing into your personal library or launching a game. These paths belong to your friend's PC; availability on his drive still needs checking there.");
        outputLines.AddRange(invalid);
        File.WriteAllLines(output, outputLines, new System.Text.UTF8Encoding(false));
        return invalid.Count == 0 ? 0 : 1;
      } catch (Exception ex) { File.WriteAllText(output, ex.ToString()); return 1; }
    }
    /// <summary>
    /// Opens the import preview for a CSV off-screen, checks its grid, saves a PNG of it, and
    /// returns 0 only if every check in the tick passed.
    /// </summary>
    public static int RunImportUi(string csv, string folder, string png) {
      Directory.CreateDirectory(folder); var rows = LocalImports.ReadCsv(csv); var result = 1; var app = new System.Windows.Application(); var ui = new Main(folder, false);
      // The window is placed far outside any screen and never activated or shown in the taskbar,
      // so the run does not take focus.
      ui.Window.ShowActivated = false; ui.Window.ShowInTaskbar = false; ui.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; ui.Window.Left = -30000; ui.Window.Top = -30000;
      ui.Window.Loaded += (sender, args) => {
        // The tick polls every 500 ms for the first owned window, the preview, and returns early
        // until it exists. Polling is needed because the preview only appears after the reflective
        // call below has started.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; timer.Tick += (tickSender, tickArgs) => {
          var preview = ui.Window.OwnedWindows.Cast<System.Windows.Window>().FirstOrDefault(); if (preview == null) return; timer.Stop();
          // Nine columns are expected, and the first bound item must be the same path as the first
          // parsed row.
          try { var grid = Descendants(preview).OfType<System.Windows.Controls.DataGrid>().Single(); Check(grid.Items.Count == rows.Count && grid.Columns.Count == 9, "Import preview shows every row and launch field"); Check(grid.Items.Cast<ImportCandidate>().First().LaunchPath == rows[0].LaunchPath, "Preview binding preserves the first exact launch path");
            // Setting IsChecked on the first row's box must update rows[0].Selected through the
            // binding at once; it is then cleared so the preview's state is left unchanged.
            var box = Descendants(grid).OfType<System.Windows.Controls.CheckBox>().First(); box.IsChecked = true; Check(rows[0].Selected, "Preview checkboxes select entries immediately through two-way binding"); box.IsChecked = false;
            var horizontal = Descendants(grid).OfType<System.Windows.Controls.Primitives.ScrollBar>().First(s => s.Orientation == System.Windows.Controls.Orientation.Horizontal);
            Check(horizontal.ActualWidth > 100 && horizontal.Maximum > 0, "Horizontal scrolling remains available for all launch settings and notes");
            // UpdateLayout makes ActualWidth and ActualHeight current before they size the 96-DPI
            // bitmap that is rendered and saved as PNG.
            preview.UpdateLayout(); var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(preview);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using (var shot = File.Create(png)) encoder.Save(shot);
            // An empty library loaded from the folder confirms that opening the preview added
            // nothing.
            Check(Storage.Load(folder).Games.Count == 0, "Opening a CSV preview does not import or launch games"); result = 0; File.WriteAllLines(Path.Combine(folder, "import-ui-test-results.txt"), report);
          } catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "import-ui-test-results.txt"), ex.ToString()); } finally { preview.Close(); }
        }; timer.Start();
        // The timer is running before this call because the tick inspects and closes the preview.
        // After the call returns, the timer is stopped and the main window closed, which ends
        // app.Run.
        try { typeof(Main).GetMethod("PreviewImport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new object[] { rows, false, "Review your friend's game list", "" }); }
        finally { timer.Stop(); ui.Window.Close(); }
      }; app.Run(ui.Window); return result;
    }
    /// <summary>
    /// Opens the Add menu built by the private CreateAddMenu, checks its size and item colors, and
    /// saves a PNG. Returns 0 only when those checks pass.
    /// </summary>
    public static int RunMenuUi(string folder, string png) {
      Directory.CreateDirectory(folder); var result = 1; var app = new System.Windows.Application(); var ui = new Main(folder, false);
      ui.Window.ShowActivated = false; ui.Window.ShowInTaskbar = false; ui.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; ui.Window.Left = -30000; ui.Window.Top = -30000;
      ui.Window.Loaded += (s, e) => {
        var menu = (System.Windows.Controls.ContextMenu)typeof(Main).GetMethod("CreateAddMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, null);
        menu.IsOpen = true;
        // Work is queued at ApplicationIdle so the opened popup has been laid out and rendered
        // before its size is measured.
        ui.Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => {
          try {
            menu.UpdateLayout(); Check(menu.ActualWidth >= 252 && menu.ActualHeight >= 100, "Add menu opens with comfortable row spacing");
            Check(menu.Items.Cast<System.Windows.Controls.MenuItem>().All(i => i.Foreground.ToString() == "#FFE4D8EE"), "All dropdown entries use Rally's readable foreground color");
            // The fractional sizes are rounded up so the bitmap is never smaller than the menu.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(menu.ActualWidth), (int)Math.Ceiling(menu.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(menu);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using (var shot = File.Create(png)) encoder.Save(shot);
            File.WriteAllLines(Path.Combine(folder, "menu-ui-test-results.txt"), report); result = 0;
          } catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "menu-ui-test-results.txt"), ex.ToString()); } finally { menu.IsOpen = false; ui.Window.Close(); }
        }));
      }; app.Run(ui.Window); return result;
    }
    /// <summary>
    /// Runs the browser sign-in dialog for each listed source and checks that no embedded browser
    /// is created. Here result starts at 0 and a caught failure sets it to 1.
    /// </summary>
    public static int RunSignInUi(string folder, string png) {
      Directory.CreateDirectory(folder); var result = 0; var app = new System.Windows.Application(); var ui = new Main(folder, false);
      ui.Window.ShowActivated = false; ui.Window.ShowInTaskbar = false; ui.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; ui.Window.Left = -30000; ui.Window.Top = -30000;
      ui.Window.Loaded += (s, e) => {
        foreach (var source in new[] { "Epic", "EA" }) {
          // Each iteration creates its own timer, and the foreach variable is fresh per iteration,
          // so each tick reports the source it was created for.
          var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; timer.Tick += (tickSender, tickArgs) => {
            var dialog = ui.Window.OwnedWindows.Cast<System.Windows.Window>().FirstOrDefault(); if (dialog == null) return; timer.Stop();
            try {
              Check(!Descendants(dialog).OfType<Microsoft.Web.WebView2.Wpf.WebView2>().Any(), source + " default-browser flow creates no embedded login browser");
              Check(Descendants(dialog).OfType<System.Windows.Controls.Button>().Any(b => Convert.ToString(b.Content).Contains("Open " + source + " sign-in")), source + " offers the normal browser sign-in button");
              if (source == "EA") {
                Check(Descendants(dialog).OfType<System.Windows.Controls.Button>().Any(b => Convert.ToString(b.Content).Contains("Get connection response")), "EA browser flow includes its connection-response step");
                dialog.UpdateLayout(); var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(dialog);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using (var shot = File.Create(png)) encoder.Save(shot);
              }
            } catch (Exception ex) { result = 1; report.Add(ex.ToString()); }
            finally { dialog.Close(); }
          }; timer.Start();
          // The false argument matches the preference checked in LocalImportChecks, where in-app
          // sign-in defaults to off.
          try { typeof(Main).GetMethod("BrowserSignIn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new object[] { ui.Window, source, false }); }
          finally { timer.Stop(); }
        }
        File.WriteAllLines(Path.Combine(folder, "sign-in-ui-test-results.txt"), report); ui.Window.Close();
      }; app.Run(ui.Window); return result;
    }
    /// <summary>
    /// Builds one Game element with the five child fields the LaunchBox scanner reads; an empty
    /// emulator string yields an empty Emulator element.
    /// </summary>
    static XElement LbGame(string id, string title, string path, string platform, string emulator) {
      return new XElement("Game", new XElement("ID", id), new XElement("Title", title), new XElement("ApplicationPath", path), new XElement("Platform", platform), new XElement("Emulator", emulator));
    }
    /// <summary>
    /// Seeds a library of three games and a catalog of two single-account stores, then clicks
    /// through the main window's views. Returns 0 when every UI check passes.
    /// </summary>
    public static int RunUi(string folder) {
      folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
      var library = new Library();
      library.Games.Add(new Game { Id = "ui:alpha", Title = "Alpha", Source = "Steam", Target = "steam://rungameid/1" });
      library.Games.Add(new Game { Id = "ui:beta", Title = "Beta", Source = "Epic", Target = "com.epicgames.launcher://apps/test" });
      // Gamma's source is Other and it is in no catalog store, so it appears in All but not in
      // Library.
      library.Games.Add(new Game { Id = "ui:gamma", Title = "Gamma", Source = "Other", Target = "steam://rungameid/3" });
      Storage.Save(library, folder);
      var snapshot = new CatalogSnapshot();
      snapshot.Stores.Add(new CatalogStore { Source = "Steam", AccountId = "ui-account-a", AccountLabel = "First account", State = "ready", Games = new List<CatalogGame> { new CatalogGame { Source = "Steam", StoreId = "1", Title = "Alpha", Target = "steam://rungameid/1" } } });
      snapshot.Stores.Add(new CatalogStore { Source = "Epic", AccountId = "ui-account-b", AccountLabel = "Second account", State = "ready", Games = new List<CatalogGame> { new CatalogGame { Source = "Epic", StoreId = "test", Title = "Beta", Target = "com.epicgames.launcher://apps/test" } } });
      // Store ids and local detection link the first two games to their catalog entries. The
      // library is saved again so the window loads these values along with the catalog.
      library.Games[0].StoreId = "1"; library.Games[1].StoreId = "test"; library.Games[0].LocalDetected = true; library.Games[1].LocalDetected = true; Storage.Save(library, folder); Catalog.Save(snapshot, folder);
      var exit = 0; var app = new System.Windows.Application();
      var ui = new Main(folder, false);
      ui.Window.ShowActivated = false; ui.Window.ShowInTaskbar = false; ui.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; ui.Window.Left = -30000; ui.Window.Top = -30000;
      ui.Window.Loaded += (sender, arguments) => {
        ui.Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() => {
          try {
            var list = (System.Windows.Controls.ItemsControl)ui.Window.FindName("Games");
            var search = (System.Windows.Controls.TextBox)ui.Window.FindName("Search");
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavAll")); Check(list.Items.Count == 3, "UI loads persisted games");
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavLibrary")); Check(list.Items.Count == 2, "Library uses connected ownership catalogs");
            // Index 1 is expected to be the first account, which owns only Alpha. Index 0 is
            // restored so later views are not filtered by account.
            var accounts = (System.Windows.Controls.ComboBox)ui.Window.FindName("AccountView"); accounts.SelectedIndex = 1; Check(list.Items.Count == 1 && ((Game)list.Items[0]).Title == "Alpha", "Account picker filters to one account's owned games"); accounts.SelectedIndex = 0;
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavAll"));
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavEpic")); Check(list.Items.Count == 1 && ((Game)list.Items[0]).Title == "Beta", "Source navigation filters games");
            search.Text = "No match"; Check(list.Items.Count == 0, "Search narrows the current source and shows an empty result"); search.Text = "";
            // Favorite acts on whichever game is selected at that moment; the Favorites count of
            // one and the reload check below require that game to be Alpha.
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavAll")); search.Text = "Alpha"; search.Text = ""; Click((System.Windows.Controls.Button)ui.Window.FindName("Favorite")); Click((System.Windows.Controls.Button)ui.Window.FindName("NavFavorites"));
            Check(list.Items.Count == 1, "Favorite control updates the Favorites view");
            // Filtering to Gamma leaves one card, and UpdateLayout generates its visual tree so
            // Descendants can find the button.
            Click((System.Windows.Controls.Button)ui.Window.FindName("NavAll")); search.Text = "Gamma"; ui.Window.UpdateLayout();
            var card = Descendants(list).OfType<System.Windows.Controls.Button>().First(b => b.Tag is Game); Click(card);
            Check(((System.Windows.Controls.TextBlock)ui.Window.FindName("SelectedTitle")).Text == "Gamma", "Game card selects its launch details through routed events");
            Click((System.Windows.Controls.Button)ui.Window.FindName("Hide")); search.Text = "";
            // Hiding Gamma leaves two visible games, and a fresh Load shows the hidden id was
            // written to storage at once.
            Check(list.Items.Count == 2 && Storage.Load(folder).HiddenIds.Contains("ui:gamma"), "Hide control updates the view and persists hidden entries");
            Check(Storage.Load(folder).Games.Single(g => g.Id == "ui:alpha").Favorite, "Favorite survives storage reload");
            Check(ui.Window.ActualWidth >= 950 && ui.Window.ActualHeight >= 670, "Window layout loads at supported dimensions");
            var addMenu = (System.Windows.Controls.ContextMenu)typeof(Main).GetMethod("CreateAddMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, null);
            var firstAddItem = (System.Windows.Controls.MenuItem)addMenu.Items[0];
            addMenu.ApplyTemplate(); firstAddItem.ApplyTemplate();
            // Three items, the window's RallyMenu style, and no ToggleButton inside the templated
            // first item are expected.
            Check(addMenu.Items.Count == 3 && ReferenceEquals(addMenu.Style, ui.Window.Resources["RallyMenu"]) && firstAddItem.Template != null && !Descendants(firstAddItem).OfType<System.Windows.Controls.Primitives.ToggleButton>().Any(), "Add menu uses Rally's custom template without the Windows icon gutter");
            // Feeding a newer release and then the running version through ApplyUpdate checks that
            // the notice both appears and clears. ToString(3) gives major.minor.build.
            typeof(Main).GetMethod("ApplyUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new object[] { new UpdateRelease { VersionText = "9.0.0" } });
            Check(((System.Windows.Controls.Button)ui.Window.FindName("UpdateNotice")).Visibility == System.Windows.Visibility.Visible, "A newer release reveals the update notice");
            typeof(Main).GetMethod("ApplyUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ui, new object[] { new UpdateRelease { VersionText = UpdateService.CurrentVersion.ToString(3) } });
            Check(((System.Windows.Controls.Button)ui.Window.FindName("UpdateNotice")).Visibility == System.Windows.Visibility.Collapsed, "The current release clears the update notice");
            File.WriteAllLines(Path.Combine(folder, "ui-test-results.txt"), report.Concat(new[] { "All UI checks passed. No games were executed." }));
          } catch (Exception ex) { exit = 1; File.WriteAllLines(Path.Combine(folder, "ui-test-results.txt"), report.Concat(new[] { ex.ToString() })); }
          finally { ui.Window.Close(); }
        }));
      };
      app.Run(ui.Window); return exit;
    }
    /// <summary>
    /// Raises Click directly instead of simulating input, so the handlers run synchronously on an
    /// off-screen, unfocused window; a Command bound to the button would not run this way.
    /// </summary>
    static void Click(System.Windows.Controls.Button button) { button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, button)); }
    /// <summary>
    /// Starts an embedded WebView2 off-screen, navigates to about:blank, and writes one result
    /// line. Returns 0 only when that navigation succeeds.
    /// </summary>
    public static int RunBrowser(string folder) {
      folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
      var app = new System.Windows.Application(); var exit = 1;
      var window = new System.Windows.Window { Width = 640, Height = 600, Left = -30000, Top = -30000, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, ShowActivated = false, ShowInTaskbar = false };
      var browser = new Microsoft.Web.WebView2.Wpf.WebView2(); window.Content = browser;
      // The 30-second timer is the failure path if initialization or navigation never completes;
      // each success or error path stops it first.
      var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
      timer.Tick += (s, e) => { timer.Stop(); File.WriteAllText(Path.Combine(folder, "browser-test.txt"), "FAILED: Browser initialization timed out."); browser.Dispose(); window.Close(); };
      window.Loaded += async (s, e) => {
        EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> completed = null;
        timer.Start();
        try {
          // The browser profile lives under the test folder, so the run keeps its own data apart
          // from any other profile.
          var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "profile"));
          await browser.EnsureCoreWebView2Async(environment);
          completed = (sender, args) => {
            // The navigation result decides the exit code, and disposing the browser and closing
            // the window ends app.Run.
            exit = args.IsSuccess ? 0 : 1; timer.Stop(); File.WriteAllText(Path.Combine(folder, "browser-test.txt"), exit == 0 ? "PASS: Rally's embedded browser initialized and loaded a local blank page. No sign-in performed." : "FAILED: Blank page navigation failed.");
            browser.Dispose(); window.Close(); };
          browser.CoreWebView2.NavigationCompleted += completed; browser.CoreWebView2.Navigate("about:blank");
        } catch (Exception ex) {
          timer.Stop(); File.WriteAllText(Path.Combine(folder, "browser-test.txt"), ex.ToString()); browser.Dispose(); window.Close();
        }
      };
      app.Run(window); return exit;
    }
    /// <summary>
    /// Replaces the network for UpdateService.CheckAsync: it records the request's shape and
    /// returns a configurable status and body, or throws to act as offline.
    /// </summary>
    sealed class UpdateHandler : System.Net.Http.HttpMessageHandler {
      public bool Fail;
      public bool SafeRequest;
      protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancel) {
        // Evaluated before the Fail branch, so even a failing call records whether it was a
        // bodiless GET to the expected endpoint with no Authorization or Cookie header.
        SafeRequest = request.Method == System.Net.Http.HttpMethod.Get && request.RequestUri.AbsoluteUri == "https://updates.example/downloads/rally/latest.json" && request.Content == null && request.Headers.Authorization == null && !request.Headers.Contains("Cookie");
        if (Fail) throw new System.Net.Http.HttpRequestException("Fixture offline");
        return System.Threading.Tasks.Task.FromResult(new System.Net.Http.HttpResponseMessage(Status) { Content = new System.Net.Http.StringContent(Payload, System.Text.Encoding.UTF8, "application/json") });
      }
      /// <summary>
      /// The defaults give a 200 reply advertising 9.0.0, which the safe-request check expects as
      /// the available version.
      /// </summary>
      public string Payload = "{\"schema\":1,\"version\":\"9.0.0\"}"; public System.Net.HttpStatusCode Status = System.Net.HttpStatusCode.OK;
    }
    /// <summary>
    /// Walks the visual tree depth first, yielding each child before its own descendants. Only
    /// realized visuals appear, so callers update layout or apply templates before searching.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> Descendants(System.Windows.DependencyObject root) {
      for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) {
        var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i); yield return child;
        foreach (var descendant in Descendants(child)) yield return descendant;
      }
    }
  }
}
