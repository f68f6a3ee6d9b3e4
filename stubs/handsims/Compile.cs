// Driver beside the hand-simulator stand-in (handsims.js): the library's own code turns the
// simulator's text into the embedded win-rate files.
//   dotnet run Compile.cs -- hands <hands file>
//   dotnet run Compile.cs -- compile <simulation folder> <resource folder>
#:project ../../src/BradeBex.General.csproj
using System.IO;
using BradeBex.General;

if ("hands" == args[0])
{
    File.WriteAllLines(args[1], HandRankingManager.Instance.CurrentHandRanking.Hands);
    return;
}
HandRanking ranking = new HandRanking(Path.Combine(args[1], "hands.txt"), Path.Combine(args[1], "SampledHandRanks.txt"));
foreach (string fileName in new string[] { "HandVsRangeVsRange.txt", "RangeVsRange.txt", "RangeVsRangeVsRange.txt" })
{
    ranking.LoadWinRates(Path.Combine(args[1], fileName));
}
ranking.SaveWinRates(Path.Combine(args[2], "WinRates.dat"));
DeckOld.CompileEquityTable(Path.Combine(args[1], "Equity.txt"), Path.Combine(args[2], "SklanskyChubukovWinRates.dat"));
