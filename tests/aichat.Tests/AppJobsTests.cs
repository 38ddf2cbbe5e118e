/*
 * Exercises the chat app as a user would, through MainViewModel's commands and SettingsViewModel,
 * over the real database and config services. Each test starts the app with StartAppAsync, which
 * returns the view model, the loaded config and the database. A second call in the same test acts
 * as a restart and sees what the first run saved. Sends go to a server from StartServer, which
 * echoes model, message count and last question, or to an unused port to force a failure.
 */
using aichat.Services;
using aichat.ViewModels;
using FluentIcons.Common;

namespace aichat.Tests;

/// <summary>One test a job, through MainViewModel and SettingsViewModel on the real services.</summary>
public class AppJobsTests : AppTestBase
{
    [Fact]
    public async Task FirstStartCreatesChat1AndARestartLoadsIt()
    {
        var (vm, _, _) = await StartAppAsync();
        // A new database gets one chat named Чат 1, and it is selected.
        Assert.Equal("Чат 1", Assert.Single(vm.Items).Name);
        Assert.Same(vm.Items[0], vm.SelectedChat);

        var (again, _, _) = await StartAppAsync();
        Assert.Equal("Чат 1", Assert.Single(again.Items).Name);
    }

    [Fact]
    public async Task NewChatIsSavedAndSelected()
    {
        var (vm, _, db) = await StartAppAsync();
        await vm.CreateNewChatCommand.ExecuteAsync(null);

        Assert.Equal("Чат 2", vm.SelectedChat!.Name);
        // The second chat, Чат 2, is both selected and saved, and the database lists it after Чат
        // 1.
        Assert.Equal(new[] { "Чат 1", "Чат 2" }, (await db.GetChatsAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task SendSavesAndShowsQuestionAndReply_AndSelectingAChatShowsItsMessages()
    {
        var (vm, _, _) = await StartAppAsync(StartServer());
        vm.NewMessage = "Привет";
        await vm.SendMessageCommand.ExecuteAsync(null);

        // After the send, the input is emptied, generation has ended, and the chat shows question
        // then reply.
        Assert.Equal("", vm.NewMessage);
        Assert.False(vm.IsGenerating);
        Assert.Equal(new[] { "user", "assistant" }, vm.Messages.Select(m => m.Sender));
        // 1 message means the default config sends no system prompt, only the question.
        Assert.Contains("Model model-a got 1 messages", vm.Messages[1].Text);
        Assert.Contains("Last question: Привет", vm.Messages[1].Text);

        var first = vm.SelectedChat!;
        // The waiter is taken before the command runs, so a change raised while it runs is still
        // caught.
        var cleared = NextMessagesChanged(vm);
        await vm.CreateNewChatCommand.ExecuteAsync(null);
        await cleared;
        Assert.Empty(vm.Messages);

        var shown = NextMessagesChanged(vm);
        vm.SelectedChat = first;
        await shown;
        Assert.Equal(new[] { "Привет", vm.Messages[1].Text }, vm.Messages.Select(m => m.Text));
    }

    [Fact]
    public async Task SendFailureShowsInlineAndIsNotSaved()
    {
        // A port freed a moment ago has no listener, so the send fails.
        var (vm, _, db) = await StartAppAsync($"http://127.0.0.1:{FreePort()}/v1");
        vm.NewMessage = "вопрос";
        await vm.SendMessageCommand.ExecuteAsync(null);

        // The failure shows as a second, error-marked message naming LlmException, but only the
        // question is stored.
        Assert.True(vm.Messages[1].IsError);
        Assert.Contains(nameof(LlmException), vm.Messages[1].Text);
        Assert.Equal("вопрос", Assert.Single(await db.GetMessagesAsync(vm.SelectedChat!.Id)).Text);
    }

    [Fact]
    public async Task StopCancelsTheReplyOnItsWay()
    {
        // The reply is delayed 3000 ms, leaving time to press Stop.
        var (vm, _, db) = await StartAppAsync(StartServer(delayMs: 3000));
        vm.NewMessage = "долгий вопрос";
        // Not awaited, because the same command is run again below to cancel. The loop waits until
        // generation is under way and the button shows Stop.
        var sending = vm.SendOrCancelCommand.ExecuteAsync(null);
        while (!vm.IsGenerating) await Task.Delay(10);
        Assert.Equal(Symbol.Stop, vm.SendButtonSymbol);

        await vm.SendOrCancelCommand.ExecuteAsync(null);
        // The send must end within 2 s of Stop, before the reply could arrive. Only the question
        // remains, on screen and in the database.
        await sending.WaitAsync(TimeSpan.FromSeconds(2));

        Assert.False(vm.IsGenerating);
        Assert.Equal("долгий вопрос", Assert.Single(vm.Messages).Text);
        Assert.Single(await db.GetMessagesAsync(vm.SelectedChat!.Id));
    }

    [Fact]
    public async Task RenameKeepsANonEmptyNameAcrossARestart_EmptyOrCancelKeepsTheOld()
    {
        var (vm, _, _) = await StartAppAsync();
        var chat = vm.SelectedChat!;
        await vm.RenameChatCommand.ExecuteAsync(chat);
        Assert.True(chat.IsEditing);
        Assert.Equal("Чат 1", chat.EditName);

        // Spaces and a zero-width space around the name are trimmed on commit.
        chat.EditName = "  Планы \u200B";
        await vm.CommitRenameAsync(chat);
        Assert.Equal("Планы", chat.Name);
        Assert.False(chat.IsEditing);

        // A blank name is not taken, and CancelRename drops an edit, so the name stays Планы, also
        // after the restart.
        await vm.RenameSelectedChatCommand.ExecuteAsync(null);
        chat.EditName = " ";
        await vm.CommitRenameAsync(chat);
        await vm.RenameChatCommand.ExecuteAsync(chat);
        chat.EditName = "Другое";
        vm.CancelRename(chat);
        Assert.Equal("Планы", chat.Name);

        var (again, _, _) = await StartAppAsync();
        Assert.Equal("Планы", again.Items[0].Name);
    }

    [Fact]
    public async Task DeleteSelectsANeighbour_AndDeletingTheLastChatCreatesANewOne()
    {
        var (vm, _, db) = await StartAppAsync();
        await vm.CreateNewChatCommand.ExecuteAsync(null);
        await vm.CreateNewChatCommand.ExecuteAsync(null);

        // With three chats and the new Чат 3 selected, deleting the selection moves to Чат 2.
        // Deleting the unselected Чат 1 leaves Чат 2 selected.
        await vm.DeleteSelectedChatCommand.ExecuteAsync(null);
        Assert.Equal("Чат 2", vm.SelectedChat!.Name);
        await vm.DeleteChatCommand.ExecuteAsync(vm.Items[0]);
        Assert.Equal("Чат 2", vm.SelectedChat!.Name);

        // Deleting the only chat left creates one fresh chat, selected and the only one in the
        // database.
        await vm.DeleteChatCommand.ExecuteAsync(vm.SelectedChat);
        var fresh = Assert.Single(vm.Items);
        Assert.Same(fresh, vm.SelectedChat);
        Assert.Equal(fresh.Id, Assert.Single(await db.GetChatsAsync()).Id);
    }

    [Fact]
    public async Task ThemeCyclesSystemLightDarkSystem()
    {
        var (vm, _, _) = await StartAppAsync();
        var seen = new List<(AppTheme, Symbol)>();
        // Starting from System, each step moves the theme on and the icon follows, and three steps
        // come back to System.
        for (int i = 0; i < 3; i++)
        {
            vm.CycleThemeCommand.Execute(null);
            seen.Add((vm.SelectedTheme, vm.ThemeSymbol));
        }
        Assert.Equal(new[]
        {
            (AppTheme.Light, Symbol.WeatherSunny), (AppTheme.Dark, Symbol.WeatherMoon), (AppTheme.System, Symbol.DarkTheme),
        }, seen);
    }

    [Fact]
    public async Task SettingsSaveSurvivesARestartAndTheNextSendUsesIt_CancelDropsEdits()
    {
        var url = StartServer();
        var (vm, config, _) = await StartAppAsync();
        SettingsViewModel? settings = null;
        // The settings view model is caught through RequestOpenSettings, as a window would receive
        // it.
        vm.RequestOpenSettings += s => settings = s;

        vm.OpenSettingsCommand.Execute(null);
        settings!.BaseUrl = "http://elsewhere/v1";
        var closed = false;
        settings.CloseRequested += () => closed = true;
        // Cancel raises CloseRequested and drops the edit, so the config keeps its default base
        // URL.
        settings.CancelCommand.Execute(null);
        Assert.True(closed);
        Assert.Equal("http://localhost:1234/v1", config.BaseUrl);

        vm.OpenSettingsCommand.Execute(null);
        settings.BaseUrl = url;
        settings.Model = "model-b";
        settings.SystemPrompt = "Отвечай кратко";
        // After Save, the next send already uses the new URL, model and prompt. 2 messages are the
        // system prompt and the question.
        await settings.SaveCommand.ExecuteAsync(null);

        vm.NewMessage = "Что нового?";
        await vm.SendMessageCommand.ExecuteAsync(null);
        Assert.Contains("Model model-b got 2 messages, system message: yes", vm.Messages[1].Text);

        // A fresh start reads the saved values back.
        var (_, reloaded, _) = await StartAppAsync();
        Assert.Equal((url, "model-b", "Отвечай кратко"), (reloaded.BaseUrl, reloaded.Model, reloaded.SystemPrompt));
    }

    [Fact]
    public async Task ModelDropDownListsTheServersModels_AndKeepsThemWhenTheServerIsDown()
    {
        // Built by hand over a config whose model name is not on the server.
        var config = new AppConfig { BaseUrl = StartServer(), Model = "typed" };
        var settings = new SettingsViewModel(config, new ConfigService(), new OpenAPIServiceBase(config));
        await settings.RefreshModelsAsync();
        // Refresh fills the list from the server but leaves the typed model alone.
        Assert.Equal(new[] { "model-a", "model-b" }, settings.ModelOptions);
        Assert.Equal("typed", settings.Model);

        // When the server can't be reached, the earlier list is kept rather than cleared.
        settings.BaseUrl = $"http://127.0.0.1:{FreePort()}/v1";
        await settings.RefreshModelsAsync();
        Assert.Equal(new[] { "model-a", "model-b" }, settings.ModelOptions);
    }
}
