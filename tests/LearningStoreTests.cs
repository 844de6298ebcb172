/*
 * Tests LearningStore.Teach, which logs correction pairs to learning.txt and adds a term to
 * vocabulary.txt when the same pair is taught a second time, provided the prompt's character
 * budget has room. Each test gets a fresh temp folder and a fixed UTC time, so the logged line can
 * be compared exactly.
 */
namespace SottoVox.Tests;

public sealed class LearningStoreTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant makes the timestamp in the log line predictable.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _vocabulary;
    private readonly string _learning;

    public LearningStoreTests()
    {
        Directory.CreateDirectory(_dir);
        _vocabulary = Path.Combine(_dir, "vocabulary.txt");
        _learning = Path.Combine(_dir, "learning.txt");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TheSecondTeachingPromotesTheTermIgnoringCaseEvenInANewStore()
    {
        File.WriteAllText(_vocabulary, "# mine\nGitHub");
        // Each teaching uses a new store, so the second one can only know about the first through
        // learning.txt.
        Assert.Equal("noted", new LearningStore(_vocabulary, _learning).Teach(new CorrectionPair("cooper netties", "Kubernetes"), Now).Kind);
        TeachResult second = new LearningStore(_vocabulary, _learning).Teach(new CorrectionPair("Cooper Netties", "kubernetes"), Now);
        // Each term costs its length + 2: GitHub 8, then kubernetes 12.
        Assert.Equal(new TeachResult("learned", second.Pair, true, 8, 20, null), second);
        // The comment line is kept, and the term is written with the second teaching's spelling.
        Assert.Equal(new[] { "# mine", "GitHub", "kubernetes" }, File.ReadAllLines(_vocabulary));
        // The log line is tab-separated: timestamp, heard text, corrected text, and it keeps the
        // first pair as taught.
        Assert.Equal("2026-12-13T09:00:00Z\tcooper netties\tKubernetes", File.ReadAllLines(_learning)[0]);
    }

    [Fact]
    public void ATermAlreadyInTheVocabularyIsNotNoted()
    {
        File.WriteAllText(_vocabulary, "Kubernetes\n");
        TeachResult result = new LearningStore(_vocabulary, _learning).Teach(new CorrectionPair("cooper", "kubernetes"), Now);
        // The match ignores case; nothing is added, so the budget stays at 10 + 2 = 12.
        Assert.Equal(("present", 12, 12), (result.Kind, result.PromptCharsBefore, result.PromptCharsAfter));
        // A term already present is not even logged.
        Assert.False(File.Exists(_learning));
    }

    [Fact]
    public void ATermThePromptCannotFeedIsNotedOnly()
    {
        // Four 48-char terms cost 200 of the prompt's 220 chars; an 18-char term costs the last 20.
        File.WriteAllLines(_vocabulary, Enumerable.Range(0, 4).Select(i => new string((char)('a' + i), 48)));
        var store = new LearningStore(_vocabulary, _learning);
        store.Teach(new CorrectionPair("cooper", "Kubernetes cluster"), Now);
        // 18 + 2 = 20 fills the 220 characters exactly, so the second teaching is learned.
        Assert.Equal("learned", store.Teach(new CorrectionPair("cooper", "Kubernetes cluster"), Now).Kind);
        store.Teach(new CorrectionPair("hell", "Helm"), Now);
        // Helm would cost 6 more characters than are left, so it is refused for lack of room.
        Assert.Equal("no-room", store.Teach(new CorrectionPair("hell", "Helm"), Now).Kind);
        // Four filler lines plus the one learned term.
        Assert.Equal(5, File.ReadAllLines(_vocabulary).Length);
    }

    [Fact]
    public void APairThatTeachesNothingIsRejectedWithoutWriting()
    {
        var store = new LearningStore(_vocabulary, _learning);
        Assert.Equal("rejected", store.Teach(new CorrectionPair("", "Helm"), Now).Kind);
        // The corrected text differs from the heard text only by case and a trailing space.
        Assert.Equal("rejected", store.Teach(new CorrectionPair("helm", "Helm "), Now).Kind);
        // Rejected pairs create no files at all.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    [Fact]
    public void AFailedWriteGivesAReasonWithoutAFullStop()
    {
        // The learning path is the folder itself, so the write fails.
        TeachResult result = new LearningStore(_vocabulary, _dir).Teach(new CorrectionPair("cooper", "Kubernetes"), Now);
        Assert.Equal("failed", result.Kind);
        // The reason must be present and must not end with a full stop.
        Assert.False(string.IsNullOrEmpty(result.Reason) || result.Reason!.EndsWith("."));
    }
}
