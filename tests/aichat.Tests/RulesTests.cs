/*
 * Checks storage and the LLM client at their own level, below the view models. DatabaseRulesTests
 * build databases under the base class's DataHome folder: one writes an old-layout Messages table
 * by hand for InitializeAsync to upgrade, the other checks row order, trimming and delete counts.
 * LlmServiceRulesTests send a fixed history to CapturingServer, which records the last body and
 * Authorization header, or to StartServer's server. They check the request shape, the failure
 * types and end trimming.
 */
using System.Text.Json.Nodes;
using aichat.Models;
using aichat.Services;
using Microsoft.Data.Sqlite;

namespace aichat.Tests;

public class DatabaseRulesTests : AppTestBase
{
    [Fact]
    public async Task AMessagesTableWithoutSenderIsUpgradedAndOldRowsBecomeUser()
    {
        var folder = Path.Combine(DataHome, "aichat");
        Directory.CreateDirectory(folder);
        await using (var old = new SqliteConnection($"Data Source={Path.Combine(folder, "aichat.db")}"))
        {
            await old.OpenAsync();
            var cmd = old.CreateCommand();
            cmd.CommandText = "CREATE TABLE \"Messages\" (\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT, \"chatid\" INTEGER NOT NULL, \"message\" TEXT NOT NULL, \"dateCreate\" TEXT NOT NULL);" +
                              "INSERT INTO \"Messages\" (\"chatid\", \"message\", \"dateCreate\") VALUES (7, 'старое', '2024-03-05 14:07:09')";
            await cmd.ExecuteNonQueryAsync();
        }
        // Microsoft.Data.Sqlite pools connections, so clearing the pools releases the file before
        // DatabaseService opens it.
        SqliteConnection.ClearAllPools();

        var db = new DatabaseService();
        await db.InitializeAsync();
        var message = Assert.Single(await db.GetMessagesAsync(7));
        // The row written without a sender column reads as user after the upgrade, and a new row
        // keeps the sender it was given.
        Assert.Equal(("старое", "user"), (message.Text, message.Sender));
        await db.SaveMessageAsync(new Message { ChatId = 7, Text = "новое", Sender = "assistant", DateCreate = DateTime.Now });
        Assert.Equal("assistant", (await db.GetMessagesAsync(7))[1].Sender);
    }

    [Fact]
    public async Task RowsComeByCreationTimeThenByIdAndTextIsStoredTrimmed()
    {
        var db = new DatabaseService();
        // Querying before InitializeAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(db.GetChatsAsync);
        await db.InitializeAsync();

        var second = new DateTime(2024, 3, 5, 14, 7, 9, 100);
        await db.SaveChatAsync(new Chat { Name = "later", DateCreate = second.AddDays(1) });
        await db.SaveChatAsync(new Chat { Name = "a", DateCreate = second });
        await db.SaveChatAsync(new Chat { Name = "b", DateCreate = second.AddMilliseconds(800) });
        // Saved out of order. "a" and "b" differ by 800 ms and "later" by a day, and they come
        // back by time with a before b.
        Assert.Equal(new[] { "a", "b", "later" }, (await db.GetChatsAsync()).Select(c => c.Name));

        // The zero-width space, spaces and newline around this text are stripped when saved, and
        // its later minute puts it last.
        await db.SaveMessageAsync(new Message { ChatId = 1, Text = "\u200B третье\n", DateCreate = second.AddMinutes(1) });
        await db.SaveMessageAsync(new Message { ChatId = 1, Text = "первое", DateCreate = second.AddMilliseconds(800) });
        await db.SaveMessageAsync(new Message { ChatId = 1, Text = "второе", DateCreate = second });
        // "первое" is dated 800 ms after "второе" yet comes first. Within this gap, rows fall back
        // to Id, which is saving order.
        Assert.Equal(new[] { "первое", "второе", "третье" }, (await db.GetMessagesAsync(1)).Select(m => m.Text));

        // DeleteChatAsync returns the count of chats removed, 1 then 0 for a repeat, and takes the
        // chat's messages with it.
        Assert.Equal(1, await db.DeleteChatAsync(1));
        Assert.Empty(await db.GetMessagesAsync(1));
        Assert.Equal(0, await db.DeleteChatAsync(1));
    }
}

public class LlmServiceRulesTests : AppTestBase
{
    /// <summary>
    /// A minimal success reply whose first choice's content is "ok".
    /// </summary>
    private const string Reply = "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"ok\"}}]}";

