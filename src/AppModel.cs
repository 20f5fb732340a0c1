/*
 * Holds the state behind the main window and turns user actions into network work. That work
 * covers signing in to the portal, checking the plan, hosting a shared screen with a one-time
 * password, keeping a background agent for unattended access, and opening viewer links to other
 * machines. Every setter and action ends by calling Raise, so listeners of Changed re-read the
 * computed properties rather than receive values. Settings is loaded once in the constructor and
 * saved after each change that should persist. RefreshAccess gates the rest: StartHost, Open and
 * Listen do nothing until it has seen an active plan, and a rejected token or inactive plan runs
 * Halt.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CysaLix;

public enum AppMode { Home, Host }

/// <summary>What the main window shows and does; every change raises Changed on the thread that made it.</summary>
public sealed class AppModel
{
    /// <summary>
    /// Number of reconnect attempts a host session makes after losing the relay; agent sessions use
    /// int.MaxValue instead (see ShareSession.Run).
    /// </summary>
    public const int RetryLimit = 5;
    /// <summary>
    /// Read by ShareSession before each reconnect delay, so a change applies process-wide to the
    /// next wait.
    /// </summary>
    public static TimeSpan RetryPause { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// One client for all portal calls; a request taking longer than 20 seconds throws, which
    /// SignIn and RefreshAccess catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Returned by Transfers while no host session exists, so bindings always get a collection.
    /// </summary>
    private readonly ObservableCollection<Transfer> _noTransfers = new();
    private string _accountEmail;
    private string _accountPassword = "";
    /// <summary>
    /// Guards RefreshAccess against overlapping runs; a call arriving while one is in flight
    /// returns at once.
    /// </summary>
    private bool _checking;
    private ShareSession? _host;
    /// <summary>
    /// The background session for unattended access; null while it is off or stopped.
    /// </summary>
    private ShareSession? _agent;
    /// <summary>
    /// When set, overrides AgentMessage; EnableUnattended sets it on a missing password and clears
    /// it on success.
    /// </summary>
    private string? _agentNote;
    private string? _focused;
    private bool _showConnect;
    private string _joinCode = "";

    /// <summary>
    /// Without a folder, settings and log go to a CysaLix folder under the roaming application data
    /// folder; AppLog is pointed there before anything else can log.
    /// </summary>
    public AppModel(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CysaLix");
        AppLog.Folder = folder;
        Settings = Settings.Load(folder);
        _accountEmail = Settings.AccountEmail;
        Fingerprint = Settings.Fingerprint;
    }

    public event Action? Changed;
    public Settings Settings { get; }

    private void Raise() => Changed?.Invoke();

    // Account and plan.
    public string AccountEmail
    {
        get => _accountEmail;
        set
        {
            _accountEmail = value;
            Raise();
        }
    }

    public string AccountPassword
    {
        get => _accountPassword;
        set
        {
            _accountPassword = value;
            Raise();
        }
    }

    public bool AccountBusy { get; private set; }
    public string AccountError { get; private set; } = "";
    /// <summary>
    /// A rough check only: an @ anywhere and a non-empty password; it is also false during a
    /// sign-in, so a second click does nothing.
    /// </summary>
    public bool CanSignIn => AccountEmail.Contains('@') && AccountPassword.Length > 0 && !AccountBusy;
    /// <summary>
    /// Depends only on a stored non-empty token, not on whether the portal still accepts it.
    /// </summary>
    public bool SignedIn => Settings.Token.Length > 0;
    public bool AccessReady { get; private set; }
    public bool AccessActive { get; private set; }
    public string AccessTitle { get; private set; } = "";
    public string AccessDetail { get; private set; } = "";

    private string Portal(string path) => Settings.Portal.TrimEnd('/') + path;

    /// <summary>
    /// A 401 sets a fixed message, and any other failure status or exception goes to AccountError;
    /// success stores the token and trimmed e-mail. RefreshAccess runs afterwards in every case and
    /// returns at once when no token is stored.
    /// </summary>
    public async Task SignIn()
    {
        if (!CanSignIn)
            return;
        AccountBusy = true;
        AccountError = "";
        Raise();
        try
        {
            using var response = await Http.PostAsJsonAsync(Portal("/api/signin"), new { email = AccountEmail.Trim(), password = AccountPassword });
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                AccountError = "E-Mail oder Passwort falsch.";
            else
            {
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadFromJsonAsync<SignInAnswer>();
                // A reply without a token stores an empty one, which leaves SignedIn false.
                Settings.Token = answer?.Token ?? "";
                Settings.AccountEmail = AccountEmail.Trim();
                Settings.Save();
                // Cleared through the field, so only the single Raise below fires for the whole
                // sign-in.
                _accountPassword = "";
            }
        }
        catch (Exception caught)
        {
            AccountError = $"Anmeldung nicht möglich: {caught.Message}";
        }
        AccountBusy = false;
        Raise();
        await RefreshAccess();
    }

    /// <summary>
    /// Ends all sessions before dropping the token; UnattendedOn stays set, so the agent comes back
    /// with the next active access check after a new sign-in.
    /// </summary>
    public void SignOut()
    {
        Halt();
        Settings.Token = "";
        Settings.Save();
        AccessReady = AccessActive = false;
        AccessTitle = AccessDetail = "";
        Raise();
    }

    /// <summary>
    /// Asks the portal for the plan with the bearer token. A 401 signs out, and other failures are
    /// only logged, leaving the previous Access values in place.
    /// </summary>
    public async Task RefreshAccess()
    {
        if (_checking || !SignedIn)
            return;
        _checking = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Portal("/api/access"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.Token);
            using var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // SignOut raises Changed itself; the finally still clears _checking before the
                // return completes.
                SignOut();
                return;
            }
            response.EnsureSuccessStatusCode();
            // A null body counts as an inactive plan.
            var access = await response.Content.ReadFromJsonAsync<AccessAnswer>() ?? new AccessAnswer(false, null, null);
            AccessReady = true;
            AccessActive = access.Active;
            AccessTitle = access.Title ?? "";
            AccessDetail = access.Detail ?? "";
            // An inactive plan ends everything. An active plan with unattended mode starts the
            // agent without awaiting it, and Listen returns at once if an agent exists, so
            // repeated checks never stack agents.
            if (!AccessActive)
                Halt();
            else if (Settings.UnattendedOn)
                _ = Listen();
        }
        catch (Exception caught)
        {
            AppLog.Write($"Zugangsprüfung: {caught.Message}");
        }
        finally
        {
            _checking = false;
        }
        Raise();
    }

    private sealed record SignInAnswer(string? Token);

    private sealed record AccessAnswer(bool Active, string? Title, string? Detail);

    // Sharing this screen.
    public AppMode Mode { get; private set; }
    public string Code { get; private set; } = "";
    public string CodeDisplay => IDFormat.Format(Code);
    public string SessionPassword { get; private set; } = "";
    public string SessionPasswordDisplay => OneTimePassword.Display(SessionPassword);
    public bool SessionControl { get; private set; }
    public string ClipPreview => _host?.ClipPreview ?? "";
    public ObservableCollection<Transfer> Transfers => _host?.Transfers ?? _noTransfers;
    public SessionNotice? Notice => _host?.Notice;
    public string State { get; private set; } = "idle";
    public string Status { get; private set; } = "";
    public bool Busy { get; private set; }

    /// <summary>
    /// Ignored while busy, while a host session exists or without an active plan. The one-time
    /// password is made before the session starts, because Serve reads SessionPassword when a
    /// viewer says hello.
    /// </summary>
    public async Task StartHost()
    {
        if (Busy || _host != null || !AccessActive)
            return;
        Busy = true;
        Status = "Verbindung zum Server …";
        Raise();
        SessionPassword = OneTimePassword.Generate();
        var session = new ShareSession(this, false);
        // Completes once the relay accepts the registration, or with false when the first attempt
        // fails.
        if (await session.Start())
        {
            _host = session;
            Mode = AppMode.Host;
            Code = session.Code ?? "";
            session.Changed += HostChanged;
            HostChanged();
        }
        else
        {
            // The session's loop has already ended after the failed first try; Stop only marks it
            // stopped and disposes any wire.
            session.Stop();
            SessionPassword = "";
            State = "error";
            Status = "Der Server ist nicht erreichbar.";
        }
        Busy = false;
        Raise();
    }

    private void HostChanged()
    {
        if (_host == null)
            return;
        // A viewer makes the state live, a notice that no longer retries makes it error, and
        // everything else is waiting, including while reconnect attempts run.
        State = _host.Viewer != null ? "live" : _host.Notice is { Retrying: false } ? "error" : "waiting";
        Status = _host.Viewer != null ? $"Verbunden mit {_host.Viewer}" : _host.Notice?.Message ?? "Warte auf Verbindung …";
        Raise();
    }

    public void Stop()
    {
        _host?.Stop();
        _host = null;
        Mode = AppMode.Home;
        Code = SessionPassword = Status = "";
        State = "idle";
        Raise();
    }

    /// <summary>
    /// The choice reaches a connected viewer at once; SendControl does nothing without a viewer,
    /// and its task is not awaited.
    /// </summary>
    public void ToggleSessionControl(bool allowed)
    {
        SessionControl = allowed;
        _ = _host?.SendControl();
        Raise();
    }

    /// <summary>
    /// Clipboard access can throw when another process holds it; the error is shown in Status
    /// instead of propagating.
    /// </summary>
    public void Copy(string text, string what)
    {
        try
        {
            PutClipboard(text);
            Status = $"{what} kopiert";
        }
        catch (Exception caught)
        {
            Status = $"Kopieren nicht möglich: {caught.Message}";
        }
        Raise();
    }

    /// <summary>
    /// Also used by ShareSession to place text received in clip packets.
    /// </summary>
    internal static void PutClipboard(string text) => System.Windows.Clipboard.SetText(text);

    private static string ClipboardText() => System.Windows.Clipboard.GetText();

    // Viewer sessions.
    public ObservableCollection<ViewerLink> Viewers { get; } = new();
    /// <summary>
    /// Null when nothing is focused or the focused id belongs to a link already closed.
    /// </summary>
    public ViewerLink? FocusedLink => Viewers.FirstOrDefault(link => link.Id == _focused);
    public bool HasViewers => Viewers.Count > 0;

    public string? FocusedViewer
    {
        get => _focused;
        set
        {
            _focused = value;
            Raise();
        }
    }

    public bool ShowConnect
    {
        get => _showConnect;
        set
        {
            _showConnect = value;
            Raise();
        }
    }

    public string JoinCode
    {
        get => _joinCode;
        // Stores the formatted form, so setting "abcdef" reads back as "ABC-DEF"; no Changed is
        // raised.
        set => _joinCode = IDFormat.Format(value);
    }

    public string JoinPassword { get; set; } = "";
    public string JoinName { get; set; } = "";
    public bool JoinRemember { get; set; }
    public bool JoinFavorite { get; set; }
    /// <summary>
    /// True as soon as the input holds only digits, at any length.
    /// </summary>
    public bool LongCode => IDFormat.IsDevice(JoinCode);
    public bool CanConnect => IDFormat.IsWhole(JoinCode) && JoinPassword.Length > 0;

    /// <summary>
    /// Passes the raw code, so bookmarks store "ABCDEF" rather than the display form.
    /// </summary>
    public Task StartViewer()
        => CanConnect ? Open(IDFormat.Raw(JoinCode), JoinPassword, JoinName.Trim(), JoinRemember, JoinFavorite) : Task.CompletedTask;

    /// <summary>
    /// The peer is recorded before connecting: found or added by raw code, LastUsed stamped in UTC,
    /// the name replaced only when one is given, and Favorite only ever turned on here. A password
    /// is stored only when remember is true; otherwise an earlier saved one stays.
    /// </summary>
    private Task Open(string code, string password, string name, bool remember, bool favorite)
    {
        if (!AccessActive)
            return Task.CompletedTask;
        var peer = Peers.FirstOrDefault(item => item.Code == code);
        if (peer == null)
            Peers.Add(peer = new PeerBookmark { Code = code });
        peer.LastUsed = DateTime.UtcNow;
        if (name.Length > 0)
            peer.Name = name;
        peer.Favorite |= favorite;
        if (remember)
        {
            peer.RememberPassword = true;
            peer.Password = password;
        }
        Settings.Save();
        var link = new ViewerLink(Settings, code, password, name);
        Viewers.Add(link);
        // Set through the field, so only the ShowConnect setter below raises Changed.
        _focused = link.Id;
        ShowConnect = false;
        return link.Start();
    }

    public void CloseViewer(string id)
    {
        // An unknown id does nothing.
        if (Viewers.FirstOrDefault(item => item.Id == id) is not { } link)
            return;
        link.Close();
        // Focus is cleared before removal, so FocusedLink never points at a link being removed.
        if (_focused == id)
            _focused = null;
        Viewers.Remove(link);
        Raise();
    }

    public Task SendPointer(ViewerLink link, string action, double x, double y, int button, int delta)
        => link.Send(new Packet { Kind = "pointer", Text = action, X = x, Y = y, Button = button, Delta = delta });

    public Task SendKey(ViewerLink link, string action, int key) => link.Send(new Packet { Kind = "key", Text = action, Key = key });

    /// <summary>
    /// An empty clipboard sends nothing; a failure to read it is logged and treated the same way.
    /// </summary>
    public Task ShareClipboard(ViewerLink link, bool paste)
    {
        try
        {
            var text = ClipboardText();
            return text.Length > 0 ? link.ShareClipboard(text, paste) : Task.CompletedTask;
        }
        catch (Exception caught)
        {
            AppLog.Write($"Zwischenablage: {caught.Message}");
            return Task.CompletedTask;
        }
    }

    public Task SendFile(ViewerLink link, string path) => link.SendFile(path, null);

    public Task SelectScreen(ViewerLink link, int index) => link.Send(new Packet { Kind = "screen", Index = index });

    // The file panel.
    public Task OpenFiles(ViewerLink link) => link.OpenFiles();
    public void CloseFiles(ViewerLink link) => link.CloseFiles();
    public void OpenLocal(ViewerLink link, FileEntry entry) => link.OpenLocal(entry);
    public Task OpenRemote(ViewerLink link, FileEntry entry) => link.OpenRemote(entry);
    public void LocalUp(ViewerLink link) => link.LocalUp();
    public Task RemoteUp(ViewerLink link) => link.RemoteUp();
    public Task UploadSelected(ViewerLink link) => link.UploadSelected();
    public Task DownloadSelected(ViewerLink link) => link.DownloadSelected();

    // Favourites and history.
    public List<PeerBookmark> Peers => Settings.Peers;
    public IEnumerable<PeerBookmark> Favorites => Peers.Where(peer => peer.Favorite);
    /// <summary>
    /// Nullable dates sort null lowest, so peers never connected come last.
    /// </summary>
    public IEnumerable<PeerBookmark> Recents => Peers.OrderByDescending(peer => peer.LastUsed);

    public void ToggleFavorite(PeerBookmark peer)
    {
        peer.Favorite = !peer.Favorite;
        Settings.Save();
        Raise();
    }

    public void ForgetPeer(PeerBookmark peer)
    {
        Peers.Remove(peer);
        Settings.Save();
        Raise();
    }

    /// <summary>
    /// A saved password wins over the typed JoinPassword. Open is called with remember and favorite
    /// false, so neither bookmark setting changes.
    /// </summary>
    public Task ConnectBookmark(PeerBookmark peer)
    {
        var password = peer.Password is { Length: > 0 } saved ? saved : JoinPassword;
        if (password.Length > 0)
            return Open(peer.Code, password, peer.Name, false, false);
        Status = "Bitte zuerst das Passwort eingeben.";
        Raise();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an error text, or null on success. With remember on and an empty password, an
    /// existing saved password is kept: remember true, "" and a saved "x" keeps "x"; turning
    /// remember off erases it.
    /// </summary>
    public string? UpdatePeer(PeerBookmark peer, string name, string code, string password, bool remember)
    {
        if (!IDFormat.IsWhole(code))
            return "Der Code ist ungültig: sechs Buchstaben oder eine neunstellige Geräte-ID.";
        if (remember && password.Length == 0 && string.IsNullOrEmpty(peer.Password))
            return "Zum Speichern bitte ein Kennwort eingeben.";
        peer.Name = name.Trim();
        peer.Code = IDFormat.Raw(code);
        peer.RememberPassword = remember;
        peer.Password = !remember ? null : password.Length > 0 ? password : peer.Password;
        Settings.Save();
        Raise();
        return null;
    }

    // This device and unattended access.
    public string DeviceName
    {
        // DeviceName and Password save at once but raise no Changed.
        get => Settings.DeviceName;
        set
        {
            Settings.DeviceName = value;
            Settings.Save();
        }
    }

    public string Password
    {
        get => Settings.Password;
        set
        {
            Settings.Password = value;
            Settings.Save();
        }
    }

    public bool AllowControl
    {
        get => Settings.AllowControl;
        set
        {
            Settings.AllowControl = value;
            Settings.Save();
            // A viewer already connected to the agent learns the new setting at once.
            _ = _agent?.SendControl();
        }
    }

    public bool UnattendedOn => Settings.UnattendedOn;
    public string? DeviceID => Settings.DeviceID;
    public bool HasDevice => DeviceID != null;
    public string DeviceIdDisplay => IDFormat.Format(DeviceID);
    public bool AgentOnline => _agent?.Online == true;
    public bool AgentLive => _agent?.Viewer != null;
    /// <summary>
    /// A connected viewer outranks online, and online outranks offline.
    /// </summary>
    public string AgentBadge => AgentLive ? "Verbunden" : AgentOnline ? "Online" : "Offline";

    public string AgentMessage => _agentNote ?? (AgentLive ? $"Zugriff durch {_agent!.Viewer}"
        : AgentOnline ? "Erreichbar über Geräte-ID und Zugangspasswort."
        : UnattendedOn ? "Verbindung zum Server wird aufgebaut …" : "Unbeaufsichtigter Zugriff ist ausgeschaltet.");

    /// <summary>
    /// Settings change only after the registry write succeeds, so a failure leaves Autostart as it
    /// was.
    /// </summary>
    public void ToggleAutostart(bool on)
    {
        try
        {
            SetRunKey(on);
            Settings.Autostart = on;
            Settings.Save();
            Status = on ? "Startet mit Windows." : "Startet nicht mehr mit Windows.";
        }
        catch (Exception caught)
        {
            Status = $"Autostart nicht möglich: {caught.Message}";
        }
        Raise();
    }

    private static void SetRunKey(bool on)
    {
        // The per-user Run key; the path is quoted so paths with spaces start correctly.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (on)
            key.SetValue("CysaLix", $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue("CysaLix", false);
    }

    /// <summary>
    /// Refuses without an access password, because Serve turns away every agent viewer while it is
    /// empty.
    /// </summary>
    public Task EnableUnattended()
    {
        if (Password.Length == 0)
        {
            _agentNote = "Bitte zuerst ein Zugangspasswort festlegen.";
            Raise();
            return Task.CompletedTask;
        }
        _agentNote = null;
        Settings.UnattendedOn = true;
        Settings.Save();
        Raise();
        return Listen();
    }

    public void DisableUnattended()
    {
        Settings.UnattendedOn = false;
        Settings.Save();
        _agent?.Stop();
        _agent = null;
        Raise();
    }

    private async Task Listen()
    {
        if (_agent != null || !AccessActive)
            return;
        // _agent is set before Start is awaited, so a second call during connection returns at
        // once.
        var agent = _agent = new ShareSession(this, true);
        agent.Changed += () =>
        {
            // The code the relay returns is saved as DeviceID whenever it differs, so the next
            // agent registers with the same ID.
            if (agent.Code != null && agent.Code != Settings.DeviceID)
            {
                Settings.DeviceID = agent.Code;
                Settings.Save();
            }
            Raise();
        };
        await agent.Start();
    }

    // The relay's certificate.
    public string Fingerprint { get; set; }

    /// <summary>
    /// Compares the cleaned typed fingerprint with the value Wire.Probe returns and reports both
    /// outcomes in Status.
    /// </summary>
    public async Task ProbeCertificate()
    {
        try
        {
            var seen = await Wire.Probe(Settings);
            Status = (Clean(Fingerprint) == seen ? "Der Fingerabdruck stimmt überein" : "Der Fingerabdruck weicht ab") + $"; der Server zeigt {seen}.";
        }
        catch (Exception caught)
        {
            Status = $"Server nicht erreichbar: {caught.Message}";
        }
        Raise();
    }

    public void SaveFingerprint()
    {
        Settings.Fingerprint = Clean(Fingerprint);
        Settings.Save();
        // An empty stored fingerprint is reported as a return to normal certificate checking.
        Status = Settings.Fingerprint.Length == 0 ? "Das Zertifikat wird wieder normal geprüft." : "Fingerabdruck gespeichert.";
        Raise();
    }

    /// <summary>
    /// Keeps hex digits only, upper-cased: "ab:cd" becomes "ABCD".
    /// </summary>
    private static string Clean(string text) => new(text.Where(char.IsAsciiHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Ends sharing, sessions and unattended listening; UnattendedOn stays as it is.</summary>
    private void Halt()
    {
        Stop();
        // Iterates a copy because CloseViewer removes each link from Viewers.
        foreach (var link in Viewers.ToList())
            CloseViewer(link.Id);
        _agent?.Stop();
        _agent = null;
    }

    public void PrepareToQuit()
    {
        Halt();
        // Saved last, after the sessions have ended.
        Settings.Save();
    }
}
