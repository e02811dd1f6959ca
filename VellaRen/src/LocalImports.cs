/*
 * Turns local game entries into library games from two inputs: a CSV file read by ReadCsv, or a
 * folder scan by Discover that lists .exe, .lnk and .url files. Both produce ImportCandidate rows.
 * Each row's Status comes from Validate, or from Availability when validation passes, so a user
 * can review and tick rows. AddSelected revalidates the ticked rows and skips any whose target,
 * arguments and effective working folder match a game already in the library. It turns the rest
 * into manual games through CreateGame. Both inputs stop at 50,000 rows: the CSV reader throws,
 * while the scan returns what it found with a message.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VellaRen
{
    /// <summary>
    /// One reviewable import row. Status holds either the first Validate message or the
    /// Availability text, and Selected marks rows that AddSelected will add.
    /// </summary>
    public sealed class ImportCandidate
    {
        public bool Selected { get; set; }
        public string Title { get; set; }
        public string LaunchPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Compared case-insensitively with "Low", which keeps a CSV row unticked and changes its
        /// Status.
        /// </summary>
        public string Confidence { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Set only by Discover, from IsHelper on .exe files; CSV rows keep false.
        /// </summary>
        public bool Helper { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Candidates from a folder scan, plus messages for folders that couldn't be read and for
    /// reaching the 50,000-candidate cap.
    /// </summary>
    public sealed class DiscoveryResult
    {
        public List<ImportCandidate> Candidates = new List<ImportCandidate>();
        public List<string> Messages = new List<string>();
    }

    public static class LocalImports
    {
        /// <summary>
        /// The first row supplies column names, trimmed and matched case-insensitively, so "title"
        /// and " Title" count as the same column and a file with both is rejected. Any format
        /// problem throws InvalidDataException and returns nothing; no single row is skipped.
        /// </summary>
        public static List<ImportCandidate> ReadCsv(string path)
        {
            var rows = new List<ImportCandidate>();
            // Strict UTF-8 decoding throws on invalid bytes, though a byte order mark can still
            // select another encoding.
            using (var reader = new StreamReader(path, new UTF8Encoding(false, true), true))
            using (var parser = new TextFieldParser(reader))
            {
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = false;
                if (parser.EndOfData) throw new InvalidDataException("This CSV is empty.");
                string[] fields = parser.ReadFields();
                var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < fields.Length; i++)
                {
                    string name = fields[i].Trim();
                    if (columns.ContainsKey(name)) throw new InvalidDataException("The CSV has a repeated column: " + name);
                    columns.Add(name, i);
                }
                if (!columns.ContainsKey("Title") || !columns.ContainsKey("LaunchPath"))
                    throw new InvalidDataException("The CSV needs Title and LaunchPath columns. Arguments, WorkingDirectory, Source, Confidence and Notes are optional.");
                while (!parser.EndOfData)
                {
                    string[] values = parser.ReadFields();
                    // Every data row must have exactly as many fields as the header, so one short
                    // or long row stops the whole import.
                    if (values.Length != fields.Length)
                        throw new InvalidDataException("A CSV row has the wrong number of columns near line " + parser.LineNumber + ".");
                    // Optional columns absent from the header read as empty strings, never null.
                    Func<string, string> get = name => columns.ContainsKey(name) ? values[columns[name]] : "";
                    var row = new ImportCandidate
                    {
                        Title = get("Title"),
                        LaunchPath = get("LaunchPath"),
                        Arguments = get("Arguments"),
                        WorkingDirectory = get("WorkingDirectory"),
                        Source = get("Source"),
                        Confidence = get("Confidence"),
                        Notes = get("Notes")
                    };
                    // An empty Source becomes Other, so a CSV without a Source column still passes
                    // the source check in Validate.
                    if (string.IsNullOrEmpty(row.Source)) row.Source = "Other";
                    string problem = Validate(row);
                    row.Status = problem ?? Availability(row);
                    // Only rows that validate, point at an existing file and aren't Low confidence
                    // start ticked. For example, a valid row with Confidence "low" shows its
                    // Status but stays unticked.
                    row.Selected = problem == null && File.Exists(row.LaunchPath)
                        && !string.Equals(row.Confidence, "Low", StringComparison.OrdinalIgnoreCase);
                    rows.Add(row);
                    // The count is checked after adding, so the 50,001st row throws and every row
                    // read so far is discarded.
                    if (rows.Count > 50000) throw new InvalidDataException("Import at most 50,000 entries at once.");
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns the first problem found, in this order, or null when the row can be added. The
        /// source list is matched case-sensitively, so "steam" is rejected while "Steam" passes; an
        /// empty working folder is allowed.
        /// </summary>
        public static string Validate(ImportCandidate row)
        {
            if (string.IsNullOrWhiteSpace(row.Title)) return "Enter a title";
            // URIs are turned away even when the target check accepts them.
            if (!Launch.SafeTarget(row.LaunchPath) || Launch.IsUri(row.LaunchPath))
                return "Choose an absolute exe, lnk or url path";
            if ((row.Arguments ?? "").Contains("\0")) return "Arguments contain an invalid character";
            if (!string.IsNullOrEmpty(row.WorkingDirectory)
                && (!Launch.AbsolutePath(row.WorkingDirectory)
                    || row.WorkingDirectory.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0))
                return "Choose an absolute working folder";
            if (new[] { "Other", "Steam", "Epic", "EA", "Xbox", "LaunchBox" }.Contains(row.Source) == false)
                return "Choose a supported source (usually Other)";
            return null;
        }

        /// <summary>
        /// Describes whether a valid row can be used on this machine. The first matching case wins,
        /// so a missing file hides the helper and confidence notes.
        /// </summary>
        public static string Availability(ImportCandidate row)
        {
            if (!File.Exists(row.LaunchPath)) return "Path unavailable on this PC";
            if (!string.IsNullOrEmpty(row.WorkingDirectory) && !Directory.Exists(row.WorkingDirectory))
                return "Working folder unavailable";
            if (row.Helper) return "Possible helper — review";
            return string.Equals(row.Confidence, "Low", StringComparison.OrdinalIgnoreCase) ? "Low confidence — review notes" : "Ready to add";
        }

        /// <summary>
        /// Gives the working folder a launch will use: the given folder if there is one, otherwise
        /// the target's own folder for .exe files and an empty string for other types. For example,
        /// C:\Games\Foo\foo.exe with no folder gives C:\Games\Foo, while a .lnk target gives an
        /// empty string.
        /// </summary>
        private static string WorkingFolder(string target, string specified)
        {
            return string.IsNullOrEmpty(specified)
                ? (Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(target) : "")
                : specified;
        }

        /// <summary>
        /// Target and effective working folder are compared ignoring case, while arguments must
        /// match exactly. Because effective folders are compared, a game saved with no folder and a
        /// row naming the exe's own folder still count as the same launch.
        /// </summary>
        public static bool SameLaunch(Game game, ImportCandidate row)
        {
            return string.Equals(game.Target, row.LaunchPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(game.Arguments ?? "", row.Arguments ?? "", StringComparison.Ordinal)
                && string.Equals(WorkingFolder(game.Target ?? "", game.WorkingDirectory), WorkingFolder(row.LaunchPath, row.WorkingDirectory), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Revalidates so that a row edited after review can't become an invalid game. The id is
        /// "manual:" plus the 32 hex digits of a new GUID.
        /// </summary>
        public static Game CreateGame(ImportCandidate row)
        {
            string problem = Validate(row);
            if (problem != null) throw new InvalidDataException(row.Title + ": " + problem);
            // Missing records whether the target existed at import time. With Confidence High and
            // notes "Needs a controller", Notes reads "Imported local game. Confidence: High.
            // Needs a controller".
            return new Game
            {
                Id = "manual:" + Guid.NewGuid().ToString("N"),
                Title = row.Title,
                Target = row.LaunchPath,
                Arguments = row.Arguments ?? "",
                WorkingDirectory = WorkingFolder(row.LaunchPath, row.WorkingDirectory),
                Source = row.Source,
                Platform = "PC",
                Manual = true,
                CustomLaunch = true,
                Missing = !File.Exists(row.LaunchPath),
                Notes = "Imported local game." + (string.IsNullOrEmpty(row.Confidence) ? "" : " Confidence: " + row.Confidence + ".") + (string.IsNullOrEmpty(row.Notes) ? "" : " " + row.Notes)
            };
        }

        /// <summary>
        /// Adds the ticked rows and returns how many were actually new.
        /// </summary>
        public static int AddSelected(Library library, IEnumerable<ImportCandidate> rows)
        {
            var selected = rows.Where(r => r.Selected).ToList();
            // Every selected row is validated before any is added, so one bad row throws and
            // leaves the library untouched.
            foreach (var row in selected)
            {
                string problem = Validate(row);
                if (problem != null) throw new InvalidDataException(row.Title + ": " + problem);
            }
            int added = 0;
            foreach (var row in selected)
            {
                // The library grows inside this loop, so two identical selected rows add only one
                // game.
                if (library.Games.Any(g => SameLaunch(g, row))) continue;
                library.Games.Add(CreateGame(row));
                added++;
            }
            return added;
        }

        /// <summary>
        /// Flags executables that look like installers, updaters, crash reporters, config tools or
        /// emulators rather than games. Some name words must come at the start, so "setup_game"
        /// matches but "gamesetup" doesn't. Others, such as config, updat, crashhandler and
        /// crashreport, match anywhere, so "GameConfig" is flagged.
        /// </summary>
        public static bool IsHelper(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (Regex.IsMatch(name, @"^(unins|uninstall|setup|install|patch|xdelta|vcredist|dxsetup|directx|autohotkey|UnityCrashHandler|CrashReportClient|Adobe AIR)|config|updat|crashhandler|crashreport|^replay(?:viewer)?$|^dosbox|^xenia|^pcsx|^retroarch", RegexOptions.IgnoreCase)) return true;
            try
            {
                // When the name passes, the product name and description are searched for whole
                // words such as Setup or Updater. A file whose version info can't be read counts
                // as not a helper.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                return Regex.IsMatch((version.ProductName ?? "") + " " + (version.FileDescription ?? ""), @"\b(?:Setup|Uninstall|Inno Setup|Updater)\b", RegexOptions.IgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks a display title in order: product name, then file description, skipping either one
        /// if it mentions an engine, Microsoft, Standalone, Bootstrap or Launcher. Next comes the
        /// second line of app.info in a sibling folder named after the file plus "_Data".
        /// </summary>
        private static string TitleFor(string path)
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(path);
                foreach (string value in new[] { version.ProductName, version.FileDescription })
                    if (!string.IsNullOrWhiteSpace(value) && !Regex.IsMatch(value, @"Unity|Microsoft|Unreal Engine|Standalone|Bootstrap|Launcher", RegexOptions.IgnoreCase)) return value;
                string info = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_Data", "app.info");
                // The 64 KB limit keeps a large file from being read whole.
                if (File.Exists(info) && new FileInfo(info).Length <= 64 * 1024)
                {
                    string[] lines = File.ReadAllLines(info);
                    if (lines.Length > 1 && !string.IsNullOrWhiteSpace(lines[1])) return lines[1];
                }
            }
            catch { }
            // Any failure above falls through to the file name. Generic names such as Launcher
            // take the parent folder's name instead, so C:\Games\Foo\Launcher.exe becomes Foo.
            string fallback = Path.GetFileNameWithoutExtension(path);
            if (Regex.IsMatch(fallback, @"^(game|start|launch|launcher)$", RegexOptions.IgnoreCase))
                return new DirectoryInfo(Path.GetDirectoryName(path)).Name;
            return fallback;
        }

        /// <summary>
        /// Walks the roots depth-first with an explicit stack, checking cancellation for each
        /// folder and each file. Discovered rows are never preselected and always carry Review
        /// confidence, so each one needs the user's tick.
        /// </summary>
        public static DiscoveryResult Discover(IEnumerable<string> roots, IEnumerable<string> excluded, CancellationToken cancel)
        {
            var result = new DiscoveryResult();
            // Full paths are compared case-insensitively, so overlapping roots or repeated entries
            // are scanned only once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var exclusions = new HashSet<string>(excluded ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>(roots);
            while (stack.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                string dir = stack.Pop();
                try
                {
                    string full = Path.GetFullPath(dir);
                    // Reparse points such as junctions and symbolic links are not entered, which
                    // keeps the walk from looping or leaving the chosen folders.
                    if (!visited.Add(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (string child in Directory.GetDirectories(full)) stack.Push(child);
                    foreach (string file in Directory.GetFiles(full))
                    {
                        cancel.ThrowIfCancellationRequested();
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        // Exclusions must match the full file path exactly, ignoring case.
                        if (exclusions.Contains(file) || ext != ".exe" && ext != ".lnk" && ext != ".url") continue;
                        bool helper = ext == ".exe" && IsHelper(file);
                        var row = new ImportCandidate
                        {
                            Title = TitleFor(file),
                            LaunchPath = file,
                            Arguments = "",
                            WorkingDirectory = ext == ".exe" ? Path.GetDirectoryName(file) : "",
                            Source = "Other",
                            Helper = helper,
                            Confidence = "Review",
                            Notes = "Discovered from a folder you selected. Check the launch settings before adding.",
                            Selected = false
                        };
                        row.Status = Availability(row);
                        result.Candidates.Add(row);
                        // Unlike ReadCsv, reaching the cap returns the partial result with a
                        // message instead of throwing.
                        if (result.Candidates.Count >= 50000)
                        {
                            result.Messages.Add("Stopped at 50,000 candidates. Choose smaller folders for the next scan.");
                            return result;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    // Read and access errors are recorded per folder and the scan goes on. Because
                    // the try covers the file loop, an error partway through a folder drops that
                    // folder's remaining files. Cancellation is rethrown first so that it isn't
                    // logged as a read error.
                    result.Messages.Add("Couldn't read " + dir + ": " + ex.Message);
                }
            }
            return result;
        }
    }
}
