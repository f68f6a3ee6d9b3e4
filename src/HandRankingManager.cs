/*
 * Hands out one HandRanking per process. Instance creates the manager on first access.
 * CurrentHandRanking builds the ranking from the embedded DeckWinRates bytes on its first read,
 * then returns that same object to every later caller.
 */
namespace BradeBex.General
{
    /// <summary>
    /// Holds the hand ranking in use, built on first use from the embedded win-rate data.
    /// </summary>
    public class HandRankingManager
    {
        public enum HandRankingKey
        {
            DeckWinRates = 0,
        }

        private static HandRankingManager s_instance = null;
        private HandRanking m_currentHandRanking = null;

        public static HandRankingManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new HandRankingManager();
                }
                return s_instance;
            }
        }

        public HandRanking CurrentHandRanking
        {
            get
            {
                if (m_currentHandRanking == null)
                {
                    // Resources.DeckWinRates copies the manifest stream anew on each read, so
                    // caching the ranking here means the bytes are read once.
                    m_currentHandRanking = new HandRanking(HandRankingKey.DeckWinRates, Properties.Resources.DeckWinRates);
                }
                return m_currentHandRanking;
            }
        }
    }
}
