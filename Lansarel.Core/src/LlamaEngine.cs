using LLama;
using LLama.Common;

namespace Lansarel.Core;

/// <summary>
/// The local LLM: a GGUF model run by llama.cpp (LLamaSharp bindings).
/// The model loads on the first completion, not in the constructor, so a missing or broken
/// model is reported by <see cref="TextCleaner.WarmUpAsync"/> instead of stopping the start.
/// </summary>
public sealed class LlamaEngine : ILlmEngine, IDisposable
{
    /// <summary>Room for the cleanup prompt with its examples, a long take and the reply.</summary>
    const uint ContextSize = 4096;

    readonly ModelParams parameters;
    // Warm-up and the first take may both ask for the model; it is loaded once.
    readonly SemaphoreSlim gate = new(1, 1);
    LLamaWeights? weights;

    public LlamaEngine(string modelPath)
    {
        parameters = new ModelParams(modelPath) { ContextSize = ContextSize };
    }

    public async Task<string> CompleteAsync(
        IReadOnlyList<(string Role, string Content)> messages,
        int maxTokens,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            weights ??= await LLamaWeights.LoadFromFileAsync(parameters, ct);

            // The model's own chat template, ending on the start of the assistant's turn.
            var template = new LLamaTemplate(weights) { AddAssistant = true };
            foreach (var (role, content) in messages) template.Add(role, content);
            var prompt = LLamaTemplate.Encoding.GetString(template.Apply().ToArray());

            // Stateless: every completion starts from a fresh context, so takes never leak into
            // each other.
            var executor = new StatelessExecutor(weights, parameters);
            var text = new System.Text.StringBuilder();
            await foreach (var piece in executor.InferAsync(prompt, new InferenceParams { MaxTokens = maxTokens }, ct))
                text.Append(piece);
            return text.ToString();
        }
        finally { gate.Release(); }
    }

    /// <summary>Frees the native model; the engine is unusable afterwards.</summary>
    public void Dispose() => weights?.Dispose();
}
