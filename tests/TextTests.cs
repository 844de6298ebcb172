/*
 * Unit tests for the text-handling pieces. Polish cleans a raw transcript of markers, fillers,
 * repeats, word errors, spacing and capitals. DictationSession gathers clauses with an idle clock,
 * and DeliveryRecord keeps a capped tail of delivered text. DictationCorpus saves clips with a
 * JSON-lines index on a background worker, so its tests poll the index after Enqueue returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SottoVox.Tests;

public class PolishTests
{
    [Fact]
    public void Apply_RemovesMarkersCaseInsensitively_AndMarkerAloneGivesEmpty()
    {
        // Markers in round or square brackets go in any case, and a marker wedged between two
        // words leaves one space.
        Assert.Equal("Hello world", Polish.Apply("(Silence) hello[noise]world [BLANK_AUDIO]"));
        Assert.Equal("", Polish.Apply("[BLANK_AUDIO]"));
    }

    [Fact]
    public void Apply_NullIsEmpty_WhitespaceReturnedAsIs()
    {
        Assert.Equal("", Polish.Apply(null!));
        // Null gives an empty string, but whitespace-only input comes back unchanged rather than
        // trimmed.
        Assert.Equal("  ", Polish.Apply("  "));
    }

    [Fact]
    public void Apply_DropsWholeTokenFillers_MovingTheirPunctuationBack()
    {
        // um and uh go only as whole tokens, so "umbrella" stays, and each filler's trailing
        // punctuation moves onto the word before it.
        Assert.Equal("Test, again?! However umbrella", Polish.Apply("test um, again uh?! however umbrella"));
        // The previous word already ends with the comma, so it is not doubled.
        Assert.Equal("Test, again", Polish.Apply("test, um, again"));
    }

    [Fact]
    public void Apply_KeepsUtteranceThatIsOnlyFiller()
    {
        // When every token is a filler nothing is removed, so this step never empties an
        // utterance.
        Assert.Equal("Um uh", Polish.Apply("um uh"));
        Assert.Equal("Um.", Polish.Apply("Um."));
    }

    [Fact]
    public void Apply_CollapsesRepeatsIgnoringEdgePunctuation_KeepingTheFirst()
    {
        // Repeats match regardless of case and edge punctuation. The first copy is kept with its
        // own punctuation, so "cat," survives and the bare "cat" goes.
        Assert.Equal("The cat, sat", Polish.Apply("the the THE cat, cat sat"));
    }

    [Fact]
    public void Apply_KeepsRepeatsWhenCollapseIsOff()
    {
        Assert.Equal("The the cat", Polish.Apply("the the cat", collapseDuplicates: false));
    }

    [Fact]
    public void Apply_PhraseFixAppliesInsideSentence_CarryingFinalTerminator()
    {
        // "goo." matches "goo" by its bare form; the match ends the utterance, so "!" carries over.
        Assert.Equal("It is getting too empty!", Polish.Apply("it is getting goo. Empty!"));
        // Mid-utterance too, so the next sentence still starts with a capital.
        Assert.Equal("Getting too empty. So it goes", Polish.Apply("getting goo empty. so it goes"));
    }

    [Fact]
    public void Apply_WholeUtteranceFixFiresOnlyOnTheWholeUtterance()
    {
        // This fix fires only when the phrase is the whole utterance: a leading "so" stops it, and
        // wordFixes false turns it off.
        Assert.Equal("Good going?", Polish.Apply("did going in?"));
        Assert.Equal("So did going in?", Polish.Apply("so did going in?"));
        Assert.Equal("Did going in?", Polish.Apply("did going in?", wordFixes: false));
    }

    [Fact]
    public void Apply_TidiesSpaceBeforePunctuation_AndCapitalisesSentenceStarts()
    {
        // A quote or digit right after a terminator cancels that sentence's capital.
        Assert.Equal("Hello, world! Is it? Yes; ok: \"quoted\" start. 3 apples",
            Polish.Apply("hello , world ! is it ? yes ; ok : \"quoted\" start. 3 apples"));
    }
}

public class DictationSessionTests
{
    [Fact]
    public void Add_TrimsAndJoinsClauses_RefusingEmptyOnes()
    {
        var session = new DictationSession();
        // Add trims before storing and returns false for whitespace or null, which are not counted
        // as clauses. Text joins the kept clauses with single spaces.
        Assert.True(session.Add("  first "));
        Assert.False(session.Add("   "));
        Assert.False(session.Add(null!));
        Assert.True(session.Add("second"));
        Assert.Equal("first second", session.Text);
        Assert.Equal(2, session.Clauses);
    }

    [Fact]
    public void IdleFor_OnlyAfterSomethingLanded_AndResetForgetsEverything()
    {
        var session = new DictationSession();
        // Nothing has landed yet, so there is no idle clock and even a zero span reports false.
        Assert.False(session.IdleFor(TimeSpan.Zero));
        session.Add("x");
        Assert.False(session.IdleFor(TimeSpan.FromHours(1)));
        // Sleeping 30 ms makes sure the elapsed time is past the 1 ms span.
        Thread.Sleep(30);
        Assert.True(session.IdleFor(TimeSpan.FromMilliseconds(1)));
        session.Reset();
        Assert.True(session.IsEmpty);
        Assert.Equal("", session.Text);
        Assert.False(session.IdleFor(TimeSpan.Zero));
    }

    [Fact]
    public void Join_UsesTheSameTrimAndSkipRules()
    {
        // Blank and null entries are skipped as in Add, and a null list gives an empty string.
        Assert.Equal("a b", DictationSession.Join(new[] { "a ", "", " b", null! }));
        Assert.Equal("", DictationSession.Join(null!));
    }
}

public class DeliveryRecordTests
{
    [Fact]
    public void Append_KeepsRollingTailOfMaxChars()
    {
        var record = new DeliveryRecord();
        // The first piece is 99,990 chars, under the cap. Adding 16 makes 100,006, so 6 chars
        // leave the front: the "X" and five "a", which leaves 99,984 "a".
        record.Append("X" + new string('a', 99_989));
        record.Append("0123456789ABCDEF");
        // 99,990 + 16 exceeds 100,000: the front is cut so exactly MaxChars remain.
        Assert.Equal(new string('a', 99_984) + "0123456789ABCDEF", record.Text);
        // Pieces counts both appends even though the first was trimmed.
        Assert.Equal(2, record.Pieces);
    }

    [Fact]
    public void Append_IgnoresEmptyPieces()
    {
        var record = new DeliveryRecord();
        record.Append("");
        record.Append(null!);
        // Empty and null pieces are not counted at all.
        Assert.Equal(0, record.Pieces);
        Assert.Equal("", record.Text);
    }
}

[Collection("BaseDirectory")] // the corpus logs to SottoVox.log
public class DictationCorpusTests : IDisposable
{
    readonly BaseDirSnapshot _log = new("SottoVox.log");
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        _log.Dispose();
    }

    string Index => Path.Combine(_dir, "index.jsonl");

    // Polled with write sharing: under Mono a plain read would make the worker's append fail.
    string[] IndexLines()
    {
        using var reader = new StreamReader(new FileStream(Index, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    static void WaitFor(Func<bool> done)
    {
        // An IOException while the worker holds the file counts as not done yet, and SpinUntil
        // gives up after 10 seconds.
        bool Safe() { try { return done(); } catch (IOException) { return false; } }
        Assert.True(SpinWait.SpinUntil(Safe, TimeSpan.FromSeconds(10)), "the corpus worker did not finish");
    }

    [Fact]
    public void Enqueue_SavesClipWithIndexLine_DroppingEmptyAudioOrText()
    {
        var wav = new byte[] { 1, 2, 3, 4 };
        // The unreadable line is gone only once the index has been rebuilt, the worker's last step.
        File.WriteAllText(Index, "not json" + Environment.NewLine);
        // Empty audio and whitespace-only text are dropped, so only the third call yields a clip.
        DictationCorpus.Enqueue(_dir, 100, Array.Empty<byte>(), "text", "en");
        DictationCorpus.Enqueue(_dir, 100, wav, "  ", "en");
        DictationCorpus.Enqueue(_dir, 100, wav, "hello", "kn");
        // The list pattern waits for exactly one line that is no longer the unreadable one.
        WaitFor(() => IndexLines() is [var only] && only != "not json");

        var clip = Assert.Single(Directory.GetFiles(_dir, "*.wav"));
        Assert.Matches(new Regex(@"^\d{8}-\d{6}-\d{3}-\d{3,}\.wav$"), Path.GetFileName(clip));
        Assert.Equal(wav, File.ReadAllBytes(clip));
        var line = JsonDocument.Parse(File.ReadAllLines(Index)[0]).RootElement;
        Assert.Equal(Path.GetFileName(clip), line.GetProperty("file").GetString());
        Assert.Equal("hello", line.GetProperty("text").GetString());
        Assert.Equal("kn", line.GetProperty("language").GetString());
        // bytes is the clip's length, here the 4 bytes given.
        Assert.Equal(4, line.GetProperty("bytes").GetInt32());
    }

    [Fact]
    public void Enqueue_PrunesOldestClipsUnderCap_AndRebuildsIndexToSurvivors()
    {
        string Make(string name, int bytes, double hoursAgo)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
            return path;
        }
        // Two 600 KB clips make 1,228,800 bytes, and old2 is the older one. Removing old2 alone
        // leaves 614,500 bytes with the new clip, under the 1 MB cap, so old1 survives.
        string old1 = Make("old1.wav", 600 * 1024, 1), old2 = Make("old2.wav", 600 * 1024, 2);
        // A leftover .wav.tmp file is removed by the worker as well.
        string staleTmp = Make("stale.wav.tmp", 10, 3);
        string keptLine = "{\"file\":\"old1.wav\"}";
        // The rebuilt index keeps only lines for surviving clips. old1's line stays first; old2's
        // line, the unreadable line and the entry for a missing file go; the new clip's line is
        // appended.
        File.WriteAllLines(Index, new[] { keptLine, "{\"file\":\"old2.wav\"}", "not json", "{\"file\":\"gone.wav\"}" });

        // 1.2 MB + the new clip is over the 1 MB cap; deleting the oldest brings it under.
        DictationCorpus.Enqueue(_dir, 1, new byte[100], "hi", "en");
        WaitFor(() => !File.Exists(old2) && IndexLines().Length == 2);

        Assert.True(File.Exists(old1));
        Assert.Equal(2, Directory.GetFiles(_dir, "*.wav").Length);
        Assert.False(File.Exists(staleTmp));
        var lines = File.ReadAllLines(Index);
        Assert.Equal(keptLine, lines[0]);
        Assert.Contains("\"text\":\"hi\"", lines[1]);
    }

    [Fact]
    public void DeleteAll_RemovesClipsAndIndexFiles_ReportingCountAndBytes()
    {
        foreach (var (name, size) in new[] { ("a.wav", 10), ("b.wav", 20), ("index.jsonl", 5), ("index.jsonl.tmp", 3), ("x.wav.tmp", 7), ("notes.txt", 4) })
            File.WriteAllBytes(Path.Combine(_dir, name), new byte[size]);

        // Four files count: the two clips and both index files, 10+20+5+3 = 38 bytes. The clip's
        // temp file and unrelated files stay.
        Assert.Equal((4, 38L), DictationCorpus.DeleteAll(_dir));
        Assert.Equal(new[] { "notes.txt", "x.wav.tmp" }, Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n));
        // A missing directory gives zero counts rather than an error.
        Assert.Equal((0, 0L), DictationCorpus.DeleteAll(Path.Combine(_dir, "missing")));
    }
}
