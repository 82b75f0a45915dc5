/*
 * Unit tests for XPayClient that need no gateway. They cover Init on a TestHome directory,
 * choosing the URL by mode, result codes for missing conf files and unknown MIDs, fixed hash
 * outputs, which fields each log level may record, and log file contents and encoding.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using XPayClientNet;

public class ClientTests
{
	[Fact]
	public void InitReadsTheHomeAndUrlFollowsTheMode()
	{
		string home = TestHome.Make();
		XPayClient client = new XPayClient();

		// TestHome writes a test_url ending in "/test" and a url ending in "/live", so the suffix
		// shows which one the mode selected.
		Assert.True(client.Init(home, "test"));
		Assert.Equal(client.Config.value("test_url"), client.URL());
		Assert.EndsWith("/test", client.URL());

		Assert.True(client.Init(home, "live"));
		Assert.EndsWith("/live", client.URL());
	}

	[Fact]
	public void InitFailsWithTheCodeOfTheMissingFile()
	{
		string home = TestHome.Make();
		File.Delete(Path.Combine(home, "conf", "mall.conf"));
		XPayClient client = new XPayClient();

		Assert.False(client.Init(home, "test"));
		Assert.Equal("10002", client.m_szResCode);
		Assert.Contains("mall.conf] does not exist", client.m_szResMsg);

		// With both files gone the code becomes 10003, because ralvibex.conf is checked before
		// mall.conf.
		File.Delete(Path.Combine(home, "conf", "ralvibex.conf"));
		Assert.False(client.Init(home, "test"));
		Assert.Equal("10003", client.m_szResCode);
		Assert.Contains("does not exist", client.m_szResMsg);
	}

	[Fact]
	public void InitTxRefusesAMidWithNoKey()
	{
		XPayClient client = new XPayClient();
		client.Init(TestHome.Make(), "test");

		Assert.False(client.Init_TX("nobody"));
		Assert.Equal("10004", client.m_szResCode);
		Assert.Equal("Key for MID [nobody] does not exist in mall.conf", client.m_szResMsg);
	}

	[Fact]
	public void HashesCoverTheFieldsAndTheMidsKey()
	{
		XPayClient client = new XPayClient();
		client.Init(TestHome.Make(), "test");

		// The expected digests are fixed for TestHome's MID and Key. Changing either one, or the
		// argument order, changes every expected value.
		Assert.Equal("76de3446c76f852512794a88f9b6597b", client.GetHashData(TestHome.MID, "OID1", "1000", "20261213120000"));
		Assert.Equal("62dd9068e606e21aef34461ac2650056b217841cfd684ffb6f599f744d3b3f99d15d2caf366168abd96a064d23b7aad98ccd25f295affdb2059c90f400ea2bd1",
			client.GetHashDataOpenpay("V01", TestHome.MID, "UID9", "TOK", "20261213120000"));
		Assert.Equal("f687fb1b3d5a6fb2e450b3867586573a", client.GetHashDataCas(TestHome.MID, "OID1", "1000", "0000", "20261213120000"));
		Assert.Matches("^[0-9]{14}$", client.GetTimeStamp());
	}

	[Fact]
	public void IsAcceptLogListsFieldsByLevel()
	{
		XPayClient client = new XPayClient();

		// LGD_TID may be logged only at DEBUG, and LGD_OID from INFO up. LGD_CARDNUM may be logged
		// at no level, not even DEBUG.
		Assert.True(client.IsAcceptLog("LGD_TID", CLog.LogLevel.DEBUG));
		Assert.False(client.IsAcceptLog("LGD_TID", CLog.LogLevel.INFO));
		Assert.True(client.IsAcceptLog("LGD_OID", CLog.LogLevel.INFO));
		Assert.False(client.IsAcceptLog("LGD_OID", CLog.LogLevel.ERROR));
		Assert.False(client.IsAcceptLog("LGD_CARDNUM", CLog.LogLevel.DEBUG));
	}

	[Fact]
	public void LogWritesLinesUpToLogLevel()
	{
		XPayClient client = TestHome.Client("log_level=4", "auto_rollback=0");
		// The txid is the MID, "-", server_id 01, 14 timestamp digits and 40 hex digits.
		Assert.Matches(new Regex(@"\[WARN\] \[" + TestHome.MID + @"-01[0-9]{14}[0-9a-f]{40}\] auto rollback not set"), TestHome.TodaysLog(client));

		client = new XPayClient();
		client.Init(TestHome.Make(), "test");
		client.Init_TX("nobody");
		client.Log.Log("", "오류", CLog.LogLevel.ERROR);
		string log = TestHome.TodaysLog(client);
		Assert.Contains("[ERROR] [] 오류", log);
		// The failed Init_TX for "nobody" leaves no trace in the log at the default level.
		Assert.DoesNotContain("nobody", log);

		client = new XPayClient();
		client.Init(TestHome.Make("output_UTF8=1"), "test");
		client.Log.Log("", "오류", CLog.LogLevel.FATAL);
		// output_UTF8=1 switches the log file from euc-kr to UTF-8, so it must be read back as
		// UTF-8.
		Assert.Contains("[FATAL] [] 오류", TestHome.TodaysLog(client, "utf-8"));
	}
}
