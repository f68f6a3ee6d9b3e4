using System.IO;

namespace BradeBex.General.Properties
{
    /// <summary>
    /// The files of src/resource embedded in the assembly, as the resource designer class gives
    /// them.
    /// </summary>
    internal class Resources
    {
        internal static byte[] DeckWinRates
        {
            get { return GetBytes("WinRates.dat"); }
        }

        internal static byte[] SklanskyChubukovWinRates
        {
            get { return GetBytes("SklanskyChubukovWinRates.dat"); }
        }

        private static byte[] GetBytes(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            {
                using (MemoryStream bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
