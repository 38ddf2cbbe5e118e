using System.Net;
using System.Net.Sockets;
using GameHost;
using LANBETRO.AIChat;
using LlmServer;

// The plug-in, the engine stand-in and the host keep static state, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANBETRO.AIChat.Tests;

/// <summary>Runs the plug-in in the stand-in host, in a fresh game folder.</summary>
public abstract class HostTestBase : IDisposable
{
    protected readonly string Game = Directory.CreateTempSubdirectory("game").FullName;
    protected readonly StringWriter Output = new();
    private readonly List<IDisposable> _servers = new();
    private PluginHost? _host;

    protected string ConfigPath => Path.Combine(Game, "BepInEx", "config", "com.lanbetro.aichat.cfg");

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the stand-in server and returns the chat endpoint.</summary>
    protected string StartServer(string? key = null)
    {
        var port = FreePort();
        _servers.Add(new StandInLlmServer(port, new[] { "qwen2.5vl:7b" }, TimeSpan.Zero, key));
        return $"http://127.0.0.1:{port}/v1/chat/completions";
    }

    /// <summary>Writes General keys into the config file before or between loads.</summary>
    protected void SetConfig(params string[] lines)
    {
        var text = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : "[General]\n";
        foreach (var line in lines)
        {
            var key = line.Split(" = ")[0];
            var at = text.IndexOf("\n" + key + " = ", StringComparison.Ordinal);
            text = at < 0 ? text + line + "\n" : text[..(at + 1)] + line + text[text.IndexOf('\n', at + 1)..];
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, text);
    }

    /// <summary>Custom preset on the stand-in server, in English.</summary>
    protected void LoadCustom(string key = "sk-test", string? serverKey = null) =>
        Load($"Endpoint = {StartServer(serverKey)}", $"ApiKey = {key}", "Preset = 4", "Language = en");

    protected string Load(params string[] config)
    {
        SetConfig(config);
        _host = new PluginHost(typeof(AIChatPlugin).Assembly, Game, Output);
        return Output.ToString();
    }

    /// <summary>Runs one frame per line and returns what the last one printed.</summary>
    protected string Frames(params string[] lines)
    {
        int start = 0;
        foreach (var line in lines)
        {
            start = Output.ToString().Length;
            _host!.Run(line);
        }
        return Output.ToString()[start..];
    }

    public void Dispose()
    {
        _host?.Run("quit");
        _servers.ForEach(s => s.Dispose());
    }
}
