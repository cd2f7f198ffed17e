// Stand-in for BellaLin.Bridge.Net5 (the maker's bridge library, not served by any registry):
// board number → vulnerability, and a written suit holding → CardEnum.
using BellaLin.Bridge.Net5.Enums;

namespace BellaLin.Bridge.Net5.Extensions
{
    public static class BridgeExtensions
    {
        // Boards 1..16; the cycle repeats from board 17 on.
        private static readonly Enums.Vulnerability[] VulnerabilityCycle =
        [
            Enums.Vulnerability.None, Enums.Vulnerability.NorthSouth, Enums.Vulnerability.EastWest, Enums.Vulnerability.Both,
            Enums.Vulnerability.NorthSouth, Enums.Vulnerability.EastWest, Enums.Vulnerability.Both, Enums.Vulnerability.None,
            Enums.Vulnerability.EastWest, Enums.Vulnerability.Both, Enums.Vulnerability.None, Enums.Vulnerability.NorthSouth,
            Enums.Vulnerability.Both, Enums.Vulnerability.None, Enums.Vulnerability.NorthSouth, Enums.Vulnerability.EastWest
        ];

        public static Enums.Vulnerability Vulnerability(this int boardNumber)
        {
            if (boardNumber < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(boardNumber), boardNumber, "A board number is 1 or more.");
            }

            return VulnerabilityCycle[(boardNumber - 1) % VulnerabilityCycle.Length];
        }

        /// <summary>
        /// Reads a suit holding such as "AKT4" or "A K 10 4". <paramref name="cards"/> lists the symbols of the
        /// ranks from ace down to two: commas separate the ranks, ';' separates alternative symbols of one rank
        /// (e.g. "A,K,Q,J,10;T,9,8,7,6,5,4,3,2"). Spaces and '-' (a void) are skipped; case does not matter.
        /// </summary>
        public static CardEnum ToCardEnum(this string holding, string cards)
        {
            var ranks = cards.Split(',');
            if (ranks.Length != 13)
            {
                throw new ArgumentException($"Expected 13 ranks in the symbol list, found {ranks.Length}.", nameof(cards));
            }

            var symbols = ranks
                .SelectMany((rank, index) => rank.Split(';').Select(symbol => (symbol: symbol.Trim(), card: (CardEnum)(1 << (12 - index)))))
                .Where(entry => entry.symbol.Length > 0)
                .OrderByDescending(entry => entry.symbol.Length)
                .ToList();

            var result = CardEnum.None;
            var position = 0;
            var text = holding ?? "";
            while (position < text.Length)
            {
                if (char.IsWhiteSpace(text[position]) || text[position] == '-')
                {
                    position++;
                    continue;
                }

                var match = symbols.FirstOrDefault(entry =>
                    string.Compare(text, position, entry.symbol, 0, entry.symbol.Length, StringComparison.OrdinalIgnoreCase) == 0);
                if (match.symbol == null)
                {
                    throw new FormatException($"Unknown card '{text[position]}' in holding '{text}'.");
                }

                if ((result & match.card) != 0)
                {
                    throw new FormatException($"Card '{match.symbol}' appears twice in holding '{text}'.");
                }

                result |= match.card;
                position += match.symbol.Length;
            }

            return result;
        }
    }
}
