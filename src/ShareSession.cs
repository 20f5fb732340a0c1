/*
 * Runs one listening session at the relay, as host or agent. Run loops: it opens a Wire,
 * registers, takes the code the relay returns, then Serve handles one viewer; when the line ends
 * it reconnects, with a limited number of failed tries for a host and no limit for an agent. Serve
 * checks the viewer's password, sends welcome, then runs Frames alongside its read loop, which
 * passes each packet to Handle; Frames stops when that loop ends. Stop sets _stopped and disposes
 * the current wire, and Run checks the flag after each pass. Changed fires from inside these
 * loops, and AppModel forwards it.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CysaLix;

/// <summary>
/// The host side: listens at the relay as "host" (one-time password, SessionControl) or "agent" (access password,
/// AllowControl), serves one viewer at a time and then listens again with the same code.
/// </summary>
public sealed class ShareSession
{
    private readonly AppModel _model;
    private readonly bool _agent;
    /// <summary>
    /// Resolved once: true at the first registration, false after a failed first try; later
    /// TrySetResult calls change nothing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _first = new();
    private Wire? _wire;
    private bool _stopped;
    /// <summary>
    /// Shared between Handle, which sets it from screen packets, and Frames, which reads it before
    /// each capture.
    /// </summary>
    private int _screen;

    public ShareSession(AppModel model, bool agent)
    {
        _model = model;
        _agent = agent;
        // An agent registers with the stored device ID; a host sends no code and takes the one the
        // relay gives.
        Code = agent ? model.DeviceID : null;
    }

    public event Action? Changed;
    public string? Code { get; private set; }
    public bool Online { get; private set; }
    public string? Viewer { get; private set; }
    public SessionNotice? Notice { get; private set; }
    public string ClipPreview { get; private set; } = "";
    public ObservableCollection<Transfer> Transfers { get; } = new();

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Read live each time, so a toggle applies to the next packet.
    /// </summary>
    private bool Control => _agent ? _model.AllowControl : _model.SessionControl;

    /// <summary>Starts listening; true once the relay has given a code, false when the first try failed.</summary>
    public Task<bool> Start()
    {
        _ = Run();
        return _first.Task;
    }

    public void Stop()
    {
        _stopped = true;
        _wire?.Dispose();
    }

    public async Task SendControl()
    {
        if (Viewer != null && _wire != null)
            await Quietly(_wire.Send(new Packet { Kind = "control", Allowed = Control }));
    }

    /// <summary>
    /// Folders first, then files, each sorted case-insensitively; a missing folder throws, which
    /// Serve turns into an error packet.
    /// </summary>
    public static List<FileEntry> List(string folder)
    {
        var directory = new DirectoryInfo(folder);
        return directory.EnumerateDirectories().Select(item => new FileEntry(item.Name, item.FullName, true, 0))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Concat(directory.EnumerateFiles().Select(item => new FileEntry(item.Name, item.FullName, false, item.Length))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private async Task Run()
    {
        var attempt = 0;
        var limit = _agent ? int.MaxValue : AppModel.RetryLimit;
        while (!_stopped)
        {
            var registered = false;
            try
            {
                // Stop can arrive while connecting; the break still reaches the finally, which
                // disposes this new wire.
                var wire = _wire = await Wire.Open(_model.Settings);
                if (_stopped)
                    break;
                await wire.Send(new Packet { Kind = _agent ? "agent" : "host", Code = Code });
                var ready = await wire.Read();
                if (ready?.Kind != "ready")
                    throw new IOException("Der Server hat die Anmeldung abgelehnt.");
                registered = true;
                // The relay's answer replaces Code at each registration.
                Code = ready.Code;
                Online = true;
                Notice = null;
                // The counter restarts after each successful registration, so only failures in a
                // row count toward the limit.
                attempt = 0;
                Changed?.Invoke();
                _first.TrySetResult(true);
                await Serve(wire);
            }
            catch (Exception caught)
            {
                if (!_stopped)
                    AppLog.Write($"Freigabe: {caught.Message}");
            }
            finally
            {
                _wire?.Dispose();
                Online = false;
                Viewer = null;
            }
            if (_stopped)
                break;
            // A registered session that ends, with or without a viewer, reconnects at once without
            // counting an attempt.
            if (!registered)
            {
                // A host whose first try fails ends here; StartHost reports it.
                if (_first.TrySetResult(false) && !_agent)
                    break;
                // For a host with limit 5, failures 1 to 5 show retrying notices; the sixth makes
                // attempt 6, which exceeds 5 and ends the loop with a final notice showing 5.
                if (++attempt > limit)
                {
                    Notice = new SessionNotice("Der Server ist nicht mehr erreichbar.", false, attempt - 1, limit);
                    Changed?.Invoke();
                    break;
                }
                Notice = new SessionNotice("Die Verbindung zum Server ist unterbrochen.", true, attempt, limit);
                Changed?.Invoke();
                await Task.Delay(AppModel.RetryPause);
            }
        }
        // A last Changed lets listeners see Online false and any final notice.
        Changed?.Invoke();
    }

    private async Task Serve(Wire wire)
    {
        // The relay must first send "peer" and then the viewer's "hello"; anything else returns,
        // and Run registers again.
        if ((await wire.Read())?.Kind != "peer")
            return;
        if (await wire.Read() is not { Kind: "hello" } hello)
            return;
        var given = hello.Text ?? "";
        var password = _agent ? _model.Password : _model.SessionPassword;
        // An agent needs an exact, non-empty access password; a host compares through Matches,
        // which ignores case and separators.
        if (!(_agent ? password.Length > 0 && given == password : OneTimePassword.Matches(password, given)))
        {
            AppLog.Write($"Zugriff abgewiesen: {hello.Name}");
            await wire.Send(new Packet { Kind = "denied", Text = "Falsches Passwort" });
            return;
        }
        Viewer = hello.Name ?? "";
        // Each new viewer starts on the first screen.
        _screen = 0;
        Changed?.Invoke();
        // The welcome carries the current control state and the home folder as the starting path.
        await wire.Send(new Packet { Kind = "welcome", Name = _model.DeviceName, Allowed = Control, Path = Home });
        using var ending = new CancellationTokenSource();
        // Runs alongside the read loop; the cancel in the finally stops it once reading ends.
        _ = Frames(wire, ending.Token);
        try
        {
            while (await wire.Read() is { } packet)
            {
                try
                {
                    await Handle(wire, packet);
                }
                catch (Exception caught)
                {
                    AppLog.Write($"Freigabe {packet.Kind}: {caught.Message}");
                    // Only file requests get an error reply; other failures are just logged.
                    if (packet.Kind is "list" or "get" or "put")
                        await wire.Send(new Packet { Kind = "error", Text = caught.Message });
                }
            }
        }
        finally
        {
            ending.Cancel();
        }
    }

    private async Task Handle(Wire wire, Packet packet)
    {
        switch (packet.Kind)
        {
            // Pointer and key packets arriving without control match no case and are dropped.
            case "pointer" when Control:
                RemoteInput.Pointer(_screen, packet.Text, packet.X, packet.Y, packet.Button, packet.Delta);
                break;
            case "key" when Control:
                RemoteInput.Key(packet.Text, packet.Key);
                break;
            case "screen":
                _screen = packet.Index;
                break;
            case "clip":
                ClipPreview = packet.Text ?? "";
                Changed?.Invoke();
                AppModel.PutClipboard(ClipPreview);
                // The clipboard is always set, but the paste keystroke follows only when the
                // sender asked and control is allowed.
                if (packet.Allowed && Control)
                    RemoteInput.Paste();
                break;
            case "list":
                var folder = packet.Path ?? Home;
                await wire.Send(new Packet { Kind = "listing", Path = folder, Entries = List(folder) });
                break;
            case "get":
                var data = await File.ReadAllBytesAsync(packet.Path!);
                var name = Path.GetFileName(packet.Path!);
                await wire.Send(new Packet { Kind = "file", Name = name, Data = data });
                Transfers.Add(new Transfer($"Gesendet: {name}"));
                break;
            case "put":
                // Without a path, received files go to Downloads in the home folder; GetFileName
                // keeps only the last part of the name, so "a\\b.txt" is written as b.txt.
                var target = packet.Path ?? Path.Combine(Home, "Downloads");
                Directory.CreateDirectory(target);
                await File.WriteAllBytesAsync(Path.Combine(target, Path.GetFileName(packet.Name!)), packet.Data ?? Array.Empty<byte>());
                Transfers.Add(new Transfer($"Empfangen: {packet.Name}"));
                Changed?.Invoke();
                break;
        }
    }

    private async Task Frames(Wire wire, CancellationToken ending)
    {
        List<ScreenInfo>? screens = null;
        try
        {
            screens = ScreenGrabber.Screens();
        }
        catch (Exception caught)
        {
            AppLog.Write($"Bildschirme: {caught.Message}");
        }
        // The screen list goes out first; if that send fails, no frames follow.
        if (screens != null && !await Quietly(wire.Send(new Packet { Kind = "screens", Screens = screens })))
            return;
        while (!ending.IsCancellationRequested)
        {
            // Copied so each frame is tagged with the screen actually captured, even if a screen
            // packet changes _screen meanwhile.
            var screen = _screen;
            byte[]? jpeg = null;
            try
            {
                jpeg = await Task.Run(() =>
                {
                    // The whole screen, scaled down to at most 1600 pixels wide.
                    using var shot = ScreenGrabber.Capture(screen, 1600, 0, 0, 1, 1);
                    return shot.Jpeg();
                });
            }
            catch (Exception caught)
            {
                AppLog.Write($"Aufnahme fehlgeschlagen: {caught.Message}");
            }
            if (jpeg != null && !await Quietly(wire.Send(new Packet { Kind = "frame", Data = jpeg, Index = screen })))
                return;
            // Waits 100 ms between frames and a second after a failed capture; Quietly swallows
            // the cancellation that cuts the wait short.
            await Quietly(Task.Delay(jpeg == null ? 1000 : 100, ending));
        }
    }

    /// <summary>Awaits a write whose failure only means the line has ended, which the read loop handles.</summary>
    internal static async Task<bool> Quietly(Task task)
    {
        // Any exception, cancellation included, gives false.
        try
        {
            await task;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
