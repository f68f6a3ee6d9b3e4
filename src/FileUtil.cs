/*
 * Works out the program's folder layout from three roots: the PokerDir environment variable
 * (PokerFolder), the per-user local application data folder (DataFolder) and the executable's own
 * directory (AppicationPath). On top of that layout it offers line-based file comparison, zlib
 * compression and FTP transfer helpers. Many folder getters create their directory on each read,
 * so callers can write into the returned path at once. Compression and transfer share a pattern: a
 * name from NextTempFileName inside DataFolder holds an intermediate copy, which is then deleted
 * or moved into place. The FTP methods log caught exceptions instead of throwing, and report
 * failure as false or as a short count; the bulk ones raise the static ProgressChangedEvent after
 * each entry.
 */
using System;
using System.Drawing;
using System.IO;
using log4net;
using System.ComponentModel;

namespace BradeBex.General
{
    public class FileUtil
    {
        /// <summary>
        /// Receives, as warnings, the message and stack trace of each exception the FTP methods
        /// catch.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(FileUtil));

        /// <summary>
        /// Counts up from 0 in each process, so temp names repeat across runs; callers delete any
        /// existing temp file before reusing a name.
        /// </summary>
        private static int s_tempFileCounter = 0;

        /// <summary>
        /// Generates Next temp file
        /// </summary>
        public static string NextTempFileName
        {
            // The postfix ++ hands out the current value and then advances it: the first read
            // gives DataFolder plus TempFile0, the next TempFile1. Reading DataFolder here also
            // creates that folder if it is missing, but the temp file itself is not created.
            get { return Path.Combine(FileUtil.DataFolder, String.Format("TempFile{0}", s_tempFileCounter++)); }
        }

        public static string PokerFolder
        {
            get
            {
                // The result always ends in a backslash, because BradeBexFolder appends to it
                // with + rather than Path.Combine. PokerDir=d:\poker becomes d:\poker\, giving
                // d:\poker\BradeBex\.
                string pokerFolder = System.Environment.GetEnvironmentVariable("PokerDir");
                // An unset or empty PokerDir falls back to a fixed path that already ends in a
                // backslash.
                if (string.IsNullOrEmpty(pokerFolder))
                {
                    return @"c:\devuser\poker\";
                }
                else
                {
                    if (!pokerFolder.EndsWith("\\"))
                    {
                        pokerFolder += @"\";
                    }
                    return pokerFolder;
                }
            }
        }

        public static string ToolsFolder
        {
            // Unlike many getters below, this folder is not created on read, and Path.Combine adds
            // no trailing separator.
            get { return Path.Combine(FileUtil.PokerFolder, "Tools"); }
        }

