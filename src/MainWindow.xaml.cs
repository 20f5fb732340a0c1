/*
 * Keeps this window in step with an AppModel. Control event handlers push user input into the
 * model. The model's Changed event, the viewer list and each watched viewer link call Refresh,
 * which rebuilds visibility, texts and the generated button rows from model state. The _syncing
 * flag blocks Refresh from re-entering itself, and it also stops the code-box and session-control
 * handlers from writing values back while code is setting those controls. Closing or minimizing
 * hides the window to a tray icon unless Quit has set _quit, and a timer polls AppPresence to show
 * the window again.
 */
#nullable enable

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace CysaLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by Quit. The Closing and StateChanged handlers read it to tell a real exit apart
    /// from hiding to the tray.
    /// </summary>
    private bool _quit;
    /// <summary>
    /// Chooses what RebuildPeers shows: the favorites list, the recents list (History), or the
    /// agent panel instead of any peer list.
    /// </summary>
    private Library _library = Library.Favorites;
    /// <summary>
    /// Re-entrancy guard shared by Refresh, PushCode, PushEditCode, BeginEdit and
    /// SessionControl_Changed. While it is true, Refresh returns at once and those handlers ignore
    /// control changes.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Id of the bookmark open in the edit layer. Refresh collapses the edit layer while this is
    /// null.
    /// </summary>
    private string? _editingId;

    private readonly AppModel _model = new();
    private readonly WinForms.NotifyIcon _tray = new();
    /// <summary>
    /// A DispatcherTimer, so its Tick runs on the UI thread. It asks AppPresence every 400 ms
    /// whether a show was requested.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _showTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(400),
    };

    /// <summary>
    /// InitializeComponent has to run before any named control is touched. Handlers are then
    /// attached in order, and Refresh runs last to draw the first state.
    /// </summary>
    public MainWindow()
    {
        AppLog.Write("Hauptfenster wird geöffnet.");
        InitializeComponent();
        DataContext = _model;

        JoinCodeBox.ToolTip = "ABC-DEF oder Geräte-ID";
        JoinPasswordBox.ToolTip = "Einmalpasswort";
        JoinSecretBox.ToolTip = "Zugangspasswort";
        JoinNameBox.ToolTip = "Name für Favorit";
        FingerprintBox.ToolTip = "nur bei selbstsigniertem Zertifikat";
        MoreCodeBox.ToolTip = "ABC-DEF oder Geräte-ID";

        LocalFiles.ItemTemplate = FileTemplate();
        RemoteFiles.ItemTemplate = FileTemplate();

        // Both code boxes feed the same JoinCode. PushCode may rewrite the box text with the
        // model's normalized value.
        JoinCodeBox.TextChanged += (_, _) => PushCode(JoinCodeBox);
        MoreCodeBox.TextChanged += (_, _) => PushCode(MoreCodeBox);
        EditCodeBox.TextChanged += (_, _) => PushEditCode();

        // The plain-text box and the masked JoinSecretBox both write JoinPassword. Refresh shows
        // only one of them, depending on LongCode. After each change the Connect button is
        // re-checked against CanConnect.
        JoinPasswordBox.TextChanged += (_, _) =>
        {
            _model.JoinPassword = JoinPasswordBox.Text;
            UpdateConnect();
        };
        JoinNameBox.TextChanged += (_, _) => _model.JoinName = JoinNameBox.Text;
        JoinRememberBox.Checked += (_, _) => _model.JoinRemember = true;
        JoinRememberBox.Unchecked += (_, _) => _model.JoinRemember = false;
        JoinFavoriteBox.Checked += (_, _) => _model.JoinFavorite = true;
        JoinFavoriteBox.Unchecked += (_, _) => _model.JoinFavorite = false;

        // The "More" form writes the same model fields as the Join form, so both forms share one
        // set of join inputs.
        MoreNameBox.TextChanged += (_, _) => _model.JoinName = MoreNameBox.Text;
        MorePasswordBox.TextChanged += (_, _) => _model.JoinPassword = MorePasswordBox.Text;
        MoreRememberBox.Checked += (_, _) => _model.JoinRemember = true;
        MoreRememberBox.Unchecked += (_, _) => _model.JoinRemember = false;
        MoreFavoriteBox.Checked += (_, _) => _model.JoinFavorite = true;
        MoreFavoriteBox.Unchecked += (_, _) => _model.JoinFavorite = false;

        JoinSecretBox.PasswordChanged += (_, _) =>
        {
            _model.JoinPassword = JoinSecretBox.Password;
            UpdateConnect();
        };
        MoreSecretBox.PasswordChanged += (_, _) =>
        {
            _model.JoinPassword = MoreSecretBox.Password;
            UpdateConnect();
        };

        FingerprintBox.TextChanged += (_, _) => _model.Fingerprint = FingerprintBox.Text;

        // The initial value is copied into the box before the handler is attached, so the
        // assignment does not write back into the model. The agent password and allow-control
        // boxes use the same order.
        DeviceNameBox.Text = _model.DeviceName;
        DeviceNameBox.TextChanged += (_, _) => _model.DeviceName = DeviceNameBox.Text;

        AgentPasswordBox.Password = _model.Password;
        AgentPasswordBox.PasswordChanged += (_, _) => _model.Password = AgentPasswordBox.Password;

        AllowControlBox.IsChecked = _model.AllowControl;
        AllowControlBox.Checked += (_, _) => _model.AllowControl = true;
        AllowControlBox.Unchecked += (_, _) => _model.AllowControl = false;

        AutostartBox.IsChecked = _model.Settings.Autostart;
        AutostartBox.Checked += (_, _) => _model.ToggleAutostart(true);
        AutostartBox.Unchecked += (_, _) => _model.ToggleAutostart(false);
        FingerprintBox.Text = _model.Fingerprint;

        LoginEmailBox.Text = _model.AccountEmail;
        LoginEmailBox.TextChanged += (_, _) => _model.AccountEmail = LoginEmailBox.Text;
        LoginPasswordBox.PasswordChanged += (_, _) => _model.AccountPassword = LoginPasswordBox.Password;
        // Access is re-checked each time the window gains focus.
        Activated += (_, _) => _model.RefreshAccess();

        // The slider value is a factor: 1.5 sets Remote.Zoom to 1.5 and shows "150 %". The cast
        // truncates, so 1.257 shows "125 %".
        ZoomSlider.ValueChanged += (_, e) =>
        {
            Remote.Zoom = e.NewValue;
            ZoomLabel.Text = $"{(int)(e.NewValue * 100)} %";
        };
        ZoomLabel.Text = "100 %";

        // The remote display's pointer, key, paste and drop callbacks look up the focused link
        // when they are invoked. If no viewer is focused, the input is dropped.
        Remote.Pointer = (action, x, y, button, delta) =>
        {
            var link = _model.FocusedLink;
            if (link != null)
                _model.SendPointer(link, action, x, y, button, delta);
        };
        Remote.KeyAction = (action, key) =>
        {
            var link = _model.FocusedLink;
            if (link != null)
                _model.SendKey(link, action, key);
        };
        Remote.Paste = () =>
        {
            var link = _model.FocusedLink;
            if (link != null)
                _model.ShareClipboard(link, true);
        };
        Remote.DropFile = path =>
        {
            var link = _model.FocusedLink;
            if (link != null)
                _model.SendFile(link, path);
        };

        // Releasing the left button over a file list opens the entry that is selected at that
        // moment, through OpenEntry.
        LocalFiles.PreviewMouseLeftButtonUp += (_, _) => OpenEntry(true);
        RemoteFiles.PreviewMouseLeftButtonUp += (_, _) => OpenEntry(false);

        _model.Changed += Refresh;
        // New viewer links are watched before Refresh runs, so their later property and screen
        // changes also trigger updates.
        _model.Viewers.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (ViewerLink item in e.NewItems)
                    Watch(item);
            Refresh();
        };

        // The native handle exists only from SourceInitialized on, so HostWindow.Handle is set
        // here. Two immediate 1x1 test captures are logged, then a third 2 seconds later. Every
        // failure is logged and never propagates.
        SourceInitialized += (_, _) =>
        {
            HostWindow.Handle = new WindowInteropHelper(this).Handle;
            AppLog.Write("Hauptfenster ist sichtbar.");

            try
            {
                using var shot = ScreenGrabber.Capture(0, 160, 0, 0, 1, 1);
                using var again = ScreenGrabber.Capture(0, 160, 0, 0, 1, 1);
                AppLog.Write($"Aufnahmeprobe {shot.Image.Width}x{shot.Image.Height}, zweite {again.Image.Width}x{again.Image.Height}.");
                // Fire-and-forget: the delay runs on a pool thread, and the capture itself is
                // marshalled back to the UI thread with Dispatcher.Invoke. The result string is
                // returned for logging.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(2000);
                    try
                    {
                        var later = Dispatcher.Invoke(() =>
                        {
                            using var capture = ScreenGrabber.Capture(0, 160, 0, 0, 1, 1);
                            return $"{capture.Image.Width}x{capture.Image.Height}";
                        });
                        AppLog.Write($"Aufnahmeprobe später {later}.");
                    }
                    catch (Exception caught)
                    {
                        AppLog.Write($"Aufnahmeprobe später: {caught.Message}");
                    }
                });
            }
            catch (Exception caught)
            {
                AppLog.Write($"Aufnahmeprobe: {caught.Message}");
            }
        };

        // The tray icon is created before any path can hide the window, so a hidden window can
        // always be reopened.
        SetupTray();

        // Minimizing hides the window and its taskbar entry instead, unless a quit is running. The
        // state is reset to Normal so the next Show brings it back restored.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && !_quit)
            {
                Hide();
                ShowInTaskbar = false;
                WindowState = WindowState.Normal;
            }
        };
        // Without _quit the close is cancelled and the window only hides. With _quit the timer
        // stops, the model prepares to quit, and the tray icon is hidden and disposed so it does
        // not remain after exit.
        Closing += (_, args) =>
        {
            if (_quit)
            {
                _showTimer.Stop();
                _model.PrepareToQuit();
                _tray.Visible = false;
                _tray.Dispose();
                return;
            }
            args.Cancel = true;
            Hide();
            ShowInTaskbar = false;
        };

        _showTimer.Tick += (_, _) =>
        {
            if (AppPresence.ConsumeShow())
                ShowWindow();
        };
        _showTimer.Start();

        Refresh();
    }

    /// <summary>
    /// NotifyIcon events arrive through WinForms, so every action is routed through
    /// Dispatcher.Invoke onto the WPF thread. A left click and the first menu entry show the
    /// window; the second menu entry calls Quit.
    /// </summary>
    private void SetupTray()
    {
        _tray.Icon = TrayIcon.Create();
        _tray.Text = "BRASATRO ScreenViewer";
        _tray.Visible = true;

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => Dispatcher.Invoke(ShowWindow));
        menu.Items.Add("Beenden", null, (_, _) => Dispatcher.Invoke(Quit));
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == WinForms.MouseButtons.Left)
                Dispatcher.Invoke(ShowWindow);
        };
    }

    /// <summary>
    /// Reverses the hiding done by StateChanged and Closing: taskbar entry back, window shown,
    /// state restored, then brought to the front.
    /// </summary>
    private void ShowWindow()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The login desktop service is stopped first, with an elevated attempt only when the normal
    /// stop fails. _quit must be set before Close so that the Closing handler takes the exit path
    /// and does not cancel.
    /// </summary>
    private void Quit()
    {
        if (LoginDesktopService.IsRunning())
        {
            if (!LoginDesktopService.TryStop())
            {
                LoginDesktopService.TryStopElevated();
            }
        }
        _quit = true;
        Close();
    }

    /// <summary>
    /// Jede Sitzung meldet Verbindungsstand, Frames und Tabellen für sich.
    /// Das Hauptfenster beobachtet sie einzeln, damit eine nicht gezeigte
    /// Sitzung die angezeigte nicht überschreibt. Nur der gerade gezeigte
    /// Tab überträgt den Frame in die Anzeige.
    /// </summary>
    private void Watch(ViewerLink link)
    {
        // Frame updates skip Refresh and only swap Remote.Source, and only when this link is
        // focused. Any other property change rebuilds the whole window.
        link.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewerLink.Frame))
            {
                if (_model.FocusedLink == link)
                    Remote.Source = link.Frame;
                return;
            }
            Refresh();
        };
        // Changes to a link's screen list trigger Refresh, so RebuildScreens redraws the monitor
        // buttons.
        link.Screens.CollectionChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Maps the full model state onto the controls. Control changes made here can raise their
    /// handlers; the _syncing flag makes those handlers and nested Refresh calls return, and the
    /// finally block clears the flag even after an exception.
    /// </summary>
    private void Refresh()
    {
        if (_syncing)
            return;
        _syncing = true;
        try
        {
            var focused = _model.FocusedLink;
            // The inner views need all three: signed in, access checked and access active. For
            // example, SignedIn and AccessReady true with AccessActive false shows PlanView, while
            // inside stays false and every inner view stays collapsed.
            var inside = _model.SignedIn && _model.AccessReady && _model.AccessActive;
            var show = inside && focused != null;

            // Ohne Konto, während der Prüfung und ohne Abo liegt eine eigene
            // Ansicht über allem; die inneren Ansichten bleiben verborgen.
            LoginView.Visibility = _model.SignedIn ? Visibility.Collapsed : Visibility.Visible;
            WaitView.Visibility = _model.SignedIn && !_model.AccessReady ? Visibility.Visible : Visibility.Collapsed;
            PlanView.Visibility = _model.SignedIn && _model.AccessReady && !_model.AccessActive ? Visibility.Visible : Visibility.Collapsed;
            WaitEmail.Text = _model.AccountEmail;
            PlanTitle.Text = string.IsNullOrEmpty(_model.AccessTitle) ? "Abo nötig" : _model.AccessTitle;
            const string planText = "Der Testzeitraum ist vorbei. Standard kostet 10 € im Monat für 2 Sitzungen, Pro 20 € im Monat für 6 Sitzungen.";
            PlanDetail.Text = string.IsNullOrEmpty(_model.AccessDetail) ? planText : _model.AccessDetail;
            // The email box is overwritten only while it lacks keyboard focus, so model updates do
            // not disturb typing.
            if (LoginEmailBox.Text != _model.AccountEmail && !LoginEmailBox.IsKeyboardFocused)
                LoginEmailBox.Text = _model.AccountEmail;
            LoginError.Text = _model.AccountError;
            LoginButton.Content = _model.AccountBusy ? "Anmelden …" : "Anmelden";
            LoginButton.IsEnabled = _model.CanSignIn;
            // When the model has cleared the account password, the PasswordBox is cleared as well.
            // It has no binding to keep them equal.
            if (_model.AccountPassword.Length == 0 && LoginPasswordBox.Password.Length > 0)
                LoginPasswordBox.Password = "";

            AccountEmail.Text = _model.AccountEmail;
            AccountEmail.Visibility = string.IsNullOrEmpty(_model.AccountEmail) ? Visibility.Collapsed : Visibility.Visible;
            AccessDetail.Text = _model.AccessDetail;
            AccessDetail.Visibility = string.IsNullOrEmpty(_model.AccessDetail) ? Visibility.Collapsed : Visibility.Visible;

            // The header appears only on the overview, with no focused viewer. Mode chooses
            // between HostView and HomeView, and ViewerView replaces both once a viewer is
            // focused.
            Header.Visibility = inside && focused == null ? Visibility.Visible : Visibility.Collapsed;
            HomeView.Visibility = inside && !show && _model.Mode != AppMode.Host ? Visibility.Visible : Visibility.Collapsed;
            HostView.Visibility = inside && !show && _model.Mode == AppMode.Host ? Visibility.Visible : Visibility.Collapsed;
            ViewerView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            var viewingHome = inside && !show && _model.HasViewers;
            SessionBar.Visibility = viewingHome ? Visibility.Visible : Visibility.Collapsed;
            // HomeView and AgentBanner move below the bar only while it is shown.
            HomeView.Margin = new Thickness(0, viewingHome ? SessionBar.Height : 0, 0, 0);
            AgentBanner.Visibility = inside && !show && _model.Mode != AppMode.Host && _model.AgentLive
                ? Visibility.Visible : Visibility.Collapsed;
            AgentBanner.Margin = new Thickness(0, viewingHome ? SessionBar.Height : 0, 0, 0);

            // The header shows the agent message while the agent is live, otherwise the model
            // status. The colour is Ok for "live" or a live agent, Bad for "error", and Muted
            // otherwise.
            HeaderStatus.Text = _model.AgentLive ? _model.AgentMessage : _model.Status;
            HeaderStatus.Foreground = _model.State == "live" || _model.AgentLive
                ? (Brush)FindResource("Ok")
                : _model.State == "error" ? (Brush)FindResource("Bad") : (Brush)FindResource("Muted");
            HostCard.IsEnabled = !_model.Busy;

            HostCode.Text = _model.CodeDisplay;
            HostPassword.Text = _model.SessionPasswordDisplay;
            HostClip.Text = string.IsNullOrEmpty(_model.ClipPreview) ? "" : "Letzte Ablage: " + _model.ClipPreview;
            // The value is assigned only when it differs, which avoids needless Checked and
            // Unchecked events. Any event that still fires is ignored by SessionControl_Changed
            // under _syncing.
            if (SessionControlBox.IsChecked != _model.SessionControl)
                SessionControlBox.IsChecked = _model.SessionControl;
            // ItemsSource is reassigned only when the model holds a different collection instance,
            // so each Refresh does not reset the list.
            if (!ReferenceEquals(HostTransfers.ItemsSource, _model.Transfers))
            {
                HostTransfers.DisplayMemberPath = "Label";
                HostTransfers.ItemsSource = _model.Transfers;
            }

            // A long code shows the masked secret boxes, a short code the plain-text password
            // boxes. Each label copies the visibility of its box.
            var longCode = _model.LongCode;
            JoinPasswordBox.Visibility = longCode ? Visibility.Collapsed : Visibility.Visible;
            JoinSecretBox.Visibility = longCode ? Visibility.Visible : Visibility.Collapsed;
            JoinPasswordLabel.Visibility = JoinPasswordBox.Visibility;
            JoinSecretLabel.Visibility = JoinSecretBox.Visibility;
            MorePasswordBox.Visibility = longCode ? Visibility.Collapsed : Visibility.Visible;
            MoreSecretBox.Visibility = longCode ? Visibility.Visible : Visibility.Collapsed;
            MorePasswordLabel.Visibility = MorePasswordBox.Visibility;
            MoreSecretLabel.Visibility = MoreSecretBox.Visibility;
            UpdateConnect();

            // The peer rows and tab rows below are discarded and rebuilt on every Refresh, so
            // buttons always hold current ids and highlights.
            RebuildPeers();

            AgentMessage.Text = _model.AgentMessage;
            AgentBadgeText.Text = _model.AgentBadge;
            AgentBadge.Background = _model.AgentOnline
                ? new SolidColorBrush(Color.FromArgb(46, 124, 190, 122))
                : (Brush)FindResource("Line");
            DeviceIdRow.Visibility = _model.HasDevice ? Visibility.Visible : Visibility.Collapsed;
            DeviceIdText.Text = _model.DeviceIdDisplay;
            EnableAgentButton.Visibility = _model.UnattendedOn ? Visibility.Collapsed : Visibility.Visible;
            DisableAgentButton.Visibility = _model.UnattendedOn ? Visibility.Visible : Visibility.Collapsed;
            EnableAgentButton.IsEnabled = !_model.Busy;
            DisableAgentButton.IsEnabled = !_model.Busy;

            RebuildHomeTabs();
            RebuildViewerTabs();

            if (focused != null)
            {
                ViewerLabel.Text = focused.Label;
                ViewerStatus.Text = focused.RemoteControl ? "Steuerung aktiv" : focused.Status;
                ViewerStatus.Foreground = focused.State == "error" ? (Brush)FindResource("Bad") : (Brush)FindResource("Muted");
                // Source is replaced only when the frame object differs. Frame-only updates
                // already arrive through Watch.
                if (!ReferenceEquals(Remote.Source, focused.Frame))
                    Remote.Source = focused.Frame;
                // Remote input is forwarded only with remote control on and the file panel closed.
                Remote.ControlEnabled = focused.RemoteControl && !focused.FilePanel;

                ViewerClip.Text = string.IsNullOrEmpty(focused.ClipPreview) ? "" : "Ablage: " + focused.ClipPreview;
                ViewerClip.Visibility = string.IsNullOrEmpty(focused.ClipPreview) ? Visibility.Collapsed : Visibility.Visible;
                if (!ReferenceEquals(ViewerTransfers.ItemsSource, focused.Transfers))
                {
                    ViewerTransfers.DisplayMemberPath = "Label";
                    ViewerTransfers.ItemsSource = focused.Transfers;
                }
                RebuildScreens(focused);

                LocalPathText.Text = focused.LocalDisplay;
                RemotePathText.Text = focused.RemoteDisplay;
                if (!ReferenceEquals(LocalFiles.ItemsSource, focused.LocalEntries))
                    LocalFiles.ItemsSource = focused.LocalEntries;
                if (!ReferenceEquals(RemoteFiles.ItemsSource, focused.RemoteEntries))
                    RemoteFiles.ItemsSource = focused.RemoteEntries;
                FileNote.Text = focused.FileNote;
                // The file panel stays hidden while a notice is shown, so the notice is not
                // covered.
                FileLayer.Visibility = focused.FilePanel && focused.Notice == null ? Visibility.Visible : Visibility.Collapsed;

                // A focused viewer shows its own notice. Without one, the model's notice is shown
                // and the button is tagged with no link.
                ShowNotice(focused.Notice, focused);
            }
            else
            {
                FileLayer.Visibility = Visibility.Collapsed;
                ShowNotice(_model.Notice, null);
            }

            ConnectLayer.Visibility = _model.ShowConnect ? Visibility.Visible : Visibility.Collapsed;
            EditLayer.Visibility = _editingId == null ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// A notice is hidden when there is none or when the connect layer is open. The Tag records the
    /// link so Notice_Click knows whether to close that viewer or stop the model. For example,
    /// Retrying with Attempt 2 and Limit 5 shows "Versuch 2 von 5" and a cancel caption.
    /// </summary>
    private void ShowNotice(SessionNotice? notice, ViewerLink? link)
    {
        if (notice == null || _model.ShowConnect)
        {
            NoticeLayer.Visibility = Visibility.Collapsed;
            return;
        }
        NoticeLayer.Visibility = Visibility.Visible;
        NoticeTitle.Text = notice.Retrying ? "Verbindung unterbrochen" : "Verbindung fehlgeschlagen";
        NoticeMessage.Text = notice.Message;
        NoticeRetry.Text = notice.Retrying ? $"Neuverbindung, Versuch {notice.Attempt} von {notice.Limit} …" : "";
        NoticeButton.Content = notice.Retrying ? "Abbrechen" : "Schließen";
        NoticeButton.Tag = link;
    }

    private void UpdateConnect()
    {
        ConnectButton.IsEnabled = _model.CanConnect;
    }

    /// <summary>
    /// The raw text goes into JoinCode. If the model's value differs, it is written back under
    /// _syncing, so the resulting TextChanged returns early, and the caret moves to the end.
    /// Refresh follows because LongCode, and with it the visible password box, may have changed.
    /// </summary>
    private void PushCode(TextBox box)
    {
        if (_syncing) return;
        _model.JoinCode = box.Text;
        if (box.Text != _model.JoinCode)
        {
            _syncing = true;
            box.Text = _model.JoinCode;
            box.CaretIndex = box.Text.Length;
            _syncing = false;
        }
        UpdateConnect();
        Refresh();
    }

    /// <summary>
    /// Agent mode only swaps the panels. Otherwise the list is cleared and refilled from Favorites,
    /// or from Recents for History.
    /// </summary>
    private void RebuildPeers()
    {
        PeerItems.Visibility = _library == Library.Agent ? Visibility.Collapsed : Visibility.Visible;
        AgentPanel.Visibility = _library == Library.Agent ? Visibility.Visible : Visibility.Collapsed;

        if (_library == Library.Agent)
            return;

        var source = _library == Library.Favorites ? _model.Favorites : _model.Recents;
        PeerItems.Items.Clear();
        foreach (var peer in source)
            PeerItems.Items.Add(PeerRow(peer));
    }

    /// <summary>
    /// Builds one bookmark card: title, formatted code, time text and a note when a password is
    /// saved on the left; buttons on the right. Edit appears only for favorites, and each button
    /// captures this peer.
    /// </summary>
    private UIElement PeerRow(PeerBookmark peer)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = peer.Title, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink") });
        text.Children.Add(new TextBlock { Text = IDFormat.Format(peer.Code), FontFamily = new FontFamily("Consolas"), Foreground = (Brush)FindResource("Muted"), FontSize = 12 });
        text.Children.Add(new TextBlock { Text = peer.WhenText, Foreground = (Brush)FindResource("Muted"), FontSize = 12 });
        if (peer.RememberPassword)
            text.Children.Add(new TextBlock { Text = "Passwort gespeichert", Foreground = (Brush)FindResource("Muted"), FontSize = 12 });
        Grid.SetColumn(text, 0);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        if (peer.Favorite)
            buttons.Children.Add(Small("Bearbeiten", () => BeginEdit(peer)));
        buttons.Children.Add(Small(peer.Favorite ? "Favorit lösen" : "Favorit", () => _model.ToggleFavorite(peer)));
        buttons.Children.Add(Small("Entfernen", () => _model.ForgetPeer(peer)));
        buttons.Children.Add(Small("Verbinden", () => _model.ConnectBookmark(peer), accent: true));
        Grid.SetColumn(buttons, 1);

        grid.Children.Add(text);
        grid.Children.Add(buttons);

        return new Border
        {
            Background = (Brush)FindResource("Bg"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = grid,
        };
    }

    /// <summary>
    /// Every generated button is built through this helper. The accent flag chooses AccentButton or
    /// GhostButton, and a click runs the given action.
    /// </summary>
    private Button Small(string caption, Action click, bool accent = false)
    {
        var button = new Button
        {
            Content = caption,
            Style = (Style)FindResource(accent ? "AccentButton" : "GhostButton"),
            Margin = new Thickness(8, 0, 0, 0),
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The overview tab is highlighted when no viewer is focused. Each viewer adds a focus tab and
    /// a close button, both keyed by the id copied in that iteration. The last button opens the
    /// connect layer.
    /// </summary>
    private void RebuildHomeTabs()
    {
        HomeTabs.Children.Clear();
        HomeTabs.Children.Add(Small("Übersicht", () => _model.FocusedViewer = null, accent: _model.FocusedViewer == null));
        foreach (var link in _model.Viewers)
        {
            var id = link.Id;
            HomeTabs.Children.Add(Small(link.Label, () => _model.FocusedViewer = id, accent: link.Id == _model.FocusedViewer));
            HomeTabs.Children.Add(Small("×", () => _model.CloseViewer(id)));
        }
        HomeTabs.Children.Add(Small("Weitere Sitzung", () => _model.ShowConnect = true));
    }

    /// <summary>
    /// Same tabs as RebuildHomeTabs, but built into a new panel that replaces ViewerTabs.Content.
    /// The overview tab is never accented here, because a viewer is focused.
    /// </summary>
    private void RebuildViewerTabs()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Small("Übersicht", () => _model.FocusedViewer = null));
        foreach (var link in _model.Viewers)
        {
            var id = link.Id;
            row.Children.Add(Small(link.Label, () => _model.FocusedViewer = id, accent: link.Id == _model.FocusedViewer));
            row.Children.Add(Small("×", () => _model.CloseViewer(id)));
        }
        row.Children.Add(Small("Weitere Sitzung", () => _model.ShowConnect = true));
        ViewerTabs.Content = row;
    }

    /// <summary>
    /// With fewer than two screens no buttons remain, since there is nothing to switch. Otherwise
    /// the active screen's button is accented.
    /// </summary>
    private void RebuildScreens(ViewerLink link)
    {
        ScreenButtons.Children.Clear();
        if (link.Screens.Count < 2)
            return;
        foreach (var screen in link.Screens)
        {
            var index = screen.Index;
            ScreenButtons.Children.Add(Small(screen.Name,
                () => _model.SelectScreen(link, index),
                accent: index == link.ActiveScreen));
        }
    }

    /// <summary>
    /// The label is added first and docked right, so the name, added last, fills the remaining
    /// width of the DockPanel.
    /// </summary>
    private static DataTemplate FileTemplate()
    {
        var template = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        var size = new FrameworkElementFactory(typeof(TextBlock));
        size.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(FileEntry.Label)));
        size.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(168, 152, 136)));
        size.SetValue(DockPanel.DockProperty, Dock.Right);
        size.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(FileEntry.Name)));
        name.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(244, 236, 227)));
        panel.AppendChild(size);
        panel.AppendChild(name);
        template.VisualTree = panel;
        return template;
    }

    /// <summary>
    /// Does nothing without a focused viewer or a FileEntry selection. Otherwise the entry goes to
    /// the local or remote handler, depending on which list was clicked.
    /// </summary>
    private void OpenEntry(bool local)
    {
        var link = _model.FocusedLink;
        if (link == null)
            return;
        var list = local ? LocalFiles : RemoteFiles;
        if (list.SelectedItem is not FileEntry entry)
            return;
        if (local)
            _model.OpenLocal(link, entry);
        else
            _model.OpenRemote(link, entry);
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => _model.SignIn();
    private void SignOut_Click(object sender, RoutedEventArgs e) => _model.SignOut();

    private void Register_Click(object sender, RoutedEventArgs e)
        => OpenSite("https://portal.example/registrieren");

    private void OpenAccount_Click(object sender, RoutedEventArgs e)
        => OpenSite("https://portal.example/konto");

    /// <summary>
    /// UseShellExecute lets the system's default handler open the URL; without it Process.Start
    /// treats the string as an executable.
    /// </summary>
    private static void OpenSite(string url)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private void StartHost_Click(object sender, RoutedEventArgs e) => _model.StartHost();
    private void Connect_Click(object sender, RoutedEventArgs e) => _model.StartViewer();

    /// <summary>
    /// Switching the library changes only _library, and Refresh redraws the list.
    /// </summary>
    private void ShowFavorites_Click(object sender, RoutedEventArgs e)
    {
        _library = Library.Favorites;
        Refresh();
    }

    private void ShowHistory_Click(object sender, RoutedEventArgs e)
    {
        _library = Library.History;
        Refresh();
    }

    private void ShowAgent_Click(object sender, RoutedEventArgs e)
    {
        _library = Library.Agent;
        Refresh();
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e) => _model.Copy(_model.Code, "Code");

    /// <summary>
    /// The password is copied in the same display form the host view shows.
    /// </summary>
    private void CopyPassword_Click(object sender, RoutedEventArgs e)
        => _model.Copy(OneTimePassword.Display(_model.SessionPassword), "Einmalpasswort");

    /// <summary>
    /// Without a device id nothing is copied.
    /// </summary>
    private void CopyDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_model.DeviceID != null)
            _model.Copy(_model.DeviceID, "Geräte-ID");
    }

    private void StopHost_Click(object sender, RoutedEventArgs e) => _model.Stop();
    /// <summary>
    /// Changes made by Refresh happen under _syncing and are ignored here, so only user clicks
    /// reach the model.
    /// </summary>
    private void SessionControl_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _model.ToggleSessionControl(SessionControlBox.IsChecked == true);
    }
    private void EnableAgent_Click(object sender, RoutedEventArgs e) => _model.EnableUnattended();
    private void DisableAgent_Click(object sender, RoutedEventArgs e) => _model.DisableUnattended();
    private void Probe_Click(object sender, RoutedEventArgs e) => _model.ProbeCertificate();
    private void SaveFingerprint_Click(object sender, RoutedEventArgs e) => _model.SaveFingerprint();

    /// <summary>
    /// Each viewer action applies to the focused link and is ignored when none is focused.
    /// </summary>
    private void OpenFiles_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.OpenFiles(l); }
    private void SendClip_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.ShareClipboard(l, false); }
    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_model.FocusedLink is { } l)
            _model.CloseViewer(l.Id);
    }
    private void CloseFiles_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.CloseFiles(l); }
    private void Upload_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.UploadSelected(l); }
    private void Download_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.DownloadSelected(l); }
    private void LocalUp_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.LocalUp(l); }
    private void RemoteUp_Click(object sender, RoutedEventArgs e) { if (_model.FocusedLink is { } l) _model.RemoteUp(l); }

    private void CancelConnect_Click(object sender, RoutedEventArgs e) => _model.ShowConnect = false;

    /// <summary>
    /// The form is filled under _syncing, so setting EditCodeBox does not trigger PushEditCode. The
    /// password field starts empty, and the note says what an empty password does for this
    /// bookmark.
    /// </summary>
    private void BeginEdit(PeerBookmark peer)
    {
        _editingId = peer.Id;
        _syncing = true;
        EditNameBox.Text = peer.Name;
        EditCodeBox.Text = IDFormat.Format(peer.Code);
        EditPasswordBox.Password = "";
        EditRememberBox.IsChecked = peer.RememberPassword;
        EditNote.Text = peer.RememberPassword
            ? "Leeres Kennwort behält das gespeicherte."
            : "Kennwort nur nötig, wenn es gespeichert werden soll.";
        _syncing = false;
        EditLayer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reformats the edit code as it is typed. The equality check ends the recursion caused by the
    /// write-back, which happens under _syncing anyway.
    /// </summary>
    private void PushEditCode()
    {
        if (_syncing)
            return;
        var shaped = IDFormat.Format(EditCodeBox.Text);
        if (shaped == EditCodeBox.Text)
            return;
        _syncing = true;
        EditCodeBox.Text = shaped;
        EditCodeBox.CaretIndex = shaped.Length;
        _syncing = false;
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        _editingId = null;
        EditLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// If the bookmark is gone, the edit is cancelled. A non-null message from UpdatePeer means
    /// failure: it is shown in the note and the layer stays open. Null closes the layer.
    /// </summary>
    private void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        var peer = _model.Peers.FirstOrDefault(item => item.Id == _editingId);
        if (peer == null)
        {
            CancelEdit_Click(sender, e);
            return;
        }
        var message = _model.UpdatePeer(peer, EditNameBox.Text, EditCodeBox.Text, EditPasswordBox.Password,
            EditRememberBox.IsChecked == true);
        if (message != null)
        {
            EditNote.Text = message;
            return;
        }
        _editingId = null;
        EditLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A tagged link means the notice belongs to that viewer, which gets closed. Otherwise the
    /// notice is the model's, and the model is stopped.
    /// </summary>
    private void Notice_Click(object sender, RoutedEventArgs e)
    {
        if (NoticeButton.Tag is ViewerLink link)
        {
            _model.CloseViewer(link.Id);
            return;
        }
        _model.Stop();
    }

    /// <summary>
    /// Agent has no list of its own; RebuildPeers shows the agent panel in its place.
    /// </summary>
    private enum Library { Favorites, History, Agent }
}
