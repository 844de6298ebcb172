using System;
using System.Collections.Generic;

namespace SottoVox;

/// <summary>
/// Dictation post-processor that runs between the recogniser and the
/// paster, turning raw speech-to-text into something you actually wanted to
/// write.  Local and instant.
///
/// What is done:
///
///  * MARKERS.  Whisper's bracketed non-speech labels ("[BLANK_AUDIO]",
///    "(silence)" and the like) are removed.
///
///  * FILLER REMOVAL.  Whisper transcribes "um", "uh" and "er" as words;
///    whole-token fillers are dropped.
///
///  * DUPLICATE COLLAPSE.  Whisper stumbles into "the the"; immediately
///    repeated words are collapsed to one.
///
///  * WORD FIXES.  Rule-based replacements of words Whisper keeps getting
///    wrong.
///
///  * CLEAN-UPS.  Rejoining tokens with spaces leaves " ,", " !", " ?" and
///    doubled spaces behind; these are tidied and sentences capitalised.
///    An empty result (Whisper saying "(silence)" and nothing else) pastes
///    nothing, not a trailing space that moves the caret.
/// </summary>
public static class Polish
{
    /// <param name="wordFixes">Apply the word-level rules (word_fixes=).</param>
    /// <param name="collapseDuplicates">Collapse Whisper's habit of saying
    /// the same word twice when it stumbles (toggle: dup_collapse=).  Its
    /// cost is collapsing a deliberate doubled word, which the user opted
    /// into when flipping the switch.</param>
    public static string Apply(string text, bool wordFixes = true,
        bool collapseDuplicates = true)
    {
        // Null becomes an empty string so callers can always paste the result; whitespace-only
        // input is returned as it came.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var s = text;
        foreach (var marker in Markers)
            s = s.Replace(marker, " ", StringComparison.OrdinalIgnoreCase);

        // Markers were replaced by a space, not removed, so "word[NOISE]word" splits into two
        // tokens instead of joining.
        var tokens = new List<string>(s.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        tokens = RemoveFillers(tokens);
        if (collapseDuplicates)
            tokens = CollapseDuplicates(tokens);
        if (wordFixes)
            tokens = ApplyWordFixes(tokens);

        s = string.Join(" ", tokens);
        // Rejoining with spaces leaves a space before punctuation.
        s = s.Replace(" ,", ",").Replace(" .", ".").Replace(" ?", "?")
            .Replace(" !", "!").Replace(" ;", ";").Replace(" :", ":");
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // Runs after the space clean-up so a sentence end is seen as "word. next"; a lowercase
        // letter directly after a terminator is capitalised, but any other non-space character in
        // between (a quote, a digit) cancels capitalisation for that sentence.
        s = Capitalise(s);
        return s.Trim();   // "(silence)" alone must paste nothing, not a space
    }

    /// <summary>Whisper's bracketed non-speech labels.</summary>
    static readonly string[] Markers =
        { "[BLANK_AUDIO]", "[NOISE]", "[MUSIC]", "[SILENCE]", "[ Pause ]", "[Pause]",
          "(silence)", "(music)", "(noise)", "(wind blowing)", "[SOUND]" };

    /// <summary>Single-token hesitation fillers.</summary>
    static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase)
        { "um", "umm", "ummm", "uh", "uhh", "uhm", "er", "erm", "ah", "eh",
          "hmm", "hmmm", "mmm", "mhm" };

    /// <summary>
    /// Remove whole-token hesitation fillers ("test um, again" to
    /// "test, again").  If the filler carried the sentence's punctuation,
    /// it migrates onto the preceding word.  Whole tokens only:
    /// "however" is not "er", "umbrella" not "um".
    /// </summary>
    static List<string> RemoveFillers(List<string> tokens)
    {
        // A single token is returned untouched, so "Um." on its own stays; the same holds when
        // every token is filler.
        if (tokens.Count <= 1) return tokens;
        var kept = new List<string>(tokens.Count);
        foreach (var tok in tokens)
        {
            var bare = tok.Trim('.', ',', '!', '?', ';', ':').ToLowerInvariant();
            if (!Fillers.Contains(bare)) { kept.Add(tok); continue; }
            // Only the terminal run is carried, so "um?!" moves "?!" intact; it is not added when
            // the previous word already ends the same way, which avoids "test,," from "test, um,".
            var punct = TrailingPunctuation(tok);   // "um," keeps its comma
            if (punct.Length > 0 && kept.Count > 0
                && !kept[^1].EndsWith(punct, StringComparison.Ordinal))
                kept[^1] += punct;            // the comma migrates onto the word
        }
        // Everything said was filler: keep it as it was said.
        return kept.Count > 0 ? kept : tokens;
    }

