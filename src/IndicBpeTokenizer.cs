using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace SottoVox;

/// <summary>
/// A BPE tokenizer that reads a Hugging Face <c>tokenizer.json</c>: the
/// Precompiled (NFKC) normalizer, the Metaspace pre-tokenizer, the merges,
/// and an end-of-sequence token appended to every encoding.
///
/// <para>The NFKC stage is done with the model's own
/// <c>precompiled_charsmap</c>, a double-array trie walked one byte at a
/// time from each byte sequence to its replacement string: walk, keep the
/// longest match, and where nothing matches pass the character through.</para>
/// </summary>
public sealed class IndicBpeTokenizer
{
    /// <summary>The Metaspace word marker, U+2581.</summary>
    public const string Marker = "▁";

    private readonly IReadOnlyDictionary<string, int> _vocab;
    private readonly IReadOnlyDictionary<long, int> _ranks;
    private readonly IReadOnlyDictionary<int, string> _idToToken;
    private readonly Dictionary<int, string> _replacements;

    /// <summary>
    /// Kept in the same longest-first order as the sorted list, so TryAdded can return the first
    /// hit.
    /// </summary>
    private readonly string[] _addedContents;            // longest first
    private readonly IReadOnlyDictionary<string, int> _addedIds;
    private readonly HashSet<int> _specialIds;

    // The Precompiled trie: a double-array trie walked one byte at a time,
    // followed by the pool of replacement strings.
    private readonly uint[] _units;                      // the BASE array
    /// <summary>
    /// Replacement offsets index into this pool from its start, which is the byte just after the
    /// unit array.
    /// </summary>
    private readonly byte[] _stringPool;                 // the NUL-terminated string pool
    private readonly bool _stripRight;                   // the "Strip" after it
    private readonly bool _collapseSpaces;               // the " {2,}" -> "▁" Replace
    private readonly int _eosId;

    private IndicBpeTokenizer(
        IReadOnlyDictionary<string, int> vocab,
        IReadOnlyDictionary<long, int> ranks,
        IReadOnlyDictionary<int, string> idToToken,
        Dictionary<int, string> replacements,
        (string, int)[] added,
        IReadOnlyDictionary<string, int> addedIds,
        HashSet<int> specialIds,
        byte[] charsmap,
        bool stripRight,
        bool collapseSpaces,
        int eosId)
    {
        _vocab = vocab;
        _ranks = ranks;
        _idToToken = idToToken;
        _replacements = replacements;
        _addedContents = added.Select(a => a.Item1).ToArray();
        _addedIds = addedIds;
        _specialIds = specialIds;
        _eosId = eosId;

        // Charsmap layout: a 4-byte little-endian byte count N, then N bytes of uint units, then
        // the string pool. Load has already checked that N > 0, N % 4 == 0 and 4 + N <= length.
        int unitBytes = BinaryPrimitives.ReadInt32LittleEndian(charsmap);
        // N is a byte count, so N = 1024 gives 256 units.
        _units = new uint[unitBytes / sizeof(uint)];
        Buffer.BlockCopy(charsmap, sizeof(int), _units, 0, unitBytes);
        _stringPool = new byte[charsmap.Length - sizeof(int) - unitBytes];
        Buffer.BlockCopy(charsmap, sizeof(int) + unitBytes, _stringPool, 0, _stringPool.Length);
        _stripRight = stripRight;
        _collapseSpaces = collapseSpaces;
    }

    /// <summary>Vocabulary size.</summary>
    public int VocabSize { get => _vocab.Count; }

