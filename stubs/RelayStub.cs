#nullable enable
// Stand-in for the relay server: pairs a listening side ("host" or "agent") with a "join" by code over TLS and
// passes their lines both ways. Its certificate is self-signed, made at start.

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CysaLix.Stubs;

public sealed class RelayStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate;
    private readonly ConcurrentDictionary<string, Side> _listening = new();
    private readonly ConcurrentDictionary<TcpClient, bool> _open = new();

    public RelayStub(int port = 0)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=relay.stub", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Fingerprint = _certificate.GetCertHashString(HashAlgorithmName.SHA256);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Accept();
    }

    public int Port { get; }
    public string Fingerprint { get; }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var client in _open.Keys)
            client.Dispose();
    }

    private async Task Accept()
    {
        try
        {
            while (true)
                _ = Serve(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception caught) when (caught is SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task Serve(TcpClient client)
    {
        _open[client] = true;
        Side? paired = null;
        try
        {
            var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(_certificate);
            var side = new Side(client, ssl);
            using var first = JsonDocument.Parse(await side.Reader.ReadLineAsync() ?? "{}");
            var kind = first.RootElement.TryGetProperty("Kind", out var k) ? k.GetString() : null;
            var code = first.RootElement.TryGetProperty("Code", out var c) ? c.GetString() : null;
            if (kind is "host" or "agent")
            {
                code ??= NewCode(kind == "host");
                _listening[code] = side;
                side.Next = side.Reader.ReadLineAsync();
                await side.Write($"{{\"Kind\":\"ready\",\"Code\":\"{code}\"}}");
                // A listener that closes or speaks before a viewer joins is dropped.
                if (await Task.WhenAny(side.Next, side.Peer.Task) == side.Next)
                {
                    _listening.TryRemove(new(code, side));
                    Close(client);
                }
                return;
            }
            if (kind != "join" || code == null || !_listening.TryRemove(code, out var host))
            {
                await side.Write("{\"Kind\":\"none\"}");
                Close(client);
                return;
            }
            paired = host;
            host.Peer.TrySetResult(side);
            await host.Write("{\"Kind\":\"peer\"}");
            side.Next = side.Reader.ReadLineAsync();
            await Task.WhenAny(Pump(side, host), Pump(host, side));
            Close(client);
            Close(host.Client);
        }
        catch (Exception)
        {
            Close(client);
            if (paired != null)
                Close(paired.Client);
        }
    }

    private static async Task Pump(Side from, Side to)
    {
        while (await from.Next is { } line)
        {
            await to.Write(line);
            from.Next = from.Reader.ReadLineAsync();
        }
    }

    private void Close(TcpClient client)
    {
        client.Dispose();
        _open.TryRemove(client, out _);
    }

    private static string NewCode(bool host)
        => host ? new string(Random.Shared.GetItems("ABCDEFGHJKLMNPQRSTUVWXYZ".ToCharArray(), 6))
            : Random.Shared.Next(100_000_000, 1_000_000_000).ToString();

    private sealed class Side
    {
        public Side(TcpClient client, SslStream ssl)
        {
            Client = client;
            Ssl = ssl;
            Reader = new StreamReader(ssl, Encoding.UTF8);
        }

        public TcpClient Client { get; }
        public SslStream Ssl { get; }
        public StreamReader Reader { get; }
        public Task<string?> Next { get; set; } = Task.FromResult<string?>(null);
        public TaskCompletionSource<Side> Peer { get; } = new();

        public async Task Write(string line)
        {
            await Ssl.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
            await Ssl.FlushAsync();
        }
    }
}
