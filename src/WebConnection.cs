/*
 * Sends args to a web endpoint in encrypted form and returns the decrypted reply. Crypto.Encrypt
 * turns args into Base64, which is appended to url and fetched with HttpWebRequest's default GET.
 * The body is read as ASCII in 8192-byte chunks, joined and passed to Crypto.Decrypt, with each
 * step logged at debug level.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

using log4net;

namespace BradeBex.General
{
	/// <summary>
	/// Summary description for WebConnection.
	/// </summary>
	public class WebConnection
	{
		public WebConnection()
		{
		}


		public static string PostWebRequest( string url, string args)
		{
		  StringBuilder sb = new StringBuilder();
		  byte[] buf = new byte[8192];

		  // Base64 can contain '/', which would split the URL path, so it is sent as "[slash]".
		  string data = Crypto.Encrypt(args).Replace( "/", "[slash]");
		  string strUrl = url+data;
		  log.DebugFormat( "cmd='{0}'", strUrl);

		  HttpWebRequest request = (HttpWebRequest)WebRequest.Create( strUrl);

		  log.Debug( "before GetResponse");
		  using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

		  log.Debug( "before GetResponseStream");
		  using Stream resStream = response.GetResponseStream();
		  log.DebugFormat( "resStream={0}", resStream.ToString());

		  string tempString = null;
		  int count = 0;

		  do
		  {
			log.Debug( "before Read");
			count = resStream.Read( buf, 0, buf.Length);
			log.DebugFormat( "count={0}", count);

			if( count != 0)
			{
			  tempString = System.Text.Encoding.ASCII.GetString( buf, 0, count);
			  sb.Append( tempString);
			}
		  }
		  while( count > 0);

		  log.DebugFormat( "sb='{0}'", sb.ToString());

		  string rString = Crypto.Decrypt( sb.ToString());
		  log.DebugFormat( "buffer={0}", rString);
		  return rString;
		}

		private static readonly ILog log = LogManager.GetLogger( typeof( WebConnection ));
	}
}
