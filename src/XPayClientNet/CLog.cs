using System;
using System.IO;
using System.Text;

namespace XPayClientNet
{
    /// <summary>
    /// 거래 로그를 log_dir 의 일자별 파일에 기록한다
    /// </summary>
    public class CLog
    {
        /// <summary>
        /// 로그 레벨, XPayClientDefine.LogLevel 과 같은 순서
        /// </summary>
        public enum LogLevel
        {
            FATAL,
            ERROR,
            WARN,
            INFO,
            DEBUG
        };

        /// <summary>
        /// Shared by every CLog, so transactions run side by side write one line at a time.
        /// </summary>
        private static Object lockThis = new Object();

        private XPayClient m_client;
        private string m_log_dir;

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="client"> log_level 과 output_UTF8 을 읽을 XPayClient </param>
        /// <param name="log_dir"> 로그 디렉토리 </param>
        public CLog(XPayClient client, string log_dir)
        {
            m_client = client;
            m_log_dir = log_dir;
        }

        /// <summary>
        /// level 이 log_level 이하일 때 한 줄을 기록한다
        /// </summary>
        /// <param name="txid"> 거래 ID, 클라이언트 자체 로그는 "" </param>
        /// <param name="msg"> 메시지 </param>
        /// <param name="level"> 로그 레벨 </param>
        public void Log(string txid, string msg, LogLevel level)
        {
            if ((int)level > m_client.Config.valueInt("log_level"))
            {
                return;
            }

            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] [" + txid + "] " + msg + Environment.NewLine;

            try
            {
                Encoding encoding = m_client.Config.valueInt("output_UTF8") == 1 ? new UTF8Encoding(false) : Encoding.GetEncoding("euc-kr");

                lock (lockThis)
                {
                    Directory.CreateDirectory(m_log_dir);
                    File.AppendAllText(Path.Combine(m_log_dir, now.ToString("yyyyMMdd") + ".log"), line, encoding);
                }
            }
            catch (Exception)
            {
                // A line that cannot be written is dropped, so logging never fails a transaction.
            }
        }
    }
}
