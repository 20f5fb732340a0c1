/*
 * Carries Packet objects over one TLS connection to the relay named by Settings.Server
 * ("host:port"), one JSON object per line. Open checks the server certificate against the stored
 * fingerprint, or uses normal validation when none is stored. Probe accepts any certificate and
 * returns its SHA-256 fingerprint so that it can be stored. Send holds a semaphore so that lines
 * from concurrent callers never interleave, while Read has no lock and returns null when the
 * stream ends.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CysaLix;

/// <summary>
/// One flat message type for every kind; each kind fills only some fields and leaves the rest at
/// their defaults.
/// </summary>
public sealed class Packet
{
    public string Kind { get; set; } = "";
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Text { get; set; }
    public string? Path { get; set; }
    public byte[]? Data { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Button { get; set; }
    public int Delta { get; set; }
    public int Key { get; set; }
    public int Index { get; set; }
    public bool Allowed { get; set; }
    public List<FileEntry>? Entries { get; set; }
    public List<ScreenInfo>? Screens { get; set; }
}

/// <summary>One TLS line to the relay, one JSON packet a line.</summary>
public sealed class Wire : IDisposable
{
    /// <summary>
    /// Fields at their default (null, 0, false) are not written, so a reader gets them back as
    /// those defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly StreamReader _reader;
    private readonly SemaphoreSlim _writing = new(1, 1);

    private Wire(TcpClient tcp, SslStream ssl)
    {
        _tcp = tcp;
        _ssl = ssl;
        _reader = new StreamReader(ssl, Encoding.UTF8);
    }

    public static async Task<Wire> Open(Settings settings)
    {
        var (tcp, ssl, _) = await Connect(settings, false);
        return new Wire(tcp, ssl);
    }

    public static async Task<string> Probe(Settings settings)
    {
        var (tcp, ssl, seen) = await Connect(settings, true);
        ssl.Dispose();
        tcp.Dispose();
        return seen;
    }

    /// <summary>
    /// Uppercase hex without separators; Connect compares it to Settings.Fingerprint as an exact
    /// string.
    /// </summary>
    public static string Fingerprint(X509Certificate certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);

    private static async Task<(TcpClient, SslStream, string)> Connect(Settings settings, bool anyCertificate)
    {
        // Splits at the last colon, so "relay.example:7443" gives host "relay.example" and port
        // 7443; a value without a colon, or with a non-numeric port, throws.
        var colon = settings.Server.LastIndexOf(':');
        var host = settings.Server[..colon];
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, int.Parse(settings.Server[(colon + 1)..]));
            var seen = "";
            // Rejects a missing certificate and lets Probe accept any other. With no stored
            // fingerprint, the usual chain and name checks must pass; otherwise only an exact
            // fingerprint match counts, whatever the chain errors, so a self-signed relay can be
            // pinned.
            var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, errors) =>
            {
                if (certificate == null)
                    return false;
                seen = Fingerprint(certificate);
                return anyCertificate || (settings.Fingerprint.Length == 0 ? errors == SslPolicyErrors.None : seen == settings.Fingerprint);
            });
            // The host is also the name checked against the certificate.
            await ssl.AuthenticateAsClientAsync(host);
            return (tcp, ssl, seen);
        }
        catch
        {
            // The client is disposed on any failure before rethrowing, so the socket is not left
            // open.
            tcp.Dispose();
            throw;
        }
    }

    public async Task Send(Packet packet)
    {
        // The serialiser escapes newlines inside strings, so the added "\n" is the only one and
        // marks the packet's end.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(packet, Json) + "\n");
        await _writing.WaitAsync();
        try
        {
            await _ssl.WriteAsync(bytes);
            await _ssl.FlushAsync();
        }
        finally
        {
            _writing.Release();
        }
    }

    public async Task<Packet?> Read()
    {
        // Gives null at end of stream, which ends the caller's read loop.
        var line = await _reader.ReadLineAsync();
        return line == null ? null : JsonSerializer.Deserialize<Packet>(line, Json);
    }

    public void Dispose()
    {
        _ssl.Dispose();
        _tcp.Dispose();
    }
}
