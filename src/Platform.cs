/*
 * Small process-wide helpers: a locked append-only log, the window handle used for elevation
 * prompts, a named mutex and event that keep one running instance and let a second start signal
 * the first, a blank tray icon, and query, stop and elevated stop of a separate Windows service
 * through sc.exe.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace CysaLix;

public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>The settings folder; AppModel sets it.</summary>
    public static string Folder { get; set; } = "";

    public static void Write(string message)
    {
        // Serialises writers within this process, since sessions log from background tasks.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
            }
        }
    }
}

public static class HostWindow
{
    /// <summary>
    /// Parent for the elevation error dialog; zero until the window sets it.
    /// </summary>
    public static IntPtr Handle { get; set; }
}

/// <summary>One instance: a second start signals the first and ends.</summary>
public static class AppPresence
{
    private static Mutex? _instance;
    private static EventWaitHandle? _show;

    public static bool Claim()
    {
        // The mutex is kept in a static field so it stays held for the life of the process.
        _instance = new Mutex(true, "CysaLix.Instance", out var first);
        // Auto-reset, so each signal lets exactly one ConsumeShow return true.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, "CysaLix.Show");
        if (!first)
            _show.Set();
        return first;
    }

    /// <summary>
    /// Polls without waiting; false before Claim has run.
    /// </summary>
    public static bool ConsumeShow() => _show?.WaitOne(0) == true;
}

/// <summary>Placeholder art: a blank, transparent tray icon.</summary>
public static class TrayIcon
{
    public static Icon Create()
    {
        using var blank = new Bitmap(16, 16);
        return Icon.FromHandle(blank.GetHicon());
    }
}

/// <summary>The separately installed service that shows the login desktop, driven through sc.exe.</summary>
public static class LoginDesktopService
{
    private const string Name = "CysaLixLoginDesktop";

    /// <summary>
    /// Success is read from sc.exe's text output.
    /// </summary>
    public static bool IsRunning() => Run(false, "query").Contains("RUNNING");

    public static bool TryStop() => Run(false, "stop").Contains("STOP_PENDING");

    /// <summary>
    /// Elevation needs the shell, which can't redirect output, so this succeeds only on an exit
    /// code of "0".
    /// </summary>
    public static bool TryStopElevated() => Run(true, "stop") == "0";

    private static string Run(bool elevated, string verb)
    {
        var start = new ProcessStartInfo("sc.exe", $"{verb} {Name}")
        {
            UseShellExecute = elevated,
            RedirectStandardOutput = !elevated,
            CreateNoWindow = true,
        };
        if (elevated)
        {
            start.Verb = "runas";
            start.ErrorDialogParentHandle = HostWindow.Handle;
        }
        try
        {
            using var process = Process.Start(start)!;
            var output = elevated ? "" : process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return elevated ? process.ExitCode.ToString() : output;
        }
        catch (Win32Exception caught)
        {
            AppLog.Write($"sc.exe {verb}: {caught.Message}");
            return "";
        }
    }
}
