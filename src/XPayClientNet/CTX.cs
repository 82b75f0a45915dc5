/*
 * Holds the state of one HTTP form-post transaction against a configured endpoint. Init generates
 * the transaction ID and auth code from the MID and its configured value, and seeds the first form
 * fields. Set appends more fields. TX sends them through RequestHTTP, keeps the body, status and
 * media type, then reads the response code, message and an optional row table from a JSON object.
 * GetNameIndex, ResponseName and Response read that table. Init must run before TX because
 * QueryString needs at least one field. The certificate flags are static, so every instance shares
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Web;
using System.Security.Cryptography;

using JsonFx.Json;     

namespace XPayClientNet
{
 
   class CTX
	{
		/// <summary>
		/// Starts at 0 and is only incremented under lockThis, so the first GetUnique value begins
		/// with 1.
		/// </summary>
		private int m_nRef;
		private Object lockThis = new Object();

		public string m_TX_ID;
		public string m_MID;
		public string m_Auth_Code;
		private NameValueCollection nvColl;

		/// <summary>
		/// The column count, taken from the first row object's key count in JsonArray.
		/// </summary>
		public int m_nResEntryCount;
		/// <summary>
		/// The row count, taken from the LGD_RESPONSE array length.
		/// </summary>
		public int m_nResArrayCount;
		public string[] m_szResNames;
		/// <summary>
		/// Indexed [row, column], with columns in the same order as m_szResNames.
		/// </summary>
		public string[,] m_szResVals;
		/// <summary>
		/// Set to true only for a WebExceptionStatus.Timeout failure.
		/// </summary>
		public Boolean m_bTimeout;
		public Boolean m_bJson;

		public string m_szHttpResponse;
	    public string m_szContentType;
	 	public string m_szStatusCode;
	 	public int m_nStatusCode;

		public string m_szResCode;
		public string m_szResMsg;
		public string m_szErrorMsg;
		private IWebProxy proxy;


	    /// <summary>
	    /// These are static and start at 1, so both checks stay on until some instance's Init reads
	    /// the config; afterwards that value governs the certificate callback for all requests.
	    /// </summary>
	    private static int verify_cert = 1;
	    private static int verify_host = 1;

	    private XPayClient XPayClient;

        public CTX(XPayClient XPayClient)
		{
			this.XPayClient 		= XPayClient;
			m_nRef 		   	= 0;
			nvColl 			= new NameValueCollection();
			m_bTimeout 		= false;
			m_nResEntryCount 	= 0;
			m_nResArrayCount 	= 0;
		}

		/// <summary>
		/// Returns false without generating any IDs when the config value for MID is empty.
		/// Otherwise it fills the ID fields and returns true.
		/// </summary>
		public Boolean Init(string MID, IWebProxy proxyObject)
		{
			m_MID = MID;
			this.proxy = proxyObject;

			if (XPayClient.Config.value(MID) == "")
			{
				XPayClient.Log.Log("","Key for MID ["+MID+"] does not exist in mall.conf", CLog.LogLevel.DEBUG);
				return false;
			}

			// The TX_ID must exist first, because the auth code hashes the TX_ID together with the
			// MID's configured value.
			m_TX_ID = GenTX_ID(m_MID);
			m_Auth_Code = GenAuth_Code(m_TX_ID, m_MID);

			// Because these are the first three Set calls, LGD_TXID becomes the first pair that
			// QueryString writes.
			Set("LGD_TXID",			m_TX_ID);
			Set("LGD_AUTHCODE",		m_Auth_Code);
			Set("LGD_MID",			m_MID);

			verify_cert = XPayClient.Config.valueInt("verify_cert");
			verify_host = XPayClient.Config.valueInt("verify_host");
			
			if (XPayClient.Config.valueInt("auto_rollback").Equals(0))
			{
				XPayClient.Log.Log(m_TX_ID, "auto rollback not set" , CLog.LogLevel.WARN);
			}

			return true;
		}

		public  String GetUnique()
		{
            String pUnique; 
            lock (lockThis) {
			    // The lock makes the pre-increment atomic across threads; for example, the third
			    // call gives "3 " followed by the current tick count.
			    pUnique = (++this.m_nRef) + " " + DateTime.Now.Ticks;
            }
            return pUnique;
		}
		
		/// <summary>
		/// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff" and a 20-byte
		/// SHA-1 hash gives 40 characters.
		/// </summary>
		public  String hex_encode(byte[] input)
		{
			String retVal = "";
			for (int a = 0; a < input.Length; a++)
			{
				retVal += String.Format("{0:x2}", input[a]);
			}
			return retVal;
		}
		
		public  String GenTX_ID(String MID )
		{
			// The result is MID, a hyphen, server_id, a 14-digit local timestamp with no separator
			// before it, and then 40 hex digits. For MID "m1" and server_id "s", that is "m1-s",
			// the timestamp, then the hash.
			String dp = MID+"-"+ XPayClient.Config.value("server_id")+ DateTime.Now.ToString("yyyyMMddHHmmss");
			String guId = Guid.NewGuid().ToString();
			

			// The hex suffix comes from hashing a fresh GUID string, so two calls in the same
			// second still differ.
			byte[] inp = Encoding.UTF8.GetBytes(guId);

			HashAlgorithm sh = new SHA1Managed();
			byte[] sha = sh.ComputeHash(inp);

			return dp + hex_encode(sha);
		}
		
		public  String GenAuth_Code(String TX_ID,  String MID)
		{
			// The auth code is the 40-hex-digit SHA-1 of the UTF-8 bytes of TX_ID concatenated
			// with the MID's configured value.
			String plainText = TX_ID + XPayClient.Config.value(MID);
			byte[] plain = Encoding.UTF8.GetBytes(plainText);

			HashAlgorithm sh = new SHA1Managed();

			byte[] sha = sh.ComputeHash(plain);

			return hex_encode(sha);
		}
		
		public  void Set(String name, String value)
		{
			// NameValueCollection.Add keeps any earlier value for the same name. Get then returns
			// the values joined by commas, so Set("a","x") followed by Set("a","y") posts a single
			// pair, a=x%2cy.
			nvColl.Add(name, value);
		}

		/// <summary>
		/// Builds name=value pairs joined by '&amp;' in insertion order. Only the values are
		/// URL-encoded (a space becomes '+'), and each pair is logged only when IsAcceptLog allows
		/// that key.
		/// </summary>
		public  byte[] QueryString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Remove(0, sb.Length);   
			sb.Length=0;

			// The first pair is written without a leading '&'. At least one field must already be
			// set, because GetKey(0) throws on an empty collection.
			sb.Append(nvColl.GetKey(0) + "=" + HttpUtility.UrlEncode(nvColl.Get(0)));

			if(XPayClient.IsAcceptLog(nvColl.GetKey(0), CLog.LogLevel.DEBUG))
			{
				XPayClient.Log.Log(m_TX_ID, String.Format("Post[{0}] = [{1}]", nvColl.GetKey(0), nvColl.Get(0)), CLog.LogLevel.DEBUG);
			}

			for (int i = 1; i < nvColl.Count; i++)
			{
				sb.Append("&" + nvColl.GetKey(i) + "=" + HttpUtility.UrlEncode(nvColl.Get(i)));

				if(XPayClient.IsAcceptLog(nvColl.GetKey(i), CLog.LogLevel.DEBUG))
				{
					XPayClient.Log.Log(m_TX_ID, String.Format("Post[{0}] = [{1}]", nvColl.GetKey(i), nvColl.Get(i)), CLog.LogLevel.DEBUG);
				}
			}

			return Encoding.UTF8.GetBytes(sb.ToString());
		}
		
		/// <summary>
		/// Accepts the server certificate when the platform reports no policy errors, but for a
		/// chain error when verify_cert is 0 and a name mismatch when verify_host is 0.
		/// </summary>
		private static bool ValidateRemoteCertificate(object sender, 
                                          System.Security.Cryptography.X509Certificates.X509Certificate certificate, 
                                          System.Security.Cryptography.X509Certificates.X509Chain chain, 
                                          SslPolicyErrors policyErrors)
		{
			// Clearing a bit forgives only that error. For example, a chain error alone with
			// verify_cert 0 becomes None and is accepted, but RemoteCertificateNotAvailable is
			// never cleared.
			if (verify_cert == 0) policyErrors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
			if (verify_host == 0) policyErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
			return (policyErrors == SslPolicyErrors.None);
		}

		/// <summary>
		/// Returns true only after a response body was read. A non-success HTTP status arrives as a
		/// WebException with ProtocolError whose response is read as any other, so its callers judge the
		/// status. On failure, m_szResCode and m_szErrorMsg are set.
		/// </summary>
		public Boolean RequestHTTP(string url)
		{
			HttpWebRequest webRequest = null;
			byte[] postData = null;
			try
			{
				// A positive value is appended to the User-Agent and also applied as the
				// process-wide SecurityProtocol.
				int defaultSecurityProtocols = XPayClient.Config.valueInt("default_secure_protocols");
				XPayClient.Log.Log(m_TX_ID, "TX.RequestHTTP() Start [" + url + "]" , CLog.LogLevel.DEBUG);
				
				webRequest = (HttpWebRequest)WebRequest.Create(url);
				postData = QueryString();
				
				// The config value is in seconds, so 30 becomes 30000 ms, both for the whole
				// request and for each read or write.
				webRequest.Timeout = XPayClient.Config.valueInt("timeout") * 1000;
				webRequest.ReadWriteTimeout = XPayClient.Config.valueInt("timeout") * 1000;
				webRequest.ServicePoint.ConnectionLimit = 100;
				webRequest.Method = "POST";
				webRequest.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
				webRequest.ContentLength = postData.Length;

				if (defaultSecurityProtocols > 0)
				{
					webRequest.UserAgent = XPayClientDefine.AGENT_NAME
							+ " SecureProtocols("+ defaultSecurityProtocols  + ")";
				}	
				else
				{
					webRequest.UserAgent = XPayClientDefine.AGENT_NAME;
				}
				
				if (this.proxy != null) {
					webRequest.Proxy = this.proxy;
				}

				webRequest.ServerCertificateValidationCallback = ValidateRemoteCertificate;

				if (defaultSecurityProtocols > 0) 
				{
					// ServicePointManager.SecurityProtocol is process-wide, so this setting also
					// affects later connections made by other code.
					ServicePointManager.SecurityProtocol = (SecurityProtocolType) defaultSecurityProtocols;
					XPayClient.Log.Log(m_TX_ID, "RequestHTTP() DefaultProtocol = " + defaultSecurityProtocols, CLog.LogLevel.DEBUG);
				}

				// The connection opens here, so DNS, connect and TLS failures surface as
				// WebException in the outer catch.
				Stream stPost = webRequest.GetRequestStream();
				using (stPost) 
				{
					stPost.Write(postData, 0, postData.Length);
					stPost.Close();
					stPost.Dispose();
				}

				HttpWebResponse webResponse;
				try
				{
					webResponse = (HttpWebResponse)webRequest.GetResponse();
				}
				catch (WebException e) when (e.Response != null)
				{
					// A WebException that carries a response, such as a 404 or 500, is read like a
					// success. One without a response passes the filter and reaches the outer
					// catch.
					webResponse = (HttpWebResponse)e.Response;
				}
				using (webResponse) 
				{
					Stream res_stream = webResponse.GetResponseStream();
					using (res_stream) 
					{
						m_szHttpResponse = new StreamReader(res_stream).ReadToEnd(); 
						res_stream.Close();
						res_stream.Dispose();
					}

					string ct = webResponse.ContentType;
					// Drops the media-type parameters, so "application/json; charset=utf-8"
					// becomes "application/json". The check is i > 0, so a string that starts with
					// ';' is kept whole.
					int i = ct.IndexOf(';');
					if (i > 0)
						m_szContentType = ct.Substring(0,i);
					else
						m_szContentType = ct;

					// The numeric HTTP status, for example 404, kept as both an int and a string.
					m_nStatusCode = (int)webResponse.StatusCode;
					m_szStatusCode = m_nStatusCode.ToString();

					XPayClient.Log.Log(m_TX_ID, "HTTP Status Code = " + m_szStatusCode, CLog.LogLevel.DEBUG);
					XPayClient.Log.Log(m_TX_ID, "HTTP Content-Type = " + m_szContentType, CLog.LogLevel.DEBUG);
					
					webResponse.Close();
				}
				postData = null;
				webRequest.Abort();

				return true;
			}
			catch (WebException e)
			{
				// Each known status sets its LGD_ERR code and message. The default branch leaves
				// m_szResCode unchanged, and the append after the switch adds to whatever
				// m_szErrorMsg already held.
				switch (e.Status)
				{
					case WebExceptionStatus.NameResolutionFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_RESOLVE_HOST.ToString();
						m_szErrorMsg = "Resolve host error (NameResolutionFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.ConnectFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_CONNECT.ToString();
						m_szErrorMsg = "Could not connect error (ConnectFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.ReceiveFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_RECV.ToString();
						m_szErrorMsg = "Recv error (ReceiveFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.SendFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_SEND.ToString();
						m_szErrorMsg = "Send error (SendFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.TrustFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_SSL.ToString();
						m_szErrorMsg = "SSL error (TrustFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.SecureChannelFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_SSL.ToString();
						m_szErrorMsg = "SSL error (SecureChannelFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					// This is the only path that sets m_bTimeout.
					case WebExceptionStatus.Timeout:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_TIMEDOUT.ToString();
						m_bTimeout = true;
						m_szErrorMsg = "Timeout error (Timeout) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.ProxyNameResolutionFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_RESOLVE_PROXY.ToString();
						m_szErrorMsg = "Resolve proxy error (ProxyNameResolutionFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.ServerProtocolViolation:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (ServerProtocolViolation) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.PipelineFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (PipelineFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.RequestCanceled:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (RequestCanceled) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					// This case is reached only when the ProtocolError carries no response; ones
					// with a response were handled inside the try.
					case WebExceptionStatus.ProtocolError:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (ProtocolError) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.ConnectionClosed:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (ConnectionClosed) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.KeepAliveFailure:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (KeepAliveFailure) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.Pending:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (Pending) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.UnknownError:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (UnknownError) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.MessageLengthLimitExceeded:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (MessageLengthLimitExceeded) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.CacheEntryNotFound:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (CacheEntryNotFound) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.RequestProhibitedByCachePolicy:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (RequestProhibitedByCachePolicy) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					case WebExceptionStatus.RequestProhibitedByProxy:
					{
						m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
						m_szErrorMsg = "HTTP error (RequestProhibitedByProxy) : " + e.Message;
						XPayClient.Log.Log(m_TX_ID, m_szErrorMsg, CLog.LogLevel.DEBUG);
					}break;
					default:
					{
						XPayClient.Log.Log(m_TX_ID, "System.Net.WebException e(default) = " + e.Message, CLog.LogLevel.DEBUG);
					}break;
				}
				// Adds the full exception text, including its stack trace, after the short
				// message.
				m_szErrorMsg += " : " + e.ToString();
				postData = null;
				if (webRequest != null) webRequest.Abort();
				return false;
			}
			catch (Exception e)
			{
				// Non-web failures map to LGD_ERR_HTTP; examples are a malformed URL from
				// WebRequest.Create or an empty field collection in QueryString.
				m_szResCode = XPayClientDefine.LGD_ERR_HTTP.ToString();
				m_szErrorMsg = "HTTP error : [" + e.Message;
				m_szErrorMsg += "][" + e.ToString() + "]";
				XPayClient.Log.Log(m_TX_ID, "Exception e=>" + m_szErrorMsg , CLog.LogLevel.DEBUG);
				postData = null;
				if (webRequest != null) webRequest.Abort();
				return false;
			}
		}

		/// <summary>
		/// Builds a table with one row per object and columns taken from the first object's keys.
		/// Keys that appear only in later objects are dropped, and a missing key leaves a null
		/// cell. An empty array leaves the table empty.
		/// </summary>
		public void JsonArray(object[] obj)
		{
			// On an empty array the method returns before touching m_nResEntryCount or
			// m_szResNames, so those keep any earlier values.
			m_nResArrayCount = obj.Length;
			if (m_nResArrayCount == 0)
			{
				return;
			}
			// Every element must be a string-keyed dictionary; otherwise the cast throws and the
			// exception leaves TX.
			IDictionary<string, object> member = (IDictionary<string, object>)obj[0];
			m_nResEntryCount = member.Count;

			m_szResNames = new string[m_nResEntryCount];
			m_szResVals = new string[m_nResArrayCount, m_nResEntryCount];

			int j = 0;
			// Columns follow the enumeration order of the first object's keys.
			foreach (string name in member.Keys)
			{
				m_szResNames[j++] = name;
			}


			for (j = 0; j < m_nResArrayCount; j++)
			{
				member = (IDictionary<string, object>)obj[j];
				for (int k = 0; k < m_nResEntryCount; k++)
				{
					object vl;
					if (member.TryGetValue(m_szResNames[k], out vl))
					{
						if (vl == null)
						{
							m_szResVals[j, k] = null;
						}
						else
						{
							m_szResVals[j, k] = vl.ToString();
							if(XPayClient.IsAcceptLog(m_szResNames[k], CLog.LogLevel.DEBUG))
							{
								XPayClient.Log.Log(m_TX_ID, m_szResNames[k] + " = " + vl.ToString(), CLog.LogLevel.DEBUG);
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// Returns false only when RequestHTTP fails. On a JSON decode failure it still returns
		/// true, with m_bJson false and m_szResCode set to LGD_ERR_JSON_DECODE, so callers must
		/// check those fields.
		/// </summary>
		public Boolean TX(string url)
		{
			Boolean r;

			r = RequestHTTP(url);
			if (!r)
			{
				XPayClient.Log.Log(m_TX_ID, "TX failed: res code = " + m_szResCode + "; msg = " + m_szErrorMsg, CLog.LogLevel.DEBUG);
				
				return false;
			}

			// Any other type leaves the raw body in m_szHttpResponse with m_bJson false and still
			// returns true.
			if (m_szContentType != "application/json") 
			{
				m_bJson = false;
			}
			else
			{
				JsonReader reader = new JsonReader(m_szHttpResponse);
				object jobj = reader.Deserialize();

				if (jobj == null)
				{
					// A null result from Deserialize is treated as a decode failure.
					m_szResCode = XPayClientDefine.LGD_ERR_JSON_DECODE.ToString();
					m_szErrorMsg = "JSON Decode Failed";
					m_bJson = false;
				}
				else
				{
					m_bJson = true;
					// Only a top-level JSON object is read for codes. An array or scalar leaves
					// m_bJson true with no codes.
					if (jobj is IDictionary)
					{
						object value;
						IDictionary<string,object>  responseMap = (IDictionary<string,object>) jobj;

						// A missing key leaves m_szResCode or m_szResMsg at whatever value it held
						// before.
						if (responseMap.TryGetValue("LGD_RESPCODE", out value))
						{
							m_szResCode = value.ToString();
							XPayClient.Log.Log(m_TX_ID, "LGD_RESPCODE = " + value.ToString(), CLog.LogLevel.INFO);
						}
						if (responseMap.TryGetValue("LGD_RESPMSG", out value))
						{
							m_szResMsg = value.ToString();
							XPayClient.Log.Log(m_TX_ID, "LGD_RESPMSG = " + value.ToString(), CLog.LogLevel.INFO);
						}
						if (responseMap.TryGetValue("LGD_RESPONSE", out value))
						{
							// LGD_RESPONSE must be an object array; any other type fails the cast.
							JsonArray((object[]) value);
						}
					}
				}
			}
			return r;
		}
				
		/// <summary>
		/// Does a linear, case-sensitive exact match over the column names and returns -1 when the
		/// name is absent or the table has no columns.
		/// </summary>
		public int GetNameIndex(string name)
		{
			int k;

			for (k = 0; k < m_nResEntryCount; k++)
			{
				if (name == m_szResNames[k])
				{
					return k;
				}
			}
			return -1;
		}
				
		public string ResponseName(int index)
		{
			// An index outside 0..m_nResEntryCount-1 returns "" instead of throwing.
			if(index>= 0 && index < m_nResEntryCount)
			{
				return m_szResNames[index];
			}
			return "";
		}

		/// <summary>
		/// An unknown name returns "". A null cell returns null, so "" and null mean different
		/// things.
		/// </summary>
		public string Response(string name, int index)
		{
			int i;

			i = GetNameIndex(name);
			if (i >= 0)
			{
				// The row index is not range-checked here, so a value outside
				// 0..m_nResArrayCount-1 throws IndexOutOfRangeException.
				return m_szResVals[index, i];
			}
			return "";
		}

		private string ByteToString(byte[] strByte) 
		{ 
			// Decodes with the platform's default encoding, while StringToByte always encodes
			// UTF-8, so non-ASCII text may not round-trip between them.
			return Encoding.Default.GetString(strByte); 
		} 	
		
		private byte[] StringToByte(string str) 
		{ 
			return Encoding.UTF8.GetBytes(str); 
		} 
	}
}
