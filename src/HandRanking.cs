/*
 * Stores precomputed poker starting-hand win rates for one hand or a top-N range of ranked hands
 * facing one or two such ranges, and answers lookups on them. LoadWinRates(string) fills the
 * tables from comma-separated text, SaveWinRates writes them, and the byte constructor reads them
 * back. All tables depend on the Hands order and the SampledHandRankings list, which fix rank
 * numbering, table sizes and the binary layout, so both must be settled before any table is first
 * touched. Lookups turn ranges that exclude their top hands into include-only rates by
 * combination-weighted inclusion-exclusion, and interpolate ranks lying between sampled ones.
 * Helpers convert among ranks, combination counts, fractions of all hands and range strings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using log4net;

namespace BradeBex.General {

    /// <summary>
    /// A hand rank is the 1-based position of a hand in Hands, and a range given by rank N means
    /// the top N hands; rank 0 means an empty or absent range. In every win-rate call, winner index
    /// 0 is the fixed hand (or the first range when there is no hand), 1 is the next player and 2
    /// the third, and results are fractions from 0 to 1.
    /// </summary>
    public class HandRanking {
        #region SampleIndexMapEntry
        private struct SampleIndexMapEntry {
            public int MinSampleIndex;
            public int MaxSampleIndex;

            public SampleIndexMapEntry(int minSampleIndex, int maxSampleIndex) {
                MinSampleIndex = minSampleIndex;
                MaxSampleIndex = maxSampleIndex;
            }
        }
        #endregion

        #region Member Fields
        private HandRankingManager.HandRankingKey _key;
        /// <summary>
        /// Position in this list defines each hand's rank, the length of every hand-versus-range
        /// row and the order in which hand blocks are saved and loaded.
        /// </summary>
        private List<string> _hands;
        /// <summary>
        /// Ranks at which multi-way tables hold data. Lookups for other ranks interpolate between
        /// neighbours, so the list is expected to be ascending and to lie between 1 and
        /// DeckUtil.UNIQUE_HAND_COUNT.
        /// </summary>
        private List<int> _sampledHandRankings = null;

        /// <summary>
        /// Keyed by hand string; entry r holds that hand's share against the range of the top r+1
        /// hands, scaled by DoubleToUshort.
        /// </summary>
        private Dictionary<string, ushort[]> _winRatesHvR = null;
        /// <summary>
        /// Range versus range table indexed by rank minus one, with the lower rank as row; the
        /// stored value is the row range's share.
        /// </summary>
        private CompressedTriangleArray _winRatesRvR = null;

        /// <summary>
        /// Per hand, a triangle over sample indices whose entries hold two scaled shares, the
        /// hand's and the first range's; the second range's share is whatever remains of
        /// ushort.MaxValue.
        /// </summary>
        private Dictionary<string, GenericCompressedTriangleArray<ushort[]>> _winRatesHvRvR = null;
        /// <summary>
        /// Entry i covers three-way spots whose best range sits at sample index i; its triangle is
        /// indexed by the other two sample indices minus i and stores the first two players'
        /// shares.
        /// </summary>
        private List<GenericCompressedTriangleArray<ushort[]>> _winRatesRvRvR = null;

        // Added to help speed up performance.
        private int[] _handIndexToMinSampleIndex = null;
        /// <summary>
        /// Filled together with the minimum array by InitializeHandIndexToSampleIndexArrays; for
        /// each rank minus one they give the sampled ranking at or below it and the one at or above
        /// it.
        /// </summary>
        private int[] _handIndexToMaxSampleIndex = null;

        /// <summary>
        /// Cumulative combination counts: entry i is the number of two-card combinations in the
        /// first i hands, so entry 0 is 0.
        /// </summary>
        private int[] _handRankToHandCount = null;
        /// <summary>
        /// Lookup tables with 1001 buckets, one per thousandth of the whole hand range, holding a
        /// combination count and a zero-based hand position.
        /// </summary>
        private int[] _rangeToHandCount = null;
        private int[] _rangeToHandRank = null;
        /// <summary>
        /// Lazy caches from hand string to cumulative range fraction and to 1-based rank, each
        /// built once from Hands on first use.
        /// </summary>
        private Dictionary<string, double> _handStringToRangeTable = null;
        private Dictionary<string, int> _handStringToRankTable = null;
        #endregion

        #region Constructor(s)
        /// <summary>
        /// Hands and SampledHandRankings are still null here, so the built-in lists are used; the
        /// data must have been saved with those same lists or every block will be misaligned.
        /// </summary>
        public HandRanking(HandRankingManager.HandRankingKey key, byte[] resourceStream) {
            _key = key;
            LoadWinRates(resourceStream);
        }

        /// <summary>
        /// Only the two lists are loaded; win-rate tables are created empty on first access and
        /// stay zero until LoadWinRates(string) fills them.
        /// </summary>
        public HandRanking(string handsFile, string sampledHandRankingsFile) {
            _hands = LoadHands(handsFile);
            _sampledHandRankings = LoadSampledHandRankings(sampledHandRankingsFile);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Please note that this order is hard-coded and consistent with the original calcPCT order upon which these calculations are based.
        /// </summary>
        public List<string> Hands {
            get {
                // Built once on first read, so a setter call made later must come before any table
                // or cache that sizes itself from Hands.
                if (_hands == null) {
                    _hands = new List<string>();
                    string[] hands = new string[] { "AA", "KK", "AKs",
                        "QQ", "AK", "JJ", "AQs", "TT", "AQ", "99", "AJs",
                        "88", "ATs", "AJ", "77", "66", "AT", "A9s", "55",
                        "A8s", "KQs", "44", "A9", "A7s", "KJs", "A5s", "A8",
                        "A6s", "A4s", "33", "KTs", "A7", "A3s", "KQ", "A2s",
                        "A5", "A6", "A4", "KJ", "QJs", "A3", "22", "K9s", "A2", "KT",
                        "QTs", "K8s", "K7s", "JTs", "K9", "K6s", "QJ", "Q9s",
                        "K5s", "K8", "K4s", "QT", "K7", "K3s", "K2s", "Q8s",
                        "K6", "J9s", "K5", "Q9", "JT", "K4", "Q7s", "T9s", "Q6s",
                        "K3", "J8s", "Q5s", "K2", "Q8", "Q4s", "J9", "Q3s", "T8s",
                        "J7s", "Q7", "Q2s", "Q6", "98s", "Q5", "J8", "T9", "J6s",
                        "T7s", "J5s", "Q4", "J4s", "J7", "Q3", "97s", "T8", "J3s",
                        "T6s", "Q2", "J2s", "87s", "J6", "98", "T7", "96s", "J5",
                        "T5s", "T4s", "86s", "J4", "T6", "97", "T3s", "76s", "95s",
                        "J3", "T2s", "87", "85s", "96", "T5", "J2", "75s", "94s",
                        "T4", "65s", "86", "93s", "84s", "95", "T3", "76", "92s",
                        "74s", "54s", "T2", "85", "64s", "83s", "94", "75", "82s",
                        "73s", "93", "65", "53s", "63s", "84", "92", "43s", "74",
                        "72s", "54", "64", "52s", "62s", "83", "42s", "82", "73",
                        "53", "63", "32s", "43", "72", "52", "62", "42", "32" };
                    foreach (string hand in hands) {
                        _hands.Add(hand);
                    }
                }
                return _hands;
            }
            // Replacing the list does not rebuild tables or caches already sized from the old one.
            set {
                _hands = value;
            }
        }

        /// <summary>
        /// Built-in sampled ranks used when no file supplied them; the 26 values get denser toward
        /// the strongest hands.
        /// </summary>
        private List<int> SampledHandRankings {
            get {
                if (_sampledHandRankings == null) {
                    _sampledHandRankings = new List<int>();
                    int[] sampledHandRankings = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 16, 17, 20, 24, 29, 34, 38, 44, 56, 73, 90, 111, 140, 169 };
                    foreach (int sampledHandRanking in sampledHandRankings) {
                        _sampledHandRankings.Add(sampledHandRanking);
                    }
                }
                return _sampledHandRankings;
            }
        }

        /// <summary>
        /// Every row gets the length of Hands, so any rank from 1 to Hands.Count has a slot; rows
        /// start at zero.
        /// </summary>
        private Dictionary<string, ushort[]> WinRatesHvR {
            get {
                if (_winRatesHvR == null) {
                    _winRatesHvR = new Dictionary<string, ushort[]>();
                    foreach (string hand in Hands) {
                        _winRatesHvR[hand] = new ushort[Hands.Count];
                    }
                }
                return _winRatesHvR;
            }
        }

        /// <summary>
        /// Each per-hand triangle is sized by the number of sampled ranks, covering every pair of
        /// sample indices.
        /// </summary>
        private Dictionary<string, GenericCompressedTriangleArray<ushort[]>> WinRatesHvRvR {
            get {
                if (_winRatesHvRvR == null) {
                    _winRatesHvRvR = new Dictionary<string, GenericCompressedTriangleArray<ushort[]>>();
                    foreach (string hand in Hands) {
                        _winRatesHvRvR[hand] = new GenericCompressedTriangleArray<ushort[]>(SampledHandRankings.Count);
                    }
                }
                return _winRatesHvRvR;
            }
        }

        /// <summary>
        /// The diagonal is seeded at an even share because a range against itself splits evenly;
        /// lines in the input file never need to supply it.
        /// </summary>
        private CompressedTriangleArray WinRatesRvR {
            get {
                if (_winRatesRvR == null) {
                    _winRatesRvR = new CompressedTriangleArray(Hands.Count, 1);
                    for (int i = 0; i < Hands.Count; i++) {
                        _winRatesRvR.SetValue(i, i, DoubleToUshort(0.5));
                    }
                }
                return _winRatesRvR;
            }
        }

        /// <summary>
        /// Triangle i is sized count minus i because its indices are offsets from i; with 26
        /// samples the sizes run 26, 25, down to 1.
        /// </summary>
        private List<GenericCompressedTriangleArray<ushort[]>> WinRatesRvRvR {
            get {
                if (_winRatesRvRvR == null) {
                    _winRatesRvRvR = new List<GenericCompressedTriangleArray<ushort[]>>();
                    int size = SampledHandRankings.Count;
                    for (int i = 0; i < size; ++i) {
                        _winRatesRvRvR.Add(new GenericCompressedTriangleArray<ushort[]>(size - i));
                    }
                }
                return _winRatesRvRvR;
            }
        }
        #endregion

        #region LoadHands
        /// <summary>
        /// Reads one hand per line and stops at the first empty line or end of file. Two-character
        /// lines are kept as is, three-character lines keep their suited marker and lose any other
        /// third character, and lines of other lengths are skipped.
        /// </summary>
        public static List<string> LoadHands(string fileName) {
            List<string> hands = new List<string>();
            using (StreamReader reader = new StreamReader(fileName)) {
                string line = string.Empty;
                while (!String.IsNullOrEmpty(line = reader.ReadLine())) {
                    if (2 == line.Length) {
                        hands.Add(line);
                    } else if (3 == line.Length) {
                        if ('s' == line[2] || 'S' == line[2]) {
                            hands.Add(line);
                        } else {
                            // A non-suited third character such as the o in AKo is dropped,
                            // leaving AK.
                            hands.Add(line.Substring(0, 2));
                        }
                    }
                }
            }
            return hands;
        }
        #endregion

        #region LoadSampledHandRankings
        /// <summary>
        /// Lines that do not parse as integers are skipped, and reading stops at the first empty
        /// line, so a blank line ends the list.
        /// </summary>
        public static List<int> LoadSampledHandRankings(string fileName) {
            List<int> sampledHandRankings = new List<int>();
            using (StreamReader reader = new StreamReader(fileName)) {
                string line = string.Empty;
                while (!String.IsNullOrEmpty(line = reader.ReadLine())) {
                    int rank = -1;
                    if (Int32.TryParse(line, out rank)) {
                        sampledHandRankings.Add(rank);
                    }
                }
            }
            return sampledHandRankings;
        }
        #endregion

        #region LoadWinRates
        /// <summary>
        /// Each line is one simulation result. A line whose normalized first field is empty
        /// describes ranges only, otherwise it describes a named hand against one or two ranges.
        /// Ranks and percentages are read from fixed field positions, reordered by SortWinRates and
        /// stored by SetWinRate.
        /// </summary>
        public void LoadWinRates(string fileName) {
            List<int> players = new List<int>();
            using (StreamReader reader = new StreamReader(fileName)) {
                string line = string.Empty;
                int[] handRank = new int[3];
                double[] winRate = new double[2];
                char[] comma = { ',' };
                while ((line = reader.ReadLine()) != null) {
                    // Any exception on a line, such as a short row or an index out of range, drops
                    // that line and reading continues with the next.
                    try {
                        string[] values = line.Split(comma);
                        string hand = DeckUtil.NormalizeHand(values[0].Trim());
                        handRank[0] = handRank[1] = handRank[2] = 0;
                        winRate[0] = winRate[1] = 0.0;
                        // Five fields give two ranks and two percentages. Ten fields give three
                        // ranks at positions 1, 3 and 5 and percentages at 7 and 8; the other
                        // fields are ignored. Fields that fail to parse stay 0.
                        if (5 == values.Length) {
                            Int32.TryParse(values[1], out handRank[0]);
                            Int32.TryParse(values[2], out handRank[1]);
                            Double.TryParse(values[3], out winRate[0]);
                            Double.TryParse(values[4], out winRate[1]);
                        } else if (10 == values.Length) {
                            Int32.TryParse(values[1], out handRank[0]);
                            Int32.TryParse(values[3], out handRank[1]);
                            Int32.TryParse(values[5], out handRank[2]);
                            Double.TryParse(values[7], out winRate[0]);
                            Double.TryParse(values[8], out winRate[1]);
                        }
                        // Input shares are percentages, so 62.5 becomes 0.625.
                        winRate[0] *= 0.01;
                        winRate[1] *= 0.01;
                        // Sorting must come first because the table writers expect the lowest rank
                        // in the first slot, and the shares move with their ranks.
                        SortWinRates(handRank, winRate, !String.IsNullOrEmpty(hand));
                        SetWinRate(hand, handRank, winRate);
                    } catch (Exception) {                        
                    }
                }
            }
        }

        /// <summary>
        /// Zero ranks stand for absent players. Raising them to 999 keeps them last while ranks are
        /// reordered, and they are put back to 0 afterwards. When the third rank moves forward, the
        /// share stored in its new slot is rebuilt as 1 minus the two given shares. A hand row
        /// holds the hand's share and the first range's, so when its two ranges swap, the second
        /// share becomes the other range's.
        /// </summary>
        private void SortWinRates(int[] handRanks, double[] winRates, bool handRow) {
            for (int i = 0; i < handRanks.Length; ++i) {
                if (0 == handRanks[i]) {
                    handRanks[i] = 999;
                }
            }
            // Range row example: ranks (10, 5, 3) with shares for 10 and 5. This branch swaps the
            // first and third ranks to (3, 5, 10) and puts 1 minus both shares in slot 0, which is
            // rank 3's share; rank 5 keeps its share in slot 1.
            if (handRanks[0] > handRanks[1]) { // AXX
                if (handRanks[1] > handRanks[2]) { // AXY
                    int tempInt = handRanks[2];
                    double tempDub = 1.0 - winRates[0] - winRates[1];
                    handRanks[2] = handRanks[0];
                    handRanks[0] = tempInt;
                    winRates[0] = tempDub;
                } else {
                    // Only the first two ranks are swapped, so the order can remain partial: (5,
                    // 1, 3) becomes (1, 5, 3), and the five-argument range overload of SetWinRate
                    // finishes the ordering.
                    int tempInt = handRanks[1];
                    handRanks[1] = handRanks[0];
                    handRanks[0] = tempInt;
                    if (handRow) {
                        winRates[1] = 1.0 - winRates[0] - winRates[1];
                    } else {
                        double tempDub = winRates[0];
                        winRates[0] = winRates[1];
                        winRates[1] = tempDub;
                    }
                }
            } else if (handRanks[1] > handRanks[2]) {
                // Example: (3, 9, 5) becomes (3, 5, 9), and slot 1 takes 1 minus both shares, the
                // share of the range that moved into it.
                int tempInt = handRanks[1];
                handRanks[1] = handRanks[2];
                handRanks[2] = tempInt;
                winRates[1] = 1.0 - winRates[0] - winRates[1];
            }
            // Restoring the zeros lets SetWinRate detect absent players by testing for a rank of
            // 0.
            for (int i = 0; i < handRanks.Length; ++i) {
                if (999 == handRanks[i]) {
                    handRanks[i] = 0;
                }
            }
        }

        /// <summary>
        /// Routes a row to one of four tables: ranges only with three players or two, or a hand
        /// against two ranges or one. A zero rank in the last used slot signals the smaller case.
        /// </summary>
        private void SetWinRate(string hand, int[] handRanks, double[] winRates) {
            if (String.IsNullOrEmpty(hand)) {
                if (0 < handRanks[2]) {
                    SetWinRate(handRanks[0], winRates[0], handRanks[1], winRates[1], handRanks[2]);
                } else {
                    SetWinRate(handRanks[0], winRates[0], handRanks[1]);
                }
            } else {
                if (0 < handRanks[1]) {
                    SetWinRate(hand, winRates[0], handRanks[0], winRates[1], handRanks[1]);
                } else {
                    SetWinRate(hand, winRates[0], handRanks[0]);
                }
            }
        }

        /// <summary>
        /// Rank r lands at index r minus 1; a rank of 0 indexes below the array and throws, and
        /// LoadWinRates skips the line.
        /// </summary>
        private void SetWinRate(string hand, double winRate0, int handRank1) {
            ushort[] winRates = WinRatesHvR[hand];
            winRates[handRank1 - 1] = DoubleToUshort(winRate0);
        }

        /// <summary>
        /// Ranks are stored at their minimum sample index, so a rank between two sampled rankings
        /// lands in the slot of the lower one.
        /// </summary>
        private void SetWinRate(string hand, double winRate0, int handRank1, double winRate1, int handRank2) {
            int minSampleIndex1 = HandRankToMinSampleIndex(handRank1);
            int minSampleIndex2 = HandRankToMinSampleIndex(handRank2);
            GenericCompressedTriangleArray<ushort[]> winRates = WinRatesHvRvR[hand];
            winRates.SetValue(minSampleIndex1, minSampleIndex2, new ushort[2] { DoubleToUshort(winRate0), DoubleToUshort(winRate1) });
        }

        /// <summary>
        /// Equal ranks are forced to an even split whatever the file gave.
        /// </summary>
        private void SetWinRate(int handRank1, double winRate1, int handRank2) {
            if (handRank1 == handRank2) {
                winRate1 = 0.5;
            }
            WinRatesRvR.SetValue(handRank1 - 1, handRank2 - 1, winRate1);
        }

        /// <summary>
        /// Reorders by recursion until ranks ascend, moving each share with its rank. When ranks 2
        /// and 3 swap, the share passed for the new second slot is rebuilt as 1 minus the two known
        /// shares. Three equal ranks are stored as a third each.
        /// </summary>
        private void SetWinRate(int handRank1, double winRate1, int handRank2, double winRate2, int handRank3) {
            if (handRank1 == handRank2 && handRank2 == handRank3) {
                winRate2 = winRate1 = 1.0 / 3.0;
            } else if (handRank1 > handRank2) {
                SetWinRate(handRank2, winRate2, handRank1, winRate1, handRank3);
                return;
            } else if (handRank2 > handRank3) {
                SetWinRate(handRank1, winRate1, handRank3, 1.0 - winRate1 - winRate2, handRank2);
                return;
            }
            // Example with the built-in samples: ranks (2, 9, 20) sit at sample indices 1, 8 and
            // 14, so the value goes into triangle 1 at offsets (7, 13).
            int handIndex = HandRankToMinSampleIndex(handRank1);
            GenericCompressedTriangleArray<ushort[]> winRates = WinRatesRvRvR[handIndex];
            int player2Index = HandRankToMinSampleIndex(handRank2);
            int player3Index = HandRankToMinSampleIndex(handRank3);
            winRates.SetValue(player2Index - handIndex, player3Index - handIndex,
                new ushort[2] { DoubleToUshort(winRate1), DoubleToUshort(winRate2) });
        }
        #endregion

        #region GetWinRate
        /// <summary>
        /// A range with an exclusion covers hands ranked from excludeHandRank1 plus 1 up to
        /// includeHandRank1. Its rate is found by removing the excluded top from the include-only
        /// rate, weighting by combination counts. Example: if the top 10 hands hold 40 combinations
        /// winning 0.6 and the top 5 hold 20 winning 0.7, the band gives (24 - 14) / 20 = 0.5. The
        /// second range's count scales both products alike.
        /// </summary>
        public double GetWinRate(int winnerIndex, int includeHandRank1, int excludeHandRank1, int includeHandRank2) {
            if (0 == excludeHandRank1) {
                return GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2);
            } else {
                double inclOnly = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2);
                double exclOnly = GetWinRateIncludeOnly(winnerIndex, excludeHandRank1, includeHandRank2);

                double total = ToHandCount(includeHandRank1) * ToHandCount(includeHandRank2);
                double excl = ToHandCount(excludeHandRank1) * ToHandCount(includeHandRank2);

                double winRate = (inclOnly * total - exclOnly * excl) / (total - excl);
                return winRate;
            }
        }

        /// <summary>
        /// Two-range version of the band formula. Both players may exclude their top hands, so four
        /// include-only rates are combined by inclusion-exclusion over the product of combination
        /// counts.
        /// </summary>
        public double GetWinRate(int winnerIndex, int includeHandRank1, int excludeHandRank1, int includeHandRank2, int excludeHandRank2) {
            if (0 == excludeHandRank2) {
                return GetWinRate(winnerIndex, includeHandRank1, excludeHandRank1, includeHandRank2);
            }
            if (0 == excludeHandRank1) {
                // With no exclusion on player 0, the players trade places so the one-exclusion
                // overload can take the excluded range first. Winner 0 and 1 trade along with
                // them.
                return GetWinRate((0 == winnerIndex ? 1 : 0), includeHandRank2, excludeHandRank2, includeHandRank1);
            }
            // These checks come after the exclusion checks. An empty first range never wins, and
            // an empty second range leaves player 0 the only one.
            if (0 == includeHandRank1) {
                return (0 == winnerIndex ? 0.0 : 1.0);
            }
            if (0 == includeHandRank2) {
                return (0 == winnerIndex ? 1.0 : 0.0);
            }
            double inclOnly = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2);
            double exclP1 = GetWinRateIncludeOnly(winnerIndex, excludeHandRank1, includeHandRank2);
            double exclP2 = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, excludeHandRank2);
            double exclP1P2 = GetWinRateIncludeOnly(winnerIndex, excludeHandRank1, excludeHandRank2);

            double total = ToHandCount(includeHandRank1) * ToHandCount(includeHandRank2);
            double exclP1Count = ToHandCount(excludeHandRank1) * ToHandCount(includeHandRank2);
            double exclP2Count = ToHandCount(includeHandRank1) * ToHandCount(excludeHandRank2);
            double exclP1P2Count = ToHandCount(excludeHandRank1) * ToHandCount(excludeHandRank2);

            // Combinations where both players fall inside their bands: the full product minus each
            // player's excluded strip, plus the corner removed twice.
            double denominator = (total - exclP1Count - exclP2Count + exclP1P2Count);

            double winRate = (inclOnly * total - exclP1 * exclP1Count - exclP2 * exclP2Count + exclP1P2 * exclP1P2Count) / denominator;

            return winRate;
        }

        /// <summary>
        /// Direct read of the hand-versus-range row; any nonzero winner index gets the range's
        /// complement.
        /// </summary>
        public double GetWinRate(int winnerIndex, string hand, int includeHandRank1) {
            ushort[] winRates = WinRatesHvR[hand];
            if (0 == winnerIndex) {
                return UshortToDouble(winRates[includeHandRank1 - 1]);
            } else {
                return 1.0 - UshortToDouble(winRates[includeHandRank1 - 1]);
            }
        }

        /// <summary>
        /// Three-range call without a third exclusion; it passes 0 for it.
        /// </summary>
        public double GetWinRate(int winnerIndex, int includeHandRank1, int excludeHandRank1,
            int includeHandRank2, int excludeHandRank2, int includeHandRank3) {
            return GetWinRate(winnerIndex, includeHandRank1, excludeHandRank1,
                includeHandRank2, excludeHandRank2, includeHandRank3, 0);
        }

        /// <summary>
        /// This method only implements include only win rates.
        /// </summary>
        public double GetWinRate(int winnerIndex, int includeHandRank1, int excludeHandRank1,
                int includeHandRank2, int excludeHandRank2, int includeHandRank3, int excludeHandRank3) {
            return GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2, includeHandRank3);
        }

        /// <summary>
        /// Hand against one band. Only the range's combination counts are used because the hand is
        /// fixed, so the same weighting as the two-range version reduces to counts of the range
        /// alone.
        /// </summary>
        public double GetWinRate(int winnerIndex, string hand, int includeHandRank1, int excludeHandRank1) {
            if (0 == excludeHandRank1) {
                return GetWinRate(winnerIndex, hand, includeHandRank1);
            } else {
                double inclOnly = GetWinRate(winnerIndex, hand, includeHandRank1);
                double exclOnly = GetWinRate(winnerIndex, hand, excludeHandRank1);

                double total = ToHandCount(includeHandRank1);
                double excl = ToHandCount(excludeHandRank1);
                double winRate = (inclOnly * total - exclOnly * excl) / (total - excl);
                return winRate;
            }
        }

        /// <summary>
        /// A hand facing up to two ranges, where only the first may exclude its top hands.
        /// </summary>
        public double GetWinRate(int winnerIndex, string hand, int includeHandRank1, int excludeHandRank1, int includeHandRank2) {
            if (String.IsNullOrEmpty(hand)) {
                return GetWinRate(winnerIndex, includeHandRank1, excludeHandRank1, includeHandRank2);
            } else if (0 == includeHandRank2) {
                // Without a second opponent, winner 2 cannot win and the call becomes hand against
                // the first band.
                return (2 == winnerIndex ? 0.0 : GetWinRate(winnerIndex, hand, includeHandRank1, excludeHandRank1));
            } else if (0 == includeHandRank1) {
                // An empty first range is passed through because the include-only method handles
                // it.
                return GetWinRateIncludeOnly(winnerIndex, hand, includeHandRank1, includeHandRank2);
            } else {
                double inclOnly = GetWinRateIncludeOnly(winnerIndex, hand, includeHandRank1, includeHandRank2);
                double exclOnly = GetWinRateIncludeOnly(winnerIndex, hand, excludeHandRank1, includeHandRank2);

                double total = ToHandCount(includeHandRank1) * ToHandCount(includeHandRank2);
                double exclP1Count = ToHandCount(excludeHandRank1) * ToHandCount(includeHandRank2);                
                double winRate = (inclOnly * total - exclOnly * exclP1Count) / (total - exclP1Count);
                return winRate;
            }
        }

        public double GetWinRate(int winnerIndex, string hand, int includeHandRank1, int excludeHandRank1,
                int includeHandRank2, int excludeHandRank2) {
            if (String.IsNullOrEmpty(hand)) {
                return GetWinRate(winnerIndex, includeHandRank1, excludeHandRank1, includeHandRank2, excludeHandRank2);
            }
            if (0 == excludeHandRank2) {
                return GetWinRate(winnerIndex, hand, includeHandRank1, excludeHandRank1, includeHandRank2);
            }
            // With the first range empty, its player never wins and the second opponent becomes the
            // only one, so winner 2 maps to index 1.
            if (0 == includeHandRank1) {
                if (1 == winnerIndex) {
                    return 0.0;
                }
                if (0 != winnerIndex) {
                    winnerIndex = 1;
                }
                return GetWinRate(winnerIndex, hand, includeHandRank2, excludeHandRank2);
            }
            // The first range has no exclusion, so the opponents trade places and the excluded one
            // comes first in the four-argument hand call; winners 1 and 2 trade with them.
            if (0 == excludeHandRank1) {
                if (1 == winnerIndex) {
                    winnerIndex = 2;
                } else if (2 == winnerIndex) {
                    winnerIndex = 1;
                }
                return GetWinRate(winnerIndex, hand, includeHandRank2, excludeHandRank2, includeHandRank1);
            }

            // Same inclusion-exclusion as the two-range version, with the hand fixed: four
            // include-only rates weighted by the products of the two ranges' combination counts.
            double inclInclWinRate = GetWinRateIncludeOnly(winnerIndex, hand, includeHandRank1, includeHandRank2);
            double exclInclWinRate = GetWinRateIncludeOnly(winnerIndex, hand, excludeHandRank1, includeHandRank2);
            double inclExclWinRate = GetWinRateIncludeOnly(winnerIndex, hand, includeHandRank1, excludeHandRank2);
            double exclExclWinRate = GetWinRateIncludeOnly(winnerIndex, hand, excludeHandRank1, excludeHandRank2);

            double includeCount1 = ToHandCount(includeHandRank1);
            double includeCount2 = ToHandCount(includeHandRank2);
            double excludeCount1 = ToHandCount(excludeHandRank1);
            double excludeCount2 = ToHandCount(excludeHandRank2);

            double inclIncl = includeCount1 * includeCount2;
            double exclIncl = excludeCount1 * includeCount2;
            double inclExcl = includeCount1 * excludeCount2;
            double exclExcl = excludeCount1 * excludeCount2;            

            double denominator = (inclIncl - exclIncl - inclExcl + exclExcl);
            double winRate = (inclInclWinRate * inclIncl - exclInclWinRate * exclIncl 
                                         - inclExclWinRate * inclExcl + exclExclWinRate * exclExcl)
                                        / denominator;
            return winRate;
        }

        /// <summary>
        /// Reads one hand-versus-range entry by zero-based row without any interpolation; a nonzero
        /// player gets the complement.
        /// </summary>
        private double GetRawWinRate(string hand, int row, int player) {
            double winRate;
            ushort[] winRates = WinRatesHvR[hand];
            winRate = UshortToDouble(winRates[row]);
            if (0 != player) {
                winRate = 1.0 - winRate;
            }
            return winRate;
        }

        /// <summary>
        /// A hand against two top-N ranges. Ranks that match sampled rankings are read straight
        /// from the hand's triangle, while others are interpolated along one or both rank axes
        /// between the bracketing sampled rankings.
        /// </summary>
        private double GetWinRateIncludeOnly(int winnerIndex, string hand, int includeHandRank1, int includeHandRank2) {
            // With the first range empty, the hand faces only the second. Winner 1 gets 0, and
            // winner 2 maps to index 1 of the two-player row so it receives the range's share.
            if (0 == includeHandRank1) {
                if (1 == winnerIndex) {
                    return 0.0;
                } else {
                    return GetWinRate((0 == winnerIndex ? 0 : 1), hand, includeHandRank2);
                }
            }
            if (0 == includeHandRank2) {
                return GetWinRate(winnerIndex, hand, includeHandRank1);
            }

            double winRate = 0.0;
            // Ranges are ordered so the lower rank comes first; winners 1 and 2 swap to stay with
            // their ranges.
            if (includeHandRank1 > includeHandRank2) {
                int tempRank = includeHandRank1;
                includeHandRank1 = includeHandRank2;
                includeHandRank2 = tempRank;
                if (1 == winnerIndex) {
                    winnerIndex = 2;
                } else if (2 == winnerIndex) {
                    winnerIndex = 1;
                }
            }
            try {
                GenericCompressedTriangleArray<ushort[]> winRates = WinRatesHvRvR[hand];

                // Equal minimum and maximum indices mean the rank is itself a sampled ranking.
                int minIndex1 = HandRankToMinSampleIndex(includeHandRank1);
                int maxIndex1 = HandRankToMaxSampleIndex(includeHandRank1);

                int minIndex2 = HandRankToMinSampleIndex(includeHandRank2);
                int maxIndex2 = HandRankToMaxSampleIndex(includeHandRank2);

                if (minIndex1 == maxIndex1) {
                    if (minIndex2 == maxIndex2) {
                        winRate = GetWinRate(winnerIndex, minIndex1, minIndex2, winRates);
                    } else {
                        double winRate1 = GetWinRate(winnerIndex, minIndex1, minIndex2, winRates);
                        double winRate2 = GetWinRate(winnerIndex, minIndex1, maxIndex2, winRates);
                        int minIndex = HandRankToMinSampleIndex(includeHandRank2);
                        int maxIndex = HandRankToMaxSampleIndex(includeHandRank2);
                        // Example: rank 10 lies between samples 9 and 11 at indices 8 and 9. The
                        // rates read at those two indices go, with 10, 9 and 11, to
                        // MathUtil.ComputeLinearInterpolation.
                        winRate = MathUtil.ComputeLinearInterpolation(includeHandRank2,
                            SampledHandRankings[minIndex], SampledHandRankings[maxIndex], winRate1, winRate2);
                    }
                } else if (minIndex2 == maxIndex2) {
                    double winRate1 = GetWinRate(winnerIndex, minIndex1, minIndex2, winRates);
                    double winRate2 = GetWinRate(winnerIndex, maxIndex1, minIndex2, winRates);
                    int minIndex = HandRankToMinSampleIndex(includeHandRank1);
                    int maxIndex = HandRankToMaxSampleIndex(includeHandRank1);
                    winRate = MathUtil.ComputeLinearInterpolation(includeHandRank1,
                        SampledHandRankings[minIndex], SampledHandRankings[maxIndex], winRate1, winRate2);
                } else {
                    // Neither rank is sampled. The method first blends along the first rank at
                    // each bracket of the second, then blends those two results along the second
                    // rank.
                    double winRate1 = GetWinRate(winnerIndex, minIndex1, minIndex2, winRates);
                    double winRate2 = GetWinRate(winnerIndex, minIndex1, maxIndex2, winRates);
                    double winRate3 = GetWinRate(winnerIndex, maxIndex1, minIndex2, winRates);
                    double winRate4 = GetWinRate(winnerIndex, maxIndex1, maxIndex2, winRates);
                    int min1 = HandRankToMinSampleIndex(includeHandRank1);
                    int max1 = HandRankToMaxSampleIndex(includeHandRank1);

                    int min2 = HandRankToMinSampleIndex(includeHandRank2);
                    int max2 = HandRankToMaxSampleIndex(includeHandRank2);

                    double winRate12 = MathUtil.ComputeLinearInterpolation(includeHandRank1,
                        SampledHandRankings[min1], SampledHandRankings[max1], winRate1, winRate3);
                    double winRate34 = MathUtil.ComputeLinearInterpolation(includeHandRank1,
                        SampledHandRankings[min1], SampledHandRankings[max1], winRate2, winRate4);
                    winRate = MathUtil.ComputeLinearInterpolation(includeHandRank2,
                        SampledHandRankings[min2], SampledHandRankings[max2], winRate12, winRate34);
                }
            } catch (Exception) {
            }
            // Any exception in the lookup leaves the result at 0.0.
            return winRate;
        }

        /// <summary>
        /// Two-range lookup with empty-range shortcuts. The table holds only row ranks up to column
        /// ranks, so a reversed pair reads the transposed cell and takes the complement for player
        /// 0.
        /// </summary>
        private double GetWinRateIncludeOnly(int winnerIndex, int includeHandRank1, int includeHandRank2) {
            if (0 == includeHandRank1) {
                return (0 == winnerIndex ? 0.0 : 1.0);
            }
            if (0 == includeHandRank2) {
                return (0 == winnerIndex ? 1.0 : 0.0);
            }

            if (includeHandRank1 <= includeHandRank2) {
                return (0 == winnerIndex ? WinRatesRvR.GetValue(includeHandRank1 - 1, includeHandRank2 - 1) : 1.0 - WinRatesRvR.GetValue(includeHandRank1 - 1, includeHandRank2 - 1));
            } else {
                return (0 == winnerIndex ? 1.0 - WinRatesRvR.GetValue(includeHandRank2 - 1, includeHandRank1 - 1) : WinRatesRvR.GetValue(includeHandRank2 - 1, includeHandRank1 - 1));
            }
        }

        /// <summary>
        /// This method only implements include only win rates.
        /// </summary>
        private double GetWinRateIncludeOnly(int winnerIndex, int includeHandRank1, int includeHandRank2, int includeHandRank3) {
            if (includeHandRank1 == includeHandRank2 && includeHandRank2 == includeHandRank3) {
                return 1.0 / 3.0;
            }
            // Sorts the ranks ascending one swap per call, remapping the winner index so it stays
            // with its player. Swapping players 0 and 1 exchanges indices 0 and 1; swapping
            // players 1 and 2 exchanges indices 1 and 2. A rank of 0, an empty range, compares as
            // the largest (0 - 1 as uint), so empty ranges sort last.
            if ((uint)(includeHandRank1 - 1) > (uint)(includeHandRank2 - 1)) {
                winnerIndex = (0 == winnerIndex ? 1 : (1 == winnerIndex ? 0 : 2));
                return GetWinRateIncludeOnly(winnerIndex, includeHandRank2, includeHandRank1, includeHandRank3);
            } else if ((uint)(includeHandRank2 - 1) > (uint)(includeHandRank3 - 1)) {
                winnerIndex = (0 == winnerIndex ? 0 : (1 == winnerIndex ? 2 : 1));
                return GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank3, includeHandRank2);
            }
            // After sorting, an empty second range means the third is empty too, so player 0 is
            // alone and wins.
            if (0 == includeHandRank2) {
                return (0 == winnerIndex ? 1.0 : 0.0);
            }
            // Only the third range is empty, so this falls back to the two-range table and player
            // 2 gets nothing.
            if (0 == includeHandRank3) {
                return (2 == winnerIndex ? 0.0 : GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2));
            }

            double winRate = 0.0;
            try {
                int minIndex1 = HandRankToMinSampleIndex(includeHandRank1);
                int maxIndex1 = HandRankToMaxSampleIndex(includeHandRank1);

                int minIndex2 = HandRankToMinSampleIndex(includeHandRank2);
                int maxIndex2 = HandRankToMaxSampleIndex(includeHandRank2);

                int minIndex3 = HandRankToMinSampleIndex(includeHandRank3);
                int maxIndex3 = HandRankToMaxSampleIndex(includeHandRank3);

                // Interpolates one axis per call: an unsampled rank is replaced by its two
                // bracketing sampled rankings and each result recurses, until all three ranks are
                // sampled and the final branch reads the table. Example: (10, 20, 30) first splits
                // into (9, 20, 30) and (11, 20, 30).
                if (minIndex1 != maxIndex1) {
                    double winRate1 = GetWinRateIncludeOnly(winnerIndex, SampledHandRankings[minIndex1], includeHandRank2, includeHandRank3);
                    double winRate2 = GetWinRateIncludeOnly(winnerIndex, SampledHandRankings[maxIndex1], includeHandRank2, includeHandRank3);
                    winRate = MathUtil.ComputeLinearInterpolation(includeHandRank1,
                        SampledHandRankings[minIndex1], SampledHandRankings[maxIndex1], winRate1, winRate2);
                } else if (minIndex2 != maxIndex2) {
                    double winRate1 = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, SampledHandRankings[minIndex2], includeHandRank3);
                    double winRate2 = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, SampledHandRankings[maxIndex2], includeHandRank3);
                    winRate = MathUtil.ComputeLinearInterpolation(includeHandRank2,
                        SampledHandRankings[minIndex2], SampledHandRankings[maxIndex2], winRate1, winRate2);
                } else if (minIndex3 != maxIndex3) {
                    double winRate1 = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2, SampledHandRankings[minIndex3]);
                    double winRate2 = GetWinRateIncludeOnly(winnerIndex, includeHandRank1, includeHandRank2, SampledHandRankings[maxIndex3]);
                    winRate = MathUtil.ComputeLinearInterpolation(includeHandRank3,
                        SampledHandRankings[minIndex3], SampledHandRankings[maxIndex3], winRate1, winRate2);
                } else {
                    // Triangle chosen by the first player's sample index and read at the other two
                    // indices' offsets from it, matching how the five-argument SetWinRate stored
                    // them.
                    GenericCompressedTriangleArray<ushort[]> winRates = WinRatesRvRvR[minIndex1];
                    winRate = GetWinRate(winnerIndex, (minIndex2 - minIndex1), (minIndex3 - minIndex1), winRates);
                }
            } catch (Exception) {
            }
            return winRate;
        }
        #endregion

        #region ValidateHandSims
        /// <summary>
        /// Prints a console line for each suspicious entry: a non-positive hand-versus-range share,
        /// any non-positive share in a hand's triangle, or a range beating a weaker range less than
        /// half the time. It returns true whenever it completes, so callers get no failure signal.
        /// </summary>
        private bool ValidateHandSims() {
            for (int a = 0; a < this.Hands.Count; ++a) {
                string handA = this.Hands[a];
                for (int r = 0; r < this.Hands.Count; ++r) {
                    double rwrHvR = GetRawWinRate(handA, r, 0);
                    if (0.0 >= rwrHvR) {
                        System.Console.WriteLine(String.Format("Win Rate Error: {0} vs {1}", handA, r + 1));
                    }
                }
            }

            foreach (string handA in this.Hands) {
                GenericCompressedTriangleArray<ushort[]> winRatesHvRvR = this.WinRatesHvRvR[handA];
                for (int r = 0; r < this.SampledHandRankings.Count; ++r) {
                    for (int s = r; s < this.SampledHandRankings.Count; ++s) {
                        double wrHvRvR = GetWinRate(0, r, s, winRatesHvRvR);
                        double wrRHvRvR = GetWinRate(1, r, s, winRatesHvRvR);
                        double wrSHvRvR = 1.0 - wrHvRvR - wrRHvRvR;
                        // The cell at sample indices (0, 0) is not checked.
                        if (0 < r || 0 < s) {
                            if (0.0 >= wrHvRvR || 0.0 >= wrRHvRvR || 0.0 >= wrSHvRvR) {
                                System.Console.WriteLine(String.Format("Win Rate Error: {0} vs {1} vs {2}", handA, this.SampledHandRankings[r], this.SampledHandRankings[s]));
                            }
                        }
                    }
                }
                // The check starts at row 1, so row 0 is never tested.
                for (int r = 1; r < (this.WinRatesRvR.Size - 1); ++r) {
                    for (int s = r + 1; s < this.WinRatesRvR.Size; ++s) {
                        double wrRvR = this.WinRatesRvR.GetValue(r, s);
                        if (0.5 > wrRvR) {
                            System.Console.WriteLine(String.Format("Win rate error: {0} vs {1}", r, s));
                        }
                    }
                }
            }
            return true;
        }
        #endregion

        #region SaveWinRates
        /// <summary>
        /// Binary layout: a 4-character signature, a ushort version, every hand's row in Hands
        /// order, every hand's triangle as pairs over the upper triangle including the diagonal,
        /// the range table written by its own Save, then the three-range triangles.
        /// LoadWinRates(byte[]) reads in the same order, so the two must change together.
        /// Exceptions are printed, not thrown.
        /// </summary>
        public void SaveWinRates(string fileName) {
            try {
                ValidateHandSims(); // Be sure that we aren't saving rubbish.
                using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create))) {
                    // BinaryWriter encodes chars as UTF-8 by default, so these four ASCII letters
                    // take four bytes, the same four the loader skips.
                    writer.Write(FILE_SIGNATURE);
                    writer.Write(FILE_VERSION);
                    foreach (string handA in this.Hands) {
                        ushort[] winRates = WinRatesHvR[handA];                        
                        foreach (ushort winRate in winRates) {
                            writer.Write(winRate);
                        }
                    }
                    foreach (string handA in this.Hands) {
                        GenericCompressedTriangleArray<ushort[]> winRates = WinRatesHvRvR[handA];
                        // Only cells with j at least i are written; the loader expects exactly
                        // this count per hand.
                        for (int i = 0; i < winRates.Width; ++i) {
                            for (int j = i; j < winRates.Width; ++j) {
                                ushort[] winRates2 = winRates.GetValue(i, j);
                                writer.Write(winRates2[0]);
                                writer.Write(winRates2[1]);
                            }
                        }
                    }
                    WinRatesRvR.Save(writer);
                    for (int i = 0; i < this.SampledHandRankings.Count; ++i) {
                        GenericCompressedTriangleArray<ushort[]> winRates = WinRatesRvRvR[i];
                        for (int j = 0; j < winRates.Width; ++j) {
                            for (int k = j; k < winRates.Width; ++k) {
                                ushort[] winRates2 = winRates.GetValue(j, k);
                                writer.Write(winRates2[0]);
                                writer.Write(winRates2[1]);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                System.Console.Write("The file could not be written:");
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Reads the layout written by SaveWinRates from a byte array, with index advancing through
        /// it. Each ushort is two bytes with the low byte first, which matches BinaryWriter's
        /// little-endian output. On error the message is printed and the tables keep what was read
        /// so far.
        /// </summary>
        private void LoadWinRates(byte[] dat) {
            try {
                int index = 0;
                char[] sig = new char[4] { (char)dat[index++], (char)dat[index++], (char)dat[index++], (char)dat[index++] };
                // C# evaluates operands left to right, so the first byte read is the low one.
                UInt16 version = (UInt16)(dat[index++] + (dat[index++] << 8));
                foreach (string handA in this.Hands) {
                    ushort[] winRates = WinRatesHvR[handA];
                    for (int w = 0; w < winRates.Length; ++w) {
                        winRates[w] = (UInt16)(dat[index++] + (dat[index++] << 8));
                    }
                }
                foreach (string handA in this.Hands) {
                    GenericCompressedTriangleArray<ushort[]> winRates = this.WinRatesHvRvR[handA];
                    for (int i = 0; i < winRates.Width; ++i) {
                        for (int j = i; j < winRates.Width; ++j) {
                            ushort[] winRates2 = new ushort[2];
                            winRates2[0] = (UInt16)(dat[index++] + (dat[index++] << 8));
                            winRates2[1] = (UInt16)(dat[index++] + (dat[index++] << 8));
                            winRates.SetValue(i, j, winRates2);
                        }
                    }
                }
                // index is passed by ref so reading resumes wherever the range table's Load leaves
                // it.
                WinRatesRvR.Load(ref dat, ref index);
                // Version 1 data stops after the range table, and the three-range triangles then
                // stay empty.
                if (2 <= version) {
                    for (int i = 0; i < this.SampledHandRankings.Count; ++i) {
                        GenericCompressedTriangleArray<ushort[]> winRates = WinRatesRvRvR[i];
                        for (int j = 0; j < winRates.Width; ++j) {
                            for (int k = j; k < winRates.Width; ++k) {
                                ushort[] winRates2 = new ushort[2];
                                winRates2[0] = (UInt16)(dat[index++] + (dat[index++] << 8));
                                winRates2[1] = (UInt16)(dat[index++] + (dat[index++] << 8));
                                winRates.SetValue(j, k, winRates2);
                            }
                        }
                    }
                }
            } catch (EndOfStreamException) {
            } catch (Exception e) {
                System.Console.WriteLine("Read error: ");
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Maps 0 to 0.0 and ushort.MaxValue to 1.0.
        /// </summary>
        private static double UshortToDouble(ushort n) {
            return n / (double)ushort.MaxValue;
        }

        /// <summary>
        /// Truncates, so 0.5 becomes 32767 and reads back as about 0.49999.
        /// </summary>
        private static ushort DoubleToUshort(double x) {
            return (ushort)(ushort.MaxValue * x);
        }

        /// <summary>
        /// Bumping the version requires matching changes in LoadWinRates(byte[]).
        /// </summary>
        private static char[] FILE_SIGNATURE = new char[4] { 's', 'n', 'g', 'w' };
        private static ushort FILE_VERSION = 2;
        #endregion

        #region Misc
        /// <summary>
        /// Fraction of the opponent's two-card holdings, out of the 1225 left once the two known
        /// cards are removed, that fall in the top handRange of hands. Hands are taken whole, in
        /// order, while the cumulative percentage stays within handRange (give or take 0.0001 of
        /// rounding). Each count leaves out combos that need a removed card.
        /// </summary>
        public double ComputeHoldRange(string missingCards, double handRange) {
            // Values at or outside the ends skip the count entirely.
            if (0.0 >= handRange) {
                return 0.0;
            } else if (1.0 <= handRange) {
                return 1.0;
            }
            int handCount = 0;
            // Starts 0.0001 low, as ToHandString allows for rounding, so the hand that reaches
            // handRange is counted.
            double rangeToHand = -0.0001;
            missingCards = DeckUtil.NormalizeHand(missingCards);
            // The branch follows the removed hand's type, and each inner case gives how many
            // combinations of an opponent hand survive the removal. Example: with two aces gone, a
            // suited hand containing an ace keeps 2 of its 4 combinations and one without an ace
            // keeps all 4.
            switch (DeckUtil.GetHandType(missingCards)) {
                case DeckUtil.HandType.Pair: {
                        foreach (string hand in this.Hands) {
                            rangeToHand += DeckUtil.GetHandPercentage(hand);
                            if (rangeToHand > handRange) {
                                break;
                            }
                            switch (DeckUtil.GetHandType(hand)) {
                                case DeckUtil.HandType.Pair: {
                                        // XXYY:
                                        handCount += (missingCards[0] == hand[0] ? 1 : 6);
                                        break;
                                    }
                                case DeckUtil.HandType.Suited: {
                                        // XYYs:
                                        handCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1] ? 2 : 4);
                                        break;
                                    }
                                case DeckUtil.HandType.Unsuited: {
                                        // XYYo:
                                        handCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1] ? 6 : 12);
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case DeckUtil.HandType.Suited: {
                        foreach (string hand in this.Hands) {
                            rangeToHand += DeckUtil.GetHandPercentage(hand);
                            if (rangeToHand > handRange) {
                                break;
                            }
                            switch (DeckUtil.GetHandType(hand)) {
                                case DeckUtil.HandType.Pair: {
                                        // XXYs:
                                        handCount += (missingCards[0] == hand[0] || missingCards[1] == hand[0] ? 3 : 6);
                                        break;
                                    }
                                case DeckUtil.HandType.Suited: {
                                        // XXsYs:
                                        handCount += (missingCards[0] == hand[0] || missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1] ? 3 : 4);
                                        break;
                                    }
                                case DeckUtil.HandType.Unsuited: {
                                        // XXsYYo:
                                        handCount += (missingCards[0] == hand[0]
                                                                      ? (missingCards[1] == hand[1] ? 6 : 9)
                                                                      : ((missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1]) ? 9 : 12));
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case DeckUtil.HandType.Unsuited: {
                        foreach (string hand in this.Hands) {
                            rangeToHand += DeckUtil.GetHandPercentage(hand);
                            if (rangeToHand > handRange) {
                                break;
                            }
                            switch (DeckUtil.GetHandType(hand)) {
                                case DeckUtil.HandType.Pair: {
                                        // XXYo:
                                        handCount += (missingCards[0] == hand[0] || missingCards[1] == hand[0] ? 3 : 6);
                                        break;
                                    }
                                case DeckUtil.HandType.Suited: {
                                        // XXoYs:
                                        handCount += (missingCards[0] == hand[0]
                                                                      ? (missingCards[1] == hand[1] ? 2 : 3)
                                                                      : ((missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1])
                                                                                ? 3 : 4));
                                        break;
                                    }
                                case DeckUtil.HandType.Unsuited: {
                                        // XXoYYo:
                                        handCount += (missingCards[0] == hand[0]
                                                                      ? (missingCards[1] == hand[1] ? 7 : 9)
                                                                      : ((missingCards[0] == hand[1] || missingCards[1] == hand[0] || missingCards[1] == hand[1])
                                                                                ? 9
                                                                                : 12));
                                        break;
                                    }
                            }
                        }
                        break;
                    }
            }

            // The count is clamped to the range 0 to 1.
            double winRate = handCount / 1225.0;
            if (0.0 > winRate) {
                winRate = 0.0;
            } else if (1.0 < winRate) {
                winRate = 1.0;
            }
            return winRate;
        }
        #endregion

        #region ToString
        /// <summary>
        /// Builds a compact range string for a fraction of all hands. Hands are taken in order
        /// until their cumulative range passes range plus 0.0001, then each first rank's weakest
        /// included second rank is written as a plus group. Fractions below 0.0045 or above 0.9999
        /// return fixed texts.
        /// </summary>
        public string ToString(double range) {
            if (0.0045 > range) {
                return "No hands";
            } else if (0.9999 < range) {
                return "All hands";
            } else {
                int pairRank = -1;
                int[] suitedRanks = new int[DeckUtil.RANKS.Length];
                int[] unsuitedRanks = new int[DeckUtil.RANKS.Length];
                for (int i = 0; i < DeckUtil.RANKS.Length; ++i) {
                    suitedRanks[i] = unsuitedRanks[i] = -1;
                }
                double handRanges = 0.0;
                // Later hands overwrite earlier entries, so each slot ends with the last, weakest
                // included pair or second rank.
                foreach (string hand in this.Hands) {
                    handRanges = ToHandRange(hand);
                    if (handRanges > range + 0.0001) {
                        break;
                    }
                    int rank1Index = DeckUtil.RankToIndex(hand[0]);
                    if (hand[0] == hand[1]) {
                        pairRank = rank1Index;
                    } else if (2 < hand.Length && 's' == hand[2]) {
                        suitedRanks[rank1Index] = DeckUtil.RankToIndex(hand[1]);
                    } else {
                        unsuitedRanks[rank1Index] = DeckUtil.RankToIndex(hand[1]);
                    }
                }
                StringBuilder handString = new StringBuilder();
                if (0 <= pairRank) {
                    handString.Append(String.Format("{0}{0}+", DeckUtil.RANKS[pairRank]));
                }
                // Rows are written in RANKS order and stop at the first first-rank with no suited
                // hand. A row is left out when its suited and offsuit second ranks match each
                // other and the next row's.
                for (int i = 0; i < DeckUtil.RANKS.Length; ++i) {
                    if (0 > suitedRanks[i]) {
                        break;
                    }
                    if ((i >= (DeckUtil.RANKS.Length - 1)) ||
                        !((suitedRanks[i] == unsuitedRanks[i]) &&
                            (suitedRanks[i] == suitedRanks[i + 1]) &&
                            (unsuitedRanks[i] == unsuitedRanks[i + 1]))) {

                        if (0 <= unsuitedRanks[i]) {
                            handString.Append(String.Format(",{0}{1}+", DeckUtil.RANKS[i], DeckUtil.RANKS[unsuitedRanks[i]]));
                        }

                        if (suitedRanks[i] != unsuitedRanks[i]) { // supressing this line may result in { "AQo+,AQs+" } or { "KQo+,KQs+" }
                            handString.Append(String.Format(",{0}{1}s+", DeckUtil.RANKS[i], DeckUtil.RANKS[suitedRanks[i]]));
                        }
                    }
                }
                return handString.ToString();
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// handRank is 1-based; the arrays are indexed from 0.
        /// </summary>
        public int HandRankToMinSampleIndex(int handRank) {
            return HandIndexToMinSampleIndex[handRank - 1];
        }

        public int HandRankToMaxSampleIndex(int handRank) {
            return HandIndexToMaxSampleIndex[handRank - 1];
        }

        private int[] HandIndexToMinSampleIndex {
            get {
                if (null == _handIndexToMinSampleIndex) {
                    InitializeHandIndexToSampleIndexArrays();
                }
                return _handIndexToMinSampleIndex;
            }
        }
        private int[] HandIndexToMaxSampleIndex {
            get {
                if (null == _handIndexToMaxSampleIndex) {
                    InitializeHandIndexToSampleIndexArrays();
                }
                return _handIndexToMaxSampleIndex;
            }
        }

        /// <summary>
        /// A sampled rank gets its own index as both minimum and maximum, and ranks strictly
        /// between two samples get the lower and upper indices. Example: samples 9 and 11 at
        /// indices 8 and 9 give rank 9 (8, 8), rank 10 (8, 9) and rank 11 (9, 9). Ranks reached by
        /// neither case stay 0.
        /// </summary>
        private void InitializeHandIndexToSampleIndexArrays() {
            if (null == _handIndexToMinSampleIndex) {
                _handIndexToMinSampleIndex = new int[DeckUtil.UNIQUE_HAND_COUNT];
                _handIndexToMaxSampleIndex = new int[DeckUtil.UNIQUE_HAND_COUNT];
                for (int i = 0; i < this.SampledHandRankings.Count; ++i) {
                    _handIndexToMinSampleIndex[SampledHandRankings[i] - 1] = _handIndexToMaxSampleIndex[SampledHandRankings[i] - 1] = i;
                    if (i < (this.SampledHandRankings.Count - 1)) {
                        for (int j = this.SampledHandRankings[i] + 1; j < this.SampledHandRankings[i + 1]; ++j) {
                            _handIndexToMinSampleIndex[j - 1] = i;
                            _handIndexToMaxSampleIndex[j - 1] = i + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The extra leading 0 lets entry N be read directly as the count for rank N.
        /// </summary>
        private int[] HandRankToHandCount {
            get {
                if (_handRankToHandCount == null) {
                    _handRankToHandCount = new int[Hands.Count + 1];
                    int handCountA = 0;
                    for (int i = 0; i <= Hands.Count; i++) {
                        if (0 < i) {
                            handCountA += DeckUtil.GetHandCount(Hands[i - 1]);
                        }
                        _handRankToHandCount[i] = handCountA;
                    }
                }
                return _handRankToHandCount;
            }
        }

        /// <summary>
        /// Ranks at or beyond DeckUtil.UNIQUE_HAND_COUNT return the full deck total rather than
        /// indexing the table.
        /// </summary>
        private int ToHandCount(int handRank) {
            if (0 >= handRank) {
                return 0;
            } else if (handRank >= DeckUtil.UNIQUE_HAND_COUNT) {
                return DeckUtil.TOTAL_HAND_COUNT;
            } else {
                return HandRankToHandCount[handRank];
            }
        }

        /// <summary>
        /// Walks Hands adding combination counts. Each hand fills every still-empty bucket up to
        /// just below the thousandth its cumulative count reaches, with that count and the hand's
        /// zero-based position. Example: if the first hand's cumulative range is 0.0045, buckets 0
        /// to 3 get its count and position 0.
        /// </summary>
        private void InitializeRangeToHandTables() {
            if (_rangeToHandCount == null) {
                _rangeToHandCount = new int[1001];
                _rangeToHandRank = new int[1001];

                int handCount = 0;
                int minHandRange = 0;
                int handRank = 0;

                foreach (string hand in this.Hands) {
                    handCount += DeckUtil.GetHandCount(hand);
                    int maxHandRange = (int)(1000 * DeckUtil.HandCountToHandRange(handCount)) - 1; // hand count range includes current range; decrement

                    for (; minHandRange <= maxHandRange; ++minHandRange) {
                        _rangeToHandCount[minHandRange] = handCount;
                        _rangeToHandRank[minHandRange] = handRank;
                    }

                    ++handRank;
                }
                // The top buckets are set to the final totals so that ranges near 1 still find a
                // value.
                _rangeToHandCount[999] = handCount;
                _rangeToHandRank[999] = handRank;
                _rangeToHandCount[1000] = handCount;
                _rangeToHandRank[1000] = handRank;
            }
        }

        /// <summary>
        /// Truncates range to thousandths; above 0.999 it returns the full deck total.
        /// </summary>
        public int ToHandCount(double range) {
            if (_rangeToHandCount == null) {
                InitializeRangeToHandTables();
            }
            int i = (int)(1000 * range);
            if (i <= 999) {
                return _rangeToHandCount[i];
            } else {
                return DeckUtil.TOTAL_HAND_COUNT;
            }
        }

        /// <summary>
        /// Uses the same buckets; above 0.999 it returns DeckUtil.UNIQUE_HAND_COUNT.
        /// </summary>
        public int ToHandRank(double range) {
            if (_rangeToHandRank == null) {
                InitializeRangeToHandTables();
            }
            int i = (int)(1000 * range);
            if (i <= 999) {
                return _rangeToHandRank[i];
            } else {
                return DeckUtil.UNIQUE_HAND_COUNT;
            }
        }

        /// <summary>
        /// Cumulative fraction through the given hand inclusive; a string not in Hands throws
        /// KeyNotFoundException.
        /// </summary>
        public double ToHandRange(string hand) {
            if (_handStringToRangeTable == null) {
                _handStringToRangeTable = new Dictionary<string, double>();
                double rank = 0.0;
                foreach (string h in this.Hands) {
                    rank += DeckUtil.GetHandPercentage(h);
                    _handStringToRangeTable[h] = rank;
                }
            }
            return _handStringToRangeTable[hand];
        }

        /// <summary>
        /// Goes through the combination count, so it agrees with the count tables rather than with
        /// summed percentages.
        /// </summary>
        public double ToHandRange(int rank) {
            return DeckUtil.HandCountToHandRange(ToHandCount(rank));
        }

        /// <summary>
        /// Returns the 1-based position, the same rank the win-rate tables use; unknown strings
        /// throw.
        /// </summary>
        public int ToHandRank(string hand) {
            if (_handStringToRankTable == null) {
                _handStringToRankTable = new Dictionary<string, int>();
                int rank = 0;
                foreach (string h in this.Hands) {
                    ++rank;
                    _handStringToRankTable[h] = rank;
                }
            }
            return _handStringToRankTable[hand];
        }

        /// <summary>
        /// Returns the first hand whose cumulative share, started 0.0001 high to absorb rounding,
        /// reaches range; if none does, the result is an empty string.
        /// </summary>
        public string ToHandString(double range) {
            string hand = string.Empty;
            double rank = 0.0001;
            foreach (string h in this.Hands) {
                rank += DeckUtil.GetHandPercentage(h);
                if (rank >= range) {
                    hand = h;
                    break;
                }
            }
            return hand;
        }

        /// <summary>
        /// Converts the rank to a fraction and back, so the answer is the hand that closes that
        /// fraction.
        /// </summary>
        public string ToHandString(int rank) {
            return ToHandString(ToHandRange(rank));
        }

        private bool IsEqual(double a, double b) {
            return (0.02 > Math.Abs(a - b));
        }
        #endregion

        #region GetWinRate
        /// <summary>
        /// Reads one cell of a triangle that stores only row up to column. A reversed pair is
        /// swapped, and winners 1 and 2 trade so they follow their players. Winner 2's share is
        /// what the two stored shares leave of ushort.MaxValue: with stored values 30000 and 20000,
        /// it is 15535, about 0.237.
        /// </summary>
        private double GetWinRate(int winnerIndex, int row, int column, GenericCompressedTriangleArray<ushort[]> winRateArray) {
            int swap;
            if (row > column) {
                swap = row;
                row = column;
                column = swap;

                if (1 == winnerIndex) {
                    winnerIndex = 2;
                } else if (2 == winnerIndex) {
                    winnerIndex = 1;
                }
            }
            ushort[] twoToThree = winRateArray.GetValue(row, column);
            if (2 == winnerIndex) {
                return UshortToDouble((ushort)(ushort.MaxValue - twoToThree[0] - twoToThree[1]));
            }
            return UshortToDouble(twoToThree[winnerIndex]);
        }
        #endregion
    }
}
