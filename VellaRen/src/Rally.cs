/*
 * Provides the launch planning for a game entry and the program's entry point. Launch checks a
 * game's target (executable, shortcut, launcher link or packaged app) and turns it into a
 * ProcessStartInfo, throwing an exception with a user-facing message when something is missing.
 * Main reads the first argument to choose a test, update check, brand asset, scan or snapshot
 * mode; otherwise it opens the main window on the data folder next to the executable.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading;
using System.Runtime.Versioning;
using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Interop; using System.Windows.Threading;
using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.Wpf; using Microsoft.Win32; using Forms=System.Windows.Forms; using Drawing=System.Drawing; using Xml=System.Xml.Linq; using Json=System.Web.Script.Serialization.JavaScriptSerializer;
namespace VellaRen {
 /// <summary>
 /// Link targets are only accepted when their scheme is in this set; the match ignores case.
 /// </summary>
 public static class Launch { static readonly HashSet<string> Schemes=new HashSet<string>(new[]{"steam","com.epicgames.launcher","origin","origin2","link2ea","ea","uplay","battlenet","goggalaxy"},StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Removes one pair of surrounding double quotes and turns null into "". For example, "C:\a b" in
  /// quotes gives C:\a b; a lone quote character is left unchanged.
  /// </summary>
  public static string ExactPath(string value){ value=value??""; return value.Length>=2 && value[0]=='"' && value[value.Length-1]=='"' ? value.Substring(1,value.Length-2):value; }
  /// <summary>
  /// Uri.TryCreate parses a path like C:\x as a file URI, so the IsFile check keeps local paths
  /// from counting as links.
  /// </summary>
  public static bool IsUri(string target){ if(string.IsNullOrEmpty(target))return false; if(target.StartsWith(@"shell:AppsFolder\",StringComparison.OrdinalIgnoreCase))return true; Uri u; return Uri.TryCreate(target,UriKind.Absolute,out u) && !u.IsFile; }
  /// <summary>
  /// The 17 characters after the shell:AppsFolder\ prefix must look like Family!App. Other link
  /// targets need an allowed scheme. Anything else must be an absolute path ending in .exe, .lnk or
  /// .url. A target containing a line break is always rejected.
  /// </summary>
  public static bool SafeTarget(string target){ if(string.IsNullOrWhiteSpace(target)||target.IndexOfAny(new[]{'\r','\n'})>=0)return false; if(target.StartsWith(@"shell:AppsFolder\",StringComparison.OrdinalIgnoreCase))return Regex.IsMatch(target.Substring(17),@"^[\w.\-]+![\w.\-]+$"); if(IsUri(target)){Uri u;return Uri.TryCreate(target,UriKind.Absolute,out u)&&Schemes.Contains(u.Scheme);} var extension=Path.GetExtension(target).ToLowerInvariant(); return AbsolutePath(target)&&(extension==".exe"||extension==".lnk"||extension==".url"); }
  /// <summary>
  /// Accepts a drive root such as C:\ or D:/, or a UNC path with a server and share (\\srv\share).
  /// A relative path like C:game.exe does not match.
  /// </summary>
  public static bool AbsolutePath(string path){ return !string.IsNullOrEmpty(path) && Regex.IsMatch(path, @"^(?:[A-Za-z]:[\\/]|\\\\[^\\/]+[\\/][^\\/]+(?:[\\/]|$))"); }
  /// <summary>
  /// Follows Windows command-line quoting: backslashes right before a quote are doubled and the
  /// quote is escaped. Trailing backslashes are also doubled so the closing quote stays intact. For
  /// example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
  /// </summary>
  public static string Quote(string value){return "\""+Regex.Replace(value,@"(\\*)""",m=>m.Groups[1].Value+m.Groups[1].Value+"\\\"")+new string('\\',value.Reverse().TakeWhile(c=>c=='\\').Count())+"\"";}
  /// <summary>
  /// LaunchBox games skip all target checks. For other games, each check runs in order so the first
  /// failing one gives its specific message. Packaged apps open through explorer.exe with the
  /// quoted target, and their Arguments are ignored. A given working folder must exist; otherwise
  /// an .exe runs from its own folder.
  /// </summary>
  public static ProcessStartInfo Plan(Game game){ if(game.NeedsLaunchBox){var exe=Path.Combine(game.LaunchBoxRoot??"","LaunchBox.exe"); if(!File.Exists(exe))throw new IOException("LaunchBox.exe was not found. Choose the correct LaunchBox folder in Connections."); return new ProcessStartInfo(exe){UseShellExecute=true,WorkingDirectory=game.LaunchBoxRoot};} if(!SafeTarget(game.Target))throw new IOException("Choose a game executable, game shortcut, or supported launcher link in Edit game."); if(!IsUri(game.Target)&&!File.Exists(game.Target))throw new FileNotFoundException("The game or shortcut was not found. Reconnect its drive or edit its launch path."); if(!string.IsNullOrEmpty(game.ContentPath)&&!IsUri(game.ContentPath)&&!File.Exists(game.ContentPath)&&!Directory.Exists(game.ContentPath))throw new FileNotFoundException("The game's files were not found. Reconnect its drive, or refresh the library after reinstalling."); var psi=game.Target.StartsWith(@"shell:AppsFolder\",StringComparison.OrdinalIgnoreCase)?new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),Quote(game.Target)){UseShellExecute=true}:new ProcessStartInfo(game.Target,game.Arguments??""){UseShellExecute=true}; if(!string.IsNullOrEmpty(game.WorkingDirectory)){if(!Directory.Exists(game.WorkingDirectory))throw new DirectoryNotFoundException("The working folder was not found. Reconnect its drive or update it in Edit game."); psi.WorkingDirectory=game.WorkingDirectory;} else if(!IsUri(game.Target)&&Path.GetExtension(game.Target).Equals(".exe",StringComparison.OrdinalIgnoreCase)) psi.WorkingDirectory=Path.GetDirectoryName(game.Target); return psi;}
 }
 public static class Program { [STAThread]
  public static int Main(string[] args){ var dataDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data");
   // Each mode needs a minimum number of arguments. If too few are given, for example --ui-test
   // alone, Main falls through and starts the normal window.
   try{ if(args.Length>0&&args[0]=="--self-test") return Tests.Run(args.Length>1?args[1]:Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-work")); if(args.Length>1&&args[0]=="--ui-test") return Tests.RunUi(args[1]); if(args.Length>1&&args[0]=="--browser-test") return Tests.RunBrowser(args[1]); if(args.Length>2&&args[0]=="--import-check") return Tests.CheckCsv(args[1],args[2]); if(args.Length>3&&args[0]=="--import-ui-test") return Tests.RunImportUi(args[1],args[2],args[3]); if(args.Length>2&&args[0]=="--sign-in-ui-test") return Tests.RunSignInUi(args[1],args[2]); if(args.Length>2&&args[0]=="--menu-ui-test") return Tests.RunMenuUi(args[1],args[2]); if(args.Length>1&&args[0]=="--update-check"){ var release=UpdateService.CheckAsync(CancellationToken.None,null).GetAwaiter().GetResult(); File.WriteAllText(args[1],"Latest Rally: "+release.VersionText+"\nDownload: "+release.DownloadUrl); return 0;} if(args.Length>1&&args[0]=="--brand-assets"){Brand.Create(args[1]); return 0;}
    // Loads the library, merges the scan into its games and saves it back to the same folder. The
    // scan messages are written to scan-report.txt beside it.
    if(args.Length>0&&args[0]=="--scan"){if(args.Length>1)dataDir=args[1]; var lib=Storage.Load(dataDir); var result=Scanner.Scan(lib.Settings); lib.Games=Scanner.Merge(lib,result); Storage.Save(lib,dataDir); File.WriteAllLines(Path.Combine(dataDir,"scan-report.txt"),result.Messages); Console.WriteLine("Found "+result.Games.Count+" entries."); return 0;}
    // Usage is --snapshot <png> [dataDir]. Because the app shuts down when the main window closes,
    // closing the window ends app.Run.
    bool snap=args.Length>1&&args[0]=="--snapshot"; if(snap&&args.Length>2)dataDir=args[2]; var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
    // Marking the exception handled keeps the app running after the warning is shown.
    app.DispatcherUnhandledException+=(sender,e)=>{MessageBox.Show("Rally couldn't finish that action.\n\n"+e.Exception.Message,"Rally",MessageBoxButton.OK,MessageBoxImage.Warning);e.Handled=true;};
    // The snapshot window is placed off-screen and rendered only at ApplicationIdle after Loaded,
    // so layout is finished before the PNG is saved and the window closes.
    var ui=new Main(dataDir,!snap); if(snap){ui.Window.ShowActivated=false;ui.Window.ShowInTaskbar=false;ui.Window.WindowStartupLocation=WindowStartupLocation.Manual;ui.Window.Left=-30000;ui.Window.Top=-30000;ui.Window.Loaded+=delegate{ui.Window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{ui.Window.UpdateLayout(); var bmp=new RenderTargetBitmap((int)ui.Window.ActualWidth,(int)ui.Window.ActualHeight,96,96,PixelFormats.Pbgra32); bmp.Render(ui.Window); var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bmp)); using(var fs=File.Create(args[1]))png.Save(fs); ui.Window.Close(); }));}; } app.Run(ui.Window); return 0;
   }catch(Exception ex){ if(args.Length>0){Console.Error.WriteLine(ex.ToString()); return 1;} MessageBox.Show("Rally couldn't start.\n\n"+ex.Message+"\n\nIf this folder is read-only, move it to a folder you can write to.","Rally",MessageBoxButton.OK,MessageBoxImage.Error); return 1; } }
 }
}
