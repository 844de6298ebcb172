/*
 * Checks that NumberNormaliser turns spelled-out Czech numbers into digits, using the table in the
 * test output directory. It also checks that English text passes through unchanged even when an
 * English table file exists. The BaseDirectory collection keeps these tests from running in
 * parallel with others that touch the same base directory.
 */
namespace SottoVox.Tests;

/// <summary>NumberNormaliser against the shipped data/numbers-cs.json in the output directory.</summary>
[Collection("BaseDirectory")]
public class NumberNormaliserTests
{
    [Fact]
    public void WholeTextNumberIsRewritten() =>
        Assert.Equal("19", NumberNormaliser.Apply("devatenáct", "cs"));

    /// <summary>
    /// Tens and unit written as one word make a single number, not two.
    /// </summary>
    [Fact]
    public void FusedTensAndUnitIsOneNumber() =>
        Assert.Equal("28", NumberNormaliser.Apply("dvacetosm", "cs"));

    [Fact]
    public void RunWithMultipliersIsRewrittenInsideASentence() =>
        // 2 × 1000 + 2 × 100 + 50; the run is not the whole text and no unit follows.
        Assert.Equal("bylo jich 2250", NumberNormaliser.Apply("bylo jich dva tisíce dvě stě padesát", "cs"));

    [Fact]
    public void CapitalisedFirstWordStillStartsTheRun() =>
        Assert.Equal("250 korun", NumberNormaliser.Apply("Dvě stě padesát korun", "cs"));

    [Fact]
    public void NumberBeforeUnitWordIsRewritten() =>
        Assert.Equal("13 milimetrů", NumberNormaliser.Apply("třináct milimetrů", "cs"));

    /// <summary>
    /// A one-word run that is not the whole text and has no unit word after it stays as words.
    /// </summary>
    [Fact]
    public void LoneNumberInASentenceIsLeftAlone() =>
        Assert.Equal("dvě v obchodě", NumberNormaliser.Apply("dvě v obchodě", "cs"));

    [Fact]
    public void PunctuationKeepsRunsApart() =>
        // Without the comma this would be one run, "250 metrů".
        Assert.Equal("200, 50 metrů", NumberNormaliser.Apply("dvě stě, padesát metrů", "cs"));

    [Fact]
    public void CzechTableIsShipped() => Assert.True(NumberNormaliser.HasLanguage("cs"));

    [Fact]
    public void EnglishIsNeverNormalisedEvenWithATable()
    {
        // A throwaway directory holds only an English table, and the extra argument points the
        // lookup there instead of at the output directory.
        var dir = Path.Combine(Path.GetTempPath(), "sottovox-numbers-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "numbers-en.json"), "{\"numbers\":{\"two\":2}}");
            // Even with its table present, English comes back untouched and HasLanguage reports no
            // English support.
            Assert.Equal("two", NumberNormaliser.Apply("two", "en", dir));
            Assert.False(NumberNormaliser.HasLanguage("en", dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
