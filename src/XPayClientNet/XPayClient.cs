/*
 * Client for a remote payment service. Init loads configuration from a home directory and records
 * live or test mode, and Init_TX binds a CTX to a merchant ID. Set adds request fields, TX posts
 * them and classifies the result, and ResponseName and Response read the returned fields. Set, TX,
 * Rollback and the response getters all use m_tx, so Init_TX must come first. m_szResCode and
 * m_szResMsg hold the latest outcome. After a failed TX, configuration can trigger a follow-up
 * rollback or error-report transaction, and hash helpers digest caller fields with the merchant
 * key stored under the MID.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;



namespace XPayClientNet
{
	///<summary>
	/// インターネット決済のための主API
	///</summary>
    public class XPayClient
    {
		// メンバ変数
		CTX m_tx;

		public CConfig Config;
		public CLog Log;

		private string m_home_dir;
		private string m_MID;
		private bool m_bTestMode;

		/// <summary>
		/// Result code and message of the last call, set from m_tx, from XPayClientDefine codes, or
		/// as 30000 plus an HTTP status.
		/// </summary>
		public string m_szResCode;
		public string m_szResMsg;
		/// <summary>
		/// Set only by SelfCodeSignVerify from the Authenticode result.
		/// </summary>
		private bool m_VerifyFlag;

		/// <summary>
		/// Proxy handed to every CTX created afterwards; Init resets it to null, so SetProxy must
		/// be called after Init to take effect.
		/// </summary>
		private System.Net.IWebProxy proxy;

		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		private static extern int GetModuleFileName(int hModule, StringBuilder strFullPath, int nSize);
		[DllImport("psapi.dll", CharSet=CharSet.Unicode)]
		static extern uint GetModuleFileNameEx([In]IntPtr hProcess,[In]IntPtr hModule,[Out]StringBuilder lpBaseName,[In]uint nSize);
		
		[DllImport("psapi.dll", SetLastError=true)]
		public static extern int EnumProcessModules([In]IntPtr hProcess, [Out]IntPtr lphModule, uint cb, out uint lpcbNeeded);
	
		/// <summary>
		/// Parameter names IsAcceptLog permits at INFO level; DEBUG_ARRAY holds the same names plus
		/// LGD_TID, LGD_PAYTYPE and LGD_PAYDATE.
		/// </summary>
		public string[] INFO_ARRAY = { "LGD_TXID", "LGD_AUTHCODE", "LGD_MID", "LGD_OID", "LGD_TXNAME", "LGD_PAYKEY", "LGD_RESPCODE", "LGD_RESPMSG" };
		public string[] DEBUG_ARRAY = { "LGD_TXID", "LGD_AUTHCODE", "LGD_MID", "LGD_TID", "LGD_OID", "LGD_PAYTYPE", "LGD_PAYDATE", "LGD_TXNAME", "LGD_PAYKEY", "LGD_RESPCODE", "LGD_RESPMSG" };
		
		// メンバ関数

		/// <summary>
		/// XPayClient オブジェクトの初期化を行います.
		/// </summary>
		/// <param name="home_dir">
		/// 전자결제 Installation 폴더.<br>
		/// mall.conf 및 lgdacom.conf 파일이 존재해야 함.<br>
		/// </param>
		/// <param name="mode">
		///	"live" : mall.conf의 url을 사용.<br>
		///	"test" : mall.conf의 test_url을 사용.<br>
		/// </param>
		/// <returns>성공 여부.</returns>
		public bool Init(string home_dir, string mode)
		{
			Config = new CConfig();
			proxy = null;

			m_home_dir = home_dir;

			// A non-zero return is a load error code; only the three codes below get a message,
			// and any other code leaves m_szResMsg unchanged.
			int ret = Config.load(m_home_dir);

			if (ret != 0)
			{
				m_szResCode = ret.ToString();

				switch (ret)
				{
					case XPayClientDefine.LGD_ERR_NO_HOME_DIR:
						m_szResMsg = "home_dir [" + m_home_dir + " ] does not exist";
						break;

					case XPayClientDefine.LGD_ERR_NO_MALL_CONFIG:
						m_szResMsg = "config file [" + m_home_dir + "/conf/mall.conf] does not exist";
						break;

					case XPayClientDefine.LGD_ERR_NO_LGDACOM_CONFIG:
						m_szResMsg = "config file [" + m_home_dir + "/conf/lgdacom.conf] does not exist";
						break;
				}
			}

			// Log and mode are set up even when loading failed, so Log can be used after Init
			// returns false.
			Log = new CLog(this, Config.value("log_dir"));

			if (mode == "test")
			{
				m_bTestMode = true;    
			}
			else
			{
				m_bTestMode = false;  
			}

			Log.Log("", "XPayClient [" + XPayClientDefine.AGENT_NAME + "]", CLog.LogLevel.INFO);

			return ret == 0 ? true : false;
		}

		/// <summary>
		/// 상점 거래에 사용될 공용 API 경로를 초기화합니다.
		/// </summary>
		/// <param name="MID">발급받은 상점아이디</param>
		/// <returns>성공 여부.</returns>
		public bool Init_TX(string MID)
		{
			m_tx = new CTX(this);
			m_MID = MID;

			if (m_tx.Init(m_MID, proxy) == false)
			{
				m_szResCode = XPayClientDefine.LGD_ERR_NO_MID.ToString();
				m_szResMsg = "Key for MID [" + MID + "] does not exist in mall.conf";
				return false;
			}
			else
			{
				return true;
			}
        }
    
        public void Set(string name, string value)
        {
            m_tx.Set(name, value) ;
        }

        /// <summary>
        /// 상점 거래에 사용될 URL 반환.
        /// </summary>
        /// <returns>실서버/테스트 여부에 따른 핵심 url.</returns>
        public string URL()
        {
            if(m_bTestMode) return Config.value("test_url");
            return Config.value("url");
        }

		public void SetProxy(System.Net.IWebProxy proxyObject)
		{
			proxy = proxyObject;
		}

		/// <summary>
		/// 상점 거래(트랜잭션)를 수행합니다.
		/// </summary>
		/// <returns>트랜잭션 성공여부</returns>
		public bool TX()
		{
			bool bRet = false;

			bool autoRollback, reportError;

			bool bErr = false;
			bool bHttpErr = false;
			bool bHttps = false;

			string sErr = "";
			string szErrCode = "";
			string szErrMsg = "";

			autoRollback = (Config.valueInt("auto_rollback") == 1 ) ? true : false;
			reportError = (Config.valueInt("report_error") == 1 ) ? true : false;

			string url = URL();

			if (url.IndexOf("http") == 0 || url.IndexOf("https") == 0 )
			{
				Uri uri = new Uri(url);
				string scheme = uri.Scheme;

				if (scheme == "") {
					url = "https://" + url;
					bHttps = true;
				}
				else if (scheme == "http") {
					bHttps = false;
				}
				else if (scheme == "https") {
					bHttps = true;
				} 
			}	
			else
			{
				url = "https://" + url;
				bHttps = true;
			}

			// Only HTTPS URLs are sent; an http URL fails with LGD_ERR_HTTP_URL and clears
			// autoRollback and bHttpErr, so no rollback or report follows.
			if (bHttps)
			{
				bRet = m_tx.TX(url);
				m_szResCode = m_tx.m_szResCode;
				m_szResMsg = m_tx.m_szResMsg;
			}
			else
			{
				bRet = false;
				autoRollback = false;
				bHttpErr = false;

				m_szResCode = String.Format("{0}", XPayClientDefine.LGD_ERR_HTTP_URL);
				m_szResMsg = "http protocol not supported.";

				Log.Log(m_tx.m_TX_ID, "TX failed: res code = " + m_szResCode + "; msg = " + m_szResMsg, CLog.LogLevel.FATAL);
			}

			// Outcome ladder: a failed send, a non-2xx status, a body that was not JSON, or
			// success; bErr and sErr request an automatic rollback, and bHttpErr requests an error
			// report.
			if (!bRet) 
			{
				if (autoRollback)
				{
					// After a failed send, a rollback is requested only for a timeout or when CTX
					// reported the generic LGD_ERR_HTTP code, 20201.
					if (m_tx.m_bTimeout || m_tx.m_szResCode.Equals(XPayClientDefine.LGD_ERR_HTTP.ToString()))
					{
						bErr = true;
						sErr = "Timeout";
					}	
				}
			}
			else if (m_tx.m_nStatusCode < 200 || m_tx.m_nStatusCode >= 300) 
			{
				// The status is folded into a 3xxxx result code, for example 404 gives "30404" and
				// 503 gives "30503".
				m_szResCode = String.Format("{0}", (30000 + m_tx.m_nStatusCode));
				m_szResMsg = String.Format("HTTP response code = {0}", m_tx.m_nStatusCode);

				Log.Log(m_tx.m_TX_ID, "TX failed: res code = " + m_tx.m_nStatusCode + "; msg = " + m_szResMsg, CLog.LogLevel.DEBUG);

				bRet = false;
				bHttpErr = true;
				szErrCode = "HTTP response " + m_tx.m_nStatusCode; 
				szErrMsg = m_tx.m_szHttpResponse;
				
				// Only status 500 and above requests a rollback; 4xx responses can still be
				// reported but are not rolled back.
				if (autoRollback && m_tx.m_nStatusCode >= 500) 
				{
					bErr = true;
					sErr = "HTTP " + m_tx.m_nStatusCode;
				}
			}
			else if (m_tx.m_bJson == false)
			{
				// A 2xx response whose body CTX did not parse as JSON counts as failure and keeps
				// the result code and message copied from m_tx.
				bRet = false;
				if (autoRollback)
				{
					bErr = true;
					sErr = "JSON decode fail";
					Log.Log(m_tx.m_TX_ID, sErr, CLog.LogLevel.ERROR);

					Log.Log(m_tx.m_TX_ID, "TX failed: res code = " + m_tx.m_nStatusCode + "; msg = " + m_szResMsg, CLog.LogLevel.DEBUG);
				}
			}
			else
			{
				bRet = true;
				m_szResCode = m_tx.m_szResCode;     
				m_szResMsg = m_tx.m_szResMsg;     
				Log.Log(m_tx.m_TX_ID, "TX Success Complete.", CLog.LogLevel.DEBUG);
			}

			// Auto Rollback
			if (autoRollback) 
			{
				if (bErr) 
				{
					// The rollback uses a fresh CTX with the same MID, proxy and URL and names the
					// failed transaction by m_tx.m_TX_ID; its outcome is not checked and changes
					// neither bRet nor the result fields.
					CTX Rollbacktx = new CTX(this);

					Rollbacktx.Init(m_MID, proxy);

					Rollbacktx.Set("LGD_TXNAME", "Rollback");  
					Rollbacktx.Set("LGD_RB_TXID", m_tx.m_TX_ID);  
					Rollbacktx.Set("LGD_RB_REASON", sErr);

					Rollbacktx.TX(url);
				}
			}

			// Error Report
			if (reportError) 
			{
				if (bHttpErr) 
				{
					// The report goes to aux_url rather than the transaction URL and carries the
					// HTTP status text and raw response body; like the rollback, its result is
					// ignored.
					CTX ReportTX = new CTX(this);

					ReportTX.Init(m_MID, proxy);

					ReportTX.Set("LGD_TXNAME", "Report");  
					ReportTX.Set("LGD_STATUS", szErrCode);  
					ReportTX.Set("LGD_MSG", szErrMsg);

					ReportTX.TX(Config.value("aux_url"));
				}
			}

			return bRet;
		}

		/// <summary>
		/// 상점 거래 응답정보의 수량을 반환합니다.
		/// </summary>
		/// <returns>응답값의 수.</returns>
        public int ResponseNameCount()
        {
            return m_tx.m_nResEntryCount ;
        }     

		/// <summary>
		/// 라인 아이템의 응답값의 최대 수를 반환합니다.<br>
		/// (배열 형식)
		/// </summary>
		/// <returns>최대 라인수.</returns>
        public int ResponseCount()
        {
            return m_tx.m_nResArrayCount ;
        }  

		/// <summary>
		/// 거래 응답정보 목록에 있는 index에 해당하는 이름을 반환합니다.
		/// </summary>
		/// <param name="index">위치</param>
		/// <returns>index에 해당하는 응답값</returns>
        public String ResponseName(int index)
        {
            if(index >= 0 && index < m_tx.m_nResEntryCount)
            {
                return m_tx.m_szResNames[index];
            }
            return "";
        }

		/// <summary>
		/// 거래 응답정보를 반환합니다.
		/// </summary>
		/// <param name="name">응답정보 이름</param>
		/// <param name="index">위치</param>
		/// <returns>거래 응답 정보</returns>
        public string Response(string name, int index)
        {
            return m_tx.Response(name ,index);
        }
		
		/// <summary>
		/// 처리되지 않은 거래 건을 취소처리합니다.
		/// </summary>
		/// <param name="reason">거래취소 사유</param>
		/// <returns>성공여부</returns>
		public bool Rollback(string reason)
		{
			try
			{
				// The transaction ID is read before m_tx is replaced; afterwards the response
				// getters read the rollback's response instead of the original one.
				string TXID = m_tx.m_TX_ID;
				m_tx = new CTX(this);
				m_tx.Init(m_MID, proxy);

				m_tx.Set("LGD_TXNAME", "Rollback");  
				m_tx.Set("LGD_RB_TXID", TXID);  
				m_tx.Set("LGD_RB_REASON", reason);

				// Success needs both a completed send and a 2xx status; exceptions from any step
				// are caught and logged as failure.
				if (m_tx.TX(URL()) && m_tx.m_nStatusCode >= 200 && m_tx.m_nStatusCode < 300)
				{
					return true;
				} 
				else
				{
					Log.Log("", "Rollback failed", CLog.LogLevel.ERROR);
					return false;
				}
			}
			catch (Exception e)
			{
				Log.Log("", "Rollback failed : " + e.ToString(), CLog.LogLevel.ERROR);
				return false;
			}
		}

		/// <summary>
		/// 환경설정 파일을 서버로부터 받음.(일명 건강설정파일-자가치료) 
		/// file 파라미터 설정없이 호출 할 경우, 전체 환경설정파일을 받음.
		/// </summary>
		/// <param name="filename">서버로부터 받을 환경설정파일명</param>
		/// <returns>성공여부</returns>
		public bool Patch(string filename)
		{
			try
			{
				
				// Uses m_MID and proxy from earlier setup and posts to aux_url; the body is
				// written only for a 2xx response whose content type is exactly "text/plain".
				CTX Patchtx = new CTX(this);
				Patchtx.Init(m_MID, proxy);

				Patchtx.Set("LGD_TXNAME", "Patch");  
				Patchtx.Set("LGD_FILE", filename);  

				if(Patchtx.TX(Config.value("aux_url")) && Patchtx.m_nStatusCode >= 200 && Patchtx.m_nStatusCode < 300 && Patchtx.m_szContentType == "text/plain")
				{
					// GetFullPath resolves ".." segments, so a name like "..\\mall.conf" lands
					// outside the conf directory and is rejected; an empty name resolves to the
					// directory itself and fails the length check.
					String szConfDir = Path.GetFullPath(m_home_dir + "\\conf\\");
					String szFilePath = Path.GetFullPath(m_home_dir + "\\conf\\" + filename);
					if (!szFilePath.StartsWith(szConfDir, StringComparison.OrdinalIgnoreCase) || szFilePath.Length == szConfDir.Length)
					{
						Log.Log("", "Patch failed : invalid file name [" + filename + "]", CLog.LogLevel.ERROR);
						return false;
					}
					File.WriteAllText(szFilePath , Patchtx.m_szHttpResponse , Encoding.GetEncoding("euc-kr"));
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				Log.Log("", "Patch failed : " + e.ToString(), CLog.LogLevel.ERROR);
				return false;
			}
		}


		/// <summary>
		/// XPayClientNet.dll 코드서명 검증
		/// </summary>
		private void SelfCodeSignVerify()
		{
			string processName = Process.GetCurrentProcess().MainModule.ModuleName;

			// The buffer holds up to 1024 module handles and is pinned so the native call can
			// write into it; gch.Free releases the pin at the end.
			IntPtr[] ProcessHandles = new IntPtr[1024];
			GCHandle gch = GCHandle.Alloc(ProcessHandles, GCHandleType.Pinned);
			IntPtr pModules = gch.AddrOfPinnedObject();
			uint lpcbNeeded;
			uint uiSize = (uint)(Marshal.SizeOf(typeof(IntPtr)) * ProcessHandles.Length);
		
			uint processModuleCount = 0;

			if (EnumProcessModules(Process.GetCurrentProcess().Handle, pModules, uiSize, out lpcbNeeded) == 1)
			{
				// lpcbNeeded is a byte count, so dividing by the pointer size gives the handle
				// count, for example 1024 bytes with 8-byte pointers gives 128 modules.
				processModuleCount = (uint)lpcbNeeded / (uint)Marshal.SizeOf(typeof(IntPtr));
			
				for (int i = 0; i < processModuleCount; i++)
				{
					StringBuilder strPath = new StringBuilder(1024);
					GetModuleFileNameEx(Process.GetCurrentProcess().Handle, (IntPtr)ProcessHandles[i], strPath, (uint)(strPath.Capacity));

					string strDLLPath = strPath.ToString();

					// The first module whose path contains the DLL name decides m_VerifyFlag; if
					// none matches, the flag is left unchanged.
					if (strDLLPath.Contains("XPayClientNet.dll"))
					{
						m_VerifyFlag = AuthenticodeTools.IsTrusted(strDLLPath);
						break;
					}
				}
			}

			gch.Free();

		}


		/// <summary>
		/// Levels other than DEBUG and INFO always return false, and a name passes only if it is in
		/// its level's list, for example LGD_TID is accepted at DEBUG but not at INFO.
		/// </summary>
		public bool IsAcceptLog(string ParamName, CLog.LogLevel LogLevel)
		{
			if (CLog.LogLevel.DEBUG == LogLevel)
			{
				if (Array.IndexOf(DEBUG_ARRAY, ParamName) != -1)
				{
					return true;
				}
			}
			else if (CLog.LogLevel.INFO == LogLevel)
			{
				if (Array.IndexOf(INFO_ARRAY, ParamName) != -1)
				{
					return true;
				}
			}

			return false;
		}

		public string GetTimeStamp()
		{
			// Local time formatted as 14 digits from year down to seconds.
			return DateTime.Now.ToString("yyyyMMddHHmmss");
		}

		public string GetHashData(string MID, string OID, string Amount, string TimeStamp)
		{
			string _MertKey = "";
			string _Data = "";
	
			// The merchant key is the config value stored under the MID itself, the same lookup
			// all three hash methods use.
			_MertKey = Config.value(MID);

			// Fields are joined with no separators in this fixed order, then ASCII-encoded and
			// hashed with MD5; the 16-byte digest becomes 32 lowercase hex characters.
			_Data = MID + OID + Amount + TimeStamp + _MertKey;

			StringBuilder returnString = new StringBuilder();
			Byte[] baSource = Encoding.ASCII.GetBytes(_Data);
			Byte[] baHash = new MD5CryptoServiceProvider().ComputeHash(baSource);
			for (int i = 0; i < baHash.Length; i++)
			{
				returnString.Append(baHash[i].ToString("x2"));
			}
			return returnString.ToString();
		}

		public string GetHashDataOpenpay(string VenderNo, string MID, string OpenpayMerUID, string OpenpayToken, string TimeStamp)
		{
			string _MertKey = "";

			_MertKey = Config.value(MID);

			string data = "";

			data = MID + VenderNo + OpenpayMerUID;

			// The token is appended only when it is not the empty string; a null token also passes
			// the check and adds nothing to the concatenation.
			if (OpenpayToken != "")
			{
				data = data + OpenpayToken;
			}

			data = data + TimeStamp + _MertKey;

			// SHA-512 gives 64 bytes, written as 128 lowercase hex characters.
			SHA512 sha512Hash = new SHA512Managed();

			byte[] sourceBytes = Encoding.ASCII.GetBytes(data);

			byte[] hashBytes = sha512Hash.ComputeHash(sourceBytes);

			StringBuilder sOutput = new StringBuilder();

			foreach(byte b in hashBytes)
			{
                sOutput.AppendFormat("{0:x2}", b);
			}

			return sOutput.ToString();
		}

		public string GetHashDataCas(string MID, string OID, string Amount, string RespCode, string TimeStamp)
		{
			string _MertKey = "";
			string _Data = "";
	
			_MertKey = Config.value(MID);

			// Same MD5 scheme as GetHashData, with RespCode inserted between Amount and TimeStamp.
			_Data = MID + OID + Amount + RespCode + TimeStamp + _MertKey;

			StringBuilder returnString = new StringBuilder();
			Byte[] baSource = Encoding.ASCII.GetBytes(_Data);
			Byte[] baHash = new MD5CryptoServiceProvider().ComputeHash(baSource);
			for (int i = 0; i < baHash.Length; i++)
			{
				returnString.Append(baHash[i].ToString("x2"));
			}
			return returnString.ToString();
		}


		}


		/// <summary>
		/// Result codes group by first digit: 1xxxx for configuration and setup, 2xxxx for
		/// transport and 4xxxx for JSON decoding, while TX builds 3xxxx codes from HTTP status.
		/// </summary>
		internal class XPayClientDefine
		{
			public enum LogLevel
			{
				FATAL,
				ERROR,
				WARN,
				INFO,
				DEBUG
			};

			public const int LGD_ERR_NO_HOME_DIR            = 10001;
			public const int LGD_ERR_NO_MALL_CONFIG         = 10002;
			public const int LGD_ERR_NO_LGDACOM_CONFIG      = 10003;
			public const int LGD_ERR_NO_MID                 = 10004;
			public const int LGD_ERR_OUT_OF_MEMORY          = 10005;

			public const int LGD_ERR_HTTP_URL               = 20001;
			public const int LGD_ERR_RESOLVE_HOST           = 20002;
			public const int LGD_ERR_RESOLVE_PROXY          = 20003;
			public const int LGD_ERR_CONNECT                = 20004;
			public const int LGD_ERR_WRITE                  = 20005;
			public const int LGD_ERR_READ                   = 20006;
			public const int LGD_ERR_SEND                   = 20007;
			public const int LGD_ERR_RECV                   = 20008;
			public const int LGD_ERR_TIMEDOUT               = 20009;
			public const int LGD_ERR_SSL                    = 20101;

			public const int LGD_ERR_HTTP                   = 20201;

			public const int LGD_ERR_JSON_DECODE            = 40001;

			public static string AGENT_NAME = "XPayClient (4.0.0.0/.NET)";
		}
}
