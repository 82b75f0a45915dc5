namespace XPayClientNet
{
    /// <summary>
    /// 환경변수를 파싱한다
    /// </summary>
    public class CConfig
    {
        /// <summary>
        /// 환경변수의 갯수
        /// </summary>
        private int m_count;
        /// <summary>
        /// 환경변수의 이름
        /// </summary>
        private string[] m_names = new string[1024];
        /// <summary>
        /// 환경변수의 값
        /// </summary>
        private string[] m_values = new string[1024];

        /// <summary>
        /// 기본 생성자
        /// </summary>
        public CConfig()
        {
            m_count = 0;
            // These 512-slot arrays replace the 1024-slot ones from the field initializers, so
            // both files together hold at most 512 entries; the 513th entry throws
            // IndexOutOfRangeException.
            m_names = new string[512];
            m_values = new string[512];
        }

        /// <summary>
        /// 생성자, 환경변수 파일을 읽는다
        /// </summary>
        /// <param name="home_dir"> 홈디렉토리 </param>
        public CConfig(string home_dir)
        {
            m_count = 0;
            m_names = new string[512];
            m_values = new string[512];
            load(home_dir);
        }

        /// <summary>
        /// 환경변수 파일의 한라인을 파싱하여 환경변수에 저장한다
        /// </summary>
        public bool parse_config(string S)
        {
            // Empty lines and lines starting with ';' are skipped. Leading spaces count, so "
            // ;x=1" is still parsed.
            if (S.Length > 0 && S[0] != ';')
            {
                int pos = S.IndexOf('=');
                // A line with no '=' or starting with '=' is ignored. Only the first '=' splits,
                // so "a=b=c" stores name "a" and value "b=c".
                if (pos > 0)
                {
                    m_names[m_count] = S.Substring(0, pos).Trim();
                    m_values[m_count] = S.Substring(pos + 1, S.Length - pos - 1).Trim();
                    m_count++;
                }
            }
            return true;
        }


        /// <summary>
        /// 환경변수를 파일로 읽는다
        /// </summary>
        /// <param name="home_dir"> 홈디렉토리 </param>
        /// <returns> 에러코드 </returns>
        public int load(string home_dir)
        {
			string[] file;

            try
            {
                file = System.IO.File.ReadAllLines(home_dir + "\\conf\\ralvibex.conf", System.Text.Encoding.GetEncoding("euc-kr"));
            }
            catch (System.Exception)
            {
                // If ralvibex.conf cannot be read, nothing is loaded and mall.conf is never read.
                return XPayClientDefine.LGD_ERR_NO_LGDACOM_CONFIG;
            }

            for (int i = 0; i < file.Length; i++)
            {
                parse_config(file[i]);
            }

            try
            {
                // Entries are appended, never reset. Because value() returns the first match, a
                // name in ralvibex.conf wins over the same name in mall.conf.
                file = System.IO.File.ReadAllLines(home_dir + "\\conf\\mall.conf", System.Text.Encoding.GetEncoding("euc-kr"));
            }
            catch (System.Exception)
            {
                // On this failure the ralvibex.conf entries stay loaded.
                return XPayClientDefine.LGD_ERR_NO_MALL_CONFIG;
            }

            for (int i = 0; i < file.Length; i++)
            {
                parse_config(file[i]);
            }

            return 0;
        }

        /// <summary>
        /// 환경변수 값을 얻는다
        /// </summary>
        /// <param name="name"> 환경변수 이름 </param>
        /// <returns> 환경변수 값 </returns>
        public string value(string name)
        {
            for (int i = 0; i < m_count; i++)
            {
                // Matching is exact and case-sensitive. An absent name yields "".
                if (name == m_names[i])
                {
                    return m_values[i];
                }
            }
            return "";
        }

        /// <summary>
        /// 환경변수 값을 정수형으로 얻는다
        /// </summary>
        /// <param name="name"> 환경변수 이름 </param>
        /// <returns> 환경변수 값 </returns>
        public int valueInt(string name)
        {
            string s = value(name);
            int n = 0;

            try
            {
                n = System.Convert.ToInt32(s);
            }
            catch (System.FormatException)
            {
                // A missing or non-numeric value becomes -1, as does "" because it throws
                // FormatException. This is indistinguishable from a stored -1.
                n = -1;
            }
            catch (System.OverflowException)
            {
                n = -1;
            }
            catch
            {
                throw;
            }

            //default timeout : 20sec
            if (name == "timeout")
            {
                // Only positive values are accepted, so "timeout=0" or a missing timeout gives 20.
                if (n > 0)
                {
                    return n;
                }
                else
                {
                    return 20;
                }
            }

            //default log_level : 1
            if (name == "log_level")
            {
                if (n >= 0 && n <= 4)
                {
                    return n;
                }
                else
                {
                    return 1;
                }
            }

            //default verify_cert : 1(check)
            if (name == "verify_cert")
            {
                if (n >= 0 && n <= 1)
                {
                    return n;
                }
                else
                {
                    return 1;
                }
            }

            //default verify_host : 1(check)
            if (name == "verify_host")
            {
                if (n >= 0 && n <= 1)
                {
                    return n;
                }
                else
                {
                    return 1;
                }
            }

            //default report_error : 1(check)
            if (name == "report_error")
            {
                if (n >= 0 && n <= 1)
                {
                    return n;
                }
                else
                {
                    return 1;
                }
            }

            //default auto_rollback : 1(check)
            if (name == "auto_rollback")
            {
                if (n >= 0 && n <= 1)
                {
                    return n;
                }
                else
                {
                    return 1;
                }
            }

            // Unlike the other flags, this one falls back to 0.
            if (name == "output_UTF8")
            {
                if (n >= 0 && n <= 1)
                {
                    return n;
                }
                else
                {
                    return 0;
                }
            }

            // Any other name returns the parsed number or -1, with no default.
            return n;
        }
    }
}
