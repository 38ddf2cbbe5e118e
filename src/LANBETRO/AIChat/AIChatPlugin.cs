/*
 * Plugs the chat window into the game as a BepInEx plugin. Awake binds the config entries, creates
 * the ChatService and ChatUI, and gives the UI delegates that call back here for sending, preset
 * cycling, reloading and the download link. ApplyPreset is the one place that decides which
 * endpoint, model and key the service uses; it runs at startup, on reload and on each cycle.
 * Update watches the hotkey, toggles the window and keeps the cursor free while it is open,
 * restoring the game's cursor state on close or destroy. Sends run as coroutines on this
 * behaviour, which also hosts the screenshot and HTTP coroutines inside them.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace LANBETRO.AIChat
{
    [BepInPlugin("com.lanbetro.aichat", "TABS AI Chat", "1.5.0")]
    public class AIChatPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static AIChatPlugin Instance;

        private ChatService service;
        private ChatUI ui;
        private KeyCode hotkey = KeyCode.F11;

        private ConfigEntry<string> cfgEndpoint;
        private ConfigEntry<string> cfgApiKey;
        private ConfigEntry<string> cfgModel;
        private ConfigEntry<string> cfgHotkey;
        private ConfigEntry<string> cfgLanguage;
        private ConfigEntry<int> cfgJpegQuality;
        private ConfigEntry<int> cfgHistoryTurns;
        private ConfigEntry<int> cfgTimeout;
        private ConfigEntry<int> cfgPreset;

        /// <summary>
        /// True while savedVisible and savedLock hold the cursor state from before the window
        /// opened. It stops a repeated show from overwriting that state with the already-freed
        /// cursor.
        /// </summary>
        private bool cursorSaved;
        private bool savedVisible;
        private CursorLockMode savedLock;
        private int presetIndex;      // index into Providers

        private void Awake()
        {
            Instance = this;

            // Bind adds any missing key to the config file with its default and otherwise returns
            // the stored value.
            cfgEndpoint      = Config.Bind("General", "Endpoint", "http://127.0.0.1:11434/v1/chat/completions", "Only used by the Custom preset.");
            cfgApiKey        = Config.Bind("General", "ApiKey", "", "API key, needed only by presets that require one.");
            cfgModel         = Config.Bind("General", "Model", "qwen2.5vl:7b", "Only used by the Custom preset. Any Ollama model you have pulled.");
            cfgHotkey        = Config.Bind("General", "Hotkey", "F11", "Toggle key, Unity KeyCode name (F11, F12, Insert ...).");
            cfgLanguage      = Config.Bind("General", "Language", "zh", "UI and AI reply language: zh or en.");
            cfgJpegQuality   = Config.Bind("General", "JpegQuality", 55, "Screenshot JPEG quality 1-100.");
            cfgHistoryTurns  = Config.Bind("General", "HistoryTurns", 8, "How many past turns to resend.");
            cfgTimeout       = Config.Bind("General", "TimeoutSec", 60, "HTTP timeout in seconds.");
            cfgPreset        = Config.Bind("General", "Preset", 0, "Built-in preset index. 0=qwen2.5vl:7b, 1=qwen2.5vl:3b, 2=llava:7b, 3=gemma3:4b (all local Ollama), 4=Custom (uses Endpoint/Model/ApiKey below).");

            service = new ChatService();
            // Values are clamped before use: JPEG quality to 1..100, history turns to at least 0,
            // and timeout to at least 5, so a stored 0 becomes 5 seconds.
            service.JpegQuality = Mathf.Clamp(cfgJpegQuality.Value, 1, 100);
            service.HistoryTurns = Mathf.Max(0, cfgHistoryTurns.Value);
            service.TimeoutSec = Mathf.Max(5, cfgTimeout.Value);

            // Any language value other than "en" falls back to "zh".
            Lang.Current = cfgLanguage.Value == "en" ? "en" : "zh";

            try
            {
                // Parses a KeyCode name without regard to case; an unknown name throws and falls
                // back to F11.
                hotkey = (KeyCode)System.Enum.Parse(typeof(KeyCode), cfgHotkey.Value, true);
            }
            catch
            {
                hotkey = KeyCode.F11;
            }

            // The window holds only delegates into this plugin, so preset and config logic stays
            // in this class.
            ui = new ChatUI();
            ui.Service = service;
            ui.OnSend = HandleSend;
            ui.PresetLabel = delegate { return CurrentPresetLabel(); };
            ui.CyclePreset = delegate { CyclePresetNext(); };
            ui.HotkeyName = hotkey.ToString();
            ui.ReloadConfig = delegate { ReloadAll(); };
            ui.DownloadOllama = delegate { OpenOllamaDownload(); };

            // This runs after ui is assigned, so a preset without vision can turn the screenshot
            // toggle off at startup. The stored index is clamped but not written back.
            ApplyPreset(Providers.Clamp(cfgPreset.Value), false);

            Logger.LogInfo("TABS AI Chat loaded. Press " + hotkey + " to toggle. Model: " + CurrentPresetLabel());
        }

        private string CurrentPresetLabel()
        {
            return Providers.Get(presetIndex).Name;
        }

        /// <summary>
        /// Cycling saves the new index so the choice survives a restart, then posts a local notice
        /// naming the new preset.
        /// </summary>
        private void CyclePresetNext()
        {
            ApplyPreset(Providers.Next(presetIndex), true);
            service.AddSystem(Lang.T("switched") + ": " + CurrentPresetLabel());
        }

        /// <summary>
        /// Resolve which endpoint/model/key the request actually uses:
        /// the Custom entry is driven by the Endpoint/Model/ApiKey config keys,
        /// every other entry is driven by its own fixed URL and model name.
        /// "save" also writes the index back into the config file.
        /// </summary>
        private void ApplyPreset(int index, bool save)
        {
            presetIndex = Providers.Clamp(index);
            ProviderPreset pv = Providers.Get(presetIndex);

            if (Providers.IsCustom(presetIndex))
            {
                service.Endpoint = cfgEndpoint.Value;
                service.Model = cfgModel.Value;
                service.ApiKey = cfgApiKey.Value;
            }
            else
            {
                service.Endpoint = pv.Endpoint;
                service.Model = pv.Model;
                // Keyless presets get the fixed key "local", which keeps ChatService.Send's
                // blank-key check from refusing them.
                service.ApiKey = pv.NeedsKey ? cfgApiKey.Value : "local";
                // A text-only model cannot take the auto screenshot, turn it off.
                if (!pv.Vision && ui != null) { ui.WithScreen = false; }
            }

            if (save)
            {
                cfgPreset.Value = presetIndex;
                // A failed save is ignored; the preset still applies for this session.
                try { Config.Save(); } catch { }
            }
        }

        private void OpenOllamaDownload()
        {
            try { Application.OpenURL("https://ollama.com/download/windows"); } catch { }
            service.AddSystem(Lang.T("ollama_hint"));
        }

        /// <summary>
        /// Re-reads the config file and reapplies every setting with the same clamps as Awake.
        /// Applying the stored preset also reloads the Custom endpoint, model and key. The window's
        /// hotkey label is refreshed, and nothing is saved back.
        /// </summary>
        private void ReloadAll()
        {
            try { Config.Reload(); } catch { }
            service.JpegQuality = Mathf.Clamp(cfgJpegQuality.Value, 1, 100);
            service.HistoryTurns = Mathf.Max(0, cfgHistoryTurns.Value);
            service.TimeoutSec = Mathf.Max(5, cfgTimeout.Value);
            Lang.Current = cfgLanguage.Value == "en" ? "en" : "zh";
            try
            {
                hotkey = (KeyCode)System.Enum.Parse(typeof(KeyCode), cfgHotkey.Value, true);
            }
            catch { hotkey = KeyCode.F11; }
            if (ui != null) { ui.HotkeyName = hotkey.ToString(); }
            ApplyPreset(Providers.Clamp(cfgPreset.Value), false);
            service.AddSystem(Lang.T("reloaded") + ": " + CurrentPresetLabel());
        }

        private void HandleSend(string text, bool withScreen)
        {
            // Presets that need a key are checked against the current config value. Keyless
            // presets pass and rely on the key set by ApplyPreset.
            if (Providers.Get(presetIndex).NeedsKey && string.IsNullOrEmpty(cfgApiKey.Value))
            {
                service.AddSystem(Lang.T("no_key"));
                return;
            }
            // The coroutine runs on this behaviour, and Send also uses it as the host for its
            // nested coroutines.
            StartCoroutine(service.Send(this, text, withScreen));
        }

        private void Update()
        {
            if (Input.GetKeyDown(hotkey))
            {
                ui.Toggle();
                ApplyCursor(ui.Visible);
            }

            // While the window is open, the cursor is kept visible and unlocked every frame,
            // overriding any change made elsewhere in between.
            if (ui.Visible)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        /// <summary>
        /// Saves the cursor state once on the first show and restores it on hide. A hide with
        /// nothing saved does nothing, so OnDestroy can call it unconditionally.
        /// </summary>
        private void ApplyCursor(bool show)
        {
            if (show)
            {
                if (!cursorSaved)
                {
                    savedVisible = Cursor.visible;
                    savedLock = Cursor.lockState;
                    cursorSaved = true;
                }
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else if (cursorSaved)
            {
                Cursor.visible = savedVisible;
                Cursor.lockState = savedLock;
                cursorSaved = false;
            }
        }

        /// <summary>
        /// Forwards Unity's IMGUI pass to the window, which draws nothing while hidden.
        /// </summary>
        private void OnGUI()
        {
            if (ui == null) return;
            ui.OnGUI();
        }

        private void OnDestroy()
        {
            ApplyCursor(false);
            Instance = null;
        }
    }
}
