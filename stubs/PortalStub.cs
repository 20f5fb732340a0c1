#nullable enable
// Stand-in for the account portal. Sign-in: any email with an '@' and a non-empty password gets a new token.
// Billing: every account is unpaid unless a test's own call Grant(email) made it paid.

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CysaLix.Stubs;

public sealed class PortalStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, bool> _paid = new(StringComparer.OrdinalIgnoreCase);

    public PortalStub(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Serve();
    }

    public string Url { get; }

    public void Grant(string email) => _paid[email] = true;

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception caught) when (caught is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            var (status, body) = await Answer(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private async Task<(int, string)> Answer(HttpListenerRequest request)
    {
        if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/api/signin")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var form = JsonDocument.Parse(await reader.ReadToEndAsync());
            var email = form.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
            var password = form.RootElement.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
            if (!email.Contains('@') || password.Length == 0)
                return (401, "{}");
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = email;
            return (200, JsonSerializer.Serialize(new { token }));
        }
        if (request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/api/access")
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header[7..], out var email))
                return (401, "{}");
            return (200, JsonSerializer.Serialize(new { active = _paid.ContainsKey(email), title = "", detail = "" }));
        }
        return (404, "{}");
    }
}
