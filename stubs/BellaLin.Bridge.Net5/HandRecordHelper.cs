// Stand-in for BellaLin.Bridge.Net5 (the maker's bridge library, not served by any registry):
// double-dummy tables of hand records, computed by Bo Haglund's DDS (Debian's libdds0, libdds.so.0).
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using BellaLin.Bridge.Net5.Enums;

namespace BellaLin.Bridge.Net5.Domain
{
    public static class HandRecordHelper
    {
        private const string Ranks = "AKQJT98765432";

        // DDS indexes its table strain * 4 + hand; strains S, H, D, C, NT and hands N, E, S, W.
        private const int Spades = 0, Hearts = 1, Diamonds = 2, Clubs = 3, NoTrump = 4;
        private const int North = 0, East = 1, South = 2, West = 3;

        private static readonly object DdsLock = new();
        private static bool _threadsSet;

        /// <summary>
        /// Fills the 20 OptimalTricks of each hand record (null entries are skipped). <paramref name="progress"/>,
        /// when given, is told how many records are done. With <paramref name="throwOnError"/> a malformed deal or a
        /// DDS failure throws; without it that record keeps null tricks and the others go on.
        /// </summary>
        public static Task CalculateOptimalContracts(List<BridgeHandrecord> handrecords, IProgress<int> progress, bool throwOnError)
        {
            ArgumentNullException.ThrowIfNull(handrecords);
            return Task.Run(() =>
            {
                // DDS keeps per-thread state of its own: one table at a time.
                lock (DdsLock)
                {
                    if (!_threadsSet)
                    {
                        SetMaxThreads(0);
                        EndProcessBeforeDdsCleanup();
                        _threadsSet = true;
                    }

                    var done = 0;
                    foreach (var handrecord in handrecords)
                    {
                        if (handrecord != null)
                        {
                            try
                            {
                                CheckDeal(handrecord);
                                Fill(handrecord, CalculateTable(ToPbn(handrecord)));
                            }
                            catch (Exception) when (!throwOnError)
                            {
                            }
                        }

                        progress?.Report(++done);
                    }
                }
            });
        }

        // DDS does not check a table deal: a hand of another length can crash it. Each hand holds 13 cards, no card twice.
        private static void CheckDeal(BridgeHandrecord hr)
        {
            var hands = new[]
            {
                (name: "North", suits: new[] { hr.NorthSpades, hr.NorthHearts, hr.NorthDiamonds, hr.NorthClubs }),
                (name: "East", suits: new[] { hr.EastSpades, hr.EastHearts, hr.EastDiamonds, hr.EastClubs }),
                (name: "South", suits: new[] { hr.SouthSpades, hr.SouthHearts, hr.SouthDiamonds, hr.SouthClubs }),
                (name: "West", suits: new[] { hr.WestSpades, hr.WestHearts, hr.WestDiamonds, hr.WestClubs })
            };
            foreach (var (name, suits) in hands)
            {
                var count = suits.Sum(holding => BitOperations.PopCount((uint)holding));
                if (count != 13)
                {
                    throw new ArgumentException($"{name} holds {count} cards instead of 13.", nameof(hr));
                }
            }

            for (var suit = 0; suit < 4; suit++)
            {
                var seen = CardEnum.None;
                foreach (var (name, suits) in hands)
                {
                    if ((seen & suits[suit]) != 0)
                    {
                        throw new ArgumentException($"{name} holds {seen & suits[suit]} of suit {"SHDC"[suit]} that another hand holds too.", nameof(hr));
                    }

                    seen |= suits[suit];
                }
            }
        }

        private static int[] CalculateTable(string pbn)
        {
            var deal = new DdTableDealPbn { Cards = pbn };
            var results = new DdTableResults { ResTable = new int[20] };
            var code = CalcDDtablePBN(deal, ref results);
            if (code != 1)
            {
                var text = new StringBuilder(80);
                ErrorMessage(code, text);
                throw new InvalidOperationException($"DDS CalcDDtablePBN failed with code {code} ({text}) for deal '{pbn}'.");
            }

            return results.ResTable;
        }