        public static string BradeBexFolder
        {
            // Plain concatenation relies on PokerFolder's trailing backslash: with the fallback
            // c:\devuser\poker\ this gives c:\devuser\poker\BradeBex\, and SourceFolder then adds
            // src\. Neither folder is created.
            get { return FileUtil.PokerFolder + @"BradeBex\"; }
        }

        public static string SourceFolder
        {
            get { return FileUtil.BradeBexFolder + @"src\"; }
        }

        public static string DataFolder
        {
            get
            {
                // The result ends in a backslash, so names can be appended directly. The folder is
                // created on any read where it does not exist yet.
                String path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\In The Money\\";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string GraphicsFolder
        {
            // Neither this nor CardsFolder is created on read; both hang off the executable's
            // directory as found by AppicationPath.
            get { return Path.Combine(FileUtil.AppicationPath, "Graphics"); }
        }

        public static string CardsFolder
        {
            get { return Path.Combine(FileUtil.GraphicsFolder, "Cards"); }
        }

        public static string AppStateFolder
        {
            get
            {
                // Same check-then-create pattern as DataFolder, one level down; reading it also
                // creates DataFolder when needed.
                string path = Path.Combine(DataFolder, "AppState");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        /// <summary>
        /// Only the Options folder is created; the returned file may not exist yet. For optionsName
        /// Table the result is DataFolder\Options\Table.xml.
        /// </summary>
        public static string GetOptionsFilePath(string optionsName)
        {
            string path = Path.Combine(DataFolder, "Options");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return Path.Combine(path, optionsName + ".xml");
        }

        public static string SampleHandHistoriesFolder
        {
            get {
                // Lives beside the executable rather than in per-user data, and is created there
                // if missing.
                string path = Path.Combine(AppicationPath, "Sample Hand Histories");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string NewGameHandHistoryDataFolder
        {
            get
            {
                // Like the editor and quiz folders below, this is a subfolder of DataFolder,
                // created on first read.
                string path = Path.Combine(DataFolder, "NewGameHandHistory");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string HandHistoryEditorDataFolder
        {
            get
            {
                string path = Path.Combine(DataFolder, "HandHistoryEditor");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string HandHistoryEditorFile
        {
            // Reading this ensures only the folder exists; the text file itself is not created.
            get { return Path.Combine(HandHistoryEditorDataFolder, "HandHistory.txt"); }
        }

        public static string QuizHandHistoryDataFolder
        {
            get
            {
                string path = Path.Combine(DataFolder, "QuizHandHistory");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string AppicationPath
        {
            get
            {
                // when run from inside nunit, we don't know the application path, since the commandline contains 
                // all of the nunit command line options, so we'll hard code it
                string cmdLine = System.Environment.CommandLine;
                if (cmdLine.ToLower().Contains("nunit"))
                {
                    cmdLine = SourceFolder + @"..\bin\debug\BradeBex.vshost.exe"; 
                }

                // Cuts at the first .exe. For the command line "C:\App\BradeBex.exe" -x, appName
                // becomes "C:\App\BradeBex, including the leading quote, and appPath becomes
                // "C:\App.
                string appName = cmdLine.Substring(0, cmdLine.IndexOf(".exe"));
                string appPath = appName.Substring(0, appName.LastIndexOf('\\'));
                if (appPath.Length == 0)
                {
                    // An empty appPath arises when the only backslash before .exe is the first
                    // character; the relative ./ then stands for the working directory.
                    appPath = @"./";
                }
                else if (appPath[0] == '"')
                {
                    // Drops the quote that a quoted executable path leaves at the front, turning
                    // the example into C:\App.
                    appPath = appPath.Substring(1);
                }
                // Adds a backslash unless the path already ends in a separator, so C:\App becomes
                // C:\App\ while ./ is kept as it is.
                if ('/' != appPath[appPath.Length - 1] && '\\' != appPath[appPath.Length - 1])
                {
                    appPath += '\\';
                }
                return appPath;
            }
        }

        public static string OpponentModelingFolder
        {
            // Not created on read; the trailing backslash in the argument survives Path.Combine.
            get { return Path.Combine(AppicationPath, @"Opponent Modeling\"); }
        }

        public static string ATPFolder
        {
            get {
                // PokerFolder based. Each ATP getter creates its folder along with any missing
                // parents. The database folder sits under Temp, not directly under ATP.
                string path = Path.Combine(PokerFolder, @"ATP\");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string ATPHandHistoryFolder
        {
            get
            {
                string path = Path.Combine(ATPFolder, @"HandHistory\");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string ATPTempFolder
        {
            get
            {
                string path = Path.Combine(ATPFolder, @"Temp\");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string ATPDatabaseFolder
        {
            get
            {
                string path = Path.Combine(ATPTempFolder, @"Database\");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static bool FilesAreEqual(string file1, string file2)
        {
            // Discards the line number for callers that only need the verdict.
            int diffLineNumber = 0;
            return FilesAreEqual(file1, file2, ref diffLineNumber);
        }

        public static bool FilesAreEqual(string file1, string file2, ref int diffLineNumber)
        {
            bool equal = true;
            diffLineNumber = 0;
            // Both readers are closed even if the comparison throws.
            using (StreamReader sr1 = new StreamReader(file1))
            {
                using (StreamReader sr2 = new StreamReader(file2))
                {
                    equal = SteamsAreEqual(sr1, sr2, ref diffLineNumber);
                }
            }
            return equal;
        }

        /// <summary>
        /// Compares line by line through ReadLine. CRLF and LF endings, and a final line break
        /// present in only one stream, therefore do not count as differences.
        /// </summary>
        public static bool SteamsAreEqual(StreamReader sr1, StreamReader sr2, ref int diffLineNumber)
        {
            bool equal = true;
            diffLineNumber = 0;
            int lineNumber = 0;
            string line1 = sr1.ReadLine();
            string line2 = sr2.ReadLine();
            while (line1 != null && line2 != null)
            {
                // lineNumber is 1-based, so a mismatch on the third line sets diffLineNumber to 3.
                lineNumber++;
                if (line1 != line2)
                {
                    equal = false;
                    diffLineNumber = lineNumber;
                    break;
                }
                line1 = sr1.ReadLine();
                line2 = sr2.ReadLine();
            }
            // Also reached after the break, where both lines are non-null; it then rewrites the
            // same number. When one stream runs out first, diffLineNumber is the count of matching
            // lines: three lines against the same first two yields 2.
            if (line1 != null || line2 != null)
            {
                // files aren't the same length
                diffLineNumber = lineNumber;
                equal = false;
            }
            return equal;
        }

        public static void CompressFile(string srcFilePath, string destFilePath)
        {
            // Streams in 2000-byte blocks, so memory use does not grow with file size.
            int blocksize = 2000;

            byte[] buffer = new byte[blocksize];
            // The destination is opened first with FileMode.Create, so an existing destination is
            // truncated before the source is opened. The nested usings close the zlib stream
            // before the file stream beneath it.
            using (FileStream fs = new FileStream(destFilePath, FileMode.Create))
            {
                using (zlib.ZOutputStream os = new zlib.ZOutputStream(fs, zlib.zlibConst.Z_DEFAULT_COMPRESSION))
                {
                    using (FileStream fis = new FileStream(srcFilePath, FileMode.Open))
                    {
                        int readcount = 0;
                        while (0 < (readcount = fis.Read(buffer, 0, blocksize)))
                        {
                            os.Write(buffer, 0, readcount);
                        }
                    }
                }
            }
        }

        public static void DecompressFile(string srcFile, string destFile)
        {
            int blocksize = 2000;

            byte[] buffer = new byte[blocksize];
            using (FileStream fs = new FileStream(destFile, FileMode.Create))
            {
                // Built without a compression level, this ZOutputStream inflates what is written
                // to it. Bytes read from the compressed source therefore reach destFile expanded,
                // undoing CompressFile.
                using (zlib.ZOutputStream os = new zlib.ZOutputStream(fs))
                {
                    using (FileStream fis = new FileStream(srcFile, FileMode.Open))
                    {
                        int readcount = 0;
                        while ((readcount = fis.Read(buffer, 0, blocksize)) > 0)
                        {
                            os.Write(buffer, 0, readcount);
                        }
                    }
                }
            }
        }

        /// <summary>update the progress bar</summary>
        public static event ProgressChangedEventHandler ProgressChangedEvent;

        /// <summary>
        /// Compressed files travel in binary mode whatever binary says. The file is fetched to
        /// localPath under its own name and inflated into a temp file, which then replaces it, so
        /// on success localPath holds the expanded content.
        /// </summary>
        public static bool DownloadFileFromWebServer(
            string localPath
            , string userName
            , string password
            , bool binary
            , bool compressed)
        {
            bool success = true;
            string tempFile = NextTempFileName;
            try
            {
                success = DownloadFileFromWebServer(localPath, userName, password, compressed ? true : binary);
                if (compressed && success)
                {
                    // If decompressing throws, the compressed download stays at localPath and the
                    // method returns false.
                    DecompressFile(localPath, tempFile);
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                    // File.Move cannot overwrite, hence the delete just above.
                    File.Move(tempFile, localPath);
                }
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// The remote name is localPath's file name, in the directory the session starts in. Any
        /// failure in connecting, logging in or transferring is logged and turns into false.
        /// </summary>
        public static bool DownloadFileFromWebServer(
            string localPath
            , string userName
            , string password
            , bool binary)
        {
            bool success = true;
            try
            {
                // Each call opens its own passive-mode session; with AutoLogin the credentials are
                // sent as part of Connect.
                EnterpriseDT.Net.Ftp.FTPConnection ftp = new EnterpriseDT.Net.Ftp.FTPConnection();
                ftp.ServerAddress = "ftp.files.example";
                ftp.UserName = userName;
                ftp.Password = password;
                ftp.AutoLogin = true;
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                ftp.TransferType = binary ? EnterpriseDT.Net.Ftp.FTPTransferType.BINARY : EnterpriseDT.Net.Ftp.FTPTransferType.ASCII;
                ftp.Connect();
                ftp.DownloadFile(localPath, Path.GetFileName(localPath));
                ftp.Close();
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Compression keeps the remote name. The original is moved aside to a temp file and
        /// compressed back into localPath, which is uploaded and afterwards replaced by the
        /// original in the finally block.
        /// </summary>
        public static bool UploadFileToWebServer(
            string localPath
            , string userName
            , string password
            , bool binary
            , bool compressed)
        {
            bool success = false;
            string tempFile = NextTempFileName;
            try
            {
                // Removes a leftover from an earlier run with the same counter value, since
                // File.Move below cannot overwrite.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                if (compressed)
                {
                    File.Move(localPath, tempFile);
                    CompressFile(tempFile, localPath);
                }
                // Compressed data forces binary transfer.
                success = UploadFileToWebServer(localPath, userName, password, compressed ? true : binary);
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
                success = false;
            }
            finally
            {
                // The original goes back even when compressing or uploading threw.
                if (compressed && File.Exists(tempFile))
                {
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                    File.Move(tempFile, localPath);
                }
            }
            return success;
        }
        /// <summary>
        /// Mirror of the single-file download: localPath's file name becomes the remote name, and
        /// failures are logged and returned as false.
        /// </summary>
        public static bool UploadFileToWebServer(
            string localPath
            , string userName
            , string password
            , bool binary)
        {
            bool success = true;
            try
            {
                EnterpriseDT.Net.Ftp.FTPConnection ftp = new EnterpriseDT.Net.Ftp.FTPConnection();
                ftp.ServerAddress = "ftp.files.example";
                ftp.UserName = userName;
                ftp.Password = password;
                ftp.AutoLogin = true;
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                ftp.TransferType = binary ? EnterpriseDT.Net.Ftp.FTPTransferType.BINARY : EnterpriseDT.Net.Ftp.FTPTransferType.ASCII;
                ftp.Connect();
                ftp.UploadFile(localPath, Path.GetFileName(localPath));
                ftp.Close();
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Fetches each remote entry of the session's directory into localPath and deletes it from
        /// the server once it lands locally. The return value counts listed entries handled before
        /// any failure, skipped ones included. Exceptions are logged and end the run early instead
        /// of propagating.
        /// </summary>
        public static int DownloadAllFilesFromWebServer(
            string localPath
            , string userName
            , string password
            , bool binary
            , bool compressed)
        {
            int fileCount = 0;
            try
            {
                EnterpriseDT.Net.Ftp.FTPConnection ftp = new EnterpriseDT.Net.Ftp.FTPConnection();
                ftp.ServerAddress = "ftp.files.example";
                ftp.UserName = userName;
                ftp.Password = password;
                ftp.AutoLogin = true;
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                ftp.TransferType = (compressed || binary) ? EnterpriseDT.Net.Ftp.FTPTransferType.BINARY : EnterpriseDT.Net.Ftp.FTPTransferType.ASCII;
                ftp.Connect();
                string[] fileNames = ftp.GetFiles();
                // One temp name serves every file; it is cleared before the loop and again after
                // each file.
                string tempFile = FileUtil.NextTempFileName;
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                foreach (string fileName in fileNames)
                {
                    // only the name part of the remote entry is used for the local file
                    string localName = Path.GetFileName(fileName);

                    // ignore dotfiles and index files
                    if (!fileName.StartsWith(".") && !fileName.StartsWith("index")
                        && localName.Length > 0 && !localName.StartsWith("."))
                    {
                        string destFile = Path.Combine(localPath, localName);
                        // The remote copy is deleted only after the local write. If decompressing
                        // or moving fails, the exception ends the loop and the remote copy stays.
                        ftp.DownloadFile(tempFile, fileName);

                        if (compressed)
                        {
                            DecompressFile(tempFile, destFile);
                        }
                        else
                        {
                            File.Move(tempFile, destFile);
                        }

                        // delete the file after successfully downloading it
                        ftp.DeleteFile(fileName);
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    // Skipped entries are counted too, so progress reaches 100 on the last listed
                    // entry.
                    fileCount++;
                    if (ProgressChangedEvent != null)
                    {
                        // Double arithmetic before truncation: after 3 of 4 entries, 100.0 * 3 / 4
                        // gives 75, and after 1 of 3, 33.33 truncates to 33. The sender is null
                        // because the event is static.
                        int percentDone = (int)(100.0 * fileCount / fileNames.Length);
                        ProgressChangedEvent(null, new ProgressChangedEventArgs(percentDone, null));
                    }
                }
                ftp.Close();
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
            }
            return fileCount;
        }

        /// <summary>
        /// Sends each file directly inside localPath, not in subfolders, under its own name, and
        /// leaves the local files in place. Each file goes through the shared temp file, compressed
        /// or copied, so the upload reads a separate copy. The return value counts local files
        /// handled before any failure, skipped ones included.
        /// </summary>
        public static int UploadAllFilesFromWebServer(
            string localPath
            , string userName
            , string password
            , bool binary
            , bool compressed)
        {
            int fileCount = 0;
            try
            {
                EnterpriseDT.Net.Ftp.FTPConnection ftp = new EnterpriseDT.Net.Ftp.FTPConnection();
                ftp.ServerAddress = "ftp.files.example";
                ftp.UserName = userName;
                ftp.Password = password;
                ftp.AutoLogin = true;
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                ftp.TransferType = (compressed || binary) ? EnterpriseDT.Net.Ftp.FTPTransferType.BINARY : EnterpriseDT.Net.Ftp.FTPTransferType.ASCII;
                ftp.Connect();
                string tempFile = FileUtil.NextTempFileName;
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                // GetFiles returns full paths, so the dotfile and index tests below work on the
                // name part.
                string[] fileNames = Directory.GetFiles(localPath);
                foreach (string fileName in fileNames)
                {
                    // ignore dotfiles and index files
                    if (!Path.GetFileName(fileName).StartsWith(".") && !Path.GetFileName(fileName).StartsWith("index"))
                    {
                        string fileNameOnly = Path.GetFileName(fileName);
                        if (compressed)
                        {
                            CompressFile(fileName, tempFile);
                        }
                        else
                        {
                            // File.Copy without overwrite fails if the temp file exists, which is
                            // why it is deleted before the loop and after every upload.
                            File.Copy(fileName, tempFile);
                        }
                        ftp.UploadFile(tempFile, fileNameOnly);
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    fileCount++;
                    if (ProgressChangedEvent != null)
                    {
                        // Same percentage as in the download loop, taken over the number of local
                        // files.
                        int percentDone = (int)(100.0 * fileCount / fileNames.Length);
                        ProgressChangedEvent(null, new ProgressChangedEventArgs(percentDone, null));
                    }
                }
                ftp.Close();
            }
            catch (System.Exception exception)
            {
                log.Warn(exception.Message);
                log.Warn(exception.StackTrace);
            }
            return fileCount;
        }
    }
}
