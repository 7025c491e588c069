using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalRPG
{
    // "Did you mean?" for a mistyped skill or subcommand. Shared by the chat command and the
    // overlay input, so both answer near misses the same way.
    internal static class Suggestions
    {
        /// <summary>
        /// At most this many suggestions are offered.
        /// </summary>
        internal const int Most = 3;

        internal const string DebugCommand = "debug";

        // Every top-level form the chat command accepts, checked for near misses.
        internal static readonly string[] Commands =
        {
            "list", "tools", "unique",
            "ultimate", "tree", "info",
            "help", "guide", "stats",
            "crew", "profile", "build",
            "rebuy", "report", "refund",
            "selftest"
        };

        // Three letters or fewer get no suggestions; four and five letters match one edit,
        // longer words two (ultimate, inventory, electrician).
        internal static int Limit(int length)
            => length <= 3 ? 0 : length <= 5 ? 1 : 2;

        // Optimal string alignment distance: transpositions count as one edit, which is the
        // typo shape worth guessing at.
        internal static int Distance(string a, string b)
        {
            a ??= "";
            b ??= "";
            // Only three rows are kept at a time. two is needed because the transposition step
            // looks back two rows.
            var two = new int[b.Length + 1];
            var one = new int[b.Length + 1];
            var row = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                one[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    row[j] = Math.Min(Math.Min(one[j] + 1, row[j - 1] + 1), one[j - 1] + cost);
                    // An adjacent swap costs one edit, so "lsit" is at distance 1 from "list".
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        row[j] = Math.Min(row[j], two[j - 2] + 1);
                }
                (two, one, row) = (one, row, two);
            }
            return one[b.Length];
        }

        // Suggestions best first: commands and a skill's names score together. Ties keep
        // registry order; callers tolerate an empty list for uninteresting input.
        internal static List<string> Words(string typed, bool commands, bool debug)
        {
            string word = (typed ?? "").Trim().ToLowerInvariant();
            int limit = Limit(word.Length);
            var found = new List<(int Distance, string Word)>();
            if (limit == 0)
                return new List<string>();
            if (commands)
            {
                // The debug command is suggested only when debug is on.
                var words = debug ? Commands.Append(DebugCommand) : Commands;
                foreach (string suggestion in words)
                    Consider(suggestion, new[] { suggestion }, word, limit, found);
            }
            foreach (var skill in Upgrades.All)
                Consider(skill.Id, skill.Aliases, word, limit, found);
            // OrderBy is stable, so entries with equal distance keep their registry order.
            return found.OrderBy(f => f.Distance).Take(Most).Select(f => f.Word).ToList();
        }

        internal const int Indent = 4;

        // A wrapped "Did you mean" line for a mistype, or null when nothing is close. before
        // stands before the corrected word; commands take rest after them, skills take after.
        internal static string For(string typed, string before, string after,
            bool commands, bool debug, string rest = "")
        {
            var words = Words(typed, commands, debug);
            if (words.Count == 0)
                return null;
            var quoted = words.Select(word => Reports.Kept(before + " " + word + Form(word, rest, after))).ToList();
            string names = quoted.Count == 1 ? quoted[0]
                : string.Join(", ", quoted.Take(quoted.Count - 1)) + " or " + quoted[quoted.Count - 1];
            return string.Join("\n", Reports.Wrap("Did you mean: " + names + "?", Indent, Reports.TerminalWidth));
        }

        // The suggestion's own arguments: commands take rest; a skill's names take after.
        private static string Form(string word, string rest, string after)
        {
            // The debug command counts as a command here so that it also takes rest.
            var qualifier = word == DebugCommand || Commands.Contains(word) ? rest : after;
            return string.IsNullOrEmpty(qualifier) ? "" : " " + qualifier;
        }

        private static void Consider(string suggestion, IEnumerable<string> names, string word,
            int limit, List<(int, string)> found)
        {
            int best = int.MaxValue;
            foreach (var name in names)
                if (Math.Abs(name.Length - word.Length) <= limit)
                    best = Math.Min(best, Distance(word, name));
            // A skill is added once with its best-matching alias, so it never appears twice in the
            // results.
            if (best <= limit)
                found.Add((best, suggestion));
        }
    }
}
