// STAND-IN, not the real thing: a local replacement for the licence server that Licensing.cs
// calls (POST activate, validate and deactivate under .../v1/licenses). The real server can't be
// had here, so this one reads the same form fields and answers in the JSON shape Licensing reads,
// and, as a stand-in for a licence server, it refuses every key.
// Start: mono LicenseServer.exe [port]   then point the app at it with
// ACTIONCLIPPER_LICENSE_API=http://127.0.0.1:<port>/v1/licenses
using System.Net;
using System.Text;

namespace ActionClipper.Stubs;

public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The base address to put in ACTIONCLIPPER_LICENSE_API.</summary>
    public string Api { get; }

    public LicenseServer(int port)
    {
        Api = $"http://127.0.0.1:{port}/v1/licenses";
        _listener.Prefixes.Add(Api + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch { return; } // stopped
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var (status, json) = Answer(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, reader.ReadToEnd());
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    /// <summary>One request to its status code and JSON body. Missing fields are named; any key is refused.</summary>
    private static (int, string) Answer(string method, string path, string body)
    {
        var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => Unescape(p[0]), p => Unescape(p[1]));
        var (flag, required) = path.Substring(path.LastIndexOf('/') + 1) switch
        {
            "activate" => ("activated", new[] { "license_key", "instance_name" }),
            "validate" => ("valid", new[] { "license_key" }),
            "deactivate" => ("deactivated", new[] { "license_key", "instance_id" }),
            _ => ("", new string[0]),
        };
        if (method != "POST" || flag.Length == 0) return (404, "{\"error\":\"Not found.\"}");
        var missing = required.FirstOrDefault(f => !form.TryGetValue(f, out var v) || v.Length == 0);
        return missing != null
            ? (400, $"{{\"{flag}\":false,\"error\":\"The {missing.Replace('_', ' ')} field is required.\"}}")
            : (404, $"{{\"{flag}\":false,\"error\":\"license_key not found.\"}}");
    }

    private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public void Dispose() => _listener.Close();

    private static void Main(string[] args)
    {
        using var server = new LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 8765);
        Console.WriteLine("Licence server stand-in (refuses every key) at " + server.Api);
        Thread.Sleep(Timeout.Infinite);
    }
}
