using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using aichat.Models;

namespace aichat.Services;

/// <summary>
/// Talks to an OpenAI-compatible server: POST {BaseUrl}/chat/completions and GET {baseUrl}/models.
/// The config is read at each call, so a saved setting applies to the next send.
/// </summary>
public class OpenAPIServiceBase : ILLMService
{
    private static readonly HttpClient Http = new();
    private readonly AppConfig _config;

    public OpenAPIServiceBase(AppConfig config)
    {
        _config = config;
    }

    public async Task<string> SendAsync(IReadOnlyList<Message> history, CancellationToken cancellationToken = default)
    {
        var model = _config.Model;
        // An empty model means the first one the server lists.
        if (string.IsNullOrWhiteSpace(model))
        {
            var models = await GetModelsAsync(_config.BaseUrl, _config.ApiToken, cancellationToken);
            model = models.Count > 0 ? models[0] : throw new LlmException("The server lists no models");
        }

        var request = new ChatRequest
        {
            Model = model,
            Temperature = _config.Temperature,
            MaxTokens = _config.MaxTokens > 0 ? _config.MaxTokens : null,
        };
        if (!string.IsNullOrWhiteSpace(_config.SystemPrompt))
            request.Messages.Add(new ChatMessageDto { Role = "system", Content = _config.SystemPrompt });
        foreach (var message in history.Where(m => !m.IsError))
            request.Messages.Add(new ChatMessageDto { Role = message.IsUser ? "user" : "assistant", Content = message.Text });

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, Url(_config.BaseUrl, "chat/completions"))
        {
            Content = JsonContent.Create(request, AppJsonContext.Default.ChatRequest),
        };
        var response = await SendRequestAsync(httpRequest, _config.ApiToken, AppJsonContext.Default.ChatResponse, cancellationToken);
        var choice = response?.Choices?.FirstOrDefault() ?? throw new LlmException("The reply holds no choices");
        return choice.Message?.Content ?? string.Empty;
    }

    public async Task<IReadOnlyList<string>> GetModelsAsync(string baseUrl, string apiToken, CancellationToken cancellationToken = default)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, "models"));
        var response = await SendRequestAsync(httpRequest, apiToken, AppJsonContext.Default.ModelsResponse, cancellationToken);
        return response?.Data?.Select(m => m.Id).ToList() ?? new List<string>();
    }

    private static string Url(string baseUrl, string path) => baseUrl.TrimEnd('/') + "/" + path;

    private static async Task<T?> SendRequestAsync<T>(HttpRequestMessage request, string apiToken,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(apiToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new LlmException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            return JsonSerializer.Deserialize(body, typeInfo);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation stays a cancellation; a client timeout is a failure.
            throw new LlmException("The request timed out", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
        {
            throw new LlmException(ex.Message, ex);
        }
    }
}
