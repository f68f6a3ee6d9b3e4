/*
 * Converts between text forms of cards and two-card starting hands, numeric card ids and the 169
 * hand classes. It also measures what share of the 1326 possible starting combinations a
 * caller-supplied evaluator accepts. Hand strings pass through NormalizeHand into a canonical form
 * such as "AKs", "AK" or "AA". ComputeExactHandRange clears a 13×13 mask and fills it in a fixed
 * order: pairs first, then offsuit hands seeded from the pair result, then suited hands starting
 * where the offsuit pass stopped. It then turns the marked cells into a fraction. The static RANKS
 * and SUITS tables drive the id, grid and mask indexing.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace BradeBex.General
{
    /// <summary>
    /// Summary description for DeckUtil.
    /// </summary>
    public class DeckUtil
    {
        /// <summary>
        /// Ordered strongest to weakest, so index 0 is the Ace and 12 the deuce; RankToIndex
        /// returns this order and the masks use it for rows and columns, while GetRankValue counts
        /// the other way (2 is 0, A is 12).
        /// </summary>
        public static char[] RANKS = new char[] { 'A', 'K', 'Q', 'J', 'T', '9', '8', '7', '6', '5', '4', '3', '2' };

        //SUITS will follow the alphabetical order with each alhpanumeric rank to facilitate key extraction and
        //comparison logics.
        public static char[] SUITS = new char[] { 'c', 'd', 'h', 's' };

        /// <summary>
        /// The searches read the score as yes or no: the pair and offsuit passes accept zero or
        /// more, while the suited pass, ComputeExactHandRange and ComputeApproximateHandRank
        /// require a score above zero.
        /// </summary>
        public delegate double EvaluateHandDelegate(string hand);

        /// <summary>
        /// Result of GetHandType; Unknown covers any string it does not recognise, such as "AKo".
        /// </summary>
        public enum HandType
        {
            Unknown = 0,
            Pair,
            Suited,
            Unsuited,
        };

        private static string[] MICROGAMING_CARD_SEPARATOR = new string[] { " of " };

        /// <summary>
        /// Shared generator that StringToCards uses to pick suits when the input gives none.
        /// </summary>
        private static Random s_random = new Random();

        private static int _counter = 0;

        /// <summary>
        /// 13 pairs plus 78 suited and 78 offsuit rank combinations; the length of HoleCards.
        /// </summary>
        public const int UNIQUE_HAND_COUNT = 169;
        /// <summary>
        /// 52 × 51 / 2 two-card combinations; the denominator in HandCountToHandRange.
        /// </summary>
        public const int TOTAL_HAND_COUNT = 1326;
        /// <summary>
        /// Equals 6 / 1326, the share of all combinations taken by one pair class.
        /// </summary>
        public const double MIN_HAND_RANGE = 4.5248868778280547e-03;

        /// <summary>
        /// Get hole cards string(in servserver & hand history format) by using hole cards ID (1 ~ 169).
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetHoleCards(int id)
        {
            // Ids outside 1..169 give an empty string instead of throwing.
            if ((1 > id) || (UNIQUE_HAND_COUNT < id))
            {
                return string.Empty;
            }
            return HoleCards[id - 1];
        }

        /// <summary>
        /// Get hole card ID(1 ~ 169) by using hole cards string(in servserver & hand history format).
        /// </summary>
        /// <param name="holeCards"></param>
        /// <returns></returns>
        public static int GetHoleCardsID(string holeCards)
        {
            // Linear, case-sensitive search of the 169 grid strings; returns 0 when nothing
            // matches, so pass NormalizeHand output ("AKs", not "KAs" or "aks").
            int id = 0;
            for (int i = 0; i < HoleCards.Length; i++)
            {
                if (HoleCards[i] == holeCards)
                {
                    id = i + 1;
                    break;
                }
            }
            return id;
        }

        private static string[] _holeCards = null;
        private static string[] HoleCards
        {
            get
            {
                // Built once on first access and then reused: 13 rows by 13 columns written row by
                // row into 169 slots.
                if (null == _holeCards)
                {
                    _holeCards = new string[UNIQUE_HAND_COUNT];
                    int offset = 0;
                    for (int i = 0; i < RANKS.Length; i++)
                    {
                        for (int j = 0; j < RANKS.Length; j++)
                        {
                            // Row i and column j index RANKS. Below the diagonal the column rank
                            // is stronger and the hand is suited; otherwise the row rank comes
                            // first, giving a pair on the diagonal and offsuit hands above it. So
                            // id 1 is "AA", id 2 "AK", id 14 "AKs" and id 169 "22".
                            if (j < i)
                            {
                                _holeCards[offset] = string.Format("{0}{1}s", RANKS[j].ToString(), RANKS[i].ToString());
                            }
                            else
                            {
                                _holeCards[offset] = string.Format("{0}{1}", RANKS[i].ToString(), RANKS[j].ToString());
                            }
                            offset++;

                        }
                    }

                }
                return _holeCards;
            }
        }

     


        
        /// <summary>
        /// Sorts the specified cards from strongest to weakest rank, maintaining the current suit assignment.
        /// For example, {Kc,Ac} --> {Ac,Kc}, {8d,9s} --> {9s,8d}.
        /// </summary>
        /// <param name="cards">
        /// An Ace-high rank indexed, Club/Diamond/Heart/Spade indexed 2-card array.
        /// </param>
        /// <returns>
        /// string[] : An Ace-high rank indexed, Club/Diamond/Heart/Spade indexed 2-call rep of the holecards.
        /// </returns>
        public static string[] SortCards(string[] cards)
        {
            // Compares GetRankValue of each first character; equal ranks keep their order, and an
            // already sorted input is returned as the same array instance rather than a new one.
            char[] ch0 = cards[0].ToCharArray();
            char[] ch1 = cards[1].ToCharArray();
            int rank0 = GetRankValue(ch0[0]);
            int rank1 = GetRankValue(ch1[0]);

            if (rank0 < rank1)
            {
                string[] sortedCards = new string[2];
                sortedCards[0] = cards[1];
                sortedCards[1] = cards[0];
                return sortedCards;
            }

            return cards;
        }

        /// <summary>
		/// Convert card-string to card-id (numbers).
		/// </summary>
		/// <param name="card">
		/// string : card-string code
		///		"Qs" means queen of spade.
		///	</param>
		/// <returns>1 ~ Card.TOTAL_NUM_CARD_IDS</returns>
        public static int CardStringToID(string card)
        {
            // Ids run 1..52, grouped by suit and then by RANKS order. Example: "Qs" gives 2 + 1 +
            // 3 × 13 = 42. An uppercase suit makes GetSuitValue return -1, and an unknown rank
            // character counts as index 0.
            return RankToIndex(card[0]) + 1 + GetSuitValue(card[1])*RANKS.Length;
        }

        /// <summary>
		/// Convert card-id (number) to card-string.
		/// </summary>
		/// <param name="id">1 ~ Card.TOTAL_NUM_CARD_IDS</param>
		/// <returns>
		/// string : card-string code
		///		"Qs" means queen of spade.
		///	</returns>
        public static string CardIDToString(int id)
        {
            // Inverse of CardStringToID: 42 gives suit (41 / 13) = 3 ('s') and rank 41 - 39 = 2
            // ('Q'). Ids outside 1..52 index past the tables and throw IndexOutOfRangeException.
            int suitIndex = (id - 1) / RANKS.Length;
            int rankIndex = id - 1 - suitIndex * RANKS.Length;
            return string.Format("{0}{1}", RANKS[rankIndex], SUITS[suitIndex]);
        }

        public static string CardsToString(string[] cards)
        {
            // Needs two entries of at least two characters each; anything shorter yields an empty
            // string.
            if ((2 > cards.Length) || (2 > cards[0].Length) || (2 > cards[1].Length))
            {
                return string.Empty;
            }

            string rank0 = cards[0].Substring(0, 1);
            string rank1 = cards[1].Substring(0, 1);
            string suit0 = cards[0].Substring(1, 1);
            string suit1 = cards[1].Substring(1, 1);
            string hand;

            // Same suit character appends "s"; the ranks are then ordered by NormalizeHand, so
            // {"Kc","Ac"} becomes "KAs" and then "AKs".
            if (0 == string.Compare(suit0, suit1))
            {
                hand = string.Format("{0}{1}s", rank0, rank1);
            }
            else
            {
                hand = string.Format("{0}{1}", rank0, rank1);
            }
            return NormalizeHand(hand);
        }

        /// <summary>
        /// Turns a hand class or a four-character card pair into two card strings: "AK" gets two
        /// different random suits, a three-character class such as "AKs" gets one random suit for
        /// both, and "AhKd" keeps its own suits. Other lengths return null.
        /// </summary>
        public static string[] StringToCards(string str)
        {
            string[] cards = new string[2];
            char[] chars = str.ToUpper().ToCharArray();
            char rank0, rank1, suit0, suit1;

            switch (chars.Length)
            {
                case 2:
                    rank0 = chars[0];
                    rank1 = chars[1];
                    suit0 = DeckUtil.SUITS[s_random.Next(DeckUtil.SUITS.Length)];
                    suit1 = suit0;
                    // Redraws until the second suit differs, so a two-character input (offsuit or
                    // pair) never gets identical cards.
                    while (suit1 == suit0)
                    {
                        suit1 = DeckUtil.SUITS[s_random.Next(DeckUtil.SUITS.Length)];
                    }
                    break;
                case 3:
                    rank0 = chars[0];
                    rank1 = chars[1];
                    suit0 = DeckUtil.SUITS[s_random.Next(DeckUtil.SUITS.Length)];
                    suit1 = suit0;
                    break;
                case 4:
                    rank0 = chars[0];
                    suit0 = chars[1];
                    rank1 = chars[2];
                    suit1 = chars[3];
                    break;
                default:
                    return null;
            }

            // Suits are lowercased to match SUITS; ranks stay uppercase from the ToUpper above.
            cards[0] = String.Format("{0}{1}", rank0, char.ToLower(suit0));
            cards[1] = String.Format("{0}{1}", rank1, char.ToLower(suit1));

            return cards;
        }

        #region TypeConversions
        public static string ParseCard(string card)
        {
            // Two-character cards get rank 'D' rewritten to 'T' and suit letters 'e', 'o', 'p' to
            // 'd', 'h', 's'; each step rebuilds from the current string, so "De" becomes "Te" and
            // then "Td".
            if (2 == card.Length)
            {
                if ('D' == card[0]) card = string.Format("T{0}", card[1]);
                if ('e' == card[1]) card = string.Format("{0}d", card[0]);
                if ('o' == card[1]) card = string.Format("{0}h", card[0]);
                if ('p' == card[1]) card = string.Format("{0}s", card[0]);
                return card;
            }
            else if (2 < card.Length && !card.Contains(MICROGAMING_CARD_SEPARATOR[0]))
            {
                // Longer text without the " of " separator loses its spaces; the split below then
                // yields one piece and that stripped string is returned, e.g. "A s" gives "As".
                card = card.Replace(" ", "");
            }
            // Word form such as "Queen of Hearts" becomes "Qh"; the rank and suit words must match
            // exactly, and an unmatched word leaves '\0' in its position.
            string[] splits = card.Split(MICROGAMING_CARD_SEPARATOR, StringSplitOptions.None);
            if (2 != splits.Length)
            {
                return card;
            }
            char[] chars = new char[2];
            switch (splits[0])
            {
                case "2":
                    chars[0] = '2';
                    break;
                case "3":
                    chars[0] = '3';
                    break;
                case "4":
                    chars[0] = '4';
                    break;
                case "5":
                    chars[0] = '5';
                    break;
                case "6":
                    chars[0] = '6';
                    break;
                case "7":
                    chars[0] = '7';
                    break;
                case "8":
                    chars[0] = '8';
                    break;
                case "9":
                    chars[0] = '9';
                    break;
                case "10":
                    chars[0] = 'T';
                    break;
                case "Jack":
                    chars[0] = 'J';
                    break;
                case "Queen":
                    chars[0] = 'Q';
                    break;
                case "King":
                    chars[0] = 'K';
                    break;
                case "Ace":
                    chars[0] = 'A';
                    break;
            }
            switch (splits[1])
            {
                case "Clubs":
                    chars[1] = 'c';
                    break;
                case "Diamonds":
                    chars[1] = 'd';
                    break;
                case "Hearts":
                    chars[1] = 'h';
                    break;
                case "Spades":
                    chars[1] = 's';
                    break;
            }
            return new string(chars);
        }

        public static string CardArrayToString(string[] boardCards)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string card in boardCards) sb.Append(card);
            return sb.ToString();
        }

        public static List<string> CardStringToArray(string str)
        {
            List<string> cards = new List<string>();
            // Cuts the string into two-character cards, so "AhKd7c" gives three cards; an odd
            // trailing character is dropped.
            for (int i = 0; i < str.Length / 2; i++)
            {
                cards.Add(str.Substring(2 * i, 2));
            }
            return cards;
        }
        #endregion

        #region HandTypeConversions

        /// <summary>
        /// Accepts "AK", "AKs", "AhKh" or "Ah,Kd" in any letter case and returns the class with the
        /// stronger rank first and a lowercase "s" when suited: "ka" gives "AK", "KAs" gives "AKs",
        /// "AhKh" gives "AKs", "Ah,Kd" gives "AK".
        /// </summary>
        public static string NormalizeHand(string hand)
        {
            if (string.Empty == hand)
            {
                return hand;
            }

            // Uppercasing lets lowercase ranks through and turns a trailing 's' into the 'S'
            // tested below.
            char[] chars = hand.ToUpper().ToCharArray();
            char[] normalizedChars;
            int[] ranks = new int[2];
            char[] cardRanks = new char[2];
            bool bSuited = false;

            switch (chars.Length)
            {
                case 2:
                    cardRanks[0] = chars[0];
                    cardRanks[1] = chars[1];
                    ranks[0] = GetRankValue(chars[0]);
                    ranks[1] = GetRankValue(chars[1]);
                    break;
                case 3:
                    cardRanks[0] = chars[0];
                    cardRanks[1] = chars[1];
                    ranks[0] = GetRankValue(chars[0]);
                    ranks[1] = GetRankValue(chars[1]);
                    if ('S' == chars[2])
                    {
                        bSuited = true;
                    }
                    break;
                case 4:
                    cardRanks[0] = chars[0];
                    cardRanks[1] = chars[2];
                    ranks[0] = GetRankValue(chars[0]);
                    ranks[1] = GetRankValue(chars[2]);
                    if (('C' == chars[1]) || ('D' == chars[1]) || ('H' == chars[1]) || ('S' == chars[1]))
                    {
                        if (chars[1] == chars[3])
                        {
                            bSuited = true;
                        }
                    }
                    break;
                case 5:
                    if (',' == chars[2])
                    {
                        cardRanks[0] = chars[0];
                        cardRanks[1] = chars[3];
                        ranks[0] = GetRankValue(chars[0]);
                        ranks[1] = GetRankValue(chars[3]);
                        if (('C' == chars[1]) || ('D' == chars[1]) || ('H' == chars[1]) || ('S' == chars[1]))
                        {
                            if (chars[1] == chars[4])
                            {
                                bSuited = true;
                            }
                        }
                    }
                    break;
            }

            // A rank character GetRankValue does not know gives -1 and an empty result.
            if ((0 <= ranks[0]) && (0 <= ranks[1]))
            {
                if (bSuited)
                {
                    // Higher GetRankValue goes first; for a pair the values tie and the input
                    // order is kept.
                    if (ranks[0] >= ranks[1])
                    {
                        normalizedChars = new char[]{cardRanks[0], cardRanks[1], 's'};
                    }
                    else
                    {
                        normalizedChars = new char[]{cardRanks[1], cardRanks[0], 's'};
                    }

                }
                else
                {
                    if (ranks[0] >= ranks[1])
                    {
                        normalizedChars = new char[]{cardRanks[0], cardRanks[1]};
                    }
                    else
                    {
                        normalizedChars = new char[]{cardRanks[1], cardRanks[0]};
                    }
                }
                return new string(normalizedChars);
            }
            return string.Empty;
        }


        /// <summary>
        /// Digits map through rank - '2' to 0..7, then T, J, Q, K, A to 8..12 in either case;
        /// anything else is -1.
        /// </summary>
        public static int GetRankValue(char rank)
        {
            int value = -1;
            switch (rank)
            {
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    value = rank - '2';
                    break;
                case 'T':
                case 't':
                    value = 8;
                    break;
                case 'J':
                case 'j':
                    value = 9;
                    break;
                case 'Q':
                case 'q':
                    value = 10;
                    break;
                case 'K':
                case 'k':
                    value = 11;
                    break;
                case 'A':
                case 'a':
                    value = 12;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Lowercase only, in SUITS order; uppercase or other characters give -1.
        /// </summary>
        public static int GetSuitValue(char suit)
        {
            int value = -1;
            switch (suit)
            {
                case 'c':
                    value = 0;
                    break;
                case 'd':
                    value = 1;
                    break;
                case 'h':
                    value = 2;
                    break;
                case 's':
                    value = 3;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Computes the relative rank for a given hand, with most-premium to least-premium
        /// hands being ranked 1.0 to 0.0, respectively. If the hand is not valid, a zero 
        /// value is returned.
        /// </summary>
        /// <param name="hand">
        /// A 2-card hole-card string, for example "AA", "AKs", "AK", etc.
        /// Note: this is not a string reprentation of a poker hand (ex. "Ah,Ks").
        /// </param>
        /// <returns>
        /// The computed relative rank of the given hand.
        /// </returns>
        public static double GetHandPercentage(string hand)
        {
            // The constants equal 6 / 1326, 12 / 1326 and 4 / 1326, i.e. HandCountToHandRange of
            // GetHandCount for a pair, an offsuit and a three-character class; the third character
            // is not checked, and other lengths give 0.
            double retVal = 0;
            switch (hand.Length)
            {
                case 2:
                    if ((hand[0] == hand[1]))
                    {
                        retVal = MIN_HAND_RANGE;
                    }
                    else
                    {
                        retVal = 9.0497737556561094e-3;
                    }
                    break;
                case 3:
                    retVal = 3.0165912518853697e-3;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Case-sensitive: "AKs" is Suited, while "AKo" or "AKS" stay Unknown.
        /// </summary>
        public static HandType GetHandType(string hand)
        {
            HandType retVal = HandType.Unknown;

            switch (hand.Length)
            {
                case 2:
                    retVal = ((hand[0] == hand[1]) ? (HandType.Pair) : (HandType.Unsuited));
                    break;
                case 3:
                    if ('s' == hand[2])
                    {
                        retVal = HandType.Suited;
                    }
                    break;
            }
            return retVal;
        }

        public static bool IsPair(string hand)
        { 
            return ((2 == hand.Length) && (hand[0] == hand[1]));
        }

        public static bool IsSuited(string hand)
        {
            return ((3 == hand.Length) && ('s' == hand[2]));
        }

        /// <summary>
        /// Combination counts per class: a pair has 6 (four suits taken two at a time), a suited
        /// hand 4 (one per suit), an offsuit hand 12 (4 × 3). Lengths outside 2..3 give 0, and a
        /// three-character class not ending in 's' counts 12.
        /// </summary>
        public static int GetHandCount(string hand)
        {
            if ((1 >= hand.Length) || (3 < hand.Length))
            {
                return 0;
            }
            if (IsPair(hand))
            {
                return 6;
            }
            if (IsSuited(hand))
            {
                return 4;
            }
            return 12;
        }
        #endregion

        /// <summary>
        /// The cast keeps the division in floating point: 6 gives about 0.004525 and 1326 gives
        /// 1.0.
        /// </summary>
        public static double HandCountToHandRange(int handCount)
        {
            return (handCount / (double)TOTAL_HAND_COUNT);
        }

        /// <summary>
        /// Uppercase only; any unrecognised character also returns 0, the same as the Ace.
        /// </summary>
        public static int RankToIndex(char rank)
        {
            int ret = 0;
            switch (rank)
            {
                case 'A':
                    ret = 0;
                    break;
                case 'K':
                    ret = 1;
                    break;
                case 'Q':
                    ret = 2;
                    break;
                case 'J':
                    ret = 3;
                    break;
                case 'T':
                    ret = 4;
                    break;
                case '9':
                    ret = 5;
                    break;
                case '8':
                    ret = 6;
                    break;
                case '7':
                    ret = 7;
                    break;
                case '6':
                    ret = 8;
                    break;
                case '5':
                    ret = 9;
                    break;
                case '4':
                    ret = 10;
                    break;
                case '3':
                    ret = 11;
                    break;
                case '2':
                    ret = 12;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Binary search for the weakest accepted pair, assuming the accepted pairs run from AA
        /// downward without gaps. Example: if pairs down to 99 are accepted, 22 (offset 12) fails
        /// so high = 12, 99 (offset 5) passes so low = 5, 66 (8) fails, 88 (6) fails, and the
        /// search stops with AA..99 marked and 5 returned.
        /// </summary>
        private static int EvaluatePairs(
                                    ref bool[,] handRangeMask,
                                    EvaluateHandDelegate evaluator
                                    )
        {
            int high = RANKS.Length;
            int low = -1;

            int currentOffset = RANKS.Length - 1;

            // low is always an accepted offset or -1 and high a rejected offset or 13; the search
            // ends when they are adjacent.
            while (high - low > 1)
            {
                string hand = string.Format("{0}{0}", RANKS[currentOffset]);

                _counter++;
                if (0 <= evaluator.Invoke(hand))
                {
                    low = currentOffset;
                }
                else
                {
                    high = currentOffset;
                }
                // C# division truncates toward zero, so with low = -1 the midpoint still lands
                // inside 0..12, e.g. (12 + -1) / 2 = 5.
                currentOffset = (high + low) / 2;
            }

            // Marks the diagonal cells AA through the last accepted pair; with no pair accepted
            // low is -1 and nothing is marked.
            for (currentOffset = 0; currentOffset <= low; currentOffset++)
            {
                handRangeMask[currentOffset, currentOffset] = true;
            }
            return low;
        }

        /// <summary>
        /// For each high card from the Ace down, finds the weakest accepted offsuit kicker,
        /// starting from the previous row's answer to save evaluator calls. Example from currentRow
        /// 2: "AQ" passes, "AJ" and "AT" pass, "A9" fails, so currentRow returns to 4 and AK
        /// through AT are marked; the next row starts by testing "KT".
        /// </summary>
        private static void EvaluateOffSuits( 
                                        int currentRow,
                                        ref bool[,] handRangeMask,
                                        EvaluateHandDelegate evaluator
                                        ) 
        {
            for (int rank = 0; rank < (RANKS.Length - 1); rank++)
            {
                // The kicker must be weaker than the high card, so the guess is pushed to the next
                // index.
                if (currentRow <= rank)
                {
                    currentRow = rank + 1;
                }

                string hand = string.Format("{0}{1}", RANKS[rank], RANKS[currentRow]);
                // On acceptance the search walks toward weaker kickers until one fails or the
                // ranks run out.
                if (0 <= evaluator.Invoke(hand))
                {
                    currentRow++;
                    while (currentRow < RANKS.Length)
                    {
                        hand = string.Format("{0}{1}", RANKS[rank], RANKS[currentRow]);
                        _counter++;
                        if (0 > evaluator.Invoke(hand))
                        {
                            break;
                        }
                        currentRow++;
                    }
                    // Steps back from the first failure, or from 13 when every kicker passed, to
                    // the last accepted kicker.
                    --currentRow; 

                }
                else
                {
                    // If even the strongest kicker fails, processing of all remaining lower high
                    // cards stops.
                    --currentRow;
                    if (currentRow == rank)
                    {
                        return;
                    }
                    // Walks toward stronger kickers until one passes; reaching rank leaves nothing
                    // to mark for this row.
                    while (currentRow > rank)
                    {
                        hand = string.Format("{0}{1}", RANKS[rank], RANKS[currentRow]);
                        _counter++;
                        if (0 <= evaluator.Invoke(hand))
                        {
                            break;
                        }
                        --currentRow;
                    }
                }

                // Marks both the offsuit cell (below the diagonal) and its mirrored suited cell,
                // so every accepted offsuit hand counts its suited form as accepted too.
                for (int i = rank + 1; i <= currentRow; i++)
                {
                    handRangeMask[i, rank] = true;
                    handRangeMask[rank, i] = true;
                }
            }
        }

        // Evaluates suits
        private static void EvaluateSuits(ref bool[,] handRangeMask, EvaluateHandDelegate evaluator)
        {
            // Rows 0..11 are high cards; the deuce row has no weaker kicker.
            for (int i = 0; i < (RANKS.Length - 1); i++)
            {
                // Finds the weakest suited cell already marked in this row by the offsuit pass and
                // starts testing just after it; with none marked the scan stops at the diagonal
                // and testing starts at i + 1. Example: Ace row marked through column 4 starts at
                // "A9s".
                int offs = RANKS.Length - 1;
                while ((offs > i) & !(handRangeMask[i, offs]))
                {
                    --offs;
                }
                ++offs;

                for (int j = offs; j < RANKS.Length; j++)
                {
                    string hand = string.Format("{0}{1}s", RANKS[i], RANKS[j]);
                    _counter++;
                    // The suited pass needs a score above zero, stricter than the offsuit pass.
                    if (0 < evaluator.Invoke(hand))
                    {
                        handRangeMask[i, j] = true;
                        continue;
                    }
                    // The Ace row keeps testing every weaker kicker; other rows stop at the first
                    // failure.
                    if (0 < i)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills handRangeMask, which must be at least 13 × 13, using the RANKS-indexed layout
        /// (diagonal pairs, i &lt; j suited, i &gt; j offsuit) and returns the share of the 1326
        /// combinations it covers.
        /// </summary>
        public static double ComputeExactHandRange(
                                ref bool[,] handRangeMask,
                                EvaluateHandDelegate evaluator
                                )
        {
            _counter = 1;
            for (int i = 0; i < RANKS.Length; i++)
            {
                for (int j = 0; j < RANKS.Length; j++)
                {
                    handRangeMask[i, j] = false;
                }
            }

            // Only the last entry of the current hand ranking is evaluated here.
            List<string> hands = HandRankingManager.Instance.CurrentHandRanking.Hands;
            double result = evaluator.Invoke(hands[hands.Count - 1]);

            // A positive score for that entry marks every cell and returns 1 without running the
            // searches.
            if (0 < result)
            {
                for (int i = 0; i < RANKS.Length; i++)
                {
                    for (int j = 0; j < RANKS.Length; j++)
                    {
                        handRangeMask[i, j] = true;
                    }
                }
                return 1;
            }

            int currentRow;
            currentRow = EvaluatePairs(ref handRangeMask, evaluator);
            // The offsuit search is seeded with half the weakest pair offset; -1 / 2 is 0 in C#.
            // It must run before EvaluateSuits, which starts after the suited cells it mirrors.
            EvaluateOffSuits((currentRow / 2), ref handRangeMask, evaluator);
            EvaluateSuits(ref handRangeMask, evaluator);

            int numPocketPairs = 0;
            int numSuited = 0;
            int numUnsuited = 0;
            // Cells are classified by position: below the diagonal offsuit, above it suited, on it
            // a pair.
            for (int i = 0; i < RANKS.Length; i++)
            {
                for (int j = 0; j < RANKS.Length; j++)
                {
                    if (true == handRangeMask[i, j])
                    {
                        if (i > j)
                        {
                            ++numUnsuited;
                        }
                        else if (i < j)
                        {
                            ++numSuited;
                        }
                        else
                        {
                            ++numPocketPairs;
                        }
                    }
                }
            }

            // Result computed exactly here
            result = HandCountToHandRange(12 * numUnsuited + 4 * numSuited + 6 * numPocketPairs);
            // Example: with all 169 cells marked, 12 × 78 + 4 × 78 + 6 × 13 = 1326, giving 1.0;
            // with only AA, AK and AKs it is 22 / 1326, about 0.0166.
            return result;
        }

        /// <summary>
        /// Stores the raw evaluator score for every cell with the mask layout: [0,1] holds "AKs",
        /// [1,0] holds "AK" and [0,0] holds "AA". The array must be at least 13 × 13.
        /// </summary>
        public static void ComputeHandRangeDiffs(
                                ref double[,] handRangeDiffs,
                                EvaluateHandDelegate evaluator
                                )
        {
            List<string> hands = HandRankingManager.Instance.CurrentHandRanking.Hands;
            for (int i = 0; i < RANKS.Length; i++)
            {
                for (int j = 0; j < RANKS.Length; j++)
                {
                    string hand;
                    if (i < j)
                    {
                        hand = string.Format("{0}{1}s", RANKS[i], RANKS[j]);
                    }
                    else if (i > j)
                    {
                        hand = string.Format("{0}{1}", RANKS[j], RANKS[i]);
                    }
                    else // (i == j)
                    {
                        hand = string.Format("{0}{1}", RANKS[j], RANKS[i]);
                    }
                    handRangeDiffs[i, j] = evaluator.Invoke(hand);
                }
            }
        }

        /// <summary>
        /// Converts a handRangeMask[][] into it's equivilant range, as 
        /// a fraction of all hands. Useful in debugging an later dumping to
        /// the console.
        /// </summary>
        /// <param name="handRangeMask">
        /// A handRangeMask[RANKS.Length][RANKS.Length] as computed by 
        /// DeckUtil.ComputeExactHandRange.
        /// </param>
        /// <returns>
        /// The fraction, from zero to one,
        /// that the hand range maps to.
        /// </returns>
        public static double HandRangeFromMask(bool[,] handRangeMask)
        {
            // Counts marked cells by position, as ComputeExactHandRange does. Example: AA and AKs
            // marked give 6 + 4 = 10 combinations, about 0.00754.
            int pairs = 0;
            int unsuited = 0;
            int suited = 0;
            for (int i = 0; i < RANKS.Length; i++)
            {
                for (int j = 0; j < RANKS.Length; j++)
                {
                    if (true == handRangeMask[i, j])
                    {
                        if (i > j)
                        {
                            ++unsuited;
                        }
                        else if (i < j)
                        {
                            ++suited;
                        }
                        else
                        {
                            ++pairs;
                        }
                    }
                }
            }
            // Weights: 12 combinations per offsuit cell, 4 per suited cell and 6 per pair.
            return HandCountToHandRange(4 * 3 * unsuited + 4 * suited + (4 * 3 / 2) * pairs);
        }

        /// <summary>
        /// Computes the approximate hand rank on the current hand ranking chart.
        /// </summary>
        /// <param name="evaluator">
        /// A delegate pointing to a method to evaluate a two-card poker hand.
        /// </param>
        /// <returns>
        /// An approximate hand rank as an integer: 1-169 on the current chart. 
        /// 52o and worse has a rank of zero.
        /// </returns>
        public static int ComputeApproximateHandRank(EvaluateHandDelegate evaluator)
        {
            // Returns the count of ranking entries when the last one scores above zero, 0 when the
            // first one does not, and otherwise binary-searches for the boundary between positive
            // and non-positive scores.
            int count = 0;
            List<string> hands = HandRankingManager.Instance.CurrentHandRanking.Hands;
            double min;
            double max = evaluator.Invoke(hands[hands.Count - 1]);
            ++count;
            if (0 < max)
            {
                return hands.Count;
            }

            // Prints every hand's score times 100 to the console; these calls are not included in
            // count.
            for (int i = 0; i < hands.Count; i++)
            {
                Console.WriteLine("{0:000}: {1:0.000}", i, (100 * evaluator.Invoke(hands[i])));
            }

            min = evaluator.Invoke(hands[0]);
            ++count;

            if (0 >= min)
            {
                // Too weak of a hand - the player would fold it.
                // So, the Relative Hand Rank is 0% (or 0.00).
                return 0;
            }

            int minOffset = 0;
            int maxOffset = hands.Count - 1;
            // min is the last positive score at minOffset and max the last non-positive one at
            // maxOffset. Example with 169 hands positive through index 40: probes 84, 42, 21, 31,
            // 36, 39, 40, 41 narrow the range to 40 and 41.
            while (1 < maxOffset - minOffset)
            {
                double diff = min - max;
                // Since min is positive and max is not, diff is positive; the search stops early
                // once both scores lie within 0.00001 of each other.
                if (0.00001 > diff)
                {
                    break;
                }
                int evalOffset = (maxOffset + minOffset) / 2;
                double val = evaluator.Invoke(hands[evalOffset]);
                ++count;
                if (0 < val)
                {
                    min = val;
                    minOffset = evalOffset;
                }
                else
                {
                    max = val;
                    maxOffset = evalOffset;
                }
            }

            Console.WriteLine("count={0}", count);

            // One-based position of the weakest accepted hand found, 41 in the example above.
            return minOffset + 1;
        }
    }
}
