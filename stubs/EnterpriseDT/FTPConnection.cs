// Stand-in for the edtFTPnet library (namespace EnterpriseDT.Net.Ftp), which no package registry
// serves. It holds only what BradeBex.General calls and hands the work to the FluentFTP package.
// Failures are thrown as exceptions.
using System;
using FluentFTP;
using FluentFTP.Exceptions;

namespace EnterpriseDT.Net.Ftp
{
    public enum FTPConnectMode
    {
        ACTIVE,
        PASV,
    }

    public enum FTPTransferType
    {
        ASCII,
        BINARY,
    }

    public class FTPConnection
    {
        private FtpClient m_client = null;

        public string ServerAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool AutoLogin { get; set; }
        public FTPConnectMode ConnectMode { get; set; }
        public FTPTransferType TransferType { get; set; }

        /// <summary>
        /// Connects and, with AutoLogin, logs in with UserName and Password.
        /// </summary>
        public void Connect()
        {
            m_client = AutoLogin ? new FtpClient(ServerAddress, UserName, Password) : new FtpClient(ServerAddress);
            m_client.Config.DataConnectionType = (FTPConnectMode.PASV == ConnectMode) ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            m_client.Config.DownloadDataType = m_client.Config.UploadDataType =
                (FTPTransferType.BINARY == TransferType) ? FtpDataType.Binary : FtpDataType.ASCII;
            m_client.Connect();
        }

        public void DownloadFile(string localPath, string remoteFile)
        {
            Check(m_client.DownloadFile(localPath, remoteFile, FtpLocalExists.Overwrite), remoteFile);
        }

        public void UploadFile(string localPath, string remoteFile)
        {
            Check(m_client.UploadFile(localPath, remoteFile, FtpRemoteExists.Overwrite), remoteFile);
        }

        /// <summary>
        /// Names of the files in the folder the login lands in.
        /// </summary>
        public string[] GetFiles()
        {
            return m_client.GetNameListing();
        }

        public void DeleteFile(string remoteFile)
        {
            m_client.DeleteFile(remoteFile);
        }

        public void Close()
        {
            m_client.Disconnect();
            m_client.Dispose();
        }

        private static void Check(FtpStatus status, string remoteFile)
        {
            if (FtpStatus.Failed == status)
            {
                throw new FtpException(string.Format("Transfer of {0} failed", remoteFile));
            }
        }
    }
}
