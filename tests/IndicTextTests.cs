namespace SottoVox.Tests;

public class IndicScriptTests
{
    [Fact]
    public void SplitSentences_SplitsAfterDandaAndStopsFollowedBySpace()
    {
        var parts = IndicScript.SplitSentences("ಒಂದು।\n ಎರಡು.ಮೂರು?  ನಾಲ್ಕು!   ");
        Assert.Equal(new[] { "ಒಂದು।", "ಎರಡು.ಮೂರು?", "ನಾಲ್ಕು!" }, parts);
    }

    [Fact]
    public void SplitSentences_CutsLongSentenceAtCommaInSecondHalf()
    {
        // Limit 10: the comma at index 6 lies past half of 10; it is dropped with the space.
        Assert.Equal(new[] { "abcdef", "ghijkl" }, IndicScript.SplitSentences("abcdef, ghijkl", 10));
    }

    [Fact]
    public void SplitSentences_CommaInFirstHalfFallsBackToLastSpace()
    {
        // The comma at index 2 is under half the limit, so the last space before 10 (index 3) cuts.
        Assert.Equal(new[] { "ab,", "cdefgh ijk" }, IndicScript.SplitSentences("ab, cdefgh ijk", 10));
    }

    [Fact]
    public void SplitSentences_WithoutCommaOrSpaceCutsAtLimitInCodePoints()
    {
        // U+1D400 is two UTF-16 units but one code point, and a pair is never split.
        string a = "\U0001D400";
        var parts = IndicScript.SplitSentences(string.Concat(Enumerable.Repeat(a, 25)), 10);
        Assert.Equal(new[] { 10, 10, 5 }, parts.Select(p => p.Length / 2));
        Assert.All(parts, p => Assert.Equal(a, p.Substring(0, 2)));
    }

    [Fact]
    public void KannadaToDevanagari_ShiftsByBlockOffset_PassingOtherTextThrough()
    {
        Assert.Equal("कन्नड १२ ok.", IndicScript.KannadaToDevanagari("ಕನ್ನಡ ೧೨ ok."));
    }

    [Fact]
    public void KannadaToDevanagari_PairRulesReplaceTwoUnitsAsOne()
    {
        // OO + anusvara is OM, SA + nukta is JA + nukta; SA + anusvara is no pair, so each shifts.
        Assert.Equal("\u0950", IndicScript.KannadaToDevanagari("\u0C93\u0C82"));
        Assert.Equal("\u091C\u093C", IndicScript.KannadaToDevanagari("\u0CB8\u0CBC"));
        Assert.Equal("\u0938\u0902", IndicScript.KannadaToDevanagari("\u0CB8\u0C82"));
    }

    [Fact]
    public void KannadaToDevanagari_SingleExceptionsOverrideTheOffset()
    {
        // LLLA (U+0CDE) would shift to FA; NAKAARA POLLU becomes NA + virama; unassigned stays.
        Assert.Equal("\u0934", IndicScript.KannadaToDevanagari("\u0CDE"));
        Assert.Equal("\u0928\u094D", IndicScript.KannadaToDevanagari("\u0CDD"));
        Assert.Equal("\u0CDF", IndicScript.KannadaToDevanagari("\u0CDF"));
    }

    [Fact]
    public void Prepared_PrefixesSourceAndTargetTags()
    {
        Assert.Equal("kan_Knda eng_Latn कन", IndicScript.Prepared("ಕನ"));
    }
}

public class IndicBpeTokenizerTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Ids: <s> 0, <pad> 1, </s> 2, <unk> 3, ▁ 4, a 5, b 6, c 7, ab 8, bc 9, ▁ab 10, ▁c 11, 😀 12;
    // added "##" 30 and "###" 31 (not special). Merges: rank 0 b+c, rank 1 a+b.
    // The charsmap is a one-unit trie with no leaves, so normalisation changes nothing.
    const string Json = """
    {
      "added_tokens": [
        {"id": 0, "content": "<s>", "special": true}, {"id": 1, "content": "<pad>", "special": true},
        {"id": 2, "content": "</s>", "special": true}, {"id": 3, "content": "<unk>", "special": true},
        {"id": 30, "content": "##", "special": false}, {"id": 31, "content": "###", "special": false}
      ],
      "normalizer": {"type": "Sequence", "normalizers": [
        {"type": "Precompiled", "precompiled_charsmap": "BAAAAAAAAAA="}]},
      "pre_tokenizer": {"type": "Metaspace"},
      "model": {"type": "BPE",
        "vocab": {"<s>": 0, "<pad>": 1, "</s>": 2, "<unk>": 3, "▁": 4, "a": 5, "b": 6, "c": 7,
                  "ab": 8, "bc": 9, "▁ab": 10, "▁c": 11, "😀": 12},
        "merges": [["b", "c"], ["a", "b"]]}
    }
    """;

    IndicBpeTokenizer Load(string json)
    {
        string path = Path.Combine(_dir, "tokenizer.json");
        File.WriteAllText(path, json);
        return IndicBpeTokenizer.Load(path);
    }

    [Fact]
    public void Encode_AppliesMergesByRankNotPosition_AndAppendsEos()
    {
        // a+b comes first in the word but b+c has the lower rank: "▁abc" is ▁ a bc, not ▁ ab c.
        Assert.Equal(new[] { 4, 5, 9, 2 }, Load(Json).Encode("abc"));
    }

    [Fact]
    public void Encode_KeepsACharacterOutsideTheBmpWhole()
    {
        // The emoji is two UTF-16 units but one vocabulary symbol.
        Assert.Equal(new[] { 4, 5, 12, 2 }, Load(Json).Encode("a😀"));
    }

    [Fact]
    public void Encode_MatchesAddedTokensLongestFirst_BeforeNormalising()
    {
        // "###" wins over "##"; the text either side is encoded as its own Metaspace word.
        Assert.Equal(new[] { 4, 5, 31, 4, 6, 2 }, Load(Json).Encode("a###b"));
    }

    [Fact]
    public void Decode_DropsSpecialsAndUnknownIds_MarkersBecomeSpacesAfterFirstPiece()
    {
        Assert.Equal("ab## c", Load(Json).Decode(new[] { 0, 10, 30, 999, 11, 2 }));
    }

    [Fact]
    public void Load_RefusesMissingFile()
    {
        Assert.Throws<FileNotFoundException>(() => IndicBpeTokenizer.Load(Path.Combine(_dir, "none.json")));
    }

    [Theory]
    [InlineData("\"BPE\"", "\"Unigram\"", "not a BPE tokenizer")]
    [InlineData("\"content\": \"</s>\"", "\"content\": \"</x>\"", "no '</s>' added token")]
    [InlineData("\"Sequence\"", "\"NFKC\"", "not a Sequence")]
    [InlineData("BAAAAAAAAAA=", "CAAAAAAAAAA=", "charsmap trie size 8")]
    [InlineData("\"Metaspace\"", "\"Whitespace\"", "not Metaspace")]
    public void Load_RefusesWhatItCannotHonour(string from, string to, string message)
    {
        var ex = Assert.Throws<InvalidDataException>(() => Load(Json.Replace(from, to)));
        Assert.Contains(message, ex.Message);
    }
}
