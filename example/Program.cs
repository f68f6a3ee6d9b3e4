using System;
using BradeBex.General;

namespace BradeBex.General.Example
{
    /// <summary>
    /// Prints a starting hand's rank and its heads-up win rate against the top N hands of the
    /// shipped ranking: dotnet run --project example -- AKs 20 (or -- Ah Kh 20).
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            int rank;
            if (1 > args.Length || !int.TryParse(args[args.Length - 1], out rank) || 1 > rank || 169 < rank)
            {
                Console.WriteLine("Usage: <hand such as AKs or Ah Kh> <rank N, 1 to 169>");
                return 1;
            }
            string hand = DeckUtil.NormalizeHand(string.Join("", args, 0, args.Length - 1).Replace(" ", ""));
            HandRanking ranking = HandRankingManager.Instance.CurrentHandRanking;
            if (!ranking.Hands.Contains(hand))
            {
                Console.WriteLine("Unknown hand: '{0}'", string.Join(" ", args, 0, args.Length - 1));
                return 1;
            }
            Console.WriteLine("Hand: {0}", hand);
            Console.WriteLine("Rank: {0} of {1}", ranking.ToHandRank(hand), ranking.Hands.Count);
            Console.WriteLine("Win rate against the top {0} hands: {1:P1}", rank, ranking.GetWinRate(0, hand, rank));
            Console.WriteLine("Top {0} hands: {1}", rank, ranking.ToString(ranking.ToHandRange(rank)));
            return 0;
        }
    }
}
