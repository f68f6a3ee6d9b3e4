/*
 * Converts between the 169 poker starting-hand classes, their strength-ordered ranks, cumulative
 * range fractions and combo counts (6 per pair, 4 per suited hand, 12 per offsuit hand, 1326 in
 * all), and looks up equities and win rates between hands and ranges. The conversions rest on
 * s_strHands, whose order defines rank and range, and most of them build static lookup tables on
 * first use behind null checks. Two data sets coexist. One is a calling-percentage equity table
 * read from an embedded resource and interpolated by GetWinRateOld. The other is a set of
 * heads-up, three-way and range-against-range win-rate tables loaded by LoadWinRates and
 * interpolated by GetWinRate, whose exclusion overloads combine several lookups weighted by combo
 * counts. Offline helpers parse comma-separated simulation text, check it, and write the binary
 * layouts that the two loaders read back byte by byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;

namespace BradeBex.General
{
    /// <summary>
    /// Every member except the constructor and EvaluateKSRankings is static, so all callers share
    /// one set of lazily built tables. Position i in s_strHands is rank i + 1, and that order ties
    /// the string, rank, range and count conversions together.
    /// </summary>
    public class DeckOld
    {
        /// <summary>
        /// Receives the messages of exceptions swallowed by the win-rate methods; the equity-file
        /// methods write to the console instead.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DeckOld));

        #region Fields
        /// <summary>
        /// Number of entries in s_strHands: 13 pairs, 78 suited classes and 78 offsuit classes.
        /// </summary>
        public const int UNIQUE_HAND_COUNT = 169;
        /// <summary>
        /// All two-card combinations of a 52-card deck: 13 × 6 + 78 × 4 + 78 × 12 = 1326. It is the
        /// denominator of every range fraction here.
        /// </summary>
        public const int TOTAL_HAND_COUNT = 1326;

        /// <summary>
        /// Written first in both binary formats through BinaryWriter.Write(char[]). With the
        /// writer's default UTF-8 encoding these four ASCII letters take four bytes, which is why
        /// both loaders begin by skipping 4 bytes.
        /// </summary>
        private static char[] FILE_SIGNATURE = new char[] { 's', 'n', 'g', 'w' };
        /// <summary>
        /// Written as a two-byte ushort after the signature; the loaders here skip over it without
        /// reading the value.
        /// </summary>
        private static ushort FILE_VERSION = 1;

        /// <summary>
        /// Filled by ToHandRange(string) on first call: hand string to the cumulative range up to
        /// and including that hand.
        /// </summary>
        private static Hashtable s_handStringToRangeTable;
        /// <summary>
        /// Filled by ToHandRank(string) on first call: hand string to its 1-based rank.
        /// </summary>
        private static Hashtable s_handStringToRankTable;
        /// <summary>
        /// Filled by HandStringToIndex on first call: hand string to its zero-based position in
        /// s_strHands.
        /// </summary>
        private static Hashtable s_stringToIndexTable = null;
        /// <summary>
        /// Percent grid of the older equity table: 18 points, denser at the tight end. Each point
        /// is a row and a column of that table. GetLowRangeIndex finds the point at or below a
        /// given percent, and the equity readers interpolate toward the next point.
        /// </summary>
        private static int[] s_callingPercentages = new int[] { 0, 1, 2, 3, 4, 5, 6, 8, 10, 13, 16, 20, 25, 30, 40, 50, 75, 100 };
        /// <summary>
        /// Hand string to a triangular ushort[][,]. Row r has 18 − r cells, and cell [r][c − r]
        /// holds the two stored equities for grid pair (r, c) with r ≤ c. InitializeEquityTable
        /// builds it; ReadEquityTable or the compilers fill it.
        /// </summary>
        private static Hashtable s_equityTable = null;
        /// <summary>
        /// Filled by SetEquity on first call: calling percent (a boxed int) to grid index. Only the
        /// 18 grid percents are keys.
        /// </summary>
        private static Hashtable s_rangeIndexTable = null;
        /// <summary>
        /// The 169 hand classes from strongest to weakest; position i is rank i + 1. Pairs are two
        /// equal ranks, suited hands end in s, and offsuit hands have no suffix. Every entry lists
        /// the higher rank first.
        /// </summary>
        private static string[] s_strHands = new string[] {
            "AA", "KK", "AKs", "QQ", "AK", "JJ", "AQs", "TT", "AQ", "99", "AJs", "88", "ATs", "AJ", "77", "66", "AT", "A9s", "55", "A8s",
            "KQs", "44", "A9", "A7s", "KJs", "A5s", "A8", "A6s", "A4s", "33", "KTs", "A7", "A3s", "KQ", "A2s", "A5", "A6", "A4", "KJ", "QJs",
            "A3", "22", "K9s", "A2", "KT", "QTs", "K8s", "K7s", "JTs", "K9", "K6s", "QJ", "Q9s", "K5s", "K8", "K4s", "QT", "K7", "K3s", "K2s",
            "Q8s", "K6", "J9s", "K5", "Q9", "JT", "K4", "Q7s", "T9s", "Q6s", "K3", "J8s", "Q5s", "K2", "Q8", "Q4s", "J9", "Q3s", "T8s", "J7s",
            "Q7", "Q2s", "Q6", "98s", "Q5", "J8", "T9", "J6s", "T7s", "J5s", "Q4", "J4s", "J7", "Q3", "97s", "T8", "J3s", "T6s", "Q2", "J2s",
            "87s", "J6", "98", "T7", "96s", "J5", "T5s", "T4s", "86s", "J4", "T6", "97", "T3s", "76s", "95s", "J3", "T2s", "87", "85s", "96",
            "T5", "J2", "75s", "94s", "T4", "65s", "86", "93s", "84s", "95", "T3", "76", "92s", "74s", "54s", "T2", "85", "64s", "83s", "94",
            "75", "82s", "73s", "93", "65", "53s", "63s", "84", "92", "43s", "74", "72s", "54", "64", "52s", "62s", "83", "42s", "82", "73",
            "53", "63", "32s", "43", "72", "52", "62", "42", "32" };
        /// <summary>
        /// Indexed by thousandths of range, 0..1000. Slot i holds the combo count through the first
        /// hand whose cumulative range reaches (i + 1)/1000; built by InitializeRangeToHandTables.
        /// </summary>
        private static int[] s_rangeToHandCount = null;
        /// <summary>
        /// Same indexing as s_rangeToHandCount. Slot i holds the zero-based position of that
        /// covering hand, and slots 999 and 1000 are set to 169.
        /// </summary>
        private static int[] s_rangeToHandRank = null;
        /// <summary>
        /// The 26 ranks for which three-way simulations are stored. Three-way lookups for other
        /// ranks interpolate between the two samples that bracket them, found through
        /// s_handIndexMap.
        /// </summary>
        private static int[] s_sampledHandRanks = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 16, 17, 20, 24, 29, 34, 38, 44, 56, 73, 90, 111, 140, 169 };
        /// <summary>
        /// Hand string to a CompressedTriangleArray over pairs of sample indexes, with two values
        /// per cell (the win rates of players 0 and 1).
        /// </summary>
        private static Hashtable s_winRateTable3Way = null;
        /// <summary>
        /// Hand string to a ushort[169]. Entry k is the heads-up win rate against opponent rank k +
        /// 1, scaled by 65535.
        /// </summary>
        private static Hashtable s_winRateTableHeadsUp = null;
        /// <summary>
        /// One entry per hand position giving the sampled ranks that bracket it; built in
        /// InitializeWinRate.
        /// </summary>
        private static HandIndexMapEntry[] s_handIndexMap = null;
        /// <summary>
        /// 500 slots of 0.002 range each. Slot p holds the position of the first hand whose
        /// cumulative range reaches p/500; built in InitializeWinRate.
        /// </summary>
        private static int[] s_percentToHandIndex = null;
        /// <summary>
        /// Range-against-range win rates, indexed by two zero-based ranks with the lower rank
        /// first; one value per cell.
        /// </summary>
        private static CompressedTriangleArray s_rangeVsRangeTable = null;
        /// <summary>
        /// Prefix sums of combo counts. Entry r is the count of the top r hands: [0] = 0, [1] = 6,
        /// [3] = 16, [169] = 1326.
        /// </summary>
        private static int[] s_handRankToHandCount = null;
        /// <summary>
        /// Range fractions that serve as both the row axis and the column axis of
        /// s_headsUpRangeEquity.
        /// </summary>
        private static double[] s_headsUpRanges = new double[] { 0.01, 0.03, 0.05, 0.1, 0.15, 0.2, 0.3, 0.4, 0.5, 0.75, 1d };
        /// <summary>
        /// Heads-up equity of a hero range (row) against an opponent range (column), both on the
        /// s_headsUpRanges axis. The diagonal is 0.5 and mirrored cells sum to 1, e.g. [0,1] =
        /// 0.743 and [1,0] = 0.257.
        /// </summary>
        private static double[,] s_headsUpRangeEquity = new double[,] {
            { 0.5, 0.743, 0.758, 0.785, 0.801, 0.804, 0.809, 0.815, 0.82, 0.83, 0.838 },
            { 0.257, 0.5, 0.545, 0.617, 0.653, 0.675, 0.701, 0.716, 0.729, 0.753, 0.775 },
            { 0.242, 0.455, 0.5, 0.584, 0.625, 0.645, 0.669, 0.683, 0.694, 0.713, 0.729 },
            { 0.215, 0.383, 0.416, 0.5, 0.55, 0.577, 0.607, 0.625, 0.638, 0.662, 0.68 },
            { 0.199, 0.347, 0.375, 0.45, 0.5, 0.533, 0.567, 0.587, 0.604, 0.634, 0.655 },
            { 0.196, 0.325, 0.355, 0.423, 0.467, 0.5, 0.537, 0.559, 0.577, 0.611, 0.636 },
            { 0.191, 0.299, 0.331, 0.393, 0.433, 0.463, 0.5, 0.524, 0.544, 0.583, 0.612 },
            { 0.185, 0.284, 0.317, 0.375, 0.413, 0.441, 0.476, 0.5, 0.522, 0.564, 0.595 },
            { 0.18, 0.271, 0.306, 0.362, 0.396, 0.423, 0.456, 0.478, 0.5, 0.544, 0.578 },
            { 0.17, 0.247, 0.287, 0.338, 0.366, 0.389, 0.417, 0.436, 0.456, 0.5, 0.538 },
            { 0.162, 0.225, 0.271, 0.32, 0.345, 0.364, 0.388, 0.405, 0.422, 0.462, 0.5 } };
        /// <summary>
        /// Six ContinuousValueTables built by InitializeThreeWayWinRates, one per hero range of
        /// 0.05, 0.1, 0.25, 0.5, 0.75 and 1, each keyed by the two opponent ranges.
        /// </summary>
        private static ContinuousValueTable[] s_threeWayWinRates = null;
        #endregion // Fields

        /// <summary>
        /// Instances carry no state; one is needed only to call EvaluateKSRankings.
        /// </summary>
        public DeckOld()
        {
        }

        #region Hand Range Mask Methods
        /// <summary>
        /// Searches the diagonal cells in DeckUtil.RANKS order for the last pair the evaluator
        /// scores at 0 or above. It assumes passing is monotonic: if a pair passes, every pair at a
        /// lower index passes too. All pairs up to the found index are marked on the diagonal; a
        /// return of -1 means none passed.
        /// </summary>
        private static int EvaluatePairs(ref bool[,] handRangeMask, EvaluateHandDelegate evaluator)
        {
            // Binary search for the weakest pair that passes the evaluator
            int failIndex = DeckUtil.RANKS.Length;
            int passIndex = -1;
            int index = DeckUtil.RANKS.Length - 1;
            while (failIndex - passIndex > 1)
            {
                string hand = string.Format("{0}{0}", DeckUtil.RANKS[index]);
                if (0d <= evaluator(hand))
                {
                    passIndex = index;
                }
                else
                {
                    failIndex = index;
                }
                // Integer division truncates toward zero, so (0 + -1) / 2 is 0 and the probe stays
                // in range while every probed pair fails.
                index = (failIndex + passIndex) / 2;
            }

            for (index = 0; index <= passIndex; index++)
            {
                handRangeMask[index, index] = true;
            }
            return passIndex;
        }

        /// <summary>
        /// Marks offsuit cells row by row of high card. currentRow is the kicker boundary carried
        /// over from the previous high rank, starting from pairIndex / 2, and each row moves it by
        /// stepping rather than searching afresh. Both [low, high] (offsuit) and [high, low]
        /// (suited) are set, so every passing offsuit hand puts its suited version in range before
        /// EvaluateSuits runs.
        /// </summary>
        private static void EvaluateOffSuits(int currentRow, ref bool[,] handRangeMask, EvaluateHandDelegate evaluator)
        {
            for (int highRank = 0; highRank < DeckUtil.RANKS.Length - 1; highRank++)
            {
                // The kicker index must exceed the high card's index, so a boundary at or above
                // the high card restarts at highRank + 1.
                if (currentRow <= highRank)
                {
                    currentRow = highRank + 1;
                }
                string hand = string.Format("{0}{1}", DeckUtil.RANKS[highRank], DeckUtil.RANKS[currentRow]);
                // When the current boundary passes, the scan moves to higher indexes until the
                // first failure and then steps back, leaving currentRow on the last passing
                // kicker.
                if (0d <= evaluator(hand))
                {
                    // Walk down to the weakest kicker that still passes
                    currentRow++;
                    for (; currentRow < DeckUtil.RANKS.Length; currentRow++)
                    {
                        hand = string.Format("{0}{1}", DeckUtil.RANKS[highRank], DeckUtil.RANKS[currentRow]);
                        if (!(0d <= evaluator(hand)))
                        {
                            break;
                        }
                    }
                    currentRow--;
                }
                else
                {
                    // Walk up to the first kicker that passes
                    currentRow--;
                    // No kicker for this high card passes, so the method ends and no later high
                    // rank gets offsuit cells.
                    if (currentRow == highRank)
                    {
                        return;
                    }
                    // Stops on the first passing kicker. If the walk reaches highRank instead, the
                    // marking loop below does nothing for this row.
                    while (currentRow > highRank)
                    {
                        hand = string.Format("{0}{1}", DeckUtil.RANKS[highRank], DeckUtil.RANKS[currentRow]);
                        if (!(0d > evaluator(hand)))
                        {
                            break;
                        }
                        currentRow--;
                    }
                }

                // Marks kickers from highRank + 1 through currentRow. Example: highRank 0 with
                // currentRow 4 sets four offsuit cells and their four suited mirrors.
                for (int lowRank = highRank + 1; lowRank <= currentRow; lowRank++)
                {
                    handRangeMask[lowRank, highRank] = true;
                    handRangeMask[highRank, lowRank] = true;
                }
            }
        }

        /// <summary>
        /// Extends each row's suited hands past the offsuit boundary. For each high rank it finds
        /// the weakest suited cell already set, then tests further kickers with an s suffix. A
        /// score of exactly 0 stops the extension here, whereas EvaluatePairs and EvaluateOffSuits
        /// accept 0.
        /// </summary>
        private static void EvaluateSuits(ref bool[,] handRangeMask, EvaluateHandDelegate evaluator)
        {
            for (int highRank = 0; highRank < DeckUtil.RANKS.Length - 1; highRank++)
            {
                int lowRank = DeckUtil.RANKS.Length - 1;
                for (; lowRank > highRank; lowRank--)
                {
                    if (handRangeMask[highRank, lowRank])
                    {
                        break;
                    }
                }
                // Starts at the first unmarked kicker. When the row has nothing marked, the search
                // loop ends at highRank, so testing begins at highRank + 1.
                lowRank++;
                for (; lowRank < DeckUtil.RANKS.Length; lowRank++)
                {
                    string hand = string.Format("{0}{1}s", DeckUtil.RANKS[highRank], DeckUtil.RANKS[lowRank]);
                    if (0d >= evaluator(hand))
                    {
                        break;
                    }
                    handRangeMask[highRank, lowRank] = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the mask, expected to be DeckUtil.RANKS.Length square, as the set of classes
        /// the evaluator accepts. The order is fixed: the pair result seeds the offsuit search, and
        /// EvaluateSuits reads the suited cells that EvaluateOffSuits set.
        /// </summary>
        public static void ComputeExactHandRange(ref bool[,] handRangeMask, EvaluateHandDelegate evaluator)
        {
            for (int row = 0; row < DeckUtil.RANKS.Length; row++)
            {
                for (int col = 0; col < DeckUtil.RANKS.Length; col++)
                {
                    handRangeMask[row, col] = false;
                }
            }

            // If the worst hand passes then every hand does
            List<string> hands = HandRankingManager.Instance.CurrentHandRanking.Hands;
            // Only a strictly positive score for the weakest hand of the current ranking selects
            // every cell; a score of exactly 0 falls through to the searches.
            double worstHandValue = evaluator(hands[hands.Count - 1]);
            if (0d < worstHandValue)
            {
                for (int row = 0; row < DeckUtil.RANKS.Length; row++)
                {
                    for (int col = 0; col < DeckUtil.RANKS.Length; col++)
                    {
                        handRangeMask[row, col] = true;
                    }
                }
                return;
            }

            int pairIndex = EvaluatePairs(ref handRangeMask, evaluator);
            // The pair result halved seeds the offsuit kicker boundary: a pair index of 8 starts
            // at kicker index 4, and -1 gives 0.
            EvaluateOffSuits(pairIndex / 2, ref handRangeMask, evaluator);
            EvaluateSuits(ref handRangeMask, evaluator);
        }

        /// <summary>
        /// Converts a mask back into a range fraction by weighting cells with their combo counts:
        /// 12 below the diagonal (offsuit), 4 above it (suited), 6 on it (pairs). One pair, one
        /// suited and one offsuit cell give 6 + 4 + 12 = 22 combos, and 22/1326 ≈ 0.0166.
        /// </summary>
        public static double HandRangeFromMask(bool[,] handRangeMask)
        {
            int pairCount = 0;
            int offSuitCount = 0;
            int suitedCount = 0;
            for (int row = 0; row < DeckUtil.RANKS.Length; row++)
            {
                for (int col = 0; col < DeckUtil.RANKS.Length; col++)
                {
                    if (handRangeMask[row, col])
                    {
                        if (row > col)
                        {
                            offSuitCount++;
                        }
                        else if (row < col)
                        {
                            suitedCount++;
                        }
                        else
                        {
                            pairCount++;
                        }
                    }
                }
            }
            return HandCountToHandRange(12 * offSuitCount + 4 * suitedCount + 6 * pairCount);
        }
        #endregion // Hand Range Mask Methods

        #region Hand Methods
        /// <summary>
        /// Non-generic enumerator over s_strHands in strength order; each call returns a fresh
        /// HandEnumerator.
        /// </summary>
        public static IEnumerator GetEnumerator()
        {
            return new HandEnumerator();
        }

        /// <summary>
        /// Returns the shared s_strHands array itself, so any write through it changes the order
        /// that every other method relies on.
        /// </summary>
        public static string[] KSHands
        {
            get
            {
                return s_strHands;
            }
        }

        /// <summary>
        /// Classifies by shape alone. Two equal characters are a pair, two different ones unsuited,
        /// and three characters ending in s suited. Anything else, including a three-character
        /// string with another suffix, is Unknown.
        /// </summary>
        public static HandType GetHandType(string hand)
        {
            HandType handType = HandType.Unknown;
            switch (hand.Length)
            {
                case 2:
                    handType = (hand[0] == hand[1]) ? HandType.Pair : HandType.Unsuited;
                    break;
                case 3:
                    if ('s' == hand[2])
                    {
                        handType = HandType.Suited;
                    }
                    break;
            }
            return handType;
        }

        public static bool IsPair(string strHand)
        {
            return 2 == strHand.Length && strHand[0] == strHand[1];
        }

        public static bool IsSuited(string strHand)
        {
            return 3 == strHand.Length && 's' == strHand[2];
        }

        /// <summary>
        /// Maps a zero-based position to its hand string; an out-of-range position gives null
        /// instead of throwing.
        /// </summary>
        public static string HandIndexToString(int index)
        {
            if (0 > index || index >= s_strHands.Length)
            {
                return null;
            }
            return s_strHands[index];
        }

        /// <summary>
        /// Fills cards[0] and cards[1] with one concrete holding of the class; the array must
        /// already have two slots. Suited hands get clubs for both cards; pairs and offsuit hands
        /// get a club and a diamond. Index 2 (AKs) gives Ac and Kc, and index 0 (AA) gives Ac and
        /// Ad. An out-of-range index returns false and leaves the array untouched.
        /// </summary>
        public static bool HandIndexToCards(ref string[] cards, int index)
        {
            if (0 > index || index >= s_strHands.Length)
            {
                return false;
            }
            string hand = s_strHands[index];
            cards[0] = string.Format("{0}c", hand[0]);
            if (2 < hand.Length)
            {
                cards[1] = string.Format("{0}c", hand[1]);
            }
            else
            {
                cards[1] = string.Format("{0}d", hand[1]);
            }
            return true;
        }

        /// <summary>
        /// Length of s_strHands, 169.
        /// </summary>
        public static int GetUniqueHandCount()
        {
            return s_strHands.Length;
        }

        /// <summary>
        /// Tries an exact lookup first, then the two rank characters swapped: KA finds AK at 4, and
        /// KAs finds AKs at 2. Returns -1 when neither form is a known class. The swap reads the
        /// second character, so the input needs at least two characters.
        /// </summary>
        public static int HandStringToIndex(string strHand)
        {
            // Built on first call from the positions in s_strHands.
            if (s_stringToIndexTable == null)
            {
                s_stringToIndexTable = new Hashtable();
                int index = 0;
                foreach (string hand in s_strHands)
                {
                    s_stringToIndexTable[hand] = index++;
                }
            }

            object handIndex;
            if ((handIndex = s_stringToIndexTable[strHand]) != null)
            {
                return (int)handIndex;
            }

            // Try the hand with the ranks swapped
            string reversedHand;
            if (2 < strHand.Length)
            {
                reversedHand = string.Format("{0}{1}{2}", strHand[1], strHand[0], strHand[2]);
            }
            else
            {
                reversedHand = string.Format("{0}{1}", strHand[1], strHand[0]);
            }
            if ((handIndex = s_stringToIndexTable[reversedHand]) != null)
            {
                return (int)handIndex;
            }
            return -1;
        }

        /// <summary>
        /// Puts the card with the higher DeckUtil.GetRankValue first, reading only the first
        /// character of each card. On a tie, or when the cards are already in order, the input
        /// array itself is returned; otherwise a new two-element array holds them swapped.
        /// </summary>
        public static string[] SortCards(string[] cards)
        {
            char[] card1 = cards[0].ToCharArray();
            char[] card2 = cards[1].ToCharArray();
            int rank1 = DeckUtil.GetRankValue(card1[0]);
            int rank2 = DeckUtil.GetRankValue(card2[0]);
            if (rank1 >= rank2)
            {
                return cards;
            }
            string[] sortedCards = new string[2];
            sortedCards[0] = cards[1];
            sortedCards[1] = cards[0];
            return sortedCards;
        }

        /// <summary>
        /// Combo count of a class: 6 for a pair, 4 for suited, and 12 for any other two- or
        /// three-character string. Other lengths give 0.
        /// </summary>
        public static int GetHandCount(string strHand)
        {
            if (1 >= strHand.Length || 3 < strHand.Length)
            {
                return 0;
            }
            if (IsPair(strHand))
            {
                return 6;
            }
            if (IsSuited(strHand))
            {
                return 4;
            }
            return 12;
        }

        /// <summary>
        /// Console check of the combo arithmetic that ComputeHoldRange uses. missingCards holds two
        /// cards as rank, suit, rank, suit. The loops visit each unordered two-card combo once,
        /// with pairs taking suit2 above suit1, and count the combos sharing no card with
        /// missingCards. With 13 ranks and 4 suits that is 1326 combos, 1225 of which avoid two
        /// distinct known cards.
        /// </summary>
        private static void TestHoldRange(string missingCards)
        {
            int holdCount = 0;
            int noHoldCount = 0;
            int handCount = 0;
            for (int rank1 = 0; rank1 < DeckUtil.RANKS.Length; rank1++)
            {
                for (int rank2 = rank1; rank2 < DeckUtil.RANKS.Length; rank2++)
                {
                    for (int suit1 = 0; suit1 < DeckUtil.SUITS.Length; suit1++)
                    {
                        for (int suit2 = (rank1 == rank2) ? suit1 + 1 : 0; suit2 < DeckUtil.SUITS.Length; suit2++)
                        {
                            if (rank1 != rank2 || suit1 != suit2)
                            {
                                if ((missingCards[0] == DeckUtil.RANKS[rank1] && missingCards[1] == DeckUtil.SUITS[suit1]) ||
                                    (missingCards[0] == DeckUtil.RANKS[rank2] && missingCards[1] == DeckUtil.SUITS[suit2]) ||
                                    (missingCards[2] == DeckUtil.RANKS[rank1] && missingCards[3] == DeckUtil.SUITS[suit1]) ||
                                    (missingCards[2] == DeckUtil.RANKS[rank2] && missingCards[3] == DeckUtil.SUITS[suit2]))
                                {
                                    noHoldCount++;
                                }
                                else
                                {
                                    holdCount++;
                                }
                                handCount++;
                            }
                        }
                    }
                }
            }
            Console.WriteLine("holdCount={0}, noHoldCount={1}, handCount={2}", holdCount, noHoldCount, handCount);
        }

        /// <summary>
        /// Fraction of opponent holdings still possible once the hero's two cards are known, for an
        /// opponent range of handRange. Hands are taken in strength order while the cumulative
        /// range stays within handRange. Each hand adds the combos of its class that avoid the
        /// hero's cards, chosen by how many ranks it shares with them. The total is divided by
        /// 1225, the two-card combos left from 50 unseen cards.
        /// </summary>
        public static double ComputeHoldRange(string missingCards, double handRange)
        {
            // Ranges at or below 0 and at or above 1 return the bounds without scanning.
            if (0d >= handRange)
            {
                return 0d;
            }
            if (1d <= handRange)
            {
                return 1d;
            }

            int holdCount = 0;
            // Starts 0.0001 low, as ToHandString allows for rounding, so the hand that reaches
            // handRange is counted.
            double range = -0.0001;
            // missingCards is a hand-class string from here on. If it is not a pair, suited or
            // unsuited shape, no case matches and the result is 0.
            missingCards = DeckUtil.NormalizeHand(missingCards);
            switch (GetHandType(missingCards))
            {
                // Hero holds a pair, e.g. AA. Opponent AA keeps C(2,2) = 1 combo, a suited hand
                // using that rank keeps 2 (one per remaining ace), and an offsuit hand using it
                // keeps 2 × 4 − 2 = 6.
                case HandType.Pair:
                    foreach (string hand in s_strHands)
                    {
                        range += GetHandPercentage(hand);
                        if (range > handRange)
                        {
                            break;
                        }
                        switch (GetHandType(hand))
                        {
                            case HandType.Pair:
                                holdCount += (missingCards[0] == hand[0]) ? 1 : 6;
                                break;
                            case HandType.Suited:
                                holdCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1]) ? 2 : 4;
                                break;
                            case HandType.Unsuited:
                                holdCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1]) ? 6 : 12;
                                break;
                        }
                    }
                    break;
                // Hero holds a suited holding, e.g. AKs. Opponent AA or KK keeps C(3,2) = 3, a
                // suited hand sharing a rank keeps 3, AK offsuit keeps 3 × 3 − 3 = 6, and an
                // offsuit hand sharing one rank keeps 3 × 4 − 3 = 9.
                case HandType.Suited:
                    foreach (string hand in s_strHands)
                    {
                        range += GetHandPercentage(hand);
                        if (range > handRange)
                        {
                            break;
                        }
                        switch (GetHandType(hand))
                        {
                            case HandType.Pair:
                                holdCount += (missingCards[0] == hand[0] || missingCards[1] == hand[0]) ? 3 : 6;
                                break;
                            case HandType.Suited:
                                holdCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1]) ? 3 : 4;
                                break;
                            case HandType.Unsuited:
                                if (missingCards[0] == hand[0])
                                {
                                    holdCount += (missingCards[1] == hand[1]) ? 6 : 9;
                                }
                                else
                                {
                                    holdCount += (missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1]) ? 9 : 12;
                                }
                                break;
                        }
                    }
                    break;
                // Hero holds an offsuit holding, e.g. AK. Opponent AKs keeps 2 (the two suits
                // neither card uses), a suited hand sharing one rank keeps 3, AK offsuit keeps 3 ×
                // 3 − 2 = 7, and an offsuit hand sharing one rank keeps 9.
                case HandType.Unsuited:
                    foreach (string hand in s_strHands)
                    {
                        range += GetHandPercentage(hand);
                        if (range > handRange)
                        {
                            break;
                        }
                        switch (GetHandType(hand))
                        {
                            case HandType.Pair:
                                holdCount += (missingCards[0] == hand[0] || missingCards[1] == hand[0]) ? 3 : 6;
                                break;
                            case HandType.Suited:
                                if (missingCards[0] == hand[0])
                                {
                                    holdCount += (missingCards[1] == hand[1]) ? 2 : 3;
                                }
                                else if (missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1])
                                {
                                    holdCount += 3;
                                }
                                else
                                {
                                    holdCount += 4;
                                }
                                break;
                            case HandType.Unsuited:
                                if (missingCards[0] == hand[0])
                                {
                                    holdCount += (missingCards[1] == hand[1]) ? 7 : 9;
                                }
                                else if (missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1])
                                {
                                    holdCount += 9;
                                }
                                else
                                {
                                    holdCount += 12;
                                }
                                break;
                        }
                    }
                    break;
            }

            double holdRange = holdCount / 1225d;
            if (0d > holdRange)
            {
                holdRange = 0d;
            }
            else if (1d < holdRange)
            {
                holdRange = 1d;
            }
            return holdRange;
        }

        /// <summary>
        /// Share of the 1326 combos held by one class: 6/1326 for a pair, 12/1326 for a
        /// two-character non-pair, and 4/1326 for any three-character string. Summed along
        /// s_strHands these give the cumulative ranges used by ToHandRange, ToHandString and
        /// ComputeHoldRange.
        /// </summary>
        public static double GetHandPercentage(string strHand)
        {
            double percentage = 0d;
            switch (strHand.Length)
            {
                case 2:
                    if (strHand[0] == strHand[1])
                    {
                        percentage = 0.004524886877828055;
                    }
                    else
                    {
                        percentage = 0.00904977375565611;
                    }
                    break;
                case 3:
                    percentage = 0.0030165912518853697;
                    break;
            }
            return percentage;
        }
        #endregion // Hand Methods

        #region Equity Table Methods
        /// <summary>
        /// Allocates a zeroed triangle for every hand: 171 cells (18 + 17 + … + 1) of two ushorts
        /// each. If a table already exists it returns at once, so compiling over a loaded table
        /// overwrites cells in place.
        /// </summary>
        public static void InitializeEquityTable()
        {
            if (s_equityTable != null)
            {
                return;
            }
            s_equityTable = new Hashtable();
            foreach (string hand in s_strHands)
            {
                ushort[][,] equities = new ushort[s_callingPercentages.Length][,];
                for (int row = 0; row < s_callingPercentages.Length; row++)
                {
                    equities[row] = new ushort[s_callingPercentages.Length - row, 2];
                    for (int col = 0; col < s_callingPercentages.Length - row; col++)
                    {
                        equities[row][col, 0] = 0;
                        equities[row][col, 1] = 0;
                    }
                }
                s_equityTable[hand] = equities;
            }
        }

        /// <summary>
        /// Maps the stored 0..65535 scale back to 0..1; 32767 reads as about 0.49999.
        /// </summary>
        private static double UshortToDouble(ushort n)
        {
            return n / (double)ushort.MaxValue;
        }

        /// <summary>
        /// Scales 0..1 onto 0..65535 and truncates, so 0.5 becomes 32767.
        /// </summary>
        private static ushort DoubleToUshort(double x)
        {
            return (ushort)(ushort.MaxValue * x);
        }

        /// <summary>
        /// Truncates to a whole percent: 0.157 becomes 15.
        /// </summary>
        private static int RangeToPercent(double range)
        {
            return (int)(100d * range);
        }

        private static double PercentToRange(int percent)
        {
            return 0.01 * percent;
        }

        /// <summary>
        /// Returns the index of the largest grid percent at or below the range. Range 0.07 is 7
        /// percent: the scan passes 6 at index 6, meets 8 at index 7 and steps back to 6. Range
        /// 0.08 matches index 7 directly.
        /// </summary>
        private static int GetLowRangeIndex(double range)
        {
            int percent = RangeToPercent(range);
            int index = 0;
            for (; index < s_callingPercentages.Length; index++)
            {
                if (s_callingPercentages[index] == percent)
                {
                    break;
                }
                if (s_callingPercentages[index] > percent)
                {
                    index--;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Reads one triangle cell for two grid indexes given in either order. Players 0 and 1 read
        /// the two stored values, and player 2 gets what is left, 1 minus both; any other player
        /// number gives 0. Loads the embedded table first if none exists.
        /// </summary>
        private static double GetRawEquity(string hand, int row, int col, int player)
        {
            if (s_equityTable == null)
            {
                ReadEquityTable();
            }
            ushort[][,] equities = (ushort[][,])s_equityTable[hand];
            int lowIndex = (row <= col) ? row : col;
            int highIndex = (row <= col) ? col : row;
            ushort equity1 = equities[lowIndex][highIndex - lowIndex, 0];
            ushort equity2 = equities[lowIndex][highIndex - lowIndex, 1];
            double equity = 0d;
            switch (player)
            {
                case 0:
                    equity = UshortToDouble(equity1);
                    break;
                case 1:
                    equity = UshortToDouble(equity2);
                    break;
                case 2:
                    equity = 1d - UshortToDouble(equity1) - UshortToDouble(equity2);
                    break;
            }
            return equity;
        }

        /// <summary>
        /// Single-opponent form: the second range is 0, which sits at grid index 0.
        /// </summary>
        public static double GetWinRateOld(string hand, double handRange1, int player)
        {
            return GetWinRateOld(hand, handRange1, 0d, player);
        }

        /// <summary>
        /// Bilinear interpolation of the calling-percentage table. Both ranges are bracketed by
        /// grid points and the four corner cells are read. The result is interpolated first along
        /// the low range, then along the high range. Example: ranges 0.07 and 0.35 read indexes 6–7
        /// (6 and 8 percent) and 13–14 (30 and 40 percent), each at the midpoint of its bracket.
        /// </summary>
        public static double GetWinRateOld(string hand, double handRange1, double handRange2, int player)
        {
            hand = DeckUtil.NormalizeHand(hand);
            if (hand == null || 0 >= hand.Length)
            {
                return 0d;
            }

            // Order the ranges and swap the opponents if needed
            double lowRange, highRange;
            // Cells are keyed by the smaller range first. When the ranges arrive the other way
            // round, the opponents trade places and players 1 and 2 are swapped so each stays with
            // its range.
            if (handRange1 <= handRange2)
            {
                lowRange = handRange1;
                highRange = handRange2;
            }
            else
            {
                lowRange = handRange2;
                highRange = handRange1;
                player = (1 == player) ? 2 : ((2 == player) ? 1 : player);
            }

            int lowIndex1 = GetLowRangeIndex(lowRange);
            // At the last grid point (100 percent), both ends of the bracket are the same index.
            int lowIndex2 = (lowIndex1 + 1 < s_callingPercentages.Length) ? lowIndex1 + 1 : lowIndex1;
            int highIndex1 = GetLowRangeIndex(highRange);
            int highIndex2 = (highIndex1 + 1 < s_callingPercentages.Length) ? highIndex1 + 1 : highIndex1;
            double lowRange1 = PercentToRange(s_callingPercentages[lowIndex1]);
            double lowRange2 = PercentToRange(s_callingPercentages[lowIndex2]);
            double highRange1 = PercentToRange(s_callingPercentages[highIndex1]);
            double highRange2 = PercentToRange(s_callingPercentages[highIndex2]);

            // Interpolate between the four surrounding table entries
            double[,] equities = new double[2, 2];
            // GetRawEquity orders its two indexes itself, so a corner where the low bracket's
            // upper index passes the high bracket's lower index still reads a stored cell.
            equities[0, 0] = GetRawEquity(hand, lowIndex1, highIndex1, player);
            equities[0, 1] = GetRawEquity(hand, lowIndex2, highIndex1, player);
            equities[1, 0] = GetRawEquity(hand, lowIndex1, highIndex2, player);
            equities[1, 1] = GetRawEquity(hand, lowIndex2, highIndex2, player);
            double equity1 = MathUtil.ComputeLinearInterpolation(lowRange, lowRange1, lowRange2, equities[0, 0], equities[0, 1]);
            double equity2 = MathUtil.ComputeLinearInterpolation(lowRange, lowRange1, lowRange2, equities[1, 0], equities[1, 1]);
            return MathUtil.ComputeLinearInterpolation(highRange, highRange1, highRange2, equity1, equity2);
        }

        /// <summary>
        /// Stores two scaled equities for a pair of grid percents given in either order. The
        /// percents must be members of s_callingPercentages, since only they are keys of
        /// s_rangeIndexTable. The smaller percent picks the row and the distance between the two
        /// indexes picks the column: percents 6 and 30 (indexes 6 and 13) go to [6][7].
        /// </summary>
        private static void SetEquity(string hand, int handRange1, int handRange2, ushort equity1, ushort equity2)
        {
            if (s_rangeIndexTable == null)
            {
                s_rangeIndexTable = new Hashtable();
                int index = 0;
                foreach (int percent in s_callingPercentages)
                {
                    s_rangeIndexTable[percent] = index++;
                }
            }
            // ReadEquityTable allocates the table through InitializeEquityTable before calling
            // back here, so during a load this check is already satisfied and does not recurse.
            if (s_equityTable == null)
            {
                ReadEquityTable();
            }

            ushort[][,] equities = (ushort[][,])s_equityTable[hand];
            int row = (int)s_rangeIndexTable[(handRange1 <= handRange2) ? handRange1 : handRange2];
            int col = (int)s_rangeIndexTable[(handRange1 > handRange2) ? handRange1 : handRange2] - row;
            equities[row][col, 0] = equity1;
            equities[row][col, 1] = equity2;
        }

        private static void SetEquity(string hand, int handRange1, int handRange2, double equity1, double equity2)
        {
            SetEquity(hand, handRange1, handRange2, DoubleToUshort(equity1), DoubleToUshort(equity2));
        }
        #endregion // Equity Table Methods

        #region Hand Range Conversion Methods
        /// <summary>
        /// Cumulative range through and including the hand: AA gives 6/1326 ≈ 0.0045, KK 12/1326 ≈
        /// 0.0090, AKs 16/1326 ≈ 0.0121. The string must be spelled exactly as in s_strHands; an
        /// unknown key makes the cast of the null entry throw.
        /// </summary>
        public static double ToHandRange(string hand)
        {
            if (s_handStringToRangeTable == null)
            {
                s_handStringToRangeTable = new Hashtable();
                double range = 0d;
                foreach (string strHand in s_strHands)
                {
                    range += GetHandPercentage(strHand);
                    s_handStringToRangeTable[strHand] = range;
                }
            }
            return (double)s_handStringToRangeTable[hand];
        }

        /// <summary>
        /// Goes through the combo prefix sums: rank 3 is 16 combos, 16/1326 ≈ 0.0121. Ranks at or
        /// below 0 give 0, and ranks of 169 or more give 1.
        /// </summary>
        public static double ToHandRange(int rank)
        {
            return HandCountToHandRange(ToHandCount(rank));
        }

        /// <summary>
        /// 1-based position in s_strHands (AA is 1, AK is 5), with the same spelling rule and
        /// unknown-key behaviour as ToHandRange(string).
        /// </summary>
        public static int ToHandRank(string hand)
        {
            if (s_handStringToRankTable == null)
            {
                s_handStringToRankTable = new Hashtable();
                int rank = 0;
                foreach (string strHand in s_strHands)
                {
                    rank++;
                    s_handStringToRankTable[strHand] = rank;
                }
            }
            return (int)s_handStringToRankTable[hand];
        }

        /// <summary>
        /// Rank 1 is AA; the rank must lie in 1..169.
        /// </summary>
        public static string ToHandString(int rank)
        {
            return KSHands[rank - 1];
        }

        /// <summary>
        /// Returns the first hand whose cumulative range, with 0.0001 added for rounding, reaches
        /// the given range: 0.01 → AKs. A range above the final sum returns an empty string.
        /// </summary>
        public static string ToHandString(double range)
        {
            string result = string.Empty;
            double handRange = 0.0001;
            foreach (string hand in s_strHands)
            {
                handRange += GetHandPercentage(hand);
                if (handRange >= range)
                {
                    result = hand;
                    break;
                }
            }
            return result;
        }
        #endregion // Hand Range Conversion Methods

        #region Equity File Methods
        /// <summary>
        /// Checks a comma-separated equity source (hand, low percent, high percent, two equities in
        /// percent). Every line that fails to parse, lacks exactly five fields, has an empty field
        /// or has a zero equity is copied to errorFile. Lines with too few fields throw on the
        /// field access and are copied by the inner catch. NormalizeHand's result is discarded, so
        /// only an exception from it has an effect.
        /// </summary>
        public static void ValidateEquityTextFile(string inputFile, string errorFile)
        {
            try
            {
                using (StreamWriter errorWriter = new StreamWriter(File.Open(errorFile, FileMode.Create)))
                {
                    using (StreamReader reader = new StreamReader(inputFile))
                    {
                        char[] separators = new char[] { ',' };
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            try
                            {
                                string[] values = line.Split(separators);
                                DeckUtil.NormalizeHand(values[0].Trim());
                                if (0 < values[1].Length)
                                {
                                    int.Parse(values[1]);
                                }
                                if (0 < values[2].Length)
                                {
                                    int.Parse(values[2]);
                                }
                                double equity1 = (0 < values[3].Length) ? 0.01 * double.Parse(values[3]) : 0d;
                                double equity2 = (0 < values[4].Length) ? 0.01 * double.Parse(values[4]) : 0d;
                                if (5 != values.Length || values[0].Length == 0 || values[1].Length == 0 || values[2].Length == 0 ||
                                    values[3].Length == 0 || values[4].Length == 0 || 0d == equity1 || 0d == equity2)
                                {
                                    errorWriter.WriteLine(line);
                                }
                            }
                            catch (Exception)
                            {
                                errorWriter.WriteLine(line);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("{0} could not be read: ", inputFile);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Builds the binary equity file in two passes. First the text source is parsed into the
        /// in-memory table through SetEquity; any read or parse error stops the method before the
        /// output is opened. The layout is 4 signature bytes, the version and the grid size as
        /// ushorts, then for each hand in s_strHands order the triangle row by row. Each cell is
        /// two little-endian ushorts: 171 cells, 684 bytes per hand.
        /// </summary>
        public static void CompileEquityTable(string inputFile, string outputFile)
        {
            InitializeEquityTable();
            try
            {
                using (StreamReader reader = new StreamReader(inputFile))
                {
                    char[] separators = new char[] { ',' };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] values = line.Split(separators);
                        string hand = DeckUtil.NormalizeHand(values[0].Trim());
                        // An empty percent field becomes 0, which is the first grid point.
                        // Equities arrive in percent and are scaled to 0..1.
                        int handRange1 = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                        int handRange2 = (0 < values[2].Length) ? int.Parse(values[2]) : 0;
                        double equity1 = (0 < values[3].Length) ? 0.01 * double.Parse(values[3]) : 0d;
                        double equity2 = (0 < values[4].Length) ? 0.01 * double.Parse(values[4]) : 0d;
                        SetEquity(hand, handRange1, handRange2, equity1, equity2);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("{0} could not be read: ", inputFile);
                Console.WriteLine(ex.Message);
                return;
            }

            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
                {
                    writer.Write(FILE_SIGNATURE);
                    writer.Write(FILE_VERSION);
                    writer.Write((ushort)s_callingPercentages.Length);
                    foreach (string hand in s_strHands)
                    {
                        ushort[][,] equities = (ushort[][,])s_equityTable[hand];
                        foreach (ushort[,] rowEquities in equities)
                        {
                            // Walks a row's cells and then each cell's two player values, the
                            // order ReadEquityTable reads them back.
                            for (int col = rowEquities.GetLowerBound(0); col <= rowEquities.GetUpperBound(0); col++)
                            {
                                for (int player = rowEquities.GetLowerBound(1); player <= rowEquities.GetUpperBound(1); player++)
                                {
                                    writer.Write(rowEquities[col, player]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("The file could not be written:");
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same parse and same output layout as CompileEquityTable.
        /// </summary>
        public static void CompileEquityTableV1(string inputFile, string outputFile)
        {
            InitializeEquityTable();
            try
            {
                using (StreamReader reader = new StreamReader(inputFile))
                {
                    char[] separators = new char[] { ',' };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] values = line.Split(separators);
                        string hand = DeckUtil.NormalizeHand(values[0].Trim());
                        int handRange1 = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                        int handRange2 = (0 < values[2].Length) ? int.Parse(values[2]) : 0;
                        double equity1 = (0 < values[3].Length) ? 0.01 * double.Parse(values[3]) : 0d;
                        double equity2 = (0 < values[4].Length) ? 0.01 * double.Parse(values[4]) : 0d;
                        SetEquity(hand, handRange1, handRange2, equity1, equity2);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("{0} could not be read: ", inputFile);
                Console.WriteLine(ex.Message);
                return;
            }

            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
                {
                    writer.Write(FILE_SIGNATURE);
                    writer.Write(FILE_VERSION);
                    writer.Write((ushort)s_callingPercentages.Length);
                    foreach (string hand in s_strHands)
                    {
                        ushort[][,] equities = (ushort[][,])s_equityTable[hand];
                        foreach (ushort[,] rowEquities in equities)
                        {
                            for (int col = rowEquities.GetLowerBound(0); col <= rowEquities.GetUpperBound(0); col++)
                            {
                                for (int player = rowEquities.GetLowerBound(1); player <= rowEquities.GetUpperBound(1); player++)
                                {
                                    writer.Write(rowEquities[col, player]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("The file could not be written:");
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Fills the equity table from the embedded resource in the order CompileEquityTable writes
        /// it, taking the grid size from s_callingPercentages rather than from the header. Read
        /// errors are printed, and cells stored before the error stay set.
        /// </summary>
        private static void ReadEquityTable()
        {
            if (s_equityTable == null)
            {
                InitializeEquityTable();
            }
            try
            {
                int offset = 0;
                byte[] data = BradeBex.General.Properties.Resources.SklanskyChubukovWinRates;

                // Skip the signature, the version and the number of calling percentages
                offset += 4;
                // The version and the grid size are two ushorts, 2 + 2 bytes.
                offset += 4;

                foreach (string hand in s_strHands)
                {
                    for (int row = 0; row < s_callingPercentages.Length; row++)
                    {
                        for (int col = row; col < s_callingPercentages.Length; col++)
                        {
                            // C# evaluates operands left to right, so the first byte read is the
                            // low byte, matching the little-endian ushorts that BinaryWriter
                            // writes.
                            ushort equity1 = (ushort)(data[offset++] + (data[offset++] << 8));
                            ushort equity2 = (ushort)(data[offset++] + (data[offset++] << 8));
                            SetEquity(hand, s_callingPercentages[row], s_callingPercentages[col], equity1, equity2);
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Read error: ");
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Writes the table back as text in the compile input format. Each line holds a hand and a
        /// grid pair r ≤ c, followed by the player 0 and player 1 equities in percent with two
        /// decimals.
        /// </summary>
        public static void DumpEquityTable(string fileName)
        {
            if (s_equityTable == null)
            {
                ReadEquityTable();
            }
            using (TextWriter writer = new StreamWriter(fileName))
            {
                foreach (string hand in s_strHands)
                {
                    for (int row = 0; row < s_callingPercentages.Length; row++)
                    {
                        for (int col = row; col < s_callingPercentages.Length; col++)
                        {
                            object[] values = new object[5];
                            values[0] = hand;
                            values[1] = s_callingPercentages[row];
                            values[2] = s_callingPercentages[col];
                            // Passes ranges made from grid percents, so each lookup is asked at a
                            // stored grid point.
                            values[3] = 100d * GetWinRateOld(hand, PercentToRange(s_callingPercentages[row]), PercentToRange(s_callingPercentages[col]), 0);
                            values[4] = 100d * GetWinRateOld(hand, PercentToRange(s_callingPercentages[row]), PercentToRange(s_callingPercentages[col]), 1);
                            writer.WriteLine("{0,3},{1,3},{2,3},{3,4:F2},{4,4:F2}", values);
                        }
                    }
                }
                writer.Close();
            }
        }
        #endregion // Equity File Methods

        #region Hand Range Evaluation Methods
        /// <summary>
        /// Returns how many hands, counted from the top of s_strHands, the evaluator accepts,
        /// assuming acceptance is monotonic along that order. A negative score fails and 0 passes
        /// during the search, but the last hand must score strictly above 0 to return 168 at once.
        /// If the first hand fails, the result is 0. Example: when the first 50 hands pass, low
        /// ends at 49 and high at 50, which is returned.
        /// </summary>
        private int EvaluateKSRankings(EvaluateHandDelegate evaluator)
        {
            int low = 0;
            if (0d > evaluator(s_strHands[low]))
            {
                return low;
            }
            int high = s_strHands.Length - 1;
            if (0d < evaluator(s_strHands[high]))
            {
                return high;
            }

            // Binary search for the first hand that fails
            while (high - low > 1)
            {
                int mid = (high + low) / 2;
                if (0d > evaluator(s_strHands[mid]))
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }
            return high;
        }

        /// <summary>
        /// Finds the weakest hand the evaluator accepts by binary search over positions and returns
        /// its cumulative range. Each probe is evaluated through a concrete holding built by
        /// HandIndexToCards and DeckUtil.CardsToString, and that string must be a key of
        /// ToHandRange's table. If the weakest hand passes, the result is 1.
        /// </summary>
        public static double ComputeHandRange(EvaluateHandDelegate evaluator)
        {
            int handCount = GetUniqueHandCount();
            int high = handCount - 1;
            int low = 0;
            int mid = (low + high) / 2;
            string[] cards = new string[2];
            HandIndexToCards(ref cards, high);
            string hand = DeckUtil.CardsToString(cards);
            if (0d <= evaluator(hand))
            {
                return 1d;
            }

            string bestHand = string.Empty;
            // mid rounds up when moving up and down when moving down, so the loop ends once mid
            // meets low. Position 0 is never evaluated: when every probe fails, bestHand stays
            // empty and the result is 0.
            while (mid > low)
            {
                HandIndexToCards(ref cards, mid);
                hand = DeckUtil.CardsToString(cards);
                if (0d <= evaluator(hand))
                {
                    low = mid;
                    mid = (low + high + 1) / 2;
                    bestHand = hand;
                }
                else
                {
                    high = mid;
                    mid = (low + high) / 2;
                }
            }
            if (string.Empty == bestHand)
            {
                return 0d;
            }
            return ToHandRange(bestHand);
        }

        /// <summary>
        /// Maps a rank character to its row in the masks and in ToString's arrays, A = 0 through 2
        /// = 12. Any other character maps to 0, the same as A.
        /// </summary>
        public static int RankToIndex(char rank)
        {
            int index = 0;
            switch (rank)
            {
                case 'A':
                    index = 0;
                    break;
                case 'K':
                    index = 1;
                    break;
                case 'Q':
                    index = 2;
                    break;
                case 'J':
                    index = 3;
                    break;
                case 'T':
                    index = 4;
                    break;
                case '9':
                    index = 5;
                    break;
                case '8':
                    index = 6;
                    break;
                case '7':
                    index = 7;
                    break;
                case '6':
                    index = 8;
                    break;
                case '5':
                    index = 9;
                    break;
                case '4':
                    index = 10;
                    break;
                case '3':
                    index = 11;
                    break;
                case '2':
                    index = 12;
                    break;
            }
            return index;
        }

        /// <summary>
        /// Text summary of the top of s_strHands that the range covers. Each high rank records the
        /// weakest suited and offsuit kickers reached, and the weakest pair gives a term such as
        /// TT+. Then each high rank in order, up to the first with no suited hand, adds offsuit and
        /// suited terms. With DeckUtil.RANKS in A-to-2 order, ToHandRange(AQ) covers AA through AQ
        /// and yields TT+,AQ+: AQs folds into AQ+ because its kicker matches.
        /// </summary>
        public static string ToString(double range)
        {
            if (0.0045 > range)
            {
                // The cutoff sits just under AA's share of 6/1326 ≈ 0.004525. Past it, the 0.0001
                // slack below always admits AA, so the text starts with a pair term.
                return "No hands";
            }
            if (0.9999 < range)
            {
                return "All hands";
            }

            int pairIndex = -1;
            int[] suitedIndexes = new int[DeckUtil.RANKS.Length];
            int[] offSuitIndexes = new int[DeckUtil.RANKS.Length];
            for (int index = 0; index < DeckUtil.RANKS.Length; index++)
            {
                suitedIndexes[index] = offSuitIndexes[index] = -1;
            }

            // Find the weakest kicker for each rank inside the range
            foreach (string hand in s_strHands)
            {
                double handRange = ToHandRange(hand);
                // The first hand whose cumulative range passes the limit by more than 0.0001 of
                // rounding ends the scan, so a straddling hand is left out.
                if (handRange > range + 0.0001)
                {
                    break;
                }
                // Every hand in s_strHands lists the higher rank first, so hand[0] is the high
                // card and hand[1] the kicker.
                int rankIndex = RankToIndex(hand[0]);
                if (hand[0] == hand[1])
                {
                    pairIndex = rankIndex;
                }
                else if (2 < hand.Length && 's' == hand[2])
                {
                    // Later hands are weaker, so each overwrite leaves the weakest kicker reached
                    // so far.
                    suitedIndexes[rankIndex] = RankToIndex(hand[1]);
                }
                else
                {
                    offSuitIndexes[rankIndex] = RankToIndex(hand[1]);
                }
            }

            StringBuilder text = new StringBuilder();
            if (0 <= pairIndex)
            {
                text.Append(string.Format("{0}{0}+", DeckUtil.RANKS[pairIndex]));
            }
            for (int index = 0; index < DeckUtil.RANKS.Length; index++)
            {
                if (0 > suitedIndexes[index])
                {
                    break;
                }
                // A high rank is written only when it is the last rank, when its suited and
                // offsuit kickers differ, or when either kicker differs from the next rank's; a
                // rank matching the next one in both is skipped.
                if (index >= DeckUtil.RANKS.Length - 1 || suitedIndexes[index] != offSuitIndexes[index] ||
                    suitedIndexes[index] != suitedIndexes[index + 1] || offSuitIndexes[index] != offSuitIndexes[index + 1])
                {
                    if (0 <= offSuitIndexes[index])
                    {
                        text.Append(string.Format(",{0}{1}+", DeckUtil.RANKS[index], DeckUtil.RANKS[offSuitIndexes[index]]));
                    }
                    if (suitedIndexes[index] != offSuitIndexes[index])
                    {
                        text.Append(string.Format(",{0}{1}s+", DeckUtil.RANKS[index], DeckUtil.RANKS[suitedIndexes[index]]));
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Combo count to range fraction: 663 gives 0.5 and 1326 gives 1.
        /// </summary>
        private static double HandCountToHandRange(int handCount)
        {
            return handCount / (double)TOTAL_HAND_COUNT;
        }

        /// <summary>
        /// Fills both thousandth tables in one pass over s_strHands. Each hand claims the
        /// not-yet-claimed slots up to floor(1000 × cumulative range) − 1. AA (0.0045) takes slots
        /// 0–3 with count 6 and position 0; KK (0.0090) takes 4–8 with count 12 and position 1.
        /// Slots 999 and 1000 are then set to the full 1326 and 169.
        /// </summary>
        private static void InitializeRangeToHandTables()
        {
            if (s_rangeToHandCount == null)
            {
                s_rangeToHandCount = new int[1001];
                s_rangeToHandRank = new int[1001];
                int handCount = 0;
                int rangeIndex = 0;
                int handRank = 0;
                foreach (string hand in s_strHands)
                {
                    handCount += GetHandCount(hand);
                    for (int maxIndex = (int)(1000d * HandCountToHandRange(handCount)) - 1; rangeIndex <= maxIndex; rangeIndex++)
                    {
                        s_rangeToHandCount[rangeIndex] = handCount;
                        s_rangeToHandRank[rangeIndex] = handRank;
                    }
                    handRank++;
                }
                s_rangeToHandCount[999] = handCount;
                s_rangeToHandRank[999] = handRank;
                s_rangeToHandCount[1000] = handCount;
                s_rangeToHandRank[1000] = handRank;
            }
        }

        /// <summary>
        /// Combos held by a range fraction, read from the thousandth table: 0.005 lands in slot 5
        /// and gives 12 (AA and KK). An index above 999, i.e. a range of 1 or more, returns 1326.
        /// </summary>
        public static int ToHandCount(double range)
        {
            if (s_rangeToHandCount == null)
            {
                InitializeRangeToHandTables();
            }
            int rangeIndex = (int)(1000d * range);
            if (999 < rangeIndex)
            {
                return TOTAL_HAND_COUNT;
            }
            return s_rangeToHandCount[rangeIndex];
        }

        /// <summary>
        /// Position of the covering hand at the range's thousandth slot. 0.005 gives 1 (KK's
        /// position), and ranges of 1 or more give 169.
        /// </summary>
        public static int ToHandRank(double range)
        {
            if (s_rangeToHandRank == null)
            {
                InitializeRangeToHandTables();
            }
            int rangeIndex = (int)(1000d * range);
            if (999 < rangeIndex)
            {
                return UNIQUE_HAND_COUNT;
            }
            return s_rangeToHandRank[rangeIndex];
        }

        private static void InitializeHandRankToHandCountTable()
        {
            if (s_handRankToHandCount == null)
            {
                s_handRankToHandCount = new int[s_strHands.Length + 1];
                int handCount = 0;
                for (int handRank = 0; handRank <= s_strHands.Length; handRank++)
                {
                    if (0 < handRank)
                    {
                        handCount += GetHandCount(s_strHands[handRank - 1]);
                    }
                    s_handRankToHandCount[handRank] = handCount;
                }
            }
        }

        /// <summary>
        /// Combos in the top handRank hands: rank 10 gives 68 and rank 20 gives 132. Ranks at or
        /// below 0 give 0 and ranks of 169 or more give 1326 without touching the table.
        /// </summary>
        private static int ToHandCount(int handRank)
        {
            if (0 >= handRank)
            {
                return 0;
            }
            if (UNIQUE_HAND_COUNT <= handRank)
            {
                return TOTAL_HAND_COUNT;
            }
            if (s_handRankToHandCount == null)
            {
                InitializeHandRankToHandCountTable();
            }
            return s_handRankToHandCount[handRank];
        }

        /// <summary>
        /// Writes one line per hand: its zero-based position, the hand, the cumulative range, the
        /// combo count and the ToString summary of that range.
        /// </summary>
        public static void DumpHandRanks(string fileName)
        {
            using (TextWriter writer = new StreamWriter(fileName))
            {
                int handCount = 0;
                int handRank = 0;
                foreach (string hand in s_strHands)
                {
                    handCount += GetHandCount(hand);
                    string hands = ToString(HandCountToHandRange(handCount));
                    object[] values = new object[5];
                    values[0] = handRank;
                    values[1] = hand;
                    values[2] = HandCountToHandRange(handCount);
                    values[3] = handCount;
                    values[4] = hands;
                    writer.WriteLine("{0,3}, {1,3}, range={2,6:F4}, hc={3,4}, hands={4}", values);
                    handRank++;
                }
                writer.Close();
            }
        }
        #endregion // Hand Range Evaluation Methods

        #region Range Versus Range Methods
        /// <summary>
        /// Heads-up equity of one range against another by bilinear interpolation in
        /// s_headsUpRangeEquity, with both ranges clamped to 0.01..1. When the hero's range is
        /// wider, the call is made the other way round and its result subtracted from 1, so the
        /// table is only read with hero ≤ opponent.
        /// </summary>
        public static double GetWinRateOld(double heroHandRange, double opponentHandRange)
        {
            // Clamp the ranges to the table
            if (heroHandRange < s_headsUpRanges[0])
            {
                heroHandRange = s_headsUpRanges[0];
            }
            else if (heroHandRange > s_headsUpRanges[s_headsUpRanges.Length - 1])
            {
                heroHandRange = s_headsUpRanges[s_headsUpRanges.Length - 1];
            }
            if (opponentHandRange < s_headsUpRanges[0])
            {
                opponentHandRange = s_headsUpRanges[0];
            }
            else if (opponentHandRange > s_headsUpRanges[s_headsUpRanges.Length - 1])
            {
                opponentHandRange = s_headsUpRanges[s_headsUpRanges.Length - 1];
            }

            if (heroHandRange > opponentHandRange)
            {
                return 1d - GetWinRateOld(opponentHandRange, heroHandRange);
            }

            // Each index becomes the last grid point strictly below the value, so a value equal to
            // a grid point sits at the top of the bracket below it: 0.1 brackets as 0.05–0.1
            // (indexes 2 and 3). After clamping no index exceeds 9, so the next index stays inside
            // the table.
            int heroIndex = 0;
            int opponentIndex = 0;
            for (int index = 0; index < s_headsUpRanges.Length; index++)
            {
                if (heroHandRange > s_headsUpRanges[index])
                {
                    heroIndex = index;
                }
                if (opponentHandRange > s_headsUpRanges[index])
                {
                    opponentIndex = index;
                }
            }
            int heroNextIndex = (heroIndex == s_headsUpRanges.Length) ? heroIndex : heroIndex + 1;
            int opponentNextIndex = (opponentIndex == s_headsUpRanges.Length) ? opponentIndex : opponentIndex + 1;
            // Interpolates along the opponent axis for both hero rows, then along the hero axis.
            double lowEquity = MathUtil.ComputeLinearInterpolation(opponentHandRange, s_headsUpRanges[opponentIndex], s_headsUpRanges[opponentNextIndex],
                s_headsUpRangeEquity[heroIndex, opponentIndex], s_headsUpRangeEquity[heroIndex, opponentNextIndex]);
            double highEquity = MathUtil.ComputeLinearInterpolation(opponentHandRange, s_headsUpRanges[opponentIndex], s_headsUpRanges[opponentNextIndex],
                s_headsUpRangeEquity[heroNextIndex, opponentIndex], s_headsUpRangeEquity[heroNextIndex, opponentNextIndex]);
            return MathUtil.ComputeLinearInterpolation(heroHandRange, s_headsUpRanges[heroIndex], s_headsUpRanges[heroNextIndex], lowEquity, highEquity);
        }

        /// <summary>
        /// Builds six 6 × 6 tables on the opponent-range axis 0.05, 0.1, 0.25, 0.5, 0.75, 1. Entry
        /// i of s_threeWayWinRates belongs to the hero range at position i of that same axis.
        /// </summary>
        private static void InitializeThreeWayWinRates()
        {
            s_threeWayWinRates = new ContinuousValueTable[6];
            double[] ranges = new double[] { 0.05, 0.1, 0.25, 0.5, 0.75, 1d };
            double[,] winRates = new double[,] {
                { 0.33, 0.37, 0.39, 0.4, 0.4, 0.41 }, { 0.37, 0.41, 0.44, 0.45, 0.46, 0.46 }, { 0.39, 0.44, 0.49, 0.5, 0.51, 0.51 },
                { 0.4, 0.45, 0.5, 0.52, 0.53, 0.54 }, { 0.4, 0.46, 0.51, 0.53, 0.56, 0.56 }, { 0.41, 0.46, 0.51, 0.54, 0.56, 0.57 } };
            s_threeWayWinRates[0] = new ContinuousValueTable(ranges, ranges, winRates);
            winRates = new double[,] {
                { 0.27, 0.29, 0.32, 0.33, 0.34, 0.34 }, { 0.29, 0.33, 0.37, 0.38, 0.39, 0.39 }, { 0.32, 0.37, 0.42, 0.44, 0.44, 0.45 },
                { 0.33, 0.38, 0.44, 0.46, 0.47, 0.48 }, { 0.34, 0.39, 0.44, 0.47, 0.49, 0.5 }, { 0.34, 0.39, 0.45, 0.48, 0.5, 0.51 } };
            s_threeWayWinRates[1] = new ContinuousValueTable(ranges, ranges, winRates);
            winRates = new double[,] {
                { 0.22, 0.24, 0.26, 0.27, 0.28, 0.28 }, { 0.24, 0.26, 0.29, 0.31, 0.31, 0.32 }, { 0.26, 0.29, 0.33, 0.36, 0.37, 0.37 },
                { 0.27, 0.31, 0.36, 0.39, 0.4, 0.41 }, { 0.28, 0.31, 0.37, 0.4, 0.42, 0.43 }, { 0.28, 0.32, 0.37, 0.41, 0.43, 0.45 } };
            s_threeWayWinRates[2] = new ContinuousValueTable(ranges, ranges, winRates);
            winRates = new double[,] {
                { 0.2, 0.21, 0.22, 0.22, 0.23, 0.23 }, { 0.21, 0.24, 0.26, 0.27, 0.28, 0.28 }, { 0.22, 0.26, 0.29, 0.31, 0.32, 0.33 },
                { 0.22, 0.27, 0.31, 0.33, 0.35, 0.36 }, { 0.23, 0.28, 0.32, 0.35, 0.37, 0.38 }, { 0.23, 0.28, 0.33, 0.36, 0.38, 0.4 } };
            s_threeWayWinRates[3] = new ContinuousValueTable(ranges, ranges, winRates);
            winRates = new double[,] {
                { 0.19, 0.2, 0.22, 0.22, 0.23, 0.23 }, { 0.2, 0.23, 0.24, 0.25, 0.26, 0.26 }, { 0.22, 0.24, 0.28, 0.28, 0.29, 0.3 },
                { 0.22, 0.25, 0.28, 0.3, 0.32, 0.33 }, { 0.23, 0.26, 0.29, 0.32, 0.33, 0.35 }, { 0.23, 0.26, 0.3, 0.33, 0.33, 0.36 } };
            s_threeWayWinRates[4] = new ContinuousValueTable(ranges, ranges, winRates);
            winRates = new double[,] {
                { 0.18, 0.2, 0.2, 0.21, 0.21, 0.22 }, { 0.2, 0.22, 0.23, 0.24, 0.24, 0.24 }, { 0.2, 0.23, 0.25, 0.26, 0.27, 0.28 },
                { 0.21, 0.24, 0.26, 0.28, 0.29, 0.3 }, { 0.21, 0.24, 0.27, 0.29, 0.31, 0.32 }, { 0.22, 0.24, 0.28, 0.3, 0.32, 0.33 } };
            s_threeWayWinRates[5] = new ContinuousValueTable(ranges, ranges, winRates);
        }

        /// <summary>
        /// Three-way win rate of the hero's range against two opponent ranges. The opponents are
        /// put in ascending order, all three ranges are clamped to 0.05..1, and two neighbouring
        /// hero tables are read at the opponent pair and blended. Hero 0.3 lies between 0.25 and
        /// 0.5, so tables 2 and 3 are blended 20% toward table 3; at exactly 1, only the last table
        /// is read.
        /// </summary>
        public static double GetWinRateOld(double heroHandRange, double opponentHandRange1, double opponentHandRange2)
        {
            if (opponentHandRange1 > opponentHandRange2)
            {
                return GetWinRateOld(heroHandRange, opponentHandRange2, opponentHandRange1);
            }
            if (s_threeWayWinRates == null)
            {
                InitializeThreeWayWinRates();
            }

            // Same axis as the tables built in InitializeThreeWayWinRates.
            double[] ranges = new double[] { 0.05, 0.1, 0.25, 0.5, 0.75, 1d };
            double winRate = 0d;
            heroHandRange = MathUtil.Clamp(heroHandRange, 0.05, 1d);
            opponentHandRange1 = MathUtil.Clamp(opponentHandRange1, 0.05, 1d);
            opponentHandRange2 = MathUtil.Clamp(opponentHandRange2, 0.05, 1d);

            // After clamping, the hero range is at least 0.05, so the scan always sets heroIndex
            // to the last axis point at or below it.
            int heroIndex = ranges.Length;
            for (int index = 0; index < ranges.Length; index++)
            {
                if (ranges[index] <= heroHandRange)
                {
                    heroIndex = index;
                }
            }

            if (heroIndex < ranges.Length - 1)
            {
                ContinuousValueTable lowTable = s_threeWayWinRates[heroIndex];
                ContinuousValueTable highTable = s_threeWayWinRates[heroIndex + 1];
                double lowWinRate = lowTable.GetValue(opponentHandRange1, opponentHandRange2);
                double highWinRate = highTable.GetValue(opponentHandRange1, opponentHandRange2);
                winRate = MathUtil.ComputeLinearInterpolation(heroHandRange, ranges[heroIndex], ranges[heroIndex + 1], lowWinRate, highWinRate);
            }
            else
            {
                ContinuousValueTable table = s_threeWayWinRates[heroIndex];
                winRate = table.GetValue(opponentHandRange1, opponentHandRange2);
            }
            return winRate;
        }
        #endregion // Range Versus Range Methods

        #region Hand Simulation Methods
        /// <summary>
        /// Each rank 1-169 goes to the batch file after a 0, then the sampled ranks in pairs with
        /// the first ≤ second: 26 · 27 / 2 = 351 lines.
        /// </summary>
        public static void WriteHandSimsBatchFile(string fileName)
        {
            using (TextWriter writer = new StreamWriter(fileName))
            {
                for (int handIndex = 0; handIndex < UNIQUE_HAND_COUNT; handIndex++)
                {
                    writer.WriteLine("call DoAllHands.bat 0 {0}", handIndex + 1);
                }
                foreach (int handRank1 in s_sampledHandRanks)
                {
                    foreach (int handRank2 in s_sampledHandRanks)
                    {
                        if (handRank1 <= handRank2)
                        {
                            writer.WriteLine("call DoAllHands.bat {0} {1}", handRank1, handRank2);
                        }
                    }
                }
                writer.Close();
            }
        }

        /// <summary>
        /// Writes one script command per pair of distinct ranks, lower rank first, with xx as the
        /// hand: 169 × 168 / 2 = 14196 lines.
        /// </summary>
        public static void WriteRangeVersusRangeBatchFile(string fileName)
        {
            using (TextWriter writer = new StreamWriter(fileName))
            {
                for (int handRank1 = 1; handRank1 <= UNIQUE_HAND_COUNT; handRank1++)
                {
                    for (int handRank2 = handRank1 + 1; handRank2 <= UNIQUE_HAND_COUNT; handRank2++)
                    {
                        writer.WriteLine("AutoIt3 HandSims.au3 xx {0} {1}", handRank1, handRank2);
                    }
                }
                writer.Close();
            }
        }

        /// <summary>
        /// Heads-up entry at zero-based opponent position row, scaled back to 0..1; any player
        /// other than 0 gets the complement. The win-rate tables must already exist.
        /// </summary>
        private static double GetRawWinRateNew(string hand, int row, int player)
        {
            ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
            double winRate = UshortToDouble(winRates[row]);
            if (player != 0)
            {
                winRate = 1d - winRate;
            }
            return winRate;
        }

        /// <summary>
        /// Three-way cell at sample indexes (row, col). Players 0 and 1 read the stored values and
        /// player 2 gets the remainder.
        /// </summary>
        private static double GetRawWinRateNew(string hand, int row, int col, int player)
        {
            CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
            double winRate = 0d;
            switch (player)
            {
                case 0:
                    winRate = winRates.GetValue(row, col, 0);
                    break;
                case 1:
                    winRate = winRates.GetValue(row, col, 1);
                    break;
                case 2:
                    winRate = 1d - winRates.GetValue(row, col, 0) - winRates.GetValue(row, col, 1);
                    break;
            }
            return winRate;
        }

        /// <summary>
        /// Same ordering, player swap and bilinear interpolation as the four-argument
        /// GetWinRateOld, reading the calling-percentage table through GetRawEquity.
        /// </summary>
        public static double GetWinRateNew(string hand, double handRange1, double handRange2, int player)
        {
            hand = DeckUtil.NormalizeHand(hand);
            if (hand == null || 0 >= hand.Length)
            {
                return 0d;
            }

            double lowRange, highRange;
            if (handRange1 <= handRange2)
            {
                lowRange = handRange1;
                highRange = handRange2;
            }
            else
            {
                lowRange = handRange2;
                highRange = handRange1;
                player = (1 == player) ? 2 : ((2 == player) ? 1 : player);
            }

            int lowIndex1 = GetLowRangeIndex(lowRange);
            int lowIndex2 = (lowIndex1 + 1 < s_callingPercentages.Length) ? lowIndex1 + 1 : lowIndex1;
            int highIndex1 = GetLowRangeIndex(highRange);
            int highIndex2 = (highIndex1 + 1 < s_callingPercentages.Length) ? highIndex1 + 1 : highIndex1;
            double lowRange1 = PercentToRange(s_callingPercentages[lowIndex1]);
            double lowRange2 = PercentToRange(s_callingPercentages[lowIndex2]);
            double highRange1 = PercentToRange(s_callingPercentages[highIndex1]);
            double highRange2 = PercentToRange(s_callingPercentages[highIndex2]);

            double[,] equities = new double[2, 2];
            equities[0, 0] = GetRawEquity(hand, lowIndex1, highIndex1, player);
            equities[0, 1] = GetRawEquity(hand, lowIndex2, highIndex1, player);
            equities[1, 0] = GetRawEquity(hand, lowIndex1, highIndex2, player);
            equities[1, 1] = GetRawEquity(hand, lowIndex2, highIndex2, player);
            double equity1 = MathUtil.ComputeLinearInterpolation(lowRange, lowRange1, lowRange2, equities[0, 0], equities[0, 1]);
            double equity2 = MathUtil.ComputeLinearInterpolation(lowRange, lowRange1, lowRange2, equities[1, 0], equities[1, 1]);
            return MathUtil.ComputeLinearInterpolation(highRange, highRange1, highRange2, equity1, equity2);
        }

        /// <summary>
        /// Console check of freshly compiled tables. It reports heads-up entries at or below 0,
        /// three-way sample cells where any of the three players gets 0 or less (the 0, 0 cell is
        /// exempt), and range pairs where the stronger range wins less than half. The range check
        /// sits inside the per-hand loop, so it runs once per hand. The method returns true in
        /// every case.
        /// </summary>
        private static bool ValidateHandSims()
        {
            foreach (string hand in s_strHands)
            {
                for (int row = 0; row < s_strHands.Length; row++)
                {
                    double winRate = GetRawWinRateNew(hand, row, 0);
                    if (0d >= winRate)
                    {
                        Console.WriteLine("Win Rate Error: {0} vs {1}", hand, row + 1);
                    }
                }
            }

            foreach (string hand in s_strHands)
            {
                CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
                for (int sampleIndex1 = 0; sampleIndex1 < s_sampledHandRanks.Length; sampleIndex1++)
                {
                    for (int sampleIndex2 = sampleIndex1; sampleIndex2 < s_sampledHandRanks.Length; sampleIndex2++)
                    {
                        int row = 0;
                        int col = 0;
                        if (HandIndexesToRowCol(sampleIndex1, sampleIndex2, out row, out col))
                        {
                            double winRate1 = winRates.GetValue(sampleIndex1, sampleIndex2, 0);
                            double winRate2 = winRates.GetValue(sampleIndex1, sampleIndex2, 1);
                            double winRate3 = 1d - winRate1 - winRate2;
                            if (0 < sampleIndex1 || 0 < sampleIndex2)
                            {
                                if (0d >= winRate1 || 0d >= winRate2 || 0d >= winRate3)
                                {
                                    Console.WriteLine("Win Rate Error: {0} vs {1} vs {2}", hand, s_sampledHandRanks[sampleIndex1], s_sampledHandRanks[sampleIndex2]);
                                }
                            }
                        }
                    }
                }

                for (int handRank1 = 1; handRank1 < s_rangeVsRangeTable.Size - 1; handRank1++)
                {
                    for (int handRank2 = handRank1 + 1; handRank2 < s_rangeVsRangeTable.Size; handRank2++)
                    {
                        double winRate = s_rangeVsRangeTable.GetValue(handRank1, handRank2);
                        if (0.5 > winRate)
                        {
                            Console.WriteLine("Win rate error: {0} vs {1}", handRank1, handRank2);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 14 for the 26 samples: the row count of the folded layout that HandIndexesToRowCol
        /// describes.
        /// </summary>
        private static int WinRateTableRowCount
        {
            get
            {
                return s_sampledHandRanks.Length / 2 + 1;
            }
        }

        /// <summary>
        /// 26: the width of the folded layout and the size given to each hand's three-way
        /// CompressedTriangleArray.
        /// </summary>
        private static int WinRateTableColumnCount
        {
            get
            {
                return s_sampledHandRanks.Length;
            }
        }

        /// <summary>
        /// Folds the triangle of sample pairs i ≤ j (351 cells for 26 samples) into a 14 × 26
        /// rectangle. For i up to 13 the row is i and the column j − i, filling columns 0..25 − i.
        /// For larger i the row is 26 − i and the column j; with i = 20 that fills the free columns
        /// 20..25 of row 6. Example: (2, 5) goes to row 2, column 3. Always returns true.
        /// </summary>
        public static bool HandIndexesToRowCol(int handIndex1, int handIndex2, out int row, out int col)
        {
            if (s_sampledHandRanks.Length >= 2 * handIndex1)
            {
                row = handIndex1;
                col = handIndex2 - row;
            }
            else
            {
                row = s_sampledHandRanks.Length - handIndex1;
                col = handIndex2;
            }
            return true;
        }

        /// <summary>
        /// Allocates only the new-format tables that are still null, so it can run before
        /// LoadWinRates or CompileHandSims without replacing what exists.
        /// </summary>
        private static void InitializeWinRate()
        {
            if (s_percentToHandIndex == null)
            {
                s_percentToHandIndex = new int[500];
                double range = 0d;
                int percentIndex = 0;
                for (int handIndex = 0; handIndex < s_strHands.Length; handIndex++)
                {
                    range += GetHandPercentage(s_strHands[handIndex]);
                    // Each hand claims the 0.002 slots up to floor(500 × cumulative range); AA at
                    // 0.0045 claims slots 0–2. The bound of 500 stops the last hand from writing
                    // past the array.
                    for (int maxIndex = (int)(500d * range); percentIndex <= maxIndex && percentIndex < 500; percentIndex++)
                    {
                        s_percentToHandIndex[percentIndex] = handIndex;
                    }
                }
            }

            if (s_handIndexMap == null)
            {
                s_handIndexMap = new HandIndexMapEntry[s_strHands.Length];
                int sampleIndex = 0;
                // sampleIndex moves forward when the position reaches the next sample, so each
                // entry brackets its hand between the sample at or below it and the one above.
                // Position 9 (rank 10) falls between samples ranked 9 and 11 and gets entry (8,
                // 10, 8, 9). A position that is itself a sample, such as 10, gets equal min and
                // max.
                for (int handIndex = 0; handIndex < s_strHands.Length; handIndex++)
                {
                    if (handIndex >= s_sampledHandRanks[sampleIndex + 1] - 1)
                    {
                        sampleIndex++;
                    }
                    int minHandIndex = s_sampledHandRanks[sampleIndex] - 1;
                    int maxHandIndex = 0;
                    int minSampleIndex = sampleIndex;
                    int maxSampleIndex = 0;
                    if (handIndex == minHandIndex)
                    {
                        maxHandIndex = minHandIndex;
                        maxSampleIndex = sampleIndex;
                    }
                    else
                    {
                        maxHandIndex = s_sampledHandRanks[sampleIndex + 1] - 1;
                        maxSampleIndex = sampleIndex + 1;
                    }
                    s_handIndexMap[handIndex] = new HandIndexMapEntry(minHandIndex, maxHandIndex, minSampleIndex, maxSampleIndex);
                }
            }

            if (s_winRateTableHeadsUp == null)
            {
                s_winRateTableHeadsUp = new Hashtable();
                foreach (string hand in s_strHands)
                {
                    s_winRateTableHeadsUp[hand] = new ushort[s_strHands.Length];
                }
            }

            if (s_winRateTable3Way == null)
            {
                s_winRateTable3Way = new Hashtable();
                foreach (string hand in s_strHands)
                {
                    // Sized by the 26 samples, with two values per cell.
                    s_winRateTable3Way[hand] = new CompressedTriangleArray(WinRateTableColumnCount, 2);
                }
            }

            if (s_rangeVsRangeTable == null)
            {
                // One value per pair of the 169 ranks.
                s_rangeVsRangeTable = new CompressedTriangleArray(UNIQUE_HAND_COUNT, 1);
            }
        }

        /// <summary>
        /// Row of a sample index in the folded layout of HandIndexesToRowCol: the index itself up
        /// to 13, and 26 minus it above that.
        /// </summary>
        public static int GetWinRateArrayRow(int sampleIndex1)
        {
            if (sampleIndex1 <= s_sampledHandRanks.Length / 2)
            {
                return sampleIndex1;
            }
            return s_sampledHandRanks.Length - sampleIndex1;
        }

        /// <summary>
        /// Column in the same folded layout after putting the smaller index first: (5, 2) gives
        /// column 3, and (22, 20) gives column 22.
        /// </summary>
        public static int GetWinRateArrayColumn(int sampleIndex1, int sampleIndex2)
        {
            if (sampleIndex1 > sampleIndex2)
            {
                int temp = sampleIndex1;
                sampleIndex1 = sampleIndex2;
                sampleIndex2 = temp;
            }
            if (sampleIndex1 <= s_sampledHandRanks.Length / 2)
            {
                return sampleIndex2 - sampleIndex1;
            }
            return sampleIndex2;
        }
        #endregion // Hand Simulation Methods

        #region Win Rate Methods
        /// <summary>
        /// Heads-up win rate of the hand against the top includeHandRank hands (1..169), loading
        /// the tables on first use. Nothing is normalised here, so the hand must be spelled as in
        /// s_strHands.
        /// </summary>
        public static double GetWinRate(string hand, int includeHandRank)
        {
            LoadWinRates();
            ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
            return UshortToDouble(winRates[includeHandRank - 1]);
        }

        /// <summary>
        /// Player 0 is the hand; any other player gets the complement.
        /// </summary>
        public static double GetWinRate(string hand, int includeHandRank, int playerIndex)
        {
            LoadWinRates();
            ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
            if (playerIndex == 0)
            {
                return UshortToDouble(winRates[includeHandRank - 1]);
            }
            return 1d - UshortToDouble(winRates[includeHandRank - 1]);
        }

        /// <summary>
        /// Three-way win rate of the hand against two opponents holding the top includeHandRank1
        /// and includeHandRank2 hands; a rank of 0 removes that opponent. Off the samples, rates
        /// are interpolated linearly along hand position. With both ranks on samples one cell is
        /// read, with one off a sample two cells are blended, and with both off four are blended.
        /// </summary>
        public static double GetWinRate(string hand, int includeHandRank1, int includeHandRank2, int playerIndex)
        {
            // Only opponent 2 remains: opponent 1 wins nothing, and opponent 2 becomes player 1 of
            // the heads-up call.
            if (includeHandRank1 == 0)
            {
                if (1 == playerIndex)
                {
                    return 0d;
                }
                return GetWinRate(hand, includeHandRank2, (playerIndex == 0) ? 0 : 1);
            }
            // Only opponent 1 remains: opponent 2 wins nothing, and players 0 and 1 keep their
            // numbers.
            if (includeHandRank2 == 0)
            {
                if (2 == playerIndex)
                {
                    return 0d;
                }
                return GetWinRate(hand, includeHandRank1, playerIndex);
            }

            LoadWinRates();
            double winRate = 0d;
            int handIndex1 = includeHandRank1 - 1;
            int handIndex2 = includeHandRank2 - 1;
            // Three-way cells are stored with the stronger range first, so the opponents are
            // reordered and players 1 and 2 follow their ranges.
            if (handIndex1 > handIndex2)
            {
                int temp = handIndex1;
                handIndex1 = handIndex2;
                handIndex2 = temp;
                if (1 == playerIndex)
                {
                    playerIndex = 2;
                }
                else if (2 == playerIndex)
                {
                    playerIndex = 1;
                }
            }

            try
            {
                CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
                int minSample1 = s_handIndexMap[handIndex1].MinSampleIndex;
                int maxSample1 = s_handIndexMap[handIndex1].MaxSampleIndex;
                int minSample2 = s_handIndexMap[handIndex2].MinSampleIndex;
                int maxSample2 = s_handIndexMap[handIndex2].MaxSampleIndex;
                // Example: ranks 10 and 30 sit between samples 8–9 (ranks 9 and 11) and 16–17
                // (ranks 29 and 34), so all four corner cells are read and blended.
                if (minSample1 == maxSample1)
                {
                    if (minSample2 == maxSample2)
                    {
                        winRate = winRates.GetValue(minSample1, minSample2, playerIndex);
                    }
                    else
                    {
                        double lowWinRate = winRates.GetValue(minSample1, minSample2, playerIndex);
                        double highWinRate = winRates.GetValue(minSample1, maxSample2, playerIndex);
                        int minHandIndex = s_handIndexMap[handIndex2].MinHandIndex;
                        int maxHandIndex = s_handIndexMap[handIndex2].MaxHandIndex;
                        // Interpolates along hand position between the two sample hands; rank 30
                        // (position 29) lies 1/5 of the way from position 28 to 33.
                        winRate = MathUtil.ComputeLinearInterpolation(handIndex2, minHandIndex, maxHandIndex, lowWinRate, highWinRate);
                    }
                }
                else if (minSample2 == maxSample2)
                {
                    double lowWinRate = winRates.GetValue(minSample1, minSample2, playerIndex);
                    double highWinRate = winRates.GetValue(maxSample1, minSample2, playerIndex);
                    int minHandIndex = s_handIndexMap[handIndex1].MinHandIndex;
                    int maxHandIndex = s_handIndexMap[handIndex1].MaxHandIndex;
                    winRate = MathUtil.ComputeLinearInterpolation(handIndex1, minHandIndex, maxHandIndex, lowWinRate, highWinRate);
                }
                else
                {
                    double winRateMinMin = winRates.GetValue(minSample1, minSample2, playerIndex);
                    double winRateMinMax = winRates.GetValue(minSample1, maxSample2, playerIndex);
                    // Both ranks between the same two samples: that cell lies below the diagonal and
                    // is read through its mirror, with players 1 and 2 swapped.
                    double winRateMaxMin = (maxSample1 <= minSample2) ? winRates.GetValue(maxSample1, minSample2, playerIndex)
                        : winRates.GetValue(minSample2, maxSample1, (0 == playerIndex) ? 0 : 3 - playerIndex);
                    double winRateMaxMax = winRates.GetValue(maxSample1, maxSample2, playerIndex);
                    int minHandIndex1 = s_handIndexMap[handIndex1].MinHandIndex;
                    int maxHandIndex1 = s_handIndexMap[handIndex1].MaxHandIndex;
                    int minHandIndex2 = s_handIndexMap[handIndex2].MinHandIndex;
                    int maxHandIndex2 = s_handIndexMap[handIndex2].MaxHandIndex;
                    // Blends along opponent 1's position for each of opponent 2's two samples,
                    // then along opponent 2's position.
                    double lowWinRate = MathUtil.ComputeLinearInterpolation(handIndex1, minHandIndex1, maxHandIndex1, winRateMinMin, winRateMaxMin);
                    double highWinRate = MathUtil.ComputeLinearInterpolation(handIndex1, minHandIndex1, maxHandIndex1, winRateMinMax, winRateMaxMax);
                    winRate = MathUtil.ComputeLinearInterpolation(handIndex2, minHandIndex2, maxHandIndex2, lowWinRate, highWinRate);
                }
            }
            catch (Exception ex)
            {
                // Each branch assigns winRate only at its end, so a failed lookup leaves it at 0
                // for the return.
                log.Warn(ex.Message);
            }
            return winRate;
        }

        /// <summary>
        /// Three-way win rate where opponent 1 holds only the hands ranked after excludeHandRank1
        /// and up to includeHandRank1. Rates are weighted by combo counts and the excluded part is
        /// subtracted. With no second opponent, ranks 20 and 10 give (W20 × 132 − W10 × 68) / 64,
        /// where 64 is the number of combos ranked 11 to 20. excludeHandRank1 must be below
        /// includeHandRank1.
        /// </summary>
        public static double GetWinRate(string hand, int includeHandRank1, int includeHandRank2, int excludeHandRank1, int playerIndex)
        {
            LoadWinRates();
            if (excludeHandRank1 == 0)
            {
                return GetWinRate(hand, includeHandRank1, includeHandRank2, playerIndex);
            }

            double winRate = 0d;
            if (includeHandRank2 == 0)
            {
                // Read through the three-way overload, which scores the absent second opponent 0.
                double includeWinRate = GetWinRate(hand, includeHandRank1, includeHandRank2, playerIndex);
                double excludeWinRate = GetWinRate(hand, excludeHandRank1, includeHandRank2, playerIndex);
                double includeCount = ToHandCount(includeHandRank1);
                double excludeCount = ToHandCount(excludeHandRank1);
                winRate = (includeWinRate * includeCount - excludeWinRate * excludeCount) / (includeCount - excludeCount);
            }
            else
            {
                double includeWinRate = GetWinRate(hand, includeHandRank1, includeHandRank2, playerIndex);
                double excludeWinRate = GetWinRate(hand, excludeHandRank1, includeHandRank2, playerIndex);
                // Both counts carry the same second-opponent factor, which cancels, so the
                // weighting matches the single-opponent branch.
                double includeCount = (double)ToHandCount(includeHandRank1) * (double)ToHandCount(includeHandRank2);
                double excludeCount = (double)ToHandCount(excludeHandRank1) * (double)ToHandCount(includeHandRank2);
                winRate = (includeWinRate * includeCount - excludeWinRate * excludeCount) / (includeCount - excludeCount);
            }
            return winRate;
        }

        /// <summary>
        /// Three-way win rate with both opponents limited to slices of the ranking. It uses
        /// inclusion and exclusion over the four include/exclude combinations of the two ranges,
        /// each weighted by its product of combo counts. A zero first include rank or a zero
        /// exclude rank falls back to the simpler overloads.
        /// </summary>
        public static double GetWinRate(string hand, int includeHandRank1, int includeHandRank2, int excludeHandRank1, int excludeHandRank2, int playerIndex)
        {
            // Opponent 1 is absent: it wins nothing, opponent 2 becomes player 1, and opponent 2's
            // slice is handled as a single-opponent exclusion.
            if (includeHandRank1 == 0)
            {
                if (1 == playerIndex)
                {
                    return 0d;
                }
                if (playerIndex != 0)
                {
                    playerIndex = 1;
                }
                return GetWinRate(hand, includeHandRank2, includeHandRank1, excludeHandRank2, playerIndex);
            }
            if (excludeHandRank2 == 0)
            {
                return GetWinRate(hand, includeHandRank1, includeHandRank2, excludeHandRank1, playerIndex);
            }
            if (excludeHandRank1 == 0)
            {
                if (1 == playerIndex)
                {
                    playerIndex = 2;
                }
                else if (2 == playerIndex)
                {
                    playerIndex = 1;
                }
                // Only opponent 2 has an exclusion. Swapping the opponents, with players 1 and 2,
                // lets the single-exclusion overload restrict it as its first opponent.
                return GetWinRate(hand, includeHandRank2, includeHandRank1, excludeHandRank2, playerIndex);
            }

            double winRateInIn = GetWinRate(hand, includeHandRank1, includeHandRank2, playerIndex);
            double winRateExIn = GetWinRate(hand, excludeHandRank1, includeHandRank2, playerIndex);
            double winRateInEx = GetWinRate(hand, includeHandRank1, excludeHandRank2, playerIndex);
            double winRateExEx = GetWinRate(hand, excludeHandRank1, excludeHandRank2, playerIndex);
            double includeCount1 = ToHandCount(includeHandRank1);
            double includeCount2 = ToHandCount(includeHandRank2);
            double excludeCount1 = ToHandCount(excludeHandRank1);
            double excludeCount2 = ToHandCount(excludeHandRank2);
            double countInIn = includeCount1 * includeCount2;
            double countInEx = includeCount1 * excludeCount2;
            double countExIn = excludeCount1 * includeCount2;
            double countExEx = excludeCount1 * excludeCount2;
            // Example: include 20 and 30 with exclude 10 and 15 gives 132 × 192 + 68 × 100 − 132 ×
            // 100 − 68 × 192 = 5888, which is 64 × 92, the product of the two slice sizes.
            double totalCount = countInIn + countExEx - countInEx - countExIn;
            return (winRateInIn * countInIn + winRateExEx * countExEx - winRateInEx * countInEx - winRateExIn * countExIn) / totalCount;
        }

        /// <summary>
        /// Range-against-range win rate, where rank 0 means an empty range that loses outright. The
        /// table holds the win rate of the stronger (lower) rank at [low − 1, high − 1]. A call
        /// with the weaker range first reads the mirrored cell and takes the complement, so
        /// GetWinRate(50, 20, 0) is 1 minus cell (19, 49).
        /// </summary>
        public static double GetWinRate(int includeHandRank1, int includeHandRank2, int playerIndex)
        {
            if (includeHandRank1 == 0)
            {
                if (playerIndex != 0)
                {
                    return 1d;
                }
                return 0d;
            }
            if (includeHandRank2 == 0)
            {
                if (playerIndex != 0)
                {
                    return 0d;
                }
                return 1d;
            }

            LoadWinRates();
            if (includeHandRank1 <= includeHandRank2)
            {
                if (playerIndex == 0)
                {
                    return s_rangeVsRangeTable.GetValue(includeHandRank1 - 1, includeHandRank2 - 1);
                }
                return 1d - s_rangeVsRangeTable.GetValue(includeHandRank1 - 1, includeHandRank2 - 1);
            }
            if (playerIndex == 0)
            {
                return 1d - s_rangeVsRangeTable.GetValue(includeHandRank2 - 1, includeHandRank1 - 1);
            }
            return s_rangeVsRangeTable.GetValue(includeHandRank2 - 1, includeHandRank1 - 1);
        }

        /// <summary>
        /// Same combo-weighted subtraction as the hand overload, applied to range against range;
        /// excludeHandRank1 must be below includeHandRank1.
        /// </summary>
        public static double GetWinRate(int includeHandRank1, int includeHandRank2, int excludeHandRank1, int playerIndex)
        {
            if (excludeHandRank1 == 0)
            {
                return GetWinRate(includeHandRank1, includeHandRank2, playerIndex);
            }
            double includeWinRate = GetWinRate(includeHandRank1, includeHandRank2, playerIndex);
            double excludeWinRate = GetWinRate(excludeHandRank1, includeHandRank2, playerIndex);
            double includeCount = (double)ToHandCount(includeHandRank1) * (double)ToHandCount(includeHandRank2);
            double excludeCount = (double)ToHandCount(excludeHandRank1) * (double)ToHandCount(includeHandRank2);
            return (includeWinRate * includeCount - excludeWinRate * excludeCount) / (includeCount - excludeCount);
        }

        /// <summary>
        /// Range form of the double exclusion. A zero exclusion on either range reduces to the
        /// single-exclusion overload; empty ranges are then decided outright before the four-term
        /// inclusion and exclusion.
        /// </summary>
        public static double GetWinRate(int includeHandRank1, int includeHandRank2, int excludeHandRank1, int excludeHandRank2, int playerIndex)
        {
            if (excludeHandRank2 == 0)
            {
                return GetWinRate(includeHandRank1, includeHandRank2, excludeHandRank1, playerIndex);
            }
            if (excludeHandRank1 == 0)
            {
                // Only range 2 has an exclusion, so the ranges trade places and players 0 and 1
                // flip, letting the single-exclusion overload restrict it.
                return GetWinRate(includeHandRank2, includeHandRank1, excludeHandRank2, (playerIndex != 0) ? 0 : 1);
            }
            if (includeHandRank1 == 0)
            {
                if (playerIndex != 0)
                {
                    return 1d;
                }
                return 0d;
            }
            if (includeHandRank2 == 0)
            {
                if (playerIndex != 0)
                {
                    return 0d;
                }
                return 1d;
            }

            double winRateInIn = GetWinRate(includeHandRank1, includeHandRank2, playerIndex);
            double winRateExIn = GetWinRate(excludeHandRank1, includeHandRank2, playerIndex);
            double winRateInEx = GetWinRate(includeHandRank1, excludeHandRank2, playerIndex);
            double winRateExEx = GetWinRate(excludeHandRank1, excludeHandRank2, playerIndex);
            double countInIn = (double)ToHandCount(includeHandRank1) * (double)ToHandCount(includeHandRank2);
            double countExIn = (double)ToHandCount(excludeHandRank1) * (double)ToHandCount(includeHandRank2);
            double countInEx = (double)ToHandCount(includeHandRank1) * (double)ToHandCount(excludeHandRank2);
            double countExEx = (double)ToHandCount(excludeHandRank1) * (double)ToHandCount(excludeHandRank2);
            return (winRateInIn * countInIn - winRateExIn * countExIn - winRateInEx * countInEx + winRateExEx * countExEx) /
                (countInIn - countExIn - countInEx + countExEx);
        }

        /// <summary>
        /// Heads-up store for a 1-based opponent rank, scaled by DoubleToUshort.
        /// </summary>
        private static void SetWinRate(string hand, int opponentHandRank, double winRate)
        {
            ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
            winRates[opponentHandRank - 1] = DoubleToUshort(winRate);
        }

        /// <summary>
        /// Stores the two opponents' three-way rates at a pair of sample indexes. The smaller index
        /// is put first and the rates are swapped with it, so each stays with its opponent. Errors
        /// are logged.
        /// </summary>
        private static void SetWinRate(string hand, int sampleIndex1, int sampleIndex2, double winRate1, double winRate2)
        {
            if (sampleIndex1 > sampleIndex2)
            {
                int tempIndex = sampleIndex1;
                sampleIndex1 = sampleIndex2;
                sampleIndex2 = tempIndex;
                double tempWinRate = winRate1;
                winRate1 = winRate2;
                winRate2 = tempWinRate;
            }
            try
            {
                int row = 0;
                int col = 0;
                if (HandIndexesToRowCol(sampleIndex1, sampleIndex2, out row, out col))
                {
                    CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
                    winRates.SetValue(sampleIndex1, sampleIndex2, 0, winRate1);
                    winRates.SetValue(sampleIndex1, sampleIndex2, 1, winRate2);
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Stores at zero-based positions in the given order; GetWinRate(int, int, int) always
        /// reads with the lower rank first.
        /// </summary>
        private static void SetWinRate(int includeHandRank1, int includeHandRank2, double winRate1)
        {
            s_rangeVsRangeTable.SetValue(includeHandRank1 - 1, includeHandRank2 - 1, winRate1);
        }
        #endregion // Win Rate Methods

        #region Win Rate File Methods
        /// <summary>
        /// Rebuilds the new-format tables from two simulation text files under
        /// FileUtil.SourceFolder, validates them on the console and saves them as WinRates.dat.
        /// Lines hold a hand, rank 1, rank 2 and two win rates in percent. Blank lines and lines
        /// with fewer than five fields are skipped, and an unparsable win rate counts as 0. Any
        /// other error ends the whole run and prints the line being read.
        /// </summary>
        public static void CompileHandSims()
        {
            string fileName = string.Empty;
            // Advances only after a line is stored, so blank and short lines are not counted.
            int lineNumber = 1;
            string line = string.Empty;
            try
            {
                InitializeWinRate();
                char[] separators = new char[] { ',' };

                // Read the hand versus range simulations
                fileName = FileUtil.SourceFolder + "resource\\HandVsRangeVsRange.txt";
                using (StreamReader reader = new StreamReader(fileName))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.Empty == line)
                        {
                            continue;
                        }
                        string[] values = line.Split(separators);
                        if (5 > values.Length)
                        {
                            continue;
                        }
                        string hand = DeckUtil.NormalizeHand(values[0].Trim());
                        int handRank1 = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                        int handRank2 = (0 < values[2].Length) ? int.Parse(values[2]) : 0;
                        double value;
                        double winRate1 = 0d;
                        double winRate2 = 0d;
                        if (double.TryParse(values[3], out value))
                        {
                            winRate1 = 0.01 * value;
                        }
                        if (double.TryParse(values[4], out value))
                        {
                            winRate2 = 0.01 * value;
                        }
                        // A zero rank marks a heads-up line: the first win rate goes to the
                        // heads-up table against the other rank.
                        if (handRank1 == 0)
                        {
                            SetWinRate(hand, handRank2, winRate1);
                        }
                        else if (handRank2 == 0)
                        {
                            SetWinRate(hand, handRank1, winRate1);
                        }
                        else
                        {
                            // Both ranks are mapped to the sample at or below them. A three-way
                            // line is thus placed by its lower bracketing samples, and a rank that
                            // is itself a sample lands on its own cell.
                            int sampleIndex1 = s_handIndexMap[handRank1 - 1].MinSampleIndex;
                            int sampleIndex2 = s_handIndexMap[handRank2 - 1].MinSampleIndex;
                            SetWinRate(hand, sampleIndex1, sampleIndex2, winRate1, winRate2);
                        }
                        lineNumber++;
                    }
                }

                for (int index = 0; index < s_rangeVsRangeTable.Size; index++)
                {
                    s_rangeVsRangeTable.SetValue(index, index, DoubleToUshort(0.5));
                }

                // Read the range versus range simulations
                fileName = FileUtil.SourceFolder + "resource\\RangeVsRange.txt";
                lineNumber = 1;
                using (StreamReader reader = new StreamReader(fileName))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.Empty == line)
                        {
                            continue;
                        }
                        string[] values = line.Split(separators);
                        if (5 > values.Length)
                        {
                            continue;
                        }
                        DeckUtil.NormalizeHand(values[0].Trim());
                        // Only the two ranks and the first rate of each range line are stored.
                        int handRank1 = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                        int handRank2 = (0 < values[2].Length) ? int.Parse(values[2]) : 0;
                        double value;
                        double winRate1 = 0d;
                        if (double.TryParse(values[3], out value))
                        {
                            winRate1 = 0.01 * value;
                        }
                        SetWinRate(handRank1, handRank2, winRate1);
                        lineNumber++;
                    }
                }

                // Validation only prints; the tables are saved whatever it reports.
                string outputFile = FileUtil.SourceFolder + "resource\\WinRates.dat";
                ValidateHandSims();
                SaveWinRates(outputFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error on line {0}: {1}", lineNumber, line);
                log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Sorts a simulation text file by hand, then first rank, then second rank, using
        /// HandSimLineComparer. The output is opened only after the sort, so a line that fails to
        /// parse is logged and nothing is written.
        /// </summary>
        public static void SortHandSims(string srcFile, string outputFile)
        {
            try
            {
                ArrayList lines = new ArrayList();
                using (StreamReader reader = new StreamReader(srcFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }
                lines.Sort(new HandSimLineComparer());
                using (StreamWriter writer = new StreamWriter(File.Open(outputFile, FileMode.Create)))
                {
                    foreach (string line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Checks a simulation file for offsuit hands whose first win rate beats the suited version
        /// at the same two ranks, writing each such pair to errorFile. Every offsuit key needs a
        /// suited line at the same ranks; an absent one ends the check with a logged message.
        /// </summary>
        public static void ValidateHandSims(string srcFile, string errorFile)
        {
            try
            {
                char[] separators = new char[] { ',' };
                Hashtable winRates = new Hashtable();
                using (StreamReader reader = new StreamReader(srcFile))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] values = line.Split(separators);
                        // The key leaves out the win rate, so a later line with the same hand and
                        // ranks replaces an earlier one.
                        string key = string.Concat(values[0], ",", values[1], ",", values[2]);
                        double winRate;
                        if (double.TryParse(values[3], out winRate))
                        {
                            winRates[key] = winRate;
                        }
                    }
                }

                // An offsuit hand must not beat its suited version
                using (StreamWriter writer = new StreamWriter(File.Open(errorFile, FileMode.Create)))
                {
                    foreach (string key in winRates.Keys)
                    {
                        string[] values = key.Split(separators);
                        string hand = values[0];
                        if (2 == hand.Length && hand[0] != hand[1])
                        {
                            double offSuitWinRate = (double)winRates[key];
                            // Built from the raw hand field plus s, so AK at ranks 10 and 20 is
                            // compared with AKs at ranks 10 and 20.
                            string suitedKey = string.Concat(values[0], "s,", values[1], ",", values[2]);
                            double suitedWinRate = (double)winRates[suitedKey];
                            if (offSuitWinRate > suitedWinRate)
                            {
                                writer.WriteLine("{0},{1} - {2},{3}", key, offSuitWinRate, suitedKey, suitedWinRate);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Writes 10000 random test commands to a batch file. One in four uses xx with rank 2 in
        /// 1..169 and rank 1 drawn below it. The rest use a random hand and may draw 0 ranks, which
        /// mean an absent opponent. When rank 1 exceeds 16, an exclusion below half of rank 1 is
        /// drawn, and on a coin flip one below half of rank 2 as well.
        /// </summary>
        public static void WriteWinRateTest()
        {
            try
            {
                Random random = new Random();
                string fileName = FileUtil.SourceFolder + "..\\..\\HandSims\\WinRateTest.bat";
                using (StreamWriter writer = new StreamWriter(File.Open(fileName, FileMode.Create)))
                {
                    for (int test = 0; test < 10000; test++)
                    {
                        string hand = string.Empty;
                        int handRank2 = 0;
                        int handRank1 = 0;
                        int excludeRank1 = 0;
                        int excludeRank2 = 0;
                        if (random.Next(0, 4) == 0)
                        {
                            hand = "xx";
                            handRank2 = random.Next(1, 170);
                            handRank1 = random.Next(1, handRank2);
                        }
                        else
                        {
                            hand = s_strHands[random.Next(0, UNIQUE_HAND_COUNT)];
                            handRank2 = random.Next(0, 170);
                            handRank1 = random.Next(0, handRank2);
                        }
                        if (16 < handRank1)
                        {
                            int mode = random.Next(0, 2);
                            excludeRank1 = random.Next(0, handRank1 / 2);
                            if (1 == mode && 16 < handRank2)
                            {
                                excludeRank2 = random.Next(0, handRank2 / 2);
                            }
                        }
                        object[] values = new object[5];
                        values[0] = hand;
                        values[1] = handRank1;
                        values[2] = handRank2;
                        values[3] = excludeRank1;
                        values[4] = excludeRank2;
                        writer.WriteLine("AutoIt3 HandSims.au3 {0,-3} {1,3} {2,3} {3,3} {4,3}", values);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Writes the layout LoadWinRates expects: signature, version, 169 ushorts per hand for
        /// heads-up, each hand's three-way array, and finally the range table. Unlike the equity
        /// file, this layout has no grid-size field.
        /// </summary>
        private static void SaveWinRates(string outputFile)
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
                {
                    writer.Write(FILE_SIGNATURE);
                    writer.Write(FILE_VERSION);
                    foreach (string hand in s_strHands)
                    {
                        // 169 entries per hand, each a 2-byte ushort: 169 × 169 × 2 = 57122 bytes
                        // before the three-way arrays.
                        ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
                        foreach (ushort winRate in winRates)
                        {
                            writer.Write(winRate);
                        }
                    }
                    foreach (string hand in s_strHands)
                    {
                        CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
                        winRates.Save(writer);
                    }
                    s_rangeVsRangeTable.Save(writer);
                }
            }
            catch (Exception ex)
            {
                Console.Write("The file could not be written:");
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Loads the embedded win-rate resource on first use, in the order SaveWinRates writes it.
        /// InitializeWinRate allocates the guard field before any bytes are read, so later calls
        /// return at once whatever this read achieved. After CompileHandSims, the compiled tables
        /// stay in use instead of the resource.
        /// </summary>
        private static void LoadWinRates()
        {
            if (s_winRateTable3Way != null)
            {
                return;
            }
            InitializeWinRate();
            try
            {
                int offset = 0;
                byte[] data = BradeBex.General.Properties.Resources.DeckWinRates;

                // Skip the signature and the version
                offset += 4;
                // 4 signature bytes plus the 2-byte ushort version.
                offset += 2;

                foreach (string hand in s_strHands)
                {
                    ushort[] winRates = (ushort[])s_winRateTableHeadsUp[hand];
                    for (int index = 0; index < winRates.Length; index++)
                    {
                        // Low byte first, as in ReadEquityTable.
                        winRates[index] = (ushort)(data[offset++] + (data[offset++] << 8));
                    }
                }
                foreach (string hand in s_strHands)
                {
                    CompressedTriangleArray winRates = (CompressedTriangleArray)s_winRateTable3Way[hand];
                    // offset is passed by reference, so Load can advance it for the next array.
                    winRates.Load(ref data, ref offset);
                }
                s_rangeVsRangeTable.Load(ref data, ref offset);
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Read error: ");
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Compares the loaded tables with expected results from a text file and prints the average
        /// and the largest absolute difference, with the line that gave it. A zero first rank
        /// checks the heads-up rate against the second expected value, and a zero second rank
        /// against the first. Otherwise players 0 and 1 of the three-way lookup are checked and the
        /// larger difference counts. A file with no usable lines prints an average of 0/0, which
        /// for doubles is NaN.
        /// </summary>
        public static void TestWinRates(string testFile)
        {
            int testCount = 0;
            double maxDiff = 0d;
            double totalDiff = 0d;
            string maxDiffLine = string.Empty;
            try
            {
                using (StreamReader reader = new StreamReader(testFile))
                {
                    char[] separators = new char[] { ',' };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.Empty == line)
                        {
                            continue;
                        }
                        string[] values = line.Split(separators);
                        if (5 > values.Length || values[0].Length == 0 || values[1].Length == 0 || values[2].Length == 0 ||
                            values[3].Length == 0 || values[4].Length == 0)
                        {
                            continue;
                        }
                        string hand = DeckUtil.NormalizeHand(values[0].Trim());
                        int handRank1 = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                        int handRank2 = (0 < values[2].Length) ? int.Parse(values[2]) : 0;
                        double value;
                        double expected1 = 0d;
                        double expected2 = 0d;
                        if (double.TryParse(values[3], out value))
                        {
                            expected1 = 0.01 * value;
                        }
                        if (double.TryParse(values[4], out value))
                        {
                            expected2 = 0.01 * value;
                        }

                        double diff = 0d;
                        if (0 >= handRank1)
                        {
                            double winRate = GetWinRate(hand, handRank2);
                            diff = Math.Abs(expected2 - winRate);
                        }
                        else if (0 >= handRank2)
                        {
                            double winRate = GetWinRate(hand, handRank1);
                            diff = Math.Abs(expected1 - winRate);
                        }
                        else
                        {
                            double winRate1 = GetWinRate(hand, handRank1, handRank2, 0);
                            double winRate2 = GetWinRate(hand, handRank1, handRank2, 1);
                            double diff1 = Math.Abs(expected1 - winRate1);
                            double diff2 = Math.Abs(expected2 - winRate2);
                            diff = (diff1 > diff2) ? diff1 : diff2;
                        }
                        testCount++;
                        totalDiff += diff;
                        if (diff > maxDiff)
                        {
                            maxDiff = diff;
                            maxDiffLine = line;
                        }
                    }
                    Console.WriteLine("avg diff={0}, max diff={1} ({2})", totalDiff / testCount, maxDiff, maxDiffLine);
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }
        #endregion // Win Rate File Methods

        #region Nested Types
        /// <summary>
        /// Bracket of one hand position between sampled ranks: the zero-based positions of the
        /// lower and upper sample hands and their indexes in s_sampledHandRanks. For a sampled hand
        /// both pairs are equal, which GetWinRate reads as an exact cell.
        /// </summary>
        private struct HandIndexMapEntry
        {
            public int MinHandIndex;
            public int MaxHandIndex;
            public int MinSampleIndex;
            public int MaxSampleIndex;

            public HandIndexMapEntry(int minHandIndex, int maxHandIndex, int minSampleIndex, int maxSampleIndex)
            {
                MinHandIndex = minHandIndex;
                MaxHandIndex = maxHandIndex;
                MinSampleIndex = minSampleIndex;
                MaxSampleIndex = maxSampleIndex;
            }
        }

        /// <summary>
        /// Walks s_strHands from position 0. Current indexes the array directly, so it is valid
        /// only after MoveNext has returned true.
        /// </summary>
        public class HandEnumerator : IEnumerator
        {
            private int _index;

            public HandEnumerator()
            {
                Reset();
            }

            public void Reset()
            {
                _index = -1;
            }

            public bool MoveNext()
            {
                _index++;
                if (_index >= DeckOld.s_strHands.Length)
                {
                    return false;
                }
                return true;
            }

            public object Current
            {
                get
                {
                    return DeckOld.s_strHands[_index];
                }
            }
        }

        /// <summary>
        /// Orders simulation lines by normalised hand using the culture-sensitive string.Compare,
        /// then by first rank, then by second; empty rank fields count as 0. Every line needs at
        /// least three fields.
        /// </summary>
        public class HandSimLineComparer : IComparer
        {
            public HandSimLineComparer()
            {
            }

            int IComparer.Compare(object x, object y)
            {
                char[] separators = new char[] { ',' };

                string[] values = ((string)x).Split(separators);
                string hand1 = DeckUtil.NormalizeHand(values[0].Trim());
                int rank1a = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                int rank1b = (0 < values[2].Length) ? int.Parse(values[2]) : 0;

                values = ((string)y).Split(separators);
                string hand2 = DeckUtil.NormalizeHand(values[0].Trim());
                int rank2a = (0 < values[1].Length) ? int.Parse(values[1]) : 0;
                int rank2b = (0 < values[2].Length) ? int.Parse(values[2]) : 0;

                int result = string.Compare(hand1, hand2);
                if (result != 0)
                {
                    return result;
                }
                result = rank1a - rank2a;
                if (result != 0)
                {
                    return result;
                }
                return rank1b - rank2b;
            }
        }

        /// <summary>
        /// Scores a hand string. The range searches treat non-negative scores as in range, except
        /// where a method notes otherwise.
        /// </summary>
        public delegate double EvaluateHandDelegate(string hand);

        /// <summary>
        /// Shape of a hand-class string as GetHandType reads it; ComputeHoldRange switches on it.
        /// </summary>
        public enum HandType : int
        {
            Unknown = 0,
            Pair = 1,
            Suited = 2,
            Unsuited = 3,
        }
        #endregion // Nested Types
    }
}
