/*
 * StubServer starts an HttpListener on a free loopback port and answers each request from a
 * background loop. Override is checked first, then the file under Root, and anything else gets a
 * 404. Tests read Served and Override from their own thread while the loop runs. Updater and
 * InstallAsync bind an Updater to this server's Url, so tests install exactly as the launcher
 * would.
 */
using System.Net;
using System.Net.Sockets;

namespace WarTd.Launcher.Tests;

// Serves stubs/update-server on loopback, as the README's python3 -m http.server does. Served lists
// the paths asked for; Override answers a path with other bytes.
sealed class StubServer : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Parses the manifest again on each access, so callers can change their copy without affecting
    /// others.
    /// </summary>
    public static Manifest Build => Manifest.Parse(File.ReadAllBytes(Path.Combine(Root, "manifest-windows.json")));
    /// <summary>
    /// The port comes from FreePort, which probes and releases it just before the listener binds it
    /// here.
    /// </summary>
    public readonly Uri Url = new($"http://127.0.0.1:{FreePort()}/");
    public readonly List<string> Served = [];
    public readonly Dictionary<string, byte[]> Override = [];
    readonly HttpListener listener = new();

    public StubServer()
    {
        listener.Prefixes.Add(Url.ToString());
        listener.Start();
        // The loop runs until Dispose closes the listener, which makes GetContextAsync throw and
        // ends the discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var name = context.Request.Url.AbsolutePath.TrimStart('/');
                // The lock is needed because tests read Served from another thread while requests
                // arrive.
                lock (Served) Served.Add(name);
                var file = Path.Combine(Root, name);
                var body = Override.TryGetValue(name, out var bytes) ? bytes : File.Exists(file) ? File.ReadAllBytes(file) : null;
                if (body is null) context.Response.StatusCode = 404;
                else await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();

    /// <summary>
    /// Binds to the windows platform with a logger that does nothing, and uses a new HttpClient for
    /// each call.
    /// </summary>
    public Updater Updater(string data) => new(data, new HttpClient(), Url, "windows", _ => { });

    // Installs a build as the launcher does, through Plan and ApplyAsync.
    public async Task InstallAsync(string data, Manifest build, Action<long, long> progress = null)
    {
        var updater = Updater(data);
        await updater.ApplyAsync(build, updater.Plan(build), progress ?? ((_, _) => { }), CancellationToken.None);
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("standto-").FullName;

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port, which is read back from LocalEndpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "stubs", "update-server");
    }
}
