using System;
using System.IO;
using System.Text;
using Xunit;
using XPayClientNet;

// CTX's verify settings are static and shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes a home_dir in a temporary folder. Settings given first win over the defaults below,
/// since CConfig.value returns the first match.
/// </summary>
static class TestHome
{
	public const string MID = "tmid";
	public const string Key = "test-key";

	public static string Make(params string[] settings)
	{
		string home = Path.Combine(Path.GetTempPath(), "xpay-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(home, "conf"));
		int port = StandIn.Port;
		File.WriteAllLines(Path.Combine(home, "conf", "ralvibex.conf"), settings, Encoding.GetEncoding("euc-kr"));
		File.AppendAllLines(Path.Combine(home, "conf", "ralvibex.conf"), new string[] {
			"server_id=01", "log_dir=" + Path.Combine(home, "log"),
			"url=https://localhost:" + port + "/live", "test_url=https://localhost:" + port + "/test",
			"aux_url=https://localhost:" + port + "/aux" }, Encoding.GetEncoding("euc-kr"));
		File.WriteAllText(Path.Combine(home, "conf", "mall.conf"), MID + "=" + Key + "\n", Encoding.GetEncoding("euc-kr"));
		return home;
	}

	/// <summary>
	/// Init in test mode and Init_TX for MID, both asserted to succeed.
	/// </summary>
	public static XPayClient Client(params string[] settings)
	{
		XPayClient client = new XPayClient();
		Assert.True(client.Init(Make(settings), "test"));
		Assert.True(client.Init_TX(MID));
		return client;
	}

	public static string TodaysLog(XPayClient client, string encoding = "euc-kr")
	{
		string path = Path.Combine(client.Config.value("log_dir"), DateTime.Now.ToString("yyyyMMdd") + ".log");
		return File.Exists(path) ? File.ReadAllText(path, Encoding.GetEncoding(encoding)) : "";
	}
}