        private static void Fill(BridgeHandrecord hr, int[] table)
        {
            hr.OptimalTricksNorthClubs = table[Clubs * 4 + North];
            hr.OptimalTricksNorthDiamonds = table[Diamonds * 4 + North];
            hr.OptimalTricksNorthHearts = table[Hearts * 4 + North];
            hr.OptimalTricksNorthSpades = table[Spades * 4 + North];
            hr.OptimalTricksNorthNoTrump = table[NoTrump * 4 + North];

            hr.OptimalTricksEastClubs = table[Clubs * 4 + East];
            hr.OptimalTricksEastDiamonds = table[Diamonds * 4 + East];
            hr.OptimalTricksEastHearts = table[Hearts * 4 + East];
            hr.OptimalTricksEastSpades = table[Spades * 4 + East];
            hr.OptimalTricksEastNoTrump = table[NoTrump * 4 + East];

            hr.OptimalTricksSouthClubs = table[Clubs * 4 + South];
            hr.OptimalTricksSouthDiamonds = table[Diamonds * 4 + South];
            hr.OptimalTricksSouthHearts = table[Hearts * 4 + South];
            hr.OptimalTricksSouthSpades = table[Spades * 4 + South];
            hr.OptimalTricksSouthNoTrump = table[NoTrump * 4 + South];

            hr.OptimalTricksWestClubs = table[Clubs * 4 + West];
            hr.OptimalTricksWestDiamonds = table[Diamonds * 4 + West];
            hr.OptimalTricksWestHearts = table[Hearts * 4 + West];
            hr.OptimalTricksWestSpades = table[Spades * 4 + West];
            hr.OptimalTricksWestNoTrump = table[NoTrump * 4 + West];
        }

        // "N:" then the hands N, E, S, W, each as spades.hearts.diamonds.clubs with ranks AKQJT98765432.
        private static string ToPbn(BridgeHandrecord hr)
        {
            string Hand(CardEnum spades, CardEnum hearts, CardEnum diamonds, CardEnum clubs) =>
                string.Join(".", Suit(spades), Suit(hearts), Suit(diamonds), Suit(clubs));

            return "N:" + string.Join(" ",
                Hand(hr.NorthSpades, hr.NorthHearts, hr.NorthDiamonds, hr.NorthClubs),
                Hand(hr.EastSpades, hr.EastHearts, hr.EastDiamonds, hr.EastClubs),
                Hand(hr.SouthSpades, hr.SouthHearts, hr.SouthDiamonds, hr.SouthClubs),
                Hand(hr.WestSpades, hr.WestHearts, hr.WestDiamonds, hr.WestClubs));
        }

        private static string Suit(CardEnum holding)
        {
            var text = new StringBuilder();
            for (var i = 0; i < Ranks.Length; i++)
            {
                if (holding.HasFlag((CardEnum)(1 << (12 - i))))
                {
                    text.Append(Ranks[i]);
                }
            }

            return text.ToString();
        }

        // libdds 2.9 loaded with dlopen (as DllImport does) crashes the process at exit (SIGSEGV): exit() destroys
        // its static Memory object before the library's destructor FreeMemory uses it. Exit handlers run last-in
        // first-out, so _exit registered now, after libdds is loaded, ends the process with its own exit status
        // after .NET has shut down and before that faulty clean-up.
        private static void EndProcessBeforeDdsCleanup()
        {
            var exit = NativeLibrary.GetExport(NativeLibrary.Load("libc.so.6"), "_exit");
            if (on_exit(exit, IntPtr.Zero) != 0)
            {
                throw new InvalidOperationException("on_exit failed: the process would crash at exit after using libdds.");
            }
        }

        [DllImport("libc.so.6")]
        private static extern int on_exit(IntPtr function, IntPtr argument);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DdTableDealPbn
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string Cards;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DdTableResults
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public int[] ResTable;
        }

        // void SetMaxThreads(int userThreads): 0 lets DDS choose from the machine.
        [DllImport("libdds.so.0")]
        private static extern void SetMaxThreads(int userThreads);

        [DllImport("libdds.so.0")]
        private static extern int CalcDDtablePBN(DdTableDealPbn tableDealPbn, ref DdTableResults table);

        [DllImport("libdds.so.0", CharSet = CharSet.Ansi)]
        private static extern void ErrorMessage(int code, StringBuilder line);
    }
}
