/*
 * Tests the word comparison that matches a corrected text against what was delivered: TryLocate
 * returns the matching span of a longer text, taking the last of equal matches and refusing too
 * many edits, while Replacements pairs replaced word runs.
 */
namespace SottoVox.Tests;

public class WordDiffTests
{
    [Fact]
    public void TryLocateFindsTheEditedDeliveryAmidOtherTextWithItsChangedFirstWord()
    {
        Assert.True(WordDiff.TryLocate("Notes: John said use Kubernetes daily. Regards", "jon said use cooper netties daily", out string segment));
        Assert.Equal("John said use Kubernetes daily.", segment);
    }

    [Fact]
    public void TryLocateTakesTheLastOfEqualMatches()
    {
        Assert.True(WordDiff.TryLocate("Hi there. hi there!", "hi there", out string segment));
        Assert.Equal("hi there!", segment);
    }

    [Fact]
    public void TryLocateAllowsAtMostHalfTheWordsEdited()
    {
        // Two of four words differ here, exactly half, so the span is accepted; below, three of
        // four differ and it is refused.
        Assert.True(WordDiff.TryLocate("one two A B", "one two three four", out _));
        Assert.False(WordDiff.TryLocate("one A B C", "one two three four", out _));
    }

    [Fact]
    public void ReplacementsPairEachReplacedRunIgnoringCaseAndEdgePunctuation()
    {
        List<CorrectionPair> pairs = WordDiff.Replacements("so i use cooper netties, daily and weekly", "So I use Kubernetes daily, and monthly.");
        Assert.Equal(new[] { new CorrectionPair("cooper netties", "Kubernetes"), new CorrectionPair("weekly", "monthly") }, pairs);
    }

    [Fact]
    public void ReplacementsSkipAddedAndDroppedWords()
    {
        // Only "please" is dropped and "big" added, so no word is replaced and no pair is made.
        Assert.Empty(WordDiff.Replacements("please send the file now", "send the big file - now"));
    }
}
