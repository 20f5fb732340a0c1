/*
 * Runs one viewer's connection to a host through the relay and mirrors it in bindable properties.
 * Start opens a Wire, sends "join" and "hello", and passes each packet it reads to Handle, which
 * updates state and raises PropertyChanged. While that loop runs, the other public methods send
 * packets back through Send. A line that drops after a "welcome" is reopened after a pause, up to
 * AppModel.RetryLimit times, while a first attempt that never got a welcome ends the session
 * through End. Close sets a flag that Start checks between steps and disposes the current wire so
 * its pending read stops.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace CysaLix;

/// <summary>One viewer session: joins a host through the relay and shows what it sends.</summary>
public sealed class ViewerLink : INotifyPropertyChanged
{
    private readonly Settings _settings;
    private readonly string _code;
    private readonly string _password;
    private readonly string _name;
    /// <summary>
    /// The current line, also reached by Send and Close from outside Start; between attempts it
    /// still points at the wire that was just disposed.
    /// </summary>
    private Wire? _wire;
    /// <summary>
    /// Set only by Close; Start stops at its next check instead of retrying.
    /// </summary>
    private bool _closed;
    private string? _device;
    /// <summary>
    /// The file picked with OpenLocal for UploadSelected; it is kept across folder changes until
    /// another file is picked.
    /// </summary>
    private FileEntry? _localChoice;
    /// <summary>
    /// The file picked with OpenRemote for DownloadSelected; it is kept until another file is
    /// picked.
    /// </summary>
    private FileEntry? _remoteChoice;

    public ViewerLink(Settings settings, string code, string password, string name)
    {
        _settings = settings;
        _code = code;
        _password = password;
        _name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Uses the given name when it is non-empty, else the device name from the host's welcome, else
    /// the formatted code.
    /// </summary>
    public string Label => _name.Length > 0 ? _name : _device ?? IDFormat.Format(_code);
    public string State { get; private set; } = "connecting";
    public string Status { get; private set; } = "Verbindung wird aufgebaut …";
    public SessionNotice? Notice { get; private set; }
    public bool RemoteControl { get; private set; }
    public byte[]? Frame { get; private set; }
    public ObservableCollection<ScreenInfo> Screens { get; } = new();
    public int ActiveScreen { get; private set; }
    public string ClipPreview { get; private set; } = "";
    public ObservableCollection<Transfer> Transfers { get; } = new();
    public bool FilePanel { get; private set; }
    public string FileNote { get; private set; } = "";
    public string LocalDisplay { get; private set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string RemoteDisplay { get; private set; } = "";
    public List<FileEntry> LocalEntries { get; private set; } = new();
    public List<FileEntry> RemoteEntries { get; private set; } = new();

    /// <summary>
    /// The default empty name tells listeners that any property may have changed, which suits the
    /// places that change several at once.
    /// </summary>
    private void Raise(string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Joins and reads until closed; a line lost while live is tried again.</summary>
    public async Task Start()
    {
        // Counts reconnects since the last live line, so 0 means no retry has failed yet.
        var attempt = 0;
        while (!_closed)
        {
            var live = false;
            // Replaced by the "none" text or the exception message, but shown only when the very
            // first try fails.
            var reason = "Verbindung fehlgeschlagen.";
            try
            {
                // The local keeps this attempt's wire for the loop, while _wire lets Close and
                // Send reach it from outside.
                var wire = _wire = await Wire.Open(_settings);
                // Close ran while Open was pending; the finally below disposes the new wire.
                if (_closed)
                    break;
                await wire.Send(new Packet { Kind = "join", Code = _code });
                await wire.Send(new Packet { Kind = "hello", Text = _password, Name = _settings.AccountEmail });
                // Reads until the relay closes the line (a null packet); an exception goes to the
                // catch below.
                while (await wire.Read() is { } packet)
                {
                    // "none" only records the reason, and reading goes on until the relay closes
                    // the line.
                    if (packet.Kind == "none")
                        reason = "Gerät nicht gefunden oder nicht online.";
                    // A refusal ends the session with no retry, even after earlier live attempts;
                    // the finally still disposes the wire.
                    if (packet.Kind == "denied")
                    {
                        End(packet.Text ?? "Zugriff verweigert.");
                        return;
                    }
                    // Once a welcome arrives, live stays true for the rest of this attempt, so a
                    // later drop counts as a lost live line.
                    live |= packet.Kind == "welcome";
                    Handle(packet);
                }
            }
            catch (Exception caught)
            {
                reason = $"Keine Verbindung: {caught.Message}";
                // Errors caused by Close disposing the wire are not logged.
                if (!_closed)
                    AppLog.Write($"Sitzung {_code}: {caught.Message}");
            }
            finally
            {
                _wire?.Dispose();
            }
            if (_closed)
                break;
            // With RetryLimit 3 as an example: a first try with no welcome ends at once. A live
            // line that drops sets attempt to 0, then to 1, and shows notice 1 of 3. Retries that
            // fail raise it to 2 and then 3, and 4 exceeds the limit and ends the session. A retry
            // that gets a welcome resets the count, and a failed retry's own reason is never
            // shown.
            if (live)
                attempt = 0;
            else if (attempt == 0)
            {
                End(reason);
                return;
            }
            if (++attempt > AppModel.RetryLimit)
            {
                End("Die Verbindung ist verloren; alle Versuche sind gescheitert.");
                return;
            }
            // Shown while waiting; it carries the attempt number and the limit.
            Notice = new SessionNotice("Die Verbindung zum Gerät ist unterbrochen.", true, attempt, AppModel.RetryLimit);
            State = "connecting";
            Status = "Neuverbindung …";
            // Control stays off until the next welcome sets it again.
            RemoteControl = false;
            Raise();
            await Task.Delay(AppModel.RetryPause);
        }
    }

    public void Close()
    {
        // The flag is set first, so Start already sees it when the dispose makes its read fail.
        _closed = true;
        _wire?.Dispose();
    }

    private void End(string message)
    {
        // The final notice carries attempt 0, unlike the notices Start shows between retries.
        Notice = new SessionNotice(message, false, 0, AppModel.RetryLimit);
        State = "error";
        Status = message;
        RemoteControl = false;
        Raise();
    }

    private void Handle(Packet packet)
    {
        // Every kind, including unhandled ones such as "none", ends in a full Raise, except a
        // frame for the screen that is already active.
        switch (packet.Kind)
        {
            case "frame":
                // Frames normally notify only Frame by name; a frame with a new Index also records
                // the switch and falls through to the full Raise.
                Frame = packet.Data;
                Raise(nameof(Frame));
                if (ActiveScreen == packet.Index)
                    return;
                ActiveScreen = packet.Index;
                break;
            case "welcome":
                _device = packet.Name;
                RemoteControl = packet.Allowed;
                // The welcome gives the host's starting folder for the file panel.
                RemoteDisplay = packet.Path ?? "";
                Notice = null;
                State = "live";
                Status = "Verbunden";
                break;
            case "screens":
                Screens.Clear();
                // A missing list leaves the screens empty.
                foreach (var screen in packet.Screens ?? new())
                    Screens.Add(screen);
                break;
            case "control":
                RemoteControl = packet.Allowed;
                break;
            case "listing":
                RemoteDisplay = packet.Path ?? "";
                // The list is replaced rather than changed in place, so listeners re-read it after
                // Raise.
                RemoteEntries = packet.Entries ?? new();
                break;
            case "file":
                // GetFileName drops any folder part of the name the host sent, so "sub/report.pdf"
                // is written as report.pdf in LocalDisplay; a missing name becomes "datei", and an
                // existing file of that name is overwritten.
                var name = Path.GetFileName(packet.Name ?? "datei");
                try
                {
                    File.WriteAllBytes(Path.Combine(LocalDisplay, name), packet.Data ?? Array.Empty<byte>());
                    Transfers.Add(new Transfer($"Empfangen: {name}"));
                    FileNote = $"{name} gespeichert in {LocalDisplay}";
                    ListLocal(LocalDisplay);
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
                {
                    FileNote = caught.Message;
                }
                break;
            case "error":
                FileNote = packet.Text ?? "";
                break;
        }
        Raise();
    }

    public async Task Send(Packet packet)
    {
        // Packets sent before the first Open has finished are dropped.
        if (_wire != null)
            await ShareSession.Quietly(_wire.Send(packet));
    }

    public Task ShareClipboard(string text, bool paste)
    {
        // The preview is set before sending; Allowed carries the paste flag.
        ClipPreview = text;
        Raise();
        return Send(new Packet { Kind = "clip", Text = text, Allowed = paste });
    }

    /// <summary>Sends a file into the remote folder, or the host's Downloads folder for null.</summary>
    public async Task SendFile(string path, string? folder)
    {
        try
        {
            var name = Path.GetFileName(path);
            // The whole file is read into memory and sent as one packet; Wire writes Data as
            // base64 and leaves Path out when folder is null.
            await Send(new Packet { Kind = "put", Path = folder, Name = name, Data = await File.ReadAllBytesAsync(path) });
            // The transfer is listed only after Send returns; a read error skips it and shows the
            // message instead.
            Transfers.Add(new Transfer($"Gesendet: {name}"));
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            FileNote = caught.Message;
        }
        Raise();
    }

    public Task OpenFiles()
    {
        FilePanel = true;
        ListLocal(LocalDisplay);
        Raise();
        // Opening the panel re-reads the local folder and asks the host for the last remote
        // folder, or sends no path while none is known; the answer arrives as a "listing" packet
        // in Handle.
        return Send(new Packet { Kind = "list", Path = RemoteDisplay.Length > 0 ? RemoteDisplay : null });
    }

    public void CloseFiles()
    {
        FilePanel = false;
        Raise();
    }

    public void OpenLocal(FileEntry entry)
    {
        // A folder is entered at once, while a file only becomes the upload choice.
        if (entry.Folder)
            ListLocal(entry.Path);
        else
        {
            _localChoice = entry;
            FileNote = $"Gewählt auf diesem Gerät: {entry.Name}";
        }
        Raise();
    }

    public Task OpenRemote(FileEntry entry)
    {
        // RemoteDisplay changes only when the host's "listing" reply arrives, so nothing is raised
        // here.
        if (entry.Folder)
            return Send(new Packet { Kind = "list", Path = entry.Path });
        _remoteChoice = entry;
        FileNote = $"Gewählt auf dem entfernten Gerät: {entry.Name}";
        Raise();
        return Task.CompletedTask;
    }

    public void LocalUp()
    {
        // GetDirectoryName gives null at a root such as "/" or "C:\", so the view stays there.
        if (Path.GetDirectoryName(LocalDisplay) is { } parent)
            ListLocal(parent);
        Raise();
    }

    /// <summary>
    /// The host's path is split with this machine's Path rules.
    /// </summary>
    public Task RemoteUp()
        => Path.GetDirectoryName(RemoteDisplay) is { } parent ? Send(new Packet { Kind = "list", Path = parent }) : Task.CompletedTask;

    public async Task UploadSelected()
    {
        if (_localChoice == null)
        {
            FileNote = "Bitte zuerst links eine Datei wählen.";
            Raise();
            return;
        }
        // Uploads into the folder on show, then lists that folder again so the new file appears.
        await SendFile(_localChoice.Path, RemoteDisplay);
        await Send(new Packet { Kind = "list", Path = RemoteDisplay });
    }

    public Task DownloadSelected()
    {
        // Handle writes any "file" packet that comes back into LocalDisplay.
        if (_remoteChoice != null)
            return Send(new Packet { Kind = "get", Path = _remoteChoice.Path });
        FileNote = "Bitte zuerst rechts eine Datei wählen.";
        Raise();
        return Task.CompletedTask;
    }

    private void ListLocal(string folder)
    {
        // LocalDisplay changes only after the listing succeeds, so a folder that can't be read
        // keeps the old path and entries; the callers raise.
        try
        {
            LocalEntries = ShareSession.List(folder);
            LocalDisplay = folder;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            FileNote = caught.Message;
        }
    }
}
