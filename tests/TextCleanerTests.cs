using Lansarel.Core;
using Xunit;

public class TextCleanerTests
{
    /// <summary>
    /// Long enough to go to the engine. Short text is returned without a call.
    /// </summary>
    const string Raw = "um so I think we should uh move the meeting to thursday at three pm please";

    /// <summary>
    /// Records the last messages and the call count. Reply sets what each test's engine does.
    /// </summary>
    sealed class Engine : ILlmEngine
    {
        public Func<CancellationToken, Task<string>> Reply = _ => Task.FromResult("");
        public IReadOnlyList<(string Role, string Content)>? Messages;
        public int Calls;

        public Task<string> CompleteAsync(IReadOnlyList<(string Role, string Content)> messages, int maxTokens, CancellationToken ct)
        {
            Calls++;
            Messages = messages;
            return Reply(ct);
        }
    }

    [Fact]
    public async Task CleansALongTranscriptAndUnwrapsQuotes()
    {
        // Surrounding whitespace and one pair of quotes must be removed.
        var engine = new Engine { Reply = _ => Task.FromResult("  \"I think we should move the meeting.\"\n") };
        Assert.Equal("I think we should move the meeting.", await new TextCleaner(engine).CleanAsync(Raw));
        // The raw transcript goes unchanged as the last, user message.
        Assert.Equal(("user", Raw), engine.Messages![^1]);
    }

    [Fact]
    public async Task ShortTextComesBackWithoutACall()
    {
        var engine = new Engine();
        Assert.Equal("hello there", await new TextCleaner(engine).CleanAsync("hello there"));
        Assert.Equal(0, engine.Calls);
    }

    [Fact]
    public async Task BadOutputGivesTheRawText()
    {
        // Each reply must fall back to the raw text: an empty quoted result, one character past
        // twice the raw length plus 80, a throw, and a reply that only ends when the cleaner
        // cancels it.
        var replies = new Func<CancellationToken, Task<string>>[]
        {
            _ => Task.FromResult("\"\""),
            _ => Task.FromResult(new string('x', Raw.Length * 2 + 81)),
            _ => throw new InvalidOperationException("model crashed"),
            async ct => { await Task.Delay(Timeout.Infinite, ct); return "late"; },
        };
        foreach (var reply in replies)
            Assert.Equal(Raw, await new TextCleaner(new Engine { Reply = reply }).CleanAsync(Raw));
    }

    [Fact]
    public async Task ModeAndDictionaryReachThePrompt()
    {
        var engine = new Engine { Reply = _ => Task.FromResult("ok") };
        // The blank entry is dropped and the duplicate MNQ appears once. The expected list is
        // Jake, MNQ.
        await new TextCleaner(engine).CleanAsync(Raw, new[] { "MNQ", "", "Jake", "MNQ" }, TextCleaner.Mode.Concise);
        var system = engine.Messages![0];
        Assert.Equal("system", system.Role);
        Assert.Contains("CONCISE", system.Content);
        Assert.EndsWith("must be kept exactly as written: Jake, MNQ", system.Content);

        // Default mode with no dictionary adds neither section.
        await new TextCleaner(engine).CleanAsync(Raw);
        Assert.DoesNotContain("CONCISE", engine.Messages![0].Content);
        Assert.DoesNotContain("PERSONAL DICTIONARY", engine.Messages![0].Content);
    }

    [Fact]
    public async Task WarmUpReportsAFailureInsteadOfThrowing()
    {
        var engine = new Engine { Reply = _ => throw new FileNotFoundException("no model") };
        // Warm-up returns the exception instead of throwing, and null on success.
        Assert.IsType<FileNotFoundException>(await new TextCleaner(engine).WarmUpAsync());
        engine.Reply = _ => Task.FromResult("x");
        Assert.Null(await new TextCleaner(engine).WarmUpAsync());
    }
}
