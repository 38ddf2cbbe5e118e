using System;

namespace aichat.Services;

/// <summary>
/// Exception thrown when LLM communication fails.
/// </summary>
public sealed class LlmException : Exception
{
    public LlmException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as the inner exception for callers and logs.
    /// </summary>
    public LlmException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