    /// <summary>
    /// The error-marked assistant entry checks that failures are not replayed: the expected
    /// messages skip "boom".
    /// </summary>
    private static readonly Message[] History =
    {
        new() { Sender = "user", Text = "q1" },
        new() { Sender = "assistant", Text = "a1" },
        new() { Sender = "assistant", Text = "boom", IsError = true },
        new() { Sender = "user", Text = "q2" },
    };

    [Fact]
    public async Task TheRequestCarriesSystemPromptHistoryModelTemperatureAndToken()
    {
        using var server = new CapturingServer(200, Reply);
        // The base URL ends with a slash, and the call still reaches the server.
        var config = new AppConfig { BaseUrl = server.Url + "/", Model = "m", Temperature = 0.2, SystemPrompt = "sys", ApiToken = "tok" };
        var service = new OpenAPIServiceBase(config);

        Assert.Equal("ok", await service.SendAsync(History));
        var body = JsonNode.Parse(server.LastBody!)!;
        Assert.Equal("Bearer tok", server.LastAuthorization);
        Assert.Equal(("m", 0.2), ((string?)body["model"], (double)body["temperature"]!));
        // max_tokens is left out while MaxTokens is unset.
        Assert.Null(body["max_tokens"]);
        Assert.Equal(new[] { "system:sys", "user:q1", "assistant:a1", "user:q2" },
            body["messages"]!.AsArray().Select(m => $"{m!["role"]}:{m["content"]}"));

        // A saved setting applies to the next call.
        config.MaxTokens = 100;
        // An empty prompt drops the system message, and an empty token drops the Authorization
        // header.
        config.SystemPrompt = "";
        config.ApiToken = "";
        await service.SendAsync(History);
        body = JsonNode.Parse(server.LastBody!)!;
        Assert.Equal(100, (int)body["max_tokens"]!);
        Assert.Equal("user", (string?)body["messages"]![0]!["role"]);
        Assert.Null(server.LastAuthorization);
    }

    [Fact]
    public async Task FailuresThrowLlmException_ACallersCancellationStaysACancellation()
    {
        // The server requires the key "secret". The first call sends none, so the status 401 and
        // the server's text end up in the exception message.
        var url = StartServer(key: "secret");
        var refused = await Assert.ThrowsAsync<LlmException>(() =>
            new OpenAPIServiceBase(new AppConfig { BaseUrl = url, Model = "model-a" }).SendAsync(History));
        Assert.Contains("401", refused.Message);
        Assert.Contains("invalid api key", refused.Message);

        // The right key with an unknown model gives 404.
        var unknown = await Assert.ThrowsAsync<LlmException>(() =>
            new OpenAPIServiceBase(new AppConfig { BaseUrl = url, Model = "nope", ApiToken = "secret" }).SendAsync(History));
        Assert.Contains("404", unknown.Message);

        // A refused connection while listing models is wrapped too.
        await Assert.ThrowsAsync<LlmException>(() =>
            new OpenAPIServiceBase(new AppConfig()).GetModelsAsync($"http://127.0.0.1:{FreePort()}/v1", ""));

        // A 200 reply with no choices also counts as a failure.
        using var empty = new CapturingServer(200, "{\"choices\":[]}");
        await Assert.ThrowsAsync<LlmException>(() =>
            new OpenAPIServiceBase(new AppConfig { BaseUrl = empty.Url, Model = "m" }).SendAsync(History));

        // The token fires after 200 ms, well before the 3000 ms reply. The caller's cancellation
        // must surface as OperationCanceledException or a subtype.
        using var cts = new CancellationTokenSource(200);
        var slow = StartServer(delayMs: 3000);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new OpenAPIServiceBase(new AppConfig { BaseUrl = slow }).SendAsync(History, cts.Token));
    }

    /// <summary>
    /// Zero-width, control and blank characters are cut from both ends only. Inner ones stay, and a
    /// string of nothing else becomes empty.
    /// </summary>
    [Theory]
    [InlineData("\u200B\t привет мир \u0000\u2060", "привет мир")]
    [InlineData("a\u200Bb\n c", "a\u200Bb\n c")]
    [InlineData("\u200B \u0007", "")]
    public void TrimNonPrintableCutsOnlyTheEnds(string input, string expected) =>
        Assert.Equal(expected, TextSanitizer.TrimNonPrintable(input));
}
