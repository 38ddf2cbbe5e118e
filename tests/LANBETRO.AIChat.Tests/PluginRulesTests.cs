using System.Text.Json.Nodes;
using Landfall.TABS;
using UnityEngine;

namespace LANBETRO.AIChat.Tests;

public class PluginRulesTests
{
    public PluginRulesTests() => Lang.Current = Lang.EN;

    [Fact]
    public void BuildBodyReplaysOnlyTheLastTurnsApiEntries_AndSendsTheScreenAsAnImagePart()
    {
        // The quote in the model name checks that it survives JSON escaping. HistoryTurns = 1
        // keeps only the last turn.
        var service = new ChatService { Model = "m\"x", HistoryTurns = 1 };
        service.History.Add(new ChatEntry("user", "old question", true));
        service.History.Add(new ChatEntry("assistant", "old answer", true));
        service.History.Add(new ChatEntry("system", "a notice", false));
        service.History.Add(new ChatEntry("user", "now?", true));

        var body = JsonNode.Parse(service.BuildBody("now?", "BATTLE", "QUJD"))!;
        Assert.Equal("m\"x", (string?)body["model"]);
        var messages = body["messages"]!.AsArray();
        // Roles come out as system prompt, old answer, then the new question. The old question
        // falls outside one turn. The notice was added with false as its third argument and is
        // left out. The history's own "now?" does not appear twice.
        Assert.Equal(new[] { "system", "assistant", "user" }, messages.Select(m => (string?)m!["role"]));
        Assert.EndsWith("Reply in English.", (string?)messages[0]!["content"]);
        Assert.Equal("old answer", (string?)messages[1]!["content"]);
        var parts = messages[2]!["content"]!.AsArray();
        // With a screenshot, the content becomes a parts array: question and battle text joined by
        // a blank line, then the base64 as a JPEG data URL.
        Assert.Equal("now?\n\nBATTLE", (string?)parts[0]!["text"]);
        Assert.Equal("data:image/jpeg;base64,QUJD", (string?)parts[1]!["image_url"]!["url"]);

        // With empty battle text and no image, the last content is a plain string holding only the
        // question.
        var plain = JsonNode.Parse(service.BuildBody("now?", "", null))!["messages"]!.AsArray();
        Assert.Equal("now?", (string?)plain[^1]!["content"]);
    }

    /// <summary>
    /// Each row pairs a body with the content and error ExtractContent gives. An empty body, a JSON
    /// null, an error message, and an empty error message that falls back to "api error" are
    /// covered. A choice with no content yields null for both.
    /// </summary>
    [Theory]
    [InlineData("", null, "empty body")]
    [InlineData("null", null, "parse failed")]
    [InlineData("{\"error\":{\"message\":\"bad model\"}}", null, "bad model")]
    [InlineData("{\"error\":{\"message\":\"\"}}", null, "api error")]
    // JsonUtility reads an absent error or message as a blank object, so these read as blank.
    [InlineData("{\"choices\":[]}", null, "api error")]
    [InlineData("{\"choices\":[{}]}", null, null)]
    [InlineData("{\"choices\":[{\"message\":{\"content\":\"hi\"}}]}", "hi", null)]
    public void ExtractContentNamesEachWayABodyFails(string json, string? content, string? error)
    {
        // The out value is checked on success too, so a good reply must leave the error null.
        Assert.Equal(content, ChatService.ExtractContent(json, out var actual));
        Assert.Equal(error, actual);
    }

    /// <summary>
    /// Markup is not JSON, so parsing throws, and the ?? picks up the error string when content is
    /// null.
    /// </summary>
    [Fact]
    public void ExtractContentReportsUnparseableText() =>
        Assert.StartsWith("parse exception: ", ChatService.ExtractContent("<html>", out var error) ?? error);

    [Theory]
    [InlineData("http://127.0.0.1:1/v1", "SSL connection error", "SSL certificate error: blocked or bad cert. Use 127.0.0.1 for local Ollama")]
    [InlineData("http://127.0.0.1:1/v1", "HTTP 401 | connection refused", "Cannot reach local Ollama. Run ollama serve, then ollama pull the model")]
    [InlineData("https://api.example/v1", "Request timeout", "Cannot reach server: wrong URL or blocked. Run ollama serve first")]
    [InlineData("https://api.example/v1", "HTTP 401 | bad key", "Invalid or missing API key. Fill ApiKey in the config file")]
    [InlineData("https://api.example/v1", "HTTP 429", "Rate limited or quota exhausted. Try again later")]
    [InlineData("https://api.example/v1", "HTTP 500 | boom", "HTTP 500 | boom")]
    public void HumanizeErrorChecksInOrder(string endpoint, string raw, string expected) =>
        Assert.Equal(expected, new ChatService { Endpoint = endpoint }.HumanizeError(raw));

    [Fact]
    public void EscEscapesQuotesBackslashesAndControls()
    {
        Assert.Equal("a\\\"b\\\\c\\nd\\re\\tf g中", ChatService.Esc("a\"b\\c\nd\re\tf\u0001g中"));
        Assert.Equal("", ChatService.Esc(null));
    }

    [Fact]
    public void ProvidersGetFallsBackToTheFirst_ClampBounds_NextWraps()
    {
        // Out-of-range indexes fall back to All[0], and Clamp pins to 0..4. Next steps by one and
        // wraps 4 to 0.
        Assert.Same(Providers.All[0], Providers.Get(9));
        Assert.Same(Providers.All[0], Providers.Get(-1));
        Assert.Equal((0, 4, 2), (Providers.Clamp(-3), Providers.Clamp(9), Providers.Clamp(2)));
        Assert.Equal((4, 0), (Providers.Next(3), Providers.Next(4)));
        Assert.True(Providers.IsCustom(Providers.CustomIndex));
    }

    [Fact]
    public void BattleProbeTalliesLivingUnitsPerTeamByTheirBestName()
    {
        // Three red units are tallied: a named Knight, one with an empty blueprint name, and a
        // dead one.
        var units = new[]
        {
            new Unit { Team = Team.Red, unitBlueprint = new UnitBlueprint { Entity = new UnitEntity { Name = "Knight" } } },
            new Unit { Team = Team.Red, data = new UnitData(), unitBlueprint = new UnitBlueprint { Entity = new UnitEntity { Name = "" } } },
            new Unit { Team = Team.Red, data = new UnitData { Dead = true } },
        };
        // The empty blueprint name falls back to the object's name, so the expected text counts
        // Knight x2. The dead unit is skipped.
        units[1].gameObject.name = "Knight";
        try
        {
            var text = BattleProbe.Collect();
            Assert.Contains("Total living units on field: 2\n\n[RED side] 2 units\n  - Knight x2\n\n[BLUE side] 0 units\n  (empty)\n", text);
        }
        finally
        {
            foreach (var unit in units) UnityEngine.Object.Destroy(unit);
        }
    }

    [Fact]
    public void SendRefusesAnEmptyQuestionWithoutGoingBusy()
    {
        var service = new ChatService { ApiKey = "k" };
        var host = new MonoBehaviour();
        host.StartCoroutine(service.Send(host, "   ", false));
        UnityEngine.Object.Destroy(host);

        // A whitespace-only question adds one system line and never sets Busy.
        Assert.False(service.Busy);
        var entry = Assert.Single(service.History);
        Assert.Equal(("system", "Please type something."), (entry.role, entry.text));
    }
}
