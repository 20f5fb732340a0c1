/*
 * Persists user choices and bookmarks as indented JSON in settings.json in the folder given to
 * Load, and defines the small records shared by the session and file code. A missing file or one
 * that reads as null yields defaults, and Save rewrites the whole file each time. _file is private
 * and so never written to JSON; only Load sets it, so Save needs an instance that came from Load.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CysaLix;

public sealed class Settings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string _file = "";

    public string Server { get; set; } = "portal.example:7443";
    public string Portal { get; set; } = "https://portal.example";
    public string Fingerprint { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string Token { get; set; } = "";
    public string? DeviceID { get; set; }
    public string DeviceName { get; set; } = Environment.MachineName;
    public string Password { get; set; } = "";
    public bool AllowControl { get; set; }
    public bool Autostart { get; set; }
    public bool UnattendedOn { get; set; }
    public List<PeerBookmark> Peers { get; set; } = new();

    public static Settings Load(string folder)
    {
        var file = Path.Combine(folder, "settings.json");
        // A file holding JSON null also yields defaults.
        var settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new() : new();
        settings._file = file;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(this, Json));
    }
}

public sealed class PeerBookmark
{
    /// <summary>
    /// A new id is made on each construction; loading replaces it with the stored one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Null unless the password is remembered.
    /// </summary>
    public string? Password { get; set; }
    public bool RememberPassword { get; set; }
    public bool Favorite { get; set; }
    public DateTime? LastUsed { get; set; }

    [JsonIgnore] public string Title => Name.Length > 0 ? Name : IDFormat.Format(Code);
    /// <summary>
    /// LastUsed is stored in UTC and shown in local time.
    /// </summary>
    [JsonIgnore] public string WhenText => LastUsed is { } when ? $"Zuletzt {when.ToLocalTime():dd.MM.yyyy HH:mm}" : "Noch nie verbunden";
}

public sealed record SessionNotice(string Message, bool Retrying, int Attempt, int Limit);

public sealed record ScreenInfo(int Index, string Name);

public sealed record Transfer(string Label);

public sealed record FileEntry(string Name, string Path, bool Folder, long Size)
{
    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB", and from 1048576 sizes show in MB.
    /// </summary>
    [JsonIgnore] public string Label => Folder ? "Ordner" : Size < 1024 ? $"{Size} B" : Size < 1 << 20 ? $"{Size / 1024.0:0.#} KB" : $"{Size / 1048576.0:0.#} MB";
}
