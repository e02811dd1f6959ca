/*
 * Builds the main window from inline XAML and wires it to the library, the catalog snapshot and
 * the saved store accounts, which are all loaded from the data folder when the window is
 * constructed. The nav buttons, search box and account filter change the view state and call
 * ShowView, which filters, sorts and redraws the cards and the details panel. Edits to games go
 * through Save. Store results from Refresh or the Connect dialogs flow through Connected and
 * CatalogChanged, which write the accounts, snapshot and library before redrawing. The dialogs are
 * plain Windows built in code by Dialog, Stack and Row, shown modally and sharing the main
 * window's resources.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace VellaRen
{
    /// <summary>
    /// Rally's main window: the library views, the selected game's details and actions, the Add
    /// menu, Connections and the update notice. The window is XAML parsed at run time.
    /// </summary>
    public sealed class Main
    {
        /// <summary>
        /// Parsed once by the constructor. Code reaches elements only through their x:Name, so
        /// renaming one here breaks its Find call. Each card binds Accent, Initial, Artwork, Title,
        /// Badge, Availability and Selected on a Game, and the Selected trigger draws the
        /// highlighted border.
        /// </summary>
        const string Xaml = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
 Title='Rally' Width='1180' Height='760' MinWidth='950' MinHeight='670' Background='#1B1521' Foreground='#E4D8EE' FontFamily='Segoe UI' FontSize='14'>
 <Window.Resources>
  <Style TargetType='Button'>
   <Setter Property='Background' Value='#2E2438'/><Setter Property='Foreground' Value='#E4D8EE'/><Setter Property='Padding' Value='12,7'/><Setter Property='Margin' Value='0,0,0,6'/>
   <Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='Back' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Back' Property='Background' Value='#3D2F4D'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Nav' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'><Setter Property='Background' Value='Transparent'/><Setter Property='HorizontalContentAlignment' Value='Left'/><Setter Property='Margin' Value='10,0,10,2'/></Style>
  <Style x:Key='RallyMenu' TargetType='ContextMenu'>
   <Setter Property='MinWidth' Value='252'/><Setter Property='FontSize' Value='14'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ContextMenu'>
    <Border Background='#2A2033' BorderBrush='#4A3A5C' BorderThickness='1' CornerRadius='8' Padding='6'><StackPanel IsItemsHost='True'/></Border>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <ControlTemplate x:Key='RallyMenuItem' TargetType='MenuItem'>
   <Border x:Name='Row' Background='Transparent' CornerRadius='6' Padding='14,9'><ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/></Border>
   <ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Row' Property='Background' Value='#3D2F4D'/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate>
 </Window.Resources>
 <DockPanel>
  <StackPanel DockPanel.Dock='Left' Width='190' Background='#221A2A'>
   <TextBlock Text='Rally' FontSize='26' FontWeight='Bold' Foreground='#BB8AF7' Margin='20,18,20,16'/>
   <Button x:Name='NavLibrary' Style='{StaticResource Nav}' Content='Library'/>
   <Button x:Name='NavAll' Style='{StaticResource Nav}' Content='Installed'/>
   <Button x:Name='NavFavorites' Style='{StaticResource Nav}' Content='Favorites'/>
   <Button x:Name='NavRecent' Style='{StaticResource Nav}' Content='Recent'/>
   <TextBlock Text='STORES' FontSize='11' Foreground='#9A8AAD' Margin='22,14,0,6'/>
   <Button x:Name='NavSteam' Style='{StaticResource Nav}' Content='Steam'/>
   <Button x:Name='NavEpic' Style='{StaticResource Nav}' Content='Epic'/>
   <Button x:Name='NavEA' Style='{StaticResource Nav}' Content='EA'/>
   <Button x:Name='NavXbox' Style='{StaticResource Nav}' Content='Xbox'/>
   <Button x:Name='NavLaunchBox' Style='{StaticResource Nav}' Content='LaunchBox'/>
   <Button x:Name='NavOther' Style='{StaticResource Nav}' Content='Other games'/>
  </StackPanel>
  <DockPanel DockPanel.Dock='Top' Margin='16,14,16,8' LastChildFill='True'>
   <Button x:Name='UpdateNotice' DockPanel.Dock='Right' Visibility='Collapsed' Background='#5B3B86' Margin='8,0,0,0'/>
   <Button x:Name='Connections' DockPanel.Dock='Right' Content='Connections' Margin='8,0,0,0'/>
   <Button x:Name='Refresh' DockPanel.Dock='Right' Content='Refresh' Margin='8,0,0,0'/>
   <Button x:Name='Add' DockPanel.Dock='Right' Content='Add ▾' Margin='8,0,0,0'/>
   <ComboBox x:Name='AccountView' DockPanel.Dock='Right' Width='220' Margin='8,0,0,0' VerticalContentAlignment='Center'/>
   <TextBox x:Name='Search' Padding='8,6' VerticalContentAlignment='Center'/>
  </DockPanel>
  <TextBlock x:Name='Status' DockPanel.Dock='Bottom' Margin='16,4,16,8' Foreground='#9A8AAD' TextTrimming='CharacterEllipsis'/>
  <Border DockPanel.Dock='Right' Width='300' Background='#221A2A' CornerRadius='10' Margin='0,0,16,0'>
   <ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel Margin='18'>
    <TextBlock x:Name='SelectedTitle' FontSize='22' FontWeight='SemiBold' TextWrapping='Wrap' Margin='0,0,0,6'/>
    <TextBlock x:Name='SelectedBadge' Foreground='#BB8AF7'/>
    <TextBlock x:Name='SelectedAvailability' Foreground='#9A8AAD' Margin='0,2,0,14'/>
    <Button x:Name='Play' Content='▶  Play' Background='#7B4FC0' FontWeight='SemiBold'/>
    <Button x:Name='Install' Content='Install'/>
    <Button x:Name='OpenStore'/>
    <Button x:Name='Edit' Content='Edit game'/>
    <Button x:Name='Favorite'/>
    <Button x:Name='Hide' Content='Hide'/>
    <TextBlock x:Name='SelectedNotes' TextWrapping='Wrap' Foreground='#9A8AAD' Margin='0,10,0,0'/>
   </StackPanel></ScrollViewer>
  </Border>
  <ScrollViewer VerticalScrollBarVisibility='Auto' Margin='8,0,8,0'>
   <ItemsControl x:Name='Games'>
    <ItemsControl.ItemsPanel><ItemsPanelTemplate><WrapPanel/></ItemsPanelTemplate></ItemsControl.ItemsPanel>
    <ItemsControl.ItemTemplate><DataTemplate>
     <Button Tag='{Binding}' Width='170' Height='214' Margin='8' Cursor='Hand'>
      <Button.Template><ControlTemplate TargetType='Button'><ContentPresenter/></ControlTemplate></Button.Template>
      <Border x:Name='Card' Background='#2A2033' CornerRadius='10' BorderThickness='2' BorderBrush='Transparent'>
       <DockPanel>
        <Grid DockPanel.Dock='Top' Height='118'>
         <Border Background='{Binding Accent}' CornerRadius='8,8,0,0' Opacity='0.35'/>
         <TextBlock Text='{Binding Initial}' FontSize='52' FontWeight='Bold' Foreground='{Binding Accent}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
         <Image Source='{Binding Artwork, TargetNullValue={x:Null}}' Stretch='UniformToFill'/>
        </Grid>
        <StackPanel Margin='10,8'>
         <TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>
         <TextBlock Text='{Binding Badge}' FontSize='12' Foreground='{Binding Accent}' Margin='0,3,0,0'/>
         <TextBlock Text='{Binding Availability}' FontSize='12' Foreground='#9A8AAD'/>
        </StackPanel>
       </DockPanel>
      </Border>
     </Button>
     <DataTemplate.Triggers><DataTrigger Binding='{Binding Selected}' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#BB8AF7'/></DataTrigger></DataTemplate.Triggers>
    </DataTemplate></ItemsControl.ItemTemplate>
   </ItemsControl>
  </ScrollViewer>
 </DockPanel>
</Window>";
        /// <summary>
        /// Opened by Connect Epic. Its final page is what ParseEpicCode reads, whether the user
        /// pastes it or the in-app browser reads it.
        /// </summary>
        const string EpicLogin = "https://www.epicgames.com/id/login?redirectUrl=https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3FclientId%3D34a02cf8f4414e29b15921876da36f9a%26responseType%3Dcode";
        const string EaLogin = "https://www.ea.com/login";
        /// <summary>
        /// Opened by Get connection response. Its page text is what ParseEaToken searches for
        /// access_token.
        /// </summary>
        const string EaResponse = "https://accounts.ea.com/connect/auth?client_id=ORIGIN_JS_SDK&response_type=token&redirect_uri=nucleus:rest&prompt=none";
        /// <summary>
        /// The source choices in the edit dialog; a game whose source isn't listed here starts at
        /// Other.
        /// </summary>
        static readonly string[] Sources = { "Other", "Steam", "Epic", "EA", "Xbox", "LaunchBox" };

        /// <summary>
        /// Data folder path; the library, catalog, accounts and browser profiles are all read from
        /// and written to it.
        /// </summary>
        readonly string data;
        readonly Library library;
        /// <summary>
        /// Store catalogs per connected account. Kept in memory and written back through
        /// Catalog.Save after every change.
        /// </summary>
        readonly CatalogSnapshot snapshot;
        readonly List<StoreAccount> accounts;
        readonly ItemsControl games;
        readonly TextBox search;
        readonly ComboBox accountView;
        readonly Button updateNotice;
        /// <summary>
        /// Current view key passed to Catalog.Visible. It starts as Library to match the nav button
        /// highlighted at start.
        /// </summary>
        string view = "Library";
        Game selected;
        UpdateRelease update;
        /// <summary>
        /// Guards Refresh against overlapping runs, since it awaits while the window stays usable.
        /// </summary>
        bool refreshing;

        public Window Window { get; private set; }

        public Main(string data, bool automatic)
        {
            this.data = data;
            library = Storage.Load(data);
            snapshot = Catalog.Read(data);
            accounts = DirectAccounts.Load(data);
            // The saved catalog is applied before the first draw; Refresh and CatalogChanged apply
            // it again after their own changes.
            Catalog.Apply(library, snapshot);
            // The cast holds because the XAML root is a Window, and every Find call below depends
            // on this parse.
            Window = (Window)XamlReader.Parse(Xaml);
            games = Find<ItemsControl>("Games");
            search = Find<TextBox>("Search");
            accountView = Find<ComboBox>("AccountView");
            updateNotice = Find<Button>("UpdateNotice");
            // Maps button name to view key; NavAll is labelled Installed but its key is All.
            var views = new Dictionary<string, string> { { "NavLibrary", "Library" }, { "NavAll", "All" }, { "NavFavorites", "Favorites" }, { "NavRecent", "Recent" }, { "NavSteam", "Steam" }, { "NavEpic", "Epic" }, { "NavEA", "EA" }, { "NavXbox", "Xbox" }, { "NavLaunchBox", "LaunchBox" }, { "NavOther", "Other" } };
            var active = new SolidColorBrush(Color.FromRgb(0x3D, 0x2F, 0x4D));
            foreach (var nav in views)
            {
                var button = Find<Button>(nav.Key);
                // Each handler captures its own pair and button. It resets every nav background to
                // the style, marks the clicked button and redraws.
                button.Click += delegate
                {
                    view = nav.Value;
                    foreach (var other in views.Keys) Find<Button>(other).ClearValue(Control.BackgroundProperty);
                    button.Background = active;
                    ShowView();
                };
            }
            // Library starts highlighted, matching the initial value of view.
            Find<Button>("NavLibrary").Background = active;
            // Cards are Buttons inside the item template; their Click bubbles up to Games.
            games.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                // OriginalSource is the card Button whose Tag is the bound Game. Clicks whose
                // source carries no Game tag are ignored.
                var card = e.OriginalSource as FrameworkElement;
                if (card == null || !(card.Tag is Game)) return;
                selected = (Game)card.Tag;
                ShowView();
            }));
            Find<Button>("Favorite").Click += delegate { if (selected == null) return; selected.Favorite = !selected.Favorite; Save(); ShowView(); };
            // Hiding records the id and saves; ShowView then picks another selection if the game
            // leaves the list.
            Find<Button>("Hide").Click += delegate { if (selected == null) return; library.HiddenIds.Add(selected.Id); Save(); ShowView(); };
            Find<Button>("Play").Click += delegate { if (selected != null) Play(selected); };
            // Install is visible only for a selected store game marked missing, so a game is
            // selected whenever it can be clicked.
            Find<Button>("Install").Click += delegate { Process.Start(Accounts.InstallPlan(selected, library.Settings)); };
            Find<Button>("OpenStore").Click += delegate { Process.Start(Accounts.ClientPlan(selected.Source, library.Settings)); };
            Find<Button>("Edit").Click += delegate { if (selected != null) EditGame(selected); };
            Find<Button>("Refresh").Click += delegate { Refresh(); };
            Find<Button>("Connections").Click += delegate { ShowConnections(); };
            var add = Find<Button>("Add");
            // A new menu is built for every click and opened just below the Add button.
            add.Click += delegate { var menu = CreateAddMenu(); menu.PlacementTarget = add; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; };
            // Opens the release's download link through the shell.
            updateNotice.Click += delegate { if (update != null) Process.Start(new ProcessStartInfo(update.DownloadUrl) { UseShellExecute = true }); };
            ShowAccounts();
            search.TextChanged += delegate { ShowView(); };
            accountView.SelectionChanged += delegate { ShowView(); };
            ShowView();
            try
            {
                // The version saved by the last check is shown again only while it is newer than
                // the running version.
                var saved = new UpdateRelease { VersionText = library.Settings.AvailableUpdateVersion };
                // A saved version that Version can't read throws InvalidDataException and hides
                // the notice.
                ShowUpdate(saved.Version > UpdateService.CurrentVersion ? saved : null);
            }
            catch (InvalidDataException) { ShowUpdate(null); }
            // With automatic set, the first scan and any due update check wait until the window
            // has loaded.
            if (automatic) Window.Loaded += delegate
            {
                Refresh();
                if (UpdateService.IsDue(library.Settings, DateTime.UtcNow)) CheckUpdate();
            };
        }

        /// <summary>
        /// FindName returns null for an unknown name, which only fails later when used; a wrong
        /// type fails at the cast.
        /// </summary>
        T Find<T>(string name) { return (T)Window.FindName(name); }

        void Save() { Storage.Save(library, data); }

        void Status(string text) { Find<TextBlock>("Status").Text = text; }

        /// <summary>
        /// The box is owned by the given window, so it stays over whichever dialog is open.
        /// </summary>
        void Warn(Window owner, string message) { MessageBox.Show(owner, message, "Rally", MessageBoxButton.OK, MessageBoxImage.Warning); }

        void ShowView()
        {
            // A null selection or the empty Id of All accounts means no account filter.
            var account = accountView.SelectedItem as AccountFilter;
            string text = search.Text.Trim();
            // Visible games for the view, narrowed by a case-insensitive title substring and by
            // owning account; for example the search text ar keeps Far Cry and Arcade.
            var shown = Catalog.Visible(library, view)
                .Where(g => text == "" || (g.Title ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(g => account == null || account.Id == "" || (g.AccountIds != null && g.AccountIds.Contains(account.Id)));
            // Recent lists the most recently opened games first; every other view sorts by title
            // in the current culture, ignoring case.
            var list = (view == "Recent" ? shown.OrderByDescending(g => g.LastOpened) : shown.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)).ToList();
            // The selection stays only while it is in the list; otherwise the first game is
            // selected, or null for an empty list.
            if (!list.Contains(selected)) selected = list.FirstOrDefault();
            // The Selected flag draws the card border. It is reset on all library games, not just
            // the shown ones, so a game that leaves the list loses it too.
            foreach (var game in library.Games) game.Selected = game == selected;
            // Assigning a new list redraws every card.
            games.ItemsSource = list;
            Find<TextBlock>("SelectedTitle").Text = selected == null ? "No game selected" : selected.Title;
            Find<TextBlock>("SelectedBadge").Text = selected == null ? "" : selected.Badge;
            Find<TextBlock>("SelectedAvailability").Text = selected == null ? "" : selected.Availability;
            Find<TextBlock>("SelectedNotes").Text = selected == null ? "" : selected.Notes ?? "";
            var favorite = Find<Button>("Favorite");
            favorite.Content = selected == null ? "☆ Favorite" : selected.FavoriteLabel;
            // Without a selection these buttons are disabled, which their handlers rely on along
            // with their own null checks.
            foreach (var name in new[] { "Play", "Edit", "Favorite", "Hide" }) Find<Button>(name).IsEnabled = selected != null;
            // Install and Open store apply only to store sources, and Install only when the game
            // is also marked missing.
            bool store = selected != null && Accounts.IsStore(selected.Source);
            Find<Button>("Install").Visibility = store && selected.Missing ? Visibility.Visible : Visibility.Collapsed;
            var openStore = Find<Button>("OpenStore");
            openStore.Visibility = store ? Visibility.Visible : Visibility.Collapsed;
            openStore.Content = store ? "Open " + selected.Source : "";
        }

        /// <summary>
        /// "All accounts" first, then one entry a connected catalog store, keeping the choice.
        /// </summary>
        void ShowAccounts()
        {
            var chosen = accountView.SelectedItem as AccountFilter;
            var items = new List<AccountFilter> { new AccountFilter { Id = "", Label = "All accounts" } };
            // Only stores with an account id get an entry. The label joins account label and
            // source, for example player1 · Steam.
            items.AddRange(snapshot.Stores.Where(s => !string.IsNullOrEmpty(s.AccountId)).Select(s => new AccountFilter { Id = s.AccountId, Label = s.AccountLabel + " · " + s.Source }));
            accountView.ItemsSource = items;
            // After the rebuild the earlier choice is matched again by id, or else All accounts is
            // chosen; the change raises SelectionChanged, which redraws the view.
            accountView.SelectedItem = items.FirstOrDefault(i => chosen != null && i.Id == chosen.Id) ?? items[0];
        }

        void ShowUpdate(UpdateRelease release)
        {
            // A null release hides the notice and clears what the button would open.
            update = release;
            updateNotice.Content = release == null ? "" : "Rally " + release.VersionText + " is available";
            updateNotice.Visibility = release == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyUpdate(UpdateRelease release)
        {
            // The check time is recorded either way. Only a newer release is saved and shown;
            // otherwise the saved version text stays as it was and the notice is hidden.
            bool newer = release.Version > UpdateService.CurrentVersion;
            library.Settings.LastUpdateCheckUtc = DateTime.UtcNow;
            if (newer) library.Settings.AvailableUpdateVersion = release.VersionText;
            Save();
            ShowUpdate(newer ? release : null);
        }

        async void CheckUpdate()
        {
            UpdateRelease release;
            // A failed check changes nothing and says nothing; the next start tries again.
            try { release = await UpdateService.CheckAsync(CancellationToken.None); }
            catch (Exception) { return; }
            // Reached only when the check returned a release.
            ApplyUpdate(release);
        }

        async void Refresh()
        {
            // A second call while a refresh runs returns at once instead of queueing.
            if (refreshing) return;
            refreshing = true;
            try
            {
                Status("Looking for installed games…");
                var settings = library.Settings;
                // The scan runs on the thread pool with the settings read before it starts; the
                // code after the await continues on the UI thread.
                var result = await Task.Run(() => Scanner.Scan(settings));
                // The merged list replaces library.Games and the catalog is applied again before
                // the save.
                library.Games = Scanner.Merge(library, result);
                Catalog.Apply(library, snapshot);
                Save();
                ShowView();
                // The scan's messages share the status line, separated by a middle dot.
                Status(string.Join("  ·  ", result.Messages));
                // Iterates over a copy because Connected replaces or adds entries in accounts
                // during the loop.
                foreach (var account in accounts.ToList())
                {
                    // Accounts refresh one after another, and each success goes through Connected,
                    // so the view updates after every store.
                    try { Connected(await DirectStores.Refresh(account, CancellationToken.None)); }
                    catch (Exception ex)
                    {
                        // The store keeps its games; only its state tells of the failure.
                        var store = snapshot.Stores.FirstOrDefault(s => s.Source == account.Source && s.AccountId == account.AccountId);
                        // Only an existing store entry is marked error and saved. The library
                        // isn't reapplied, and the status line shows the latest failure.
                        if (store != null) { store.State = "error"; store.Message = ex.Message; Catalog.Save(snapshot, data); }
                        Status(account.Display + ": " + ex.Message);
                    }
                }
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// The one path of every store's result: the account saved (replacing a reconnect of the
        /// same account), its catalog store replaced, and the library and views brought up to date.
        /// </summary>
        void Connected(SteamResult result)
        {
            var account = result.Account;
            // The id joins the lowercase source and the store's account id, for example Epic and
            // abc give epic:abc, so reconnecting the same account yields the same id.
            account.Id = account.Source.ToLowerInvariant() + ":" + account.AccountId;
            var old = accounts.FindIndex(a => a.Id == account.Id);
            if (old >= 0)
            {
                // The browser profile and sign-in method survive a result that doesn't set them,
                // such as an Epic or EA refresh; a fresh browser sign-in sets its own.
                account.BrowserProfile = account.BrowserProfile ?? accounts[old].BrowserProfile;
                account.SignInMethod = account.SignInMethod ?? accounts[old].SignInMethod;
                // Replacing in place keeps the account's position in the list.
                accounts[old] = account;
            }
            else accounts.Add(account);
            DirectAccounts.Save(accounts, data);
            // The new store replaces the old entry's games entirely, with state ready and a
            // round-trip ISO 8601 time.
            var store = new CatalogStore { Source = account.Source, AccountId = account.AccountId, AccountLabel = account.Label, State = "ready", UpdatedUtc = DateTime.UtcNow.ToString("o"), Games = result.Games };
            // Stores are matched by source and account id, the same pair that RemoveAccount and
            // the error path in Refresh use.
            var index = snapshot.Stores.FindIndex(s => s.Source == account.Source && s.AccountId == account.AccountId);
            if (index >= 0) snapshot.Stores[index] = store; else snapshot.Stores.Add(store);
            CatalogChanged();
        }

        void CatalogChanged()
        {
            // The snapshot is saved and applied, the library saved, and then the account filter is
            // rebuilt before the view redraws.
            Catalog.Save(snapshot, data);
            Catalog.Apply(library, snapshot);
            Save();
            ShowAccounts();
            ShowView();
        }

        void RemoveAccount(StoreAccount account)
        {
            // Every store entry with the same source and account id is dropped, and CatalogChanged
            // reapplies the library without them.
            accounts.Remove(account);
            DirectAccounts.Save(accounts, data);
            snapshot.Stores.RemoveAll(s => s.Source == account.Source && s.AccountId == account.AccountId);
            CatalogChanged();
        }

        void Play(Game game)
        {
            // With AskBeforeLaunch on, any answer but Yes cancels the launch.
            if (library.Settings.AskBeforeLaunch && MessageBox.Show(Window, "Start " + game.Title + "?", "Rally", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only Steam games check which account is signed in before launching.
            if (game.Source == "Steam" && !SteamAccountReady(game)) return;
            Process.Start(Launch.Plan(game));
            // LastOpened drives the Recent order and is set only after Process.Start has returned.
            game.LastOpened = DateTime.Now;
            Save();
            ShowView();
        }

        /// <summary>
        /// The account that owns the game must be the one signed in to Steam; with no Steam
        /// profile on this PC nothing is checked.
        /// </summary>
        bool SteamAccountReady(Game game)
        {
            // With no local Steam profiles there is nothing to compare against, so the launch goes
            // ahead.
            var profiles = Accounts.SteamProfiles(library.Settings);
            if (profiles.Count == 0) return true;
            // Owners are the connected Steam accounts whose id appears in the game's AccountIds.
            var owners = accounts.Where(a => a.Source == "Steam" && game.AccountIds != null && game.AccountIds.Contains(a.AccountId)).Select(a => a.AccountId).Distinct().ToList();
            // One owner is taken as is; otherwise a single local profile is taken; otherwise the
            // user picks, and cancelling gives null. For example two owners and three profiles
            // open the picker.
            string chosen = owners.Count == 1 ? owners[0] : profiles.Count == 1 ? profiles[0].Id : PickSteamProfile(profiles, game);
            if (chosen == null) return false;
            var profile = profiles.FirstOrDefault(p => p.Id == chosen);
            // The name prefers the local profile's label, then the connected account's label, then
            // the raw id.
            string name = profile != null ? profile.Label : accounts.Where(a => a.Source == "Steam" && a.AccountId == chosen).Select(a => a.Label).FirstOrDefault() ?? chosen;
            string active = Accounts.ActiveSteamId();
            // An empty active id means the signed-in account couldn't be read; only then is the
            // user asked to confirm.
            bool confirmed = active == "" && MessageBox.Show(Window, "Rally can't tell which account is signed in to Steam. Is " + name + " signed in?", "Rally", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (Accounts.CanContinue(chosen, active, confirmed)) return true;
            // Otherwise the user is offered Steam to switch accounts, and the launch is abandoned
            // either way.
            if (MessageBox.Show(Window, "Switch Steam to " + name + " to play " + game.Title + ". Open Steam now?", "Rally", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(Accounts.ClientPlan("Steam", library.Settings));
            return false;
        }

        string PickSteamProfile(List<SteamProfile> profiles, Game game)
        {
            string picked = null;
            // Defaults to the most recently used profile, or the first. Closing the dialog without
            // Continue returns null.
            var choice = new ComboBox { ItemsSource = profiles, SelectedItem = profiles.FirstOrDefault(p => p.MostRecent) ?? profiles[0], Margin = new Thickness(0, 8, 0, 12) };
            var panel = Stack(Label("Which Steam account plays " + game.Title + "?"), choice);
            var dialog = Dialog(Window, "Choose a Steam account", panel, 420);
            // The buttons are added after Dialog returns so their handlers can close that dialog.
            panel.Children.Add(Row(NewButton("Continue", delegate { picked = ((SteamProfile)choice.SelectedItem).Id; dialog.Close(); }), NewButton("Cancel", delegate { dialog.Close(); })));
            dialog.ShowDialog();
            return picked;
        }

        /// <summary>
        /// Adds a manual game (game null) or edits a game's launch settings, which then stay the
        /// user's through refreshes and store catalogs.
        /// </summary>
        void EditGame(Game game)
        {
            TextBox title = Box(game == null ? "" : game.Title), target = Box(game == null ? "" : game.Target), arguments = Box(game == null ? "" : game.Arguments);
            TextBox folder = Box(game == null ? "" : game.WorkingDirectory), artwork = Box(game == null ? "" : game.Artwork);
            // A game whose source isn't in Sources starts at Other.
            var source = new ComboBox { ItemsSource = Sources, SelectedItem = game != null && Sources.Contains(game.Source) ? game.Source : "Other" };
            var message = new TextBlock { Foreground = Brushes.LightCoral, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            var panel = Stack(Label("Title"), title, Label("Source"), source,
                Label("Launch path or link"), Row(target, NewButton("Browse…", delegate { Browse(target, "Games and shortcuts (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url"); })),
                Label("Arguments"), arguments, Label("Working folder (optional)"), folder,
                Label("Artwork image (optional)"), Row(artwork, NewButton("Browse…", delegate { Browse(artwork, "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"); })), message);
            var dialog = Dialog(Window, game == null ? "Add a game" : "Edit game", panel, 560);
            panel.Children.Add(Row(NewButton("Save", delegate
            {
                string launch = target.Text.Trim(), work = folder.Text.Trim();
                // Checks run in order and only the first failure is shown: a title, a target that
                // Launch.SafeTarget accepts, then a full working folder path if one is given.
                message.Text = string.IsNullOrWhiteSpace(title.Text) ? "Enter a title."
                    : !Launch.SafeTarget(launch) ? "Choose a game executable (.exe), shortcut (.lnk, .url) with its full path, or a supported launcher link."
                    : work != "" && !Launch.AbsolutePath(work) ? "Choose a working folder with its full path." : "";
                // A message keeps the dialog open so the user can correct the input.
                if (message.Text != "") return;
                if (game == null)
                {
                    // A new game is created only on a valid Save; its id is manual: followed by 32
                    // hex digits from a GUID.
                    game = new Game { Id = "manual:" + Guid.NewGuid().ToString("N"), Manual = true, Platform = "PC" };
                    library.Games.Add(game);
                }
                game.Title = title.Text.Trim(); game.Source = (string)source.SelectedItem; game.Target = launch;
                // Arguments are kept untrimmed, and blank artwork is stored as null.
                game.Arguments = arguments.Text; game.WorkingDirectory = work; game.Artwork = artwork.Text.Trim() == "" ? null : artwork.Text.Trim();
                game.CustomLaunch = true;
                // Links never count as missing; a file path counts as missing when it doesn't
                // exist at save time.
                game.Missing = !Launch.IsUri(launch) && !File.Exists(launch);
                selected = game;
                Save();
                ShowView();
                dialog.Close();
            }), NewButton("Cancel", delegate { dialog.Close(); })));
            dialog.ShowDialog();
        }

        void Browse(TextBox box, string filter)
        {
            // With links not dereferenced, a chosen .lnk returns its own path rather than its
            // target.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, DereferenceLinks = false };
            if (dialog.ShowDialog(Window) == true) box.Text = dialog.FileName;
        }

        private ContextMenu CreateAddMenu()
        {
            var menu = new ContextMenu { Style = (Style)Window.Resources["RallyMenu"] };
            // Each label is paired with the action its menu item runs when clicked.
            var entries = new Dictionary<string, Action> { { "Add a game...", () => EditGame(null) }, { "Import a game list...", ImportList }, { "Find games in folders...", FindGames } };
            foreach (var entry in entries)
            {
                var item = new MenuItem { Header = entry.Key, Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0xD8, 0xEE)), Template = (ControlTemplate)Window.Resources["RallyMenuItem"] };
                item.Click += delegate { entry.Value(); };
                menu.Items.Add(item);
            }
            return menu;
        }

        void ImportList()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Game lists (*.csv)|*.csv" };
            if (dialog.ShowDialog(Window) != true) return;
            List<ImportCandidate> rows;
            // A file that LocalImports rejects with InvalidDataException shows a warning; other
            // exceptions aren't caught here.
            try { rows = LocalImports.ReadCsv(dialog.FileName); }
            catch (InvalidDataException ex) { Warn(Window, ex.Message); return; }
            // Rows from a CSV count as not discovered, so the preview has no Exclude selected
            // button.
            PreviewImport(rows, false, "Review " + Path.GetFileName(dialog.FileName), "");
        }

        async void FindGames()
        {
            using (var picker = new Forms.FolderBrowserDialog { Description = "Choose a folder that holds games" })
            {
                if (picker.ShowDialog() != Forms.DialogResult.OK) return;
                // The chosen folder is added to the saved list once, ignoring case, and saved
                // before the scan, so later scans include it.
                if (!library.Settings.LocalGameFolders.Contains(picker.SelectedPath, StringComparer.OrdinalIgnoreCase)) library.Settings.LocalGameFolders.Add(picker.SelectedPath);
                Save();
            }
            var cancel = new CancellationTokenSource();
            // The scan gets copies of both lists rather than the settings' own lists.
            var folders = library.Settings.LocalGameFolders.ToList();
            var excluded = library.Settings.ExcludedLaunchFiles.ToList();
            // Discovery starts before the progress dialog opens and runs on the thread pool.
            var discovery = Task.Run(() => LocalImports.Discover(folders, excluded, cancel.Token));
            var panel = Stack(Label("Looking for games in your folders…"));
            var progress = Dialog(Window, "Find games in folders", panel, 420);
            panel.Children.Add(Row(NewButton("Cancel", delegate { progress.Close(); })));
            // Closing the dialog by Cancel, the close box or the finished scan cancels the token;
            // once the scan is done the cancel has no effect.
            progress.Closed += delegate { cancel.Cancel(); };
            // When discovery ends, successfully or not, the dialog closes on the UI thread so
            // ShowDialog returns.
            _ = discovery.ContinueWith(t => { if (progress.IsVisible) progress.Close(); }, TaskScheduler.FromCurrentSynchronizationContext());
            progress.ShowDialog();
            DiscoveryResult result;
            // Only cancellation is caught here and it returns quietly; a finished scan goes to the
            // preview with its messages.
            try { result = await discovery; }
            catch (OperationCanceledException) { return; }
            PreviewImport(result.Candidates, true, "Games found in your folders", string.Join(Environment.NewLine, result.Messages));
        }

        private void PreviewImport(List<ImportCandidate> rows, bool discovered, string title, string message)
        {
            // The grid edits the rows in place, and AddSelected and Exclude read that same list.
            var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 8, 0, 8) };
            // A template column writes the box through at once; a check box column waits for the edit to end.
            grid.Columns.Add(new DataGridTemplateColumn { Width = 36, CellTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><CheckBox IsChecked='{Binding Selected, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' VerticalAlignment='Center'/></DataTemplate>") });
            // One text column for each property name, in this order; only Status is read-only.
            var widths = new Dictionary<string, double> { { "Title", 220 }, { "LaunchPath", 420 }, { "Arguments", 220 }, { "WorkingDirectory", 320 }, { "Source", 90 }, { "Confidence", 100 }, { "Status", 210 }, { "Notes", 420 } };
            foreach (var column in widths) grid.Columns.Add(new DataGridTextColumn { Header = column.Key, Binding = new Binding(column.Key), Width = column.Value, IsReadOnly = column.Key == "Status" });
            var panel = new DockPanel { Margin = new Thickness(16) };
            var dialog = Dialog(Window, title, panel, 1000, 620);
            var buttons = Row(NewButton("Add selected", delegate
            {
                // Commits a pending cell edit first so a typed change reaches its row before
                // AddSelected reads it.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                int added;
                // A rejected selection shows the warning over the preview and leaves the library
                // unsaved.
                try { added = LocalImports.AddSelected(library, rows); }
                catch (InvalidDataException ex) { Warn(dialog, ex.Message); return; }
                Save();
                ShowView();
                MessageBox.Show(dialog, added == 1 ? "Added 1 game." : "Added " + added + " games.", "Rally", MessageBoxButton.OK, MessageBoxImage.Information);
            }));
            if (discovered) buttons.Children.Add(NewButton("Exclude selected", delegate
            {
                // Each selected launch path is added to the exclusions once, ignoring case, and
                // saved.
                foreach (var row in rows.Where(r => r.Selected && !library.Settings.ExcludedLaunchFiles.Contains(r.LaunchPath, StringComparer.OrdinalIgnoreCase)))
                    library.Settings.ExcludedLaunchFiles.Add(row.LaunchPath);
                Save();
                // The rows leave the plain list, which raises no change notice, so Items.Refresh
                // redraws the grid.
                rows.RemoveAll(r => r.Selected);
                grid.Items.Refresh();
            }));
            buttons.Children.Add(NewButton("Close", delegate { dialog.Close(); }));
            // Docked before the grid is added so the grid, added last, fills the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            if (!string.IsNullOrEmpty(message))
            {
                var note = Label(message);
                DockPanel.SetDock(note, Dock.Top);
                panel.Children.Add(note);
            }
            panel.Children.Add(grid);
            dialog.ShowDialog();
        }

        void ShowConnections()
        {
            var settings = library.Settings;
            TextBox steam = Lines(settings.SteamRoots), xbox = Lines(settings.XboxRoots), shortcuts = Lines(settings.ShortcutFolders);
            TextBox epic = Box(settings.EpicManifestFolder), launchBox = Box(settings.LaunchBoxFolder);
            CheckBox tools = Check("Include Steam tools and runtimes", settings.IncludeSteamTools), ask = Check("Ask before starting a game", settings.AskBeforeLaunch);
            CheckBox inApp = Check("Sign in to Epic and EA inside Rally", settings.UseInAppSignIn), updates = Check("Check for updates daily", settings.AutoCheckUpdates);
            // The list shows accounts directly; because List changes raise no notice, the handlers
            // below call Items.Refresh.
            var list = new ListBox { ItemsSource = accounts, Height = 110, Margin = new Thickness(0, 4, 0, 6) };
            var panel = Stack(Label("Connected accounts"), list);
            var dialog = Dialog(Window, "Connections", new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 640, 720);
            // The Connect buttons pass the saved UseInAppSignIn value, not the unsaved state of
            // the check box below.
            panel.Children.Add(Row(
                NewButton("Connect Steam", delegate { ConnectSteam(dialog); list.Items.Refresh(); }),
                NewButton("Connect Epic", delegate { BrowserSignIn(dialog, "Epic", settings.UseInAppSignIn); list.Items.Refresh(); }),
                NewButton("Connect EA", delegate { BrowserSignIn(dialog, "EA", settings.UseInAppSignIn); list.Items.Refresh(); }),
                NewButton("Remove", delegate { var account = list.SelectedItem as StoreAccount; if (account != null) { RemoveAccount(account); list.Items.Refresh(); } })));
            foreach (var element in new UIElement[] { Label("Steam folders (one a line)"), steam, Label("Epic manifest folder"), epic, Label("LaunchBox folder"), launchBox, Label("Xbox game folders (one a line)"), xbox, Label("Shortcut folders (one a line)"), shortcuts, tools, ask, inApp, updates })
                panel.Children.Add(element);
            // Restoring clears every hidden id and saves at once, apart from the Save button.
            panel.Children.Add(Row(NewButton("Restore hidden games", delegate { library.HiddenIds.Clear(); Save(); ShowView(); })));
            panel.Children.Add(Row(NewButton("Save", delegate
            {
                // Lines are split on CR and LF, trimmed, and blank lines dropped.
                settings.SteamRoots = Split(steam); settings.XboxRoots = Split(xbox); settings.ShortcutFolders = Split(shortcuts);
                settings.EpicManifestFolder = epic.Text.Trim(); settings.LaunchBoxFolder = launchBox.Text.Trim();
                settings.IncludeSteamTools = tools.IsChecked == true; settings.AskBeforeLaunch = ask.IsChecked == true;
                settings.UseInAppSignIn = inApp.IsChecked == true; settings.AutoCheckUpdates = updates.IsChecked == true;
                // Settings change only here; Cancel closes without touching them.
                Save();
                dialog.Close();
                // After closing, a full refresh runs with the new folders and options.
                Refresh();
            }), NewButton("Cancel", delegate { dialog.Close(); })));
            dialog.ShowDialog();
        }

        void ConnectSteam(Window owner)
        {
            var code = new Image { Width = 240, Height = 240, Margin = new Thickness(0, 0, 0, 12) };
            var panel = Stack(code, Label("Approve the sign-in in the Steam mobile app"));
            var dialog = Dialog(owner, "Connect Steam", panel, 360);
            panel.Children.Add(Row(NewButton("Cancel", delegate { dialog.Close(); })));
            // Closing the dialog cancels the token, which kills the helper through Steam.
            var cancel = new CancellationTokenSource();
            dialog.Closed += delegate { cancel.Cancel(); };
            // The helper starts only after the dialog has loaded. Each QR image is posted to the
            // dialog's dispatcher because Steam runs on a pool thread.
            dialog.Loaded += async delegate
            {
                try
                {
                    var result = await Task.Run(() => DirectStores.Steam(null, png => dialog.Dispatcher.BeginInvoke(new Action(() => code.Source = Png(png))), cancel.Token));
                    Connected(result);
                }
                catch (Exception ex) { if (!cancel.IsCancellationRequested) Warn(dialog, ex.Message); }
                // Closes after a success or a shown error, unless the user already closed it.
                if (dialog.IsVisible) dialog.Close();
            };
            dialog.ShowDialog();
        }

        static BitmapImage Png(byte[] png)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes the bytes during EndInit, so the image doesn't read the stream later.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(png);
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Epic or EA sign-in: in the user's browser with the response pasted back, or inApp in a
        /// WebView2 whose profile folder is the store's own and which reads the response itself.
        /// </summary>
        private void BrowserSignIn(Window owner, string source, bool inApp)
        {
            string login = source == "Epic" ? EpicLogin : EaLogin;
            // Each store has its own profile folder under the data folder, so WebView2 keeps that
            // store's cookies between in-app sign-ins.
            string profile = Path.Combine(data, "browser", source);
            var response = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var status = new TextBlock { Foreground = Brushes.LightCoral, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
            // The WebView exists only in in-app mode; paste mode shows the response box instead.
            WebView2 browser = inApp ? new WebView2 { Height = 460 } : null;
            var cancel = new CancellationTokenSource();
            var panel = Stack(Label(inApp ? "Sign in below; Rally reads " + source + "'s answer by itself."
                : source == "Epic" ? "Sign in to Epic in your browser. Copy the whole page it shows at the end and paste it here."
                : "Sign in to EA in your browser, then use Get connection response. Copy the whole page it shows and paste it here."));
            var dialog = Dialog(owner, "Connect " + source, panel, 620);
            // Paste mode opens the shell browser. In-app mode navigates the WebView and does
            // nothing until its core is ready.
            Action<string> open = url =>
            {
                if (browser == null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                else if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(url);
            };
            // quiet is for pages read automatically, where an ArgumentException just means the
            // response page hasn't been reached yet. Other failures show in the status line unless
            // the dialog was closed.
            Func<string, bool, Task> connect = async (text, quiet) =>
            {
                try
                {
                    // The parse runs before any network call, so text that isn't a response fails
                    // without contacting the store.
                    var result = source == "Epic" ? await DirectStores.Epic(DirectStores.ParseEpicCode(text), null, cancel.Token) : await DirectStores.EA(DirectStores.ParseEaToken(text), cancel.Token);
                    result.Account.SignInMethod = inApp ? "In-app browser" : "Default browser";
                    // Only in-app sign-ins record their profile folder.
                    result.Account.BrowserProfile = inApp ? profile : null;
                    Connected(result);
                    dialog.Close();
                }
                catch (ArgumentException) when (quiet) { }
                catch (Exception ex) { if (!cancel.IsCancellationRequested) status.Text = ex.Message; }
            };
            var buttons = Row(NewButton("Open " + source + " sign-in", delegate { open(login); }));
            if (source == "EA") buttons.Children.Add(NewButton("Get connection response", delegate { open(EaResponse); }));
            panel.Children.Add(buttons);
            if (inApp) panel.Children.Add(browser);
            else panel.Children.Add(response);
            panel.Children.Add(status);
            var actions = Row(NewButton("Cancel", delegate { dialog.Close(); }));
            // Connect exists only in paste mode and is inserted ahead of Cancel.
            if (!inApp) actions.Children.Insert(0, NewButton("Connect", async delegate { await connect(response.Text, false); }));
            panel.Children.Add(actions);
            // Closing cancels pending store calls and disposes the WebView.
            dialog.Closed += delegate { cancel.Cancel(); if (browser != null) browser.Dispose(); };
            if (inApp) dialog.Loaded += async delegate
            {
                // The profile folder must exist before the environment is created in it; a null
                // browser folder selects the installed WebView2 runtime.
                Directory.CreateDirectory(profile);
                await browser.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, profile));
                // Every finished navigation reads the page's visible text and tries it quietly, so
                // the response page connects without pasting.
                browser.CoreWebView2.NavigationCompleted += async (sender, e) =>
                {
                    // ExecuteScriptAsync returns its result as JSON, so the string is deserialized
                    // to drop its quotes and escapes.
                    string page = Storage.Json().Deserialize<string>(await browser.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''"));
                    await connect(page, true);
                };
                // The first navigation starts only after the handler is attached, so its
                // completion is seen.
                browser.CoreWebView2.Navigate(login);
            };
            dialog.ShowDialog();
        }

        Window Dialog(Window owner, string title, UIElement content, double width, double height = 0)
        {
            var dialog = new Window
            {
                Owner = owner, Title = title, Content = content, Width = width, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Window.Background, Foreground = Window.Foreground, FontFamily = Window.FontFamily, FontSize = Window.FontSize
            };
            // A height of 0 makes the dialog size itself to its content vertically.
            if (height > 0) dialog.Height = height; else dialog.SizeToContent = SizeToContent.Height;
            // Merges the main window's resources so the button and menu styles apply inside the
            // dialog.
            dialog.Resources.MergedDictionaries.Add(Window.Resources);
            return dialog;
        }

        static StackPanel Stack(params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(20) };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        static StackPanel Row(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var child in children)
            {
                // Every child must be a FrameworkElement; its margin is overwritten, and text
                // boxes get a fixed width of 400.
                var element = (FrameworkElement)child;
                element.Margin = new Thickness(0, 0, 8, 6);
                if (element is TextBox) element.Width = 400;
                row.Children.Add(element);
            }
            return row;
        }

        static TextBlock Label(string text) { return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) }; }

        static TextBox Box(string text) { return new TextBox { Text = text ?? "", Padding = new Thickness(4) }; }

        static TextBox Lines(List<string> values) { return new TextBox { Text = string.Join(Environment.NewLine, values), AcceptsReturn = true, Height = 60, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; }

        /// <summary>
        /// Splits on CR and LF, so Windows line endings leave no empty pieces; trimmed blank lines
        /// are dropped.
        /// </summary>
        static List<string> Split(TextBox box) { return box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l != "").ToList(); }

        static CheckBox Check(string text, bool value) { return new CheckBox { Content = text, IsChecked = value, Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0xD8, 0xEE)), Margin = new Thickness(0, 8, 0, 0) }; }

        static Button NewButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text };
            button.Click += click;
            return button;
        }
    }
}
