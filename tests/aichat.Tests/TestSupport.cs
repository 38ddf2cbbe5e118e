/*
 * Test helpers that run the app's services against local HTTP servers. AppTestBase points the data
 * folder at a new temp directory per test, starts LLM servers on free ports, and builds the
 * database, config, API service and MainViewModel, then returns once the first chat's messages
 * arrive. CapturingServer answers on a free loopback port and records the last request. Tests run
 * one at a time because the data folder is chosen through a process-wide environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using aichat.Services;
using aichat.ViewModels;
using LlmServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace aichat.Tests;

/// <summary>
/// Each test gets its own data folder (LocalApplicationData follows XDG_DATA_HOME) and can start
/// the app's services joined as App joins them.
/// </summary>
public abstract class AppTestBase : IDisposable
{
    protected readonly string DataHome = Directory.CreateTempSubdirectory("aichat-test").FullName;
    private readonly List<IDisposable> _servers = new();

    /// <summary>
    /// Set before any service is built, so services created later in the test place their files
    /// under DataHome.
    /// </summary>
    protected AppTestBase() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused port; the listener is stopped right away so the
        // caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the stand-in server and returns its base URL.</summary>
    protected string StartServer(int delayMs = 0, string? key = null, params string[] models)
    {
        var port = FreePort();
        // With no models passed, the server is given the two default names.
        _servers.Add(new StandInLlmServer(port, models.Length > 0 ? models : new[] { "model-a", "model-b" },
            TimeSpan.FromMilliseconds(delayMs), key));
        return $"http://127.0.0.1:{port}/v1";
    }

    /// <summary>As App.OnFrameworkInitializationCompleted, then waits for the first chat's messages.</summary>
    protected static async Task<(MainViewModel Vm, AppConfig Config, DatabaseService Db)> StartAppAsync(string? baseUrl = null)
    {
        var db = new DatabaseService();
        await db.InitializeAsync();
        var configService = new ConfigService();
        var config = await configService.LoadAsync();
        if (baseUrl != null) config.BaseUrl = baseUrl;
        var vm = new MainViewModel(db, configService, new OpenAPIServiceBase(config), config);
        // Subscribed before LoadChatsAsync, so an event raised during loading is still caught.
        var loaded = NextMessagesChanged(vm);
        await vm.LoadChatsAsync();
        await loaded;
        return (vm, config, db);
    }

    protected static Task NextMessagesChanged(MainViewModel vm)
    {
        var done = new TaskCompletionSource();
        // The handler removes itself, so only the next event completes the task.
        void Handler() { vm.MessagesChanged -= Handler; done.TrySetResult(); }
        vm.MessagesChanged += Handler;
        // If no event comes within 10 seconds, the await throws a TimeoutException.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public void Dispose()
    {
        _servers.ForEach(s => s.Dispose());
        // Clearing the pools closes pooled SQLite connections, so the database files are no longer
        // held open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}

/// <summary>Answers every request with a fixed status and body and keeps the last request.</summary>
public sealed class CapturingServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string? LastBody { get; private set; }
    public string? LastAuthorization { get; private set; }

    public CapturingServer(int status, string body)
    {
        var port = AppTestBase.FreePort();
        Url = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Requests are handled one at a time, and each one overwrites LastBody and
        // LastAuthorization.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                LastBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                LastAuthorization = context.Request.Headers["Authorization"];
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
