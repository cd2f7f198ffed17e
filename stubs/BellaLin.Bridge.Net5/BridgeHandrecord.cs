// Stand-in for BellaLin.Bridge.Net5 (the maker's bridge library, not served by any registry):
// one deal (four hands of four suits) with its double-dummy tricks per declarer and strain.
using BellaLin.Bridge.Net5.Enums;

namespace BellaLin.Bridge.Net5.Domain
{
    public class BridgeHandrecord
    {
        public Vulnerability Vulnerability { get; set; }

        public CardEnum NorthSpades { get; set; }
        public CardEnum NorthHearts { get; set; }
        public CardEnum NorthDiamonds { get; set; }
        public CardEnum NorthClubs { get; set; }

        public CardEnum EastSpades { get; set; }
        public CardEnum EastHearts { get; set; }
        public CardEnum EastDiamonds { get; set; }
        public CardEnum EastClubs { get; set; }

        public CardEnum SouthSpades { get; set; }
        public CardEnum SouthHearts { get; set; }
        public CardEnum SouthDiamonds { get; set; }
        public CardEnum SouthClubs { get; set; }

        public CardEnum WestSpades { get; set; }
        public CardEnum WestHearts { get; set; }
        public CardEnum WestDiamonds { get; set; }
        public CardEnum WestClubs { get; set; }

        public int? OptimalTricksNorthClubs { get; set; }
        public int? OptimalTricksNorthDiamonds { get; set; }
        public int? OptimalTricksNorthHearts { get; set; }
        public int? OptimalTricksNorthSpades { get; set; }
        public int? OptimalTricksNorthNoTrump { get; set; }

        public int? OptimalTricksEastClubs { get; set; }
        public int? OptimalTricksEastDiamonds { get; set; }
        public int? OptimalTricksEastHearts { get; set; }
        public int? OptimalTricksEastSpades { get; set; }
        public int? OptimalTricksEastNoTrump { get; set; }

        public int? OptimalTricksSouthClubs { get; set; }
        public int? OptimalTricksSouthDiamonds { get; set; }
        public int? OptimalTricksSouthHearts { get; set; }
        public int? OptimalTricksSouthSpades { get; set; }
        public int? OptimalTricksSouthNoTrump { get; set; }

        public int? OptimalTricksWestClubs { get; set; }
        public int? OptimalTricksWestDiamonds { get; set; }
        public int? OptimalTricksWestHearts { get; set; }
        public int? OptimalTricksWestSpades { get; set; }
        public int? OptimalTricksWestNoTrump { get; set; }
    }
}
