namespace Lansarel.Core;

/// <summary>
/// A local LLM that completes a chat conversation of (role, content) messages.
/// </summary>
public interface ILlmEngine
{
    /// <summary>
    /// Messages are (role, content) pairs in order: system, then alternating user and assistant
    /// turns. maxTokens caps the reply, and ct cancels it.
    /// </summary>
    Task<string> CompleteAsync(
        IReadOnlyList<(string Role, string Content)> messages,
        int maxTokens,
        CancellationToken ct);
}
