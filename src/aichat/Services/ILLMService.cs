using aichat.Models;

namespace aichat.Services;

/// <summary>
/// Sends conversation history to a language model service.
/// </summary>
public interface ILLMService
{
    /// <summary>
    /// Sends the conversation history and returns the reply text.
    /// </summary>
    Task<string> SendAsync(
        IReadOnlyList<Message> history,
        CancellationToken         cancellationToken = default);

    /// <summary>
    /// Returns all available model IDs.
    /// </summary>
    Task<IReadOnlyList<string>> GetModelsAsync(
        string            baseUrl,
        string            apiToken,
        CancellationToken cancellationToken = default);
}
