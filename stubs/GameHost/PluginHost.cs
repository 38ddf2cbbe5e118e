// Stand-in for the game and its BepInEx loader: it does the host's part and no more. It finds the
// [BepInPlugin] class, gives it a ConfigFile and a Logger, calls Awake, then runs one frame per
// input line (Update, then OnGUI) and prints what the window drew, the cursor and URLs opened.
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Landfall.TABS;
using UnityEngine;

namespace GameHost;

public sealed class PluginHost
{
    private readonly BaseUnityPlugin _plugin;
    private readonly TextWriter _output;
    private readonly List<Unit> _units = new();
    private int _frame;

    public PluginHost(Assembly pluginAssembly, string gameFolder, TextWriter output)
    {
        _output = output;
        var type = pluginAssembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var info = type.GetCustomAttribute<BepInPlugin>()!;

        // In play the game hides and locks the cursor.
        UnityEngine.Cursor.visible = false;
        UnityEngine.Cursor.lockState = CursorLockMode.Locked;

        _plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
        _plugin.Config = new ConfigFile(Path.Combine(gameFolder, "BepInEx", "config", info.GUID + ".cfg"));
        _plugin.Logger = new ManualLogSource(info.Name);
        _plugin.Logger.LogEvent += output.WriteLine;
        Call("Awake");
    }

    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: GameHost <game folder>   (frames are read from standard input)");
            Environment.Exit(2);
        }
        var plugins = Path.Combine(args[0], "BepInEx", "plugins");
        var dll = Directory.Exists(plugins) ? Directory.GetFiles(plugins, "*.dll").FirstOrDefault() : null;
        if (dll == null)
        {
            Console.Error.WriteLine("no plug-in DLL in " + plugins);
            Environment.Exit(2);
        }
        var host = new PluginHost(Assembly.LoadFrom(dll), args[0], Console.Out);
        string? line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
        if (line == null) host.Run("quit");
    }

    /// <summary>Runs one frame for the line; false once the game has quit.</summary>
    public bool Run(string line)
    {
        var words = line.Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        _output.WriteLine($"--- frame {++_frame}: {line}");
        switch (words[0])
        {
            case "quit":
                Call("OnDestroy");
                _units.ForEach(UnityEngine.Object.Destroy);
                UnityEngine.Object.Destroy(_plugin);
                PrintCursor();
                return false;
            case "key" when Enum.TryParse<KeyCode>(rest, out var key):
                Input.KeysDown.Add(key);
                Event.current = new Event { type = EventType.KeyDown, keyCode = key };
                break;
            case "type":
                GUI.PendingText = rest;
                break;
            case "click":
                GUI.PendingClick = rest;
                break;
            case "unit":
                var parts = rest.Split(' ');
                var unit = new Unit
                {
                    Team = parts[0] == "red" ? Team.Red : Team.Blue,
                    data = new UnitData { Dead = parts.Length > 2 && parts[2] == "dead" },
                    unitBlueprint = new UnitBlueprint { Entity = new UnitEntity { Name = parts[1] } },
                };
                unit.gameObject.name = parts[1];
                _units.Add(unit);
                break;
            case "":
                break;
            default:
                _output.WriteLine("unknown line: " + line);
                break;
        }

        // As in the engine, OnGUI runs once for the input event and once more to repaint.
        Call("Update");
        Call("OnGUI");
        if (GUI.PendingClick != null) _output.WriteLine("no enabled button starts with: " + GUI.PendingClick);
        GUI.Drawn.Clear();
        Event.current = new Event();
        Call("OnGUI");
        foreach (var drawn in GUI.Drawn) _output.WriteLine(drawn);
        PrintCursor();
        foreach (var url in Application.OpenedUrls) _output.WriteLine("url opened: " + url);

        Input.KeysDown.Clear();
        GUI.Drawn.Clear();
        GUI.PendingClick = null;
        GUI.PendingText = null;
        Application.OpenedUrls.Clear();
        return true;
    }

    private void PrintCursor() =>
        _output.WriteLine($"cursor: visible={UnityEngine.Cursor.visible} lockState={UnityEngine.Cursor.lockState}");

    private void Call(string method) =>
        _plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(_plugin, null);
}