    /// <summary>
    /// Collapse immediately repeated words ("the the") down to one.  Whisper
    /// genuinely stutters these on hesitation.
    /// </summary>
    static List<string> CollapseDuplicates(List<string> tokens)
    {
        if (tokens.Count < 2) return tokens;
        var kept = new List<string>(tokens.Count) { tokens[0] };
        for (int i = 1; i < tokens.Count; i++)
        {
            // Compares against the last kept token, so "the the the" collapses to one "the", and
            // "the, the" also collapses, keeping the first token's punctuation.
            var prevBare = kept[^1].Trim('.', ',', '!', '?', ';', ':').ToLowerInvariant();
            var curBare = tokens[i].Trim('.', ',', '!', '?', ';', ':').ToLowerInvariant();
            // Tokens that are only punctuation have an empty bare form and are never collapsed, so
            // "... ..." stays as said.
            if (!(curBare.Length > 0 && curBare == prevBare))
                kept.Add(tokens[i]);
        }
        return kept;
    }

    /// <summary>First-match apply of <see cref="WordFixes"/>.</summary>
    static List<string> ApplyWordFixes(List<string> tokens)
    {
        // Work on the surface tokens, comparing the bare word.
        if (tokens.Count == 0) return tokens;
        var output = new List<string>(tokens.Count);

        int i = 0;
        while (i < tokens.Count)
        {
            WordFix? hit = null;
            foreach (var rule in WordFixes.Rules)
            {
                // Rules are tried in list order and the first match wins, so a longer phrase must
                // sit before any shorter rule that shares its first word.
                if (Matches(tokens, i, rule)) { hit = rule; break; }
            }
            if (hit == null) { output.Add(tokens[i]); i++; continue; }

            // Carry the terminator of the last replaced word onto the result,
            // so a sentence end inside the utterance stays one.
            var trailing = TrailingPunctuation(tokens[i + hit.Wrong.Length - 1]);

            for (int k = 0; k < hit.Right.Length; k++)
            {
                var part = hit.Right[k];
                if (k == hit.Right.Length - 1) part += trailing;
                output.Add(part);
            }
            // Matched words are consumed and the replacement is not rescanned, so a rule's output
            // can never trigger another rule and the loop always advances by at least one token
            // when Wrong is non-empty.
            i += hit.Wrong.Length;
        }
        return output;
    }

    static bool Matches(List<string> tokens, int start, WordFix rule)
    {
        // Bounds check first so the comparison loop below never indexes past the end.
        if (start + rule.Wrong.Length > tokens.Count) return false;
        // Utterance-only rules never fire mid-sentence.
        if (rule.WholeUtteranceOnly && (start != 0 || start + rule.Wrong.Length != tokens.Count))
            return false;
        for (int k = 0; k < rule.Wrong.Length; k++)
        {
            // Only the edge punctuation is ignored: "their," matches a rule word "their", but any
            // comma inside a multi-word match is dropped from the output.
            if (!string.Equals(Bare(tokens[start + k]), rule.Wrong[k], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    static string Bare(string token) => token.Trim('.', ',', '!', '?', ';', ':');

    static string TrailingPunctuation(string token)
    {
        // Walks back from the end; "?!" yields "?!", and a token made only of punctuation yields
        // itself whole.
        int end = token.Length;
        while (end > 0 && (token[end - 1] == '.' || token[end - 1] == ',' ||
                           token[end - 1] == '!' || token[end - 1] == '?' ||
                           token[end - 1] == ';' || token[end - 1] == ':'))
            end--;
        return token[end..];
    }

    /// <summary>Capitalise the first letter of each sentence.</summary>
    static string Capitalise(string s)
    {
        if (s.Length == 0) return s;
        var chars = s.ToCharArray();
        bool capNext = true;
        for (int i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (capNext && char.IsLower(c))
            {
                chars[i] = char.ToUpperInvariant(c);
                capNext = false;
            }
            else if (c == '.' || c == '!' || c == '?')
                capNext = true;
            else if (!char.IsWhiteSpace(c))
                capNext = false;
        }
        return new string(chars);
    }
}
