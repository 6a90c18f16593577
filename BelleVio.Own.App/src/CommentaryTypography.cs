/*
 * Splits a phrase into lines of near-equal width, using exactly as many lines as greedy wrapping
 * would need. It returns the text unchanged when the text is blank or already has line breaks,
 * when the width is unusable, or when there are fewer than 2 or more than 64 words. It also does
 * so if any single word is too wide or a measurement is invalid. It caches the width of every word
 * run that fits, counts the greedy lines, then a memoized recursion picks the split with the least
 * total squared slack.
 */
namespace BelleVio.Own.App;

public static class CommentaryTypography
{
    public static string Balance(string text, double width, Func<string, double> measure)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\n') || !double.IsFinite(width) || width <= 0) return text;
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is < 2 or > 64) return text;

        // Keys are half-open word ranges, so (0, 2) holds the first two words joined by a space.
        var spans = new Dictionary<(int Start, int End), (string Text, double Width)>();
        for (var start = 0; start < words.Length; start++)
        {
            for (var end = start + 1; end <= words.Length; end++)
            {
                var candidate = string.Join(" ", words, start, end - start);
                var candidateWidth = measure(candidate);
                if (!double.IsFinite(candidateWidth) || candidateWidth < 0) return text;
                if (candidateWidth > width)
                {
                    if (end == start + 1) return text;
                    // Longer runs from the same start are not tried once one overflows, which
                    // assumes width grows with each added word.
                    break;
                }
                spans[(start, end)] = (candidate, candidateWidth);
            }
        }

        var greedyLines = 0;
        // Greedy count: each line extends while the next longer run is cached as fitting.
        for (var start = 0; start < words.Length;)
        {
            var end = start + 1;
            while (end < words.Length && spans.ContainsKey((start, end + 1))) end++;
            start = end;
            greedyLines++;
        }
        if (greedyLines == 1) return text;

        var memo = new Dictionary<(int Start, int Remaining), (double Cost, string[] Lines)>();
        var best = Solve(0, greedyLines);
        // If no split with exactly the greedy line count is found, the text stays as it was.
        return best.Lines.Length == greedyLines ? string.Join('\n', best.Lines) : text;

        (double Cost, string[] Lines) Solve(int start, int remaining)
        {
            // Running out of words with lines still unfilled makes that path infinitely costly.
            if (start == words.Length) return remaining == 0 ? (0, Array.Empty<string>()) : (double.PositiveInfinity, Array.Empty<string>());
            if (remaining <= 0) return (double.PositiveInfinity, Array.Empty<string>());
            if (memo.TryGetValue((start, remaining), out var cached)) return cached;

            (double Cost, string[] Lines) result = (double.PositiveInfinity, Array.Empty<string>());
            // The bound leaves at least one word for each remaining line: with 5 words, start 0
            // and 2 lines, end goes up to 4.
            for (var end = start + 1; end <= words.Length - remaining + 1; end++)
            {
                if (!spans.TryGetValue((start, end), out var current)) break;
                var rest = Solve(end, remaining - 1);
                if (!double.IsFinite(rest.Cost)) continue;
                var slack = width - current.Width;
                // With width 100, lines of 90 and 60 cost 100 + 1600 = 1700, while 75 and 75 cost
                // 625 + 625 = 1250, so the even split wins.
                var cost = slack * slack + rest.Cost;
                // On a tie, the split found first, with the shorter first line, is kept.
                if (cost >= result.Cost) continue;
                var lines = new string[rest.Lines.Length + 1];
                lines[0] = current.Text;
                Array.Copy(rest.Lines, 0, lines, 1, rest.Lines.Length);
                result = (cost, lines);
            }
            memo[(start, remaining)] = result;
            return result;
        }
    }
}
