/*
 * Pins down the card and hand conventions of DeckUtil and DeckOld with xUnit facts and theories.
 * These cover the numbering of the 169 starting hands and 52 cards, the text forms each parser
 * accepts, combination counts per hand class, and that DeckOld walks hands in the shipped
 * ranking's order. The two classes are checked side by side, so a change to one rule must be made
 * in both.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace BradeBex.General.Tests
{
    public class CardTests
    {
        [Fact]
        public void HoleCardIdsRunRowByRowWithSuitedBelowTheDiagonal()
        {
            // Hole-card ids 1 to 169 run over a 13 by 13 grid row by row: 1 is AA and 2 is AK
            // offsuit on the top row. Id 14, the first cell of the second row, is AKs, so suited
            // hands lie below the diagonal, and 169 is the last cell, 22.
            Assert.Equal("AA", DeckUtil.GetHoleCards(1));
            Assert.Equal("AK", DeckUtil.GetHoleCards(2));
            Assert.Equal("AKs", DeckUtil.GetHoleCards(14));
            Assert.Equal("22", DeckUtil.GetHoleCards(169));
            // Ids outside 1..169 give an empty string, not an exception.
            Assert.Equal(string.Empty, DeckUtil.GetHoleCards(0));
            Assert.Equal(string.Empty, DeckUtil.GetHoleCards(170));
            for (int id = 1; id <= 169; id++)
            {
                Assert.Equal(id, DeckUtil.GetHoleCardsID(DeckUtil.GetHoleCards(id)));
            }
            // Ranks must come high first: KA is not read and gives 0, which no hand's id uses.
            Assert.Equal(0, DeckUtil.GetHoleCardsID("KA"));
        }

        [Fact]
        public void CardCodesConvertBothWays()
        {
            // Card ids span 1 for Ac to 52 for 2s, and every id round-trips through its
            // two-character code.
            Assert.Equal(1, DeckUtil.CardStringToID("Ac"));
            Assert.Equal(52, DeckUtil.CardStringToID("2s"));
            for (int id = 1; id <= 52; id++)
            {
                Assert.Equal(id, DeckUtil.CardStringToID(DeckUtil.CardIDToString(id)));
            }
            // SortCards puts the higher rank first and leaves an already ordered pair as it is,
            // suits included.
            Assert.Equal(new[] { "Ac", "Kc" }, DeckUtil.SortCards(new[] { "Kc", "Ac" }));
            Assert.Equal(new[] { "9s", "8d" }, DeckUtil.SortCards(new[] { "9s", "8d" }));
            // CardsToString reduces two cards to their class: one suit adds s, while two suits
            // give the bare offsuit form with no o. Anything but two cards gives an empty string.
            Assert.Equal("AKs", DeckUtil.CardsToString(new[] { "Kh", "Ah" }));
            Assert.Equal("AK", DeckUtil.CardsToString(new[] { "Kd", "Ah" }));
            Assert.Equal(string.Empty, DeckUtil.CardsToString(new[] { "A" }));
            Assert.Equal(new[] { "Ah", "Kd" }, DeckUtil.StringToCards("AhKd"));
            // StringToCards picks concrete cards for a class, and only the suit relation is fixed,
            // so the test compares suits rather than exact cards. An unreadable class gives null,
            // unlike the empty string above.
            string[] suited = DeckUtil.StringToCards("AKs");
            string[] offsuit = DeckUtil.StringToCards("AK");
            Assert.Equal(suited[0][1], suited[1][1]);
            Assert.NotEqual(offsuit[0][1], offsuit[1][1]);
            Assert.Null(DeckUtil.StringToCards("A"));
            // Card lists join with no separator and split back two characters per card.
            Assert.Equal("AhKd2c", DeckUtil.CardArrayToString(new[] { "Ah", "Kd", "2c" }));
            Assert.Equal(new List<string> { "Ah", "Kd", "2c" }, DeckUtil.CardStringToArray("AhKd2c"));
        }

        /// <summary>
        /// Besides the standard codes, ParseCard maps D to rank T and the suit letters e, o and p
        /// to d, h and s. It reads spelled-out names, with 10 giving T, and drops a space between
        /// rank and suit.
        /// </summary>
        [Theory]
        [InlineData("Dh", "Th")]
        [InlineData("Ae", "Ad")]
        [InlineData("Ko", "Kh")]
        [InlineData("Qp", "Qs")]
        [InlineData("Ace of Spades", "As")]
        [InlineData("10 of Clubs", "Tc")]
        [InlineData("Queen of Hearts", "Qh")]
        [InlineData("A s", "As")]
        public void ParseCardReadsTheSiteFormats(string card, string expected)
        {
            Assert.Equal(expected, DeckUtil.ParseCard(card));
        }

        /// <summary>
        /// NormalizeHand takes either rank order and any letter case, drops an explicit o, and
        /// turns two concrete cards, with or without a comma, into their class. Empty and
        /// unreadable input both give an empty string.
        /// </summary>
        [Theory]
        [InlineData("AK", "AK")]
        [InlineData("ka", "AK")]
        [InlineData("KAs", "AKs")]
        [InlineData("KAo", "AK")]
        [InlineData("KhAh", "AKs")]
        [InlineData("AhKd", "AK")]
        [InlineData("Kh,Ah", "AKs")]
        [InlineData("Kh,Ad", "AK")]
        [InlineData("", "")]
        [InlineData("ZZ", "")]
        public void NormalizeHandAcceptsEachForm(string hand, string expected)
        {
            Assert.Equal(expected, DeckUtil.NormalizeHand(hand));
        }

        /// <summary>
        /// Pairs count 6 combinations, suited hands 4 and offsuit hands 12. An explicit o suffix is
        /// not a known type yet still counts 12, and a one-character hand counts 0.
        /// </summary>
        [Theory]
        [InlineData("AA", DeckUtil.HandType.Pair, 6)]
        [InlineData("AKs", DeckUtil.HandType.Suited, 4)]
        [InlineData("AK", DeckUtil.HandType.Unsuited, 12)]
        [InlineData("AKo", DeckUtil.HandType.Unknown, 12)]
        [InlineData("A", DeckUtil.HandType.Unknown, 0)]
        public void HandClassRulesAgreeInDeckUtilAndDeckOld(string hand, DeckUtil.HandType type, int count)
        {
            Assert.Equal(type, DeckUtil.GetHandType(hand));
            Assert.Equal((int)type, (int)DeckOld.GetHandType(hand));
            Assert.Equal(type == DeckUtil.HandType.Pair, DeckUtil.IsPair(hand) && DeckOld.IsPair(hand));
            Assert.Equal(type == DeckUtil.HandType.Suited, DeckUtil.IsSuited(hand) && DeckOld.IsSuited(hand));
            Assert.Equal(count, DeckUtil.GetHandCount(hand));
            Assert.Equal(count, DeckOld.GetHandCount(hand));
            // The expected share is the count over the 1326 two-card combinations, AK giving
            // 12/1326. The exceptions are any three-character hand, expected at 4/1326, and a
            // one-character hand, expected at 0.
            double percentage = (3 == hand.Length) ? 4 / 1326.0 : (1 == hand.Length) ? 0.0 : count / 1326.0;
            Assert.Equal(percentage, DeckUtil.GetHandPercentage(hand), 12);
            Assert.Equal(percentage, DeckOld.GetHandPercentage(hand), 12);
        }

        [Fact]
        public void RankAndSuitValues()
        {
            // 663 of 1326 combinations is half of all deals.
            Assert.Equal(0.5, DeckUtil.HandCountToHandRange(663));
            // Rank values run from 0 for 2 to 12 for A, accept a lowercase t, and give -1 for an
            // unknown character. Suit values run from 0 for c to 3 for s but are case-sensitive,
            // so S gives -1.
            Assert.Equal(new[] { 12, 8, 0, -1 }, new[] { DeckUtil.GetRankValue('A'), DeckUtil.GetRankValue('t'), DeckUtil.GetRankValue('2'), DeckUtil.GetRankValue('x') });
            Assert.Equal(new[] { 0, 3, -1 }, new[] { DeckUtil.GetSuitValue('c'), DeckUtil.GetSuitValue('s'), DeckUtil.GetSuitValue('S') });
            // RankToIndex in both classes returns each rank's position in RANKS.
            for (int i = 0; i < DeckUtil.RANKS.Length; i++)
            {
                Assert.Equal(i, DeckUtil.RankToIndex(DeckUtil.RANKS[i]));
                Assert.Equal(i, DeckOld.RankToIndex(DeckUtil.RANKS[i]));
            }
            Assert.Equal(new[] { "Ac", "Kc" }, DeckOld.SortCards(new[] { "Kc", "Ac" }));
        }

        [Fact]
        public void DeckOldWalksTheSameHundredSixtyNineHandOrderAsTheRanking()
        {
            List<string> walked = new List<string>();
            // DeckOld's enumerator must yield the same 169 hands, in the same order, as the
            // shipped ranking and its KSHands list.
            IEnumerator hands = DeckOld.GetEnumerator();
            while (hands.MoveNext())
            {
                walked.Add((string)hands.Current);
            }
            Assert.Equal(HandRankingManager.Instance.CurrentHandRanking.Hands, walked);
            Assert.Equal(DeckOld.KSHands, walked);
            Assert.Equal(169, DeckOld.GetUniqueHandCount());
            // DeckOld hand indexes are 0-based positions in that ranking order, so AKs is index 2
            // here but id 14 in the grid order above. Index 169 is past the end and gives null.
            Assert.Equal("AKs", DeckOld.HandIndexToString(2));
            Assert.Null(DeckOld.HandIndexToString(169));
            // HandStringToIndex accepts either rank order, puts 32 last at 168, and returns -1 for
            // an unknown hand.
            Assert.Equal(2, DeckOld.HandStringToIndex("KAs"));
            Assert.Equal(168, DeckOld.HandStringToIndex("32"));
            Assert.Equal(-1, DeckOld.HandStringToIndex("XY"));
            // HandIndexToCards fills the caller's two-slot array with one example holding, clubs
            // first and diamonds for a pair's second card. It returns false for a negative index.
            string[] cards = new string[2];
            Assert.True(DeckOld.HandIndexToCards(ref cards, 2));
            Assert.Equal(new[] { "Ac", "Kc" }, cards);
            Assert.True(DeckOld.HandIndexToCards(ref cards, 0));
            Assert.Equal(new[] { "Ac", "Ad" }, cards);
            Assert.False(DeckOld.HandIndexToCards(ref cards, -1));
        }
    }
}