    public static IndicBpeTokenizer Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"tokenizer file not found: {path}", path);

        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        JsonElement root = doc.RootElement;

        if (!root.TryGetProperty("model", out JsonElement model)
            || !model.TryGetProperty("type", out JsonElement type) || type.GetString() != "BPE")
        {
            throw new InvalidDataException(
                $"{path}: the model is not a BPE tokenizer; this class reads only BPE");
        }

        // Ordinal, stated explicitly: token text is compared as it stands.
        var vocab = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (JsonProperty entry in model.GetProperty("vocab").EnumerateObject())
        {
            if (!entry.Value.TryGetInt32(out int id))
            {
                throw new InvalidDataException(
                    $"{path}: vocab entry '{entry.Name}' is not an integer id");
            }
            vocab[entry.Name] = id;
        }

        // Merges arrive in priority order and the RANK is the original index
        // in the file, counted even for merges that are skipped.
        var ranks = new Dictionary<long, int>();
        int rank = 0;
        foreach (JsonElement merge in model.GetProperty("merges").EnumerateArray())
        {
            if (merge.GetArrayLength() != 2)
                throw new InvalidDataException($"{path}: merge {rank} is not a pair");

            string left = merge[0].GetString() ?? string.Empty;
            string right = merge[1].GetString() ?? string.Empty;
            // A merge whose halves are not both in the vocabulary can never apply, because Merge
            // looks pairs up by id.
            if (vocab.TryGetValue(left, out int l) && vocab.TryGetValue(right, out int r))
                ranks[Key(l, r)] = rank;
            rank++;
        }

        // If two texts share an id, the one enumerated last wins for decoding.
        var idToToken = new Dictionary<int, string>();
        foreach (KeyValuePair<string, int> entry in vocab)
            idToToken[entry.Value] = entry.Key;

        var added = new List<(string, int)>();
        var addedIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var specialIds = new HashSet<int>();
        foreach (JsonElement entry in root.GetProperty("added_tokens").EnumerateArray())
        {
            string? content = entry.GetProperty("content").GetString();
            // Empty added tokens are skipped. An empty match would make zero progress in Encode
            // and loop forever.
            if (string.IsNullOrEmpty(content)) continue;
            int id = entry.GetProperty("id").GetInt32();
            added.Add((content, id));
            addedIds[content] = id;
            // An added token's id maps back to its own text.
            idToToken[id] = content;
            if (entry.GetProperty("special").GetBoolean())
                specialIds.Add(id);
        }
        // Longest first, so a longer added token is matched before a shorter
        // one inside it.
        added.Sort((x, y) => y.Item1.Length.CompareTo(x.Item1.Length));


        // Encode appends this id to every result, so a file without '</s>' is rejected at load
        // time.
        if (!addedIds.TryGetValue("</s>", out int eosId))
        {
            throw new InvalidDataException(
                $"{path}: no '</s>' added token, so the post-processor cannot be honoured");
        }

        // The normalizer.
        JsonElement normalizer = root.GetProperty("normalizer");
        if (normalizer.GetProperty("type").GetString() != "Sequence")
        {
            throw new InvalidDataException(
                $"{path}: the normalizer is not a Sequence; this class was proved on one");
        }

        string? charsmapBase64 = null;
        bool stripRight = false;
        bool collapseSpaces = false;
        // Stage types not listed here are ignored. Only these three stages are applied, and in the
        // order Normalize applies them.
        foreach (JsonElement stage in normalizer.GetProperty("normalizers").EnumerateArray())
        {
            switch (stage.GetProperty("type").GetString())
            {
                case "Precompiled":
                    charsmapBase64 = stage.GetProperty("precompiled_charsmap").GetString();
                    break;

                case "Strip":
                    // Only the right-hand strip is implemented.
                    stripRight = stage.GetProperty("strip_right").GetBoolean();
                    break;

                case "Replace":
                    // Runs of two or more spaces become the Metaspace marker.
                    string? pattern = stage.GetProperty("pattern").GetProperty("Regex").GetString();
                    if (pattern != " {2,}")
                    {
                        throw new InvalidDataException(
                            $"{path}: unexpected normalizer pattern '{pattern}'");
                    }
                    collapseSpaces = true;
                    break;
            }
        }

        if (string.IsNullOrEmpty(charsmapBase64))
        {
            throw new InvalidDataException(
                $"{path}: no precompiled_charsmap; the NFKC stage cannot be reproduced");
        }

        byte[] charsmap = Convert.FromBase64String(charsmapBase64);
        // Eight bytes is the smallest size that holds the 4-byte size plus one unit.
        if (charsmap.Length < 8)
            throw new InvalidDataException($"{path}: the charsmap is {charsmap.Length} bytes; that cannot be a trie");

        // These are the same first 4 bytes the constructor reads. Validating them here keeps the
        // constructor from copying past the array.
        int unitBytes = (int)BinaryPrimitives.ReadUInt32LittleEndian(charsmap);
        if (unitBytes <= 0 || unitBytes % 4 != 0 || 4 + unitBytes > charsmap.Length)
        {
            throw new InvalidDataException(
                $"{path}: charsmap trie size {unitBytes} does not fit {charsmap.Length} bytes");
        }

        // The pre-tokenizer must be Metaspace.
        JsonElement preTokenizer = root.GetProperty("pre_tokenizer");
        if (preTokenizer.GetProperty("type").GetString() != "Metaspace")
        {
            throw new InvalidDataException($"{path}: the pre-tokenizer is not Metaspace");
        }

        return new IndicBpeTokenizer(
            vocab, ranks, idToToken, new Dictionary<int, string>(),
            added.ToArray(), addedIds, specialIds,
            charsmap, stripRight, collapseSpaces, eosId);
    }

    /// <summary>Encode text to ids, ending with the end-of-sequence id.</summary>
    public int[] Encode(string text)
    {
        var ids = new List<int>(text.Length + 8);
        int i = 0;
        while (i < text.Length)
        {
            // Added tokens are matched against the raw input, before normalization could change
            // their text.
            if (TryAdded(text, i, out int addedId, out int addedLength))
            {
                ids.Add(addedId);
                i += addedLength;
                continue;
            }

            // Added tokens are split out BEFORE normalization, so the text
            // between them is normalized as its own sequence.
            int end = i + 1;
            while (end < text.Length && !TryAdded(text, end, out _, out _)) end++;

            EncodeSegment(text.Substring(i, end - i), ids);
            i = end;
        }
        // '</s>' is appended even for empty input, so the result always has at least one id.
        ids.Add(_eosId);
        return ids.ToArray();
    }

    /// <summary>Reassemble the text the Metaspace decoder produces.</summary>
    public string Decode(IReadOnlyList<int> ids)
    {
        var sb = new StringBuilder(ids.Count * 4);
        bool first = true;
        for (int i = 0; i < ids.Count; i++)
        {
            int id = ids[i];
            // Special tokens and ids with no known text are dropped without a trace.
            if (_specialIds.Contains(id) || !_idToToken.TryGetValue(id, out string? piece))
                continue;

            foreach (char c in piece)
            {
                if (c == Marker[0])
                {
                    // A marker becomes a space, except in the first emitted piece. That is how the
                    // leading marker added by Metaspace disappears.
                    if (!first) sb.Append(' ');
                }
                else
                {
                    sb.Append(c);
                }
            }
            first = false;
        }
        return sb.ToString();
    }

    public string Describe()
    {
        return $"vocab {_vocab.Count}, merges {_ranks.Count}, added {_addedContents.Length}";
    }

    // ------------------------------------------------------------------
    // Normalize, Metaspace, then BPE.

    private void EncodeSegment(string segment, List<int> ids)
    {
        string normalized = Normalize(segment);
        // A segment that normalizes to nothing, such as spaces removed by the right strip, adds no
        // ids at all.
        if (normalized.Length == 0)
            return;

        foreach (string word in Metaspace(normalized))
            Merge(word, ids);
    }

    /// <summary>The added token at a position, longest match first (list is sorted).</summary>
    private bool TryAdded(string text, int at, out int id, out int length)
    {
        foreach (string content in _addedContents)
        {
            // The bounds check comes first, so CompareOrdinal never reads past the end of the
            // text.
            if (at + content.Length <= text.Length
                && string.CompareOrdinal(text, at, content, 0, content.Length) == 0)
            {
                id = _addedIds[content];
                length = content.Length;
                return true;
            }
        }

        id = 0;
        length = 0;
        return false;
    }

    /// <summary>
    /// The model's whole normalizer, in file order: Precompiled (NFKC)
    /// then Strip (right only) then the Replace that turns runs of two or
    /// more spaces into Metaspace markers.
    /// </summary>
    private string Normalize(string text)
    {
        // The order must match the file: Precompiled, then Strip, then Replace. Stripping before
        // NFKC would miss spaces that NFKC produces.
        string normalized = Precompiled(text);

        if (_stripRight)
            normalized = normalized.TrimEnd();

        if (_collapseSpaces)
        {
            var sb = new StringBuilder(normalized.Length);
            int i = 0;
            while (i < normalized.Length)
            {
                if (normalized[i] != ' ')
                {
                    sb.Append(normalized[i]);
                    i++;
                    continue;
                }

                int run = 0;
                // The run loop consumes every space in the run, so "a   b" becomes "a▁b" and "a b"
                // stays unchanged.
                while (i < normalized.Length && normalized[i] == ' ') { run++; i++; }
                // One space stays; two or more become the marker (Replace).
                if (run >= 2) sb.Append(Marker);
                else sb.Append(' ');
            }
            normalized = sb.ToString();
        }

        return normalized;
    }

    /// <summary>
    /// Longest-match NFKC via the model's own charsmap trie, walked as a
    /// double-array trie - one table lookup per byte. Unit layout: bits 0-7
    /// the edge label, bit 8 has-leaf, bit 9 scales the offset by 256, bits
    /// 10 and up the offset. Children sit at BASE ^ offset ^ label; a unit is
    /// an edge only if its label matches the byte just consumed. Where no
    /// edge matches, the character passes through unchanged.
    /// </summary>
    private string Precompiled(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        var sb = new StringBuilder(data.Length);

        int i = 0;
        while (i < data.Length)
        {
            // This is a longest match at byte level. A multi-byte replacement wins over a shorter
            // one at the same start.
            int matched = LongestMatch(data, i, out int value);
            if (matched > 0)
            {
                sb.Append(Replacement(value));
                i += matched;
            }
            else
            {
                // Pass the whole character through, not one byte of it.
                int length = Utf8Length(data[i]);
                sb.Append(Encoding.UTF8.GetString(data, i, length));
                i += length;
            }
        }

        return sb.ToString();
    }

    /// <summary>The longest prefix of <paramref name="data"/> at <paramref name="start"/> with a leaf; 0 if none.</summary>
    private int LongestMatch(byte[] data, int start, out int value)
    {
        value = 0;
        int matched = 0;
        int b = 0;

        // The walk starts from the root unit's offset, and b becomes the base for the children of
        // the first byte.
        uint unit = _units[b];                                   // root
        b ^= Offset(unit);

        for (int i = start; i < data.Length; i++)
        {
            b ^= data[i];
            // An index outside the unit array means there is no edge. The unsigned compare catches
            // negative values too.
            if ((uint)b >= (uint)_units.Length) break;
            unit = _units[b];
            // The mask keeps bit 31 and the label. A unit with bit 31 set is a leaf, not an edge,
            // so it never equals a byte value.
            if ((unit & ((1U << 31) | 0xFFU)) != data[i]) break;

            b ^= Offset(unit);

            // A leaf is recorded but the walk goes on, so a longer match found later replaces it.
            if ((unit >> 8 & 1U) != 0 && (uint)b < (uint)_units.Length)
            {
                matched = i - start + 1;
                // The leaf value is an offset into the string pool, with bit 31 cleared.
                value = (int)(_units[b] & 0x7FFFFFFF);
            }
        }

        return matched;
    }

    private static int Offset(uint unit)
    {
        // Bit 9 set gives a shift of 512 >> 6 = 8, so the offset is multiplied by 256. For
        // example, the upper bits equal to 3 give 768.
        return (int)(unit >> 10 << (int)((unit & (1U << 9)) >> 6));
    }

    /// <summary>
    /// A leaf's replacement string, taken out of the pool on first use and
    /// cached.
    /// </summary>
    private string Replacement(int value)
    {
        // Cached by pool offset. Each leaf's string is decoded from UTF-8 only once.
        if (_replacements.TryGetValue(value, out string? cached))
            return cached;

        int end = value;
        while (end < _stringPool.Length && _stringPool[end] != 0) end++;
        string text = Encoding.UTF8.GetString(_stringPool, value, end - value);
        _replacements[value] = text;
        return text;
    }

    private static int Utf8Length(byte lead)
    {
        // The leading byte's top bits count the continuation bytes.
        if (lead < 0xC0) return 1;          // continuation or invalid: take one byte
        // The lead byte sets the length: 110xxxxx means 2 bytes, 1110xxxx means 3, and 11110xxx
        // means 4.
        if (lead < 0xE0) return 2;
        if (lead < 0xF0) return 3;
        return 4;
    }

    private List<string> Metaspace(string text)
    {
        // The marker is prepended once unless the text already starts with
        // a space or a marker; every space becomes a marker, and each word
        // starts at a marker.
        if (!text.StartsWith(' ') && !text.StartsWith(Marker, StringComparison.Ordinal))
            text = " " + text;

        text = text.Replace(" ", Marker, StringComparison.Ordinal);

        var words = new List<string>();
        int start = 0;
        // This starts at 1 so that the leading marker begins the first word instead of producing
        // an empty one.
        for (int i = 1; i < text.Length; i++)
        {
            if (text[i] == Marker[0])
            {
                words.Add(text.Substring(start, i - start));
                start = i;
            }
        }
        if (start < text.Length)
            words.Add(text.Substring(start));

        return words;
    }

    /// <summary>
    /// The BPE merge loop: start from single characters, and repeatedly join
    /// the adjacent pair with the lowest merge RANK until no pair is ranked.
    /// </summary>
    private void Merge(string word, List<int> ids)
    {
        // The word is split into characters, one starting symbol each; a surrogate pair is one
        // character.
        var chars = new List<string>(word.Length);
        for (int at = 0; at < word.Length; at += chars[^1].Length)
            chars.Add(char.IsSurrogatePair(word, at) ? word.Substring(at, 2) : word[at].ToString());
        int length = chars.Count;
        if (length == 0) return;

        // Symbols hold the current merged pieces; merged pairs shift left.
        var symbols = new string?[length];
        var tokenIds = new int?[length];
        for (int i = 0; i < length; i++)
        {
            symbols[i] = chars[i];
            // A char missing from the vocabulary has a null id, so it can never take part in a
            // merge.
            tokenIds[i] = _vocab.TryGetValue(symbols[i]!, out int id) ? id : (int?)null;
        }

        int count = length;
        while (count > 1)
        {
            int bestRank = int.MaxValue;
            int bestAt = -1;

            for (int i = 0; i < count - 1; i++)
            {
                if (tokenIds[i] is not int left || tokenIds[i + 1] is not int right)
                    continue;
                // The strict < keeps the leftmost pair when two pairs have the same rank.
                if (_ranks.TryGetValue(Key(left, right), out int rank) && rank < bestRank)
                {
                    bestRank = rank;
                    bestAt = i;
                }
            }

            if (bestAt < 0) break;

            string merged = symbols[bestAt]! + symbols[bestAt + 1];
            // If the merged text has no id, the piece stays in place but blocks further merges on
            // either side.
            tokenIds[bestAt] = _vocab.TryGetValue(merged, out int mergedId) ? mergedId : (int?)null;
            symbols[bestAt] = merged;
            // This closes the gap left by the merge. Slots from count - 1 onward hold stale data
            // and are never read.
            for (int i = bestAt + 1; i < count - 1; i++)
            {
                symbols[i] = symbols[i + 1];
                tokenIds[i] = tokenIds[i + 1];
            }
            count--;
        }

        bool unk = false;
        for (int i = 0; i < count; i++)
        {
            if (tokenIds[i] is int id)
            {
                ids.Add(id);
                unk = false;
            }
            else if (!unk)
            {
                // Consecutive unknown pieces fuse into one unknown id.
                ids.Add(_vocab.GetValueOrDefault("<unk>", 3));
                unk = true;
            }
        }
    }

    /// <summary>
    /// Left goes in the high 32 bits. The uint cast keeps the sign bit of right from filling them.
    /// For example, Key(1, 2) = 0x1_0000_0002.
    /// </summary>
    private static long Key(int left, int right) => ((long)left << 32) | (uint)right;
}
