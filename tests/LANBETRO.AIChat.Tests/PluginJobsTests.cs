/*
 * Drives the loaded plug-in through the host's text commands, one test per user-facing job. Each
 * test starts with Load or LoadCustom, which writes the config file and builds a new host. Frames
 * then runs one command per frame and returns only what the last frame printed, so each assertion
 * sees the state after the final command. Config edits made with SetConfig between frames are
 * picked up by a "click Reload" frame, as the error and reload tests do.
 */
namespace LANBETRO.AIChat.Tests;

/// <summary>One test a job, the plug-in loaded and driven by the stand-in host.</summary>
public class PluginJobsTests : HostTestBase
{
    [Fact]
    public void LoadingWritesTheConfigWithDefaults_LogsLoaded_AndAnUnknownHotkeyFallsBackToF11()
    {
        // An unknown hotkey name checks the fallback: the load log still names F11, and F11 still
        // opens the window. Load returns all output so far, so the log line is in it.
        var log = Load("Hotkey = NoSuchKey");

        Assert.Contains("[Info   :TABS AI Chat] TABS AI Chat loaded. Press F11 to toggle. Model: 本地 qwen2.5vl 7b 推荐", log);
        var config = File.ReadAllText(ConfigPath);
        // The file is matched as raw text, so the layout is part of what is checked: description
        // comment, then default-value comment, then the key line. Changing that layout fails these
        // asserts.
        Assert.Contains("## Only used by the Custom preset.\n# Default value: http://127.0.0.1:11434/v1/chat/completions\nEndpoint = http://127.0.0.1:11434/v1/chat/completions", config);
        Assert.Contains("## HTTP timeout in seconds.\n# Default value: 60\nTimeoutSec = 60", config);
        // Frames returns only the last frame's output, so this sees the window drawn in the frame
        // where F11 was pressed.
        Assert.Contains("window: TABS AI 助手", Frames("key F11"));
    }

    [Fact]
    public void TheHotkeyOpensAndClosesTheWindow_FreeingTheCursorAndGivingItBackOnCloseAndQuit()
    {
        Load("Hotkey = F5");
        // With Hotkey = F5, the old default F11 opens nothing.
        Assert.DoesNotContain("window:", Frames("key F11"));

        var open = Frames("key F5");
        Assert.Contains("window:", open);
        // Opening shows and unlocks the cursor, and closing locks and hides it again.
        Assert.Contains("cursor: visible=True lockState=None", open);
        var closed = Frames("key F5");
        Assert.DoesNotContain("window:", closed);
        Assert.Contains("cursor: visible=False lockState=Locked", closed);

        // The window is reopened so that the quit frame itself must give the cursor back.
        Frames("key F5");
        Assert.Contains("cursor: visible=False lockState=Locked", Frames("quit"));
    }

    [Fact]
    public void AskingSendsTheQuestionBattleAndScreen_AndShowsTheReply()
    {
        LoadCustom();
        // These frames put two red Knights and two blue Archers in the scene, one Archer marked
        // dead. The expected battle text below counts blue as 1 unit, so the dead one is left out.
        var frame = Frames("unit red Knight", "unit red Knight", "unit blue Archer", "unit blue Archer dead",
            "key F11", "type How do I win?", "click Send");

        Assert.Contains("  label: You: How do I win?", frame);
        Assert.Contains("  label: AI: Model qwen2.5vl:7b got 2 messages, system message: yes. Last question: How do I win?", frame);
        Assert.Contains("[RED side] 2 units\n  - Knight x2\n\n[BLUE side] 1 units\n  - Archer x1", frame);
        Assert.Contains("Image: 1280x720 JPEG.", frame);
        Assert.Contains("  field: []", frame);
        Assert.Contains("  label: Ready", frame);

        // Screen starts on, so this click switches it off before the second question. Return sends
        // just as the Send button does.
        frame = Frames("click Screen", "type And now?", "key Return");
        // 4 messages: system, first question, first reply and the new question.
        Assert.Contains("AI: Model qwen2.5vl:7b got 4 messages, system message: yes. Last question: And now?", frame);
        // Splitting on the image line leaves one piece per occurrence after the first element.
        // Single therefore proves the screenshot line appears once, since the second question was
        // sent with Screen off.
        Assert.Single(frame.Split("Image: 1280x720 JPEG.")[1..]);
    }

    [Fact]
    public void ABlankKeyARefusingServerAndADownServerEachGiveTheWindowsMessage()
    {
        // A whitespace-only key counts as no key, even though the server would accept right-key.
        LoadCustom(key: " ", serverKey: "right-key");
        Assert.Contains("System: No API key configured.", Frames("key F11", "type hi", "click Send"));

        // SetConfig replaces only the ApiKey line in the existing file and keeps Endpoint. Reload
        // applies it, and the server refuses the wrong key.
        SetConfig("ApiKey = wrong-key");
        Assert.Contains("System: Error: Invalid or missing API key.", Frames("click Reload", "type hi", "click Send"));

        SetConfig($"Endpoint = http://127.0.0.1:{FreePort()}/v1/chat/completions");
        Assert.Contains("System: Error: Cannot reach local Ollama.", Frames("click Reload", "type hi", "click Send"));
    }

    [Fact]
    public void ClickingTheModelLineCyclesThePresetsAndSavesIt()
    {
        LoadCustom();
        // From the Custom preset (4), one click wraps to preset 0, matching Providers.Next(4) ==
        // 0, and writes it to the file.
        var frame = Frames("key F11", "click Model");

        Assert.Contains("button: [Model:  本地 qwen2.5vl 7b 推荐   >]", frame);
        Assert.Contains("System: Model switched: 本地 qwen2.5vl 7b 推荐", frame);
        // Newlines on both sides make only an exact Preset = 0 line match.
        Assert.Contains("\nPreset = 0\n", File.ReadAllText(ConfigPath));
        Assert.Contains("button: [Model:  本地 qwen2.5vl 3b 轻量   >]", Frames("click Model"));
    }

    [Fact]
    public void ReloadReadsTheEditedFileAgain()
    {
        LoadCustom();
        Frames("key F11");
        // Hotkey, language and preset are all edited while the window is open, so one Reload has
        // to apply all three.
        SetConfig("Hotkey = F6", "Language = zh", "Preset = 2");

        var frame = Frames("click Reload");
        Assert.Contains("label: F6 开关面板", frame);
        Assert.Contains("系统: 配置已重载: 本地 llava 7b", frame);
        // F6 is now the hotkey: pressing it closes the open window, so no window line is drawn.
        Assert.DoesNotContain("window:", Frames("key F6"));
    }

    [Fact]
    public void GetOllamaOpensItsAddressAndPostsTheHint()
    {
        LoadCustom();
        var frame = Frames("key F11", "click Get Ollama");

        Assert.Contains("url opened: https://ollama.com/download/windows", frame);
        Assert.Contains("System: Download page opened.", frame);
    }

    [Fact]
    public void TheLanguageScreenshotAndClearButtons()
    {
        LoadCustom();
        Assert.Contains("button: [Screen: Off]", Frames("key F11", "click Screen"));
        Assert.Contains("You: hi", Frames("type hi", "click Send"));
        // Clear removes the chat lines from the next frame.
        Assert.DoesNotContain("You: hi", Frames("click Clear"));

        // Lang redraws the title and the button labels in Chinese in the same frame.
        var chinese = Frames("click Lang");
        Assert.Contains("window: TABS AI 助手", chinese);
        Assert.Contains("button: [语言: 中文]", chinese);
        Assert.Contains("button: [附截图: 关]", chinese);
    }
}
