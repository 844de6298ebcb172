using System;
using System.Collections.Generic;

namespace SottoVox
{
    /// <summary>
    /// How long a clause may run before it is cut, and how long a clause may rest before that.
    ///
    /// This is what the dictate chord uses when it cuts one dictation into several. Because decoding
    /// overlaps speaking, a shorter clause reaches the screen sooner; a longer one decodes against
    /// better surrounding context. Where the line goes depends on what is about to receive the text.
    ///
    /// Messaging apps are kept apart: what a message window keeps of a long dictation is not
    /// something Sotto can check.
    /// </summary>
    public static class ClausePolicy
    {
        /// <summary>
        /// Typing your name, a code and a few words into something editable: a person wants it back
        /// as soon as it is spoken.
        /// </summary>
        public const int CodeOrTerminalCapMs = 8_000;

        /// <summary>Chats and messages: still bounded, until Sotto has more evidence.</summary>
        public const int MessagingCapMs = 15_000;

        /// <summary>Ordinary prose in a document, mail window, or other long-form place.</summary>
        public const int DocumentCapMs = 30_000;

        /// <summary>
        /// The first clauses of an utterance are deliberately short and their required pause is
        /// shorter, so the first thing you hear back is a short clause, not a long pause and a long
        /// clause. Later clauses may be longer.
        /// </summary>
        public const int RampFirstCapMs = 8_000;
        /// <summary>
        /// The pause climbs from 450 ms to 600 ms over the same clauses as the size ceiling.
        /// </summary>
        public const int RampFirstPauseMs = 450;
        /// <summary>
        /// Clauses numbered up to this value use the opening cap and pause unchanged.
        /// </summary>
        public const int RampFlatClauses = 2; // the first two clauses are both at the floor
        /// <summary>
        /// From this clause on the ramp no longer limits anything.
        /// </summary>
        public const int RampFullClause = 5; // the fifth and later may use the full ceiling

        private static readonly Dictionary<string, ApplicationClass> ByProcess =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["whatsapp"] = ApplicationClass.Messaging,
                ["slack"] = ApplicationClass.Messaging,
                ["teams"] = ApplicationClass.Messaging,
                ["ms-teams"] = ApplicationClass.Messaging,
                ["telegram"] = ApplicationClass.Messaging,
                ["winword"] = ApplicationClass.Document,
                ["outlook"] = ApplicationClass.Document,
                ["chrome"] = ApplicationClass.Document,
                ["msedge"] = ApplicationClass.Document,
                ["firefox"] = ApplicationClass.Document,
                ["brave"] = ApplicationClass.Document,
                ["opera"] = ApplicationClass.Document,
                ["vivaldi"] = ApplicationClass.Document,
                ["windowsterminal"] = ApplicationClass.CodeOrTerminal,
                ["cmd"] = ApplicationClass.CodeOrTerminal,
                ["powershell"] = ApplicationClass.CodeOrTerminal,
                ["pwsh"] = ApplicationClass.CodeOrTerminal,
                ["conhost"] = ApplicationClass.CodeOrTerminal,
                ["code"] = ApplicationClass.CodeOrTerminal,
                ["devenv"] = ApplicationClass.CodeOrTerminal,
            };

        /// <summary>
        /// Bare process names only (e.g. "whatsapp", "winword"), case-insensitive, ignoring a
        /// trailing ".exe". Anything unrecognised — including a null or empty name — is Other.
        /// </summary>
        public static ApplicationClass Classify(string? processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return ApplicationClass.Other;
            // Surrounding whitespace is trimmed before the ".exe" check, so " Slack.EXE " still
            // maps to Messaging.
            var name = processName.Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            return ByProcess.TryGetValue(name, out var cls) ? cls : ApplicationClass.Other;
        }

        /// <summary>The unvarying size ceiling for an application class, before acquaintance is considered.</summary>
        public static int CapMs(ApplicationClass application) => application switch
        {
            ApplicationClass.Messaging => MessagingCapMs,
            ApplicationClass.CodeOrTerminal => CodeOrTerminalCapMs,
            _ => DocumentCapMs,
        };

        /// <summary>
        /// The acquaintance ceiling for a clause: climbs from the short, flat opening clauses to the
        /// document ceiling. Clause one and two are both pinned at RampFirstCapMs; clause five
        /// and later are both at DocumentCapMs; clauses 2 through 5 climb linearly between those,
        /// so clause three steps by a third of the climb.
        /// </summary>
        public static int RampCapMs(int clauseNumber)
        {
            // Clause numbers below 1 are treated as clause 1.
            var n = Math.Max(1, clauseNumber);
            if (n <= RampFlatClauses) return RampFirstCapMs;
            if (n >= RampFullClause) return DocumentCapMs;
            var span = RampFullClause - RampFlatClauses; // 3: clauses 3, 4, 5 share the climb
            // With a climb of 22,000 ms over a span of 3: clause 3 gets 8,000 + 7,333 = 15,333 ms,
            // clause 4 gets 22,666 ms. Integer division truncates.
            var climb = (DocumentCapMs - RampFirstCapMs) * (n - RampFlatClauses) / span;
            // The Min only guards the range; in the climbing clauses the value always stays below
            // DocumentCapMs.
            return Math.Min(DocumentCapMs, RampFirstCapMs + climb);
        }

        /// <summary>The required trailing silence before clause <paramref name="clauseNumber"/> may cut in its own right.</summary>
        public static int RampPauseMs(int clauseNumber)
        {
            var n = Math.Max(1, clauseNumber);
            if (n <= RampFlatClauses) return RampFirstPauseMs;
            if (n >= RampFullClause) return ClauseSplitter.PauseMs;
            var span = RampFullClause - RampFlatClauses;
            // Clause 3 gets 450 + 50 = 500 ms, clause 4 gets 450 + 100 = 550 ms.
            var climb = 150 * (n - RampFlatClauses) / (double)span;
            return Math.Min(ClauseSplitter.PauseMs, RampFirstPauseMs + (int)Math.Round(climb));
        }

        /// <summary>
        /// The size ceiling this clause is actually cut against: its class's own ceiling, further
        /// held down by how well it has been assessed. The smaller of the two always wins.
        /// </summary>
        public static int EffectiveCapMs(ApplicationClass application, int clauseNumber)
            => Math.Min(CapMs(application), RampCapMs(clauseNumber));
    }
}
