/*
 * Unit tests for CConfig covering line parsing, loading ralvibex.conf before mall.conf, the code
 * that names a missing file, and valueInt's fallbacks to defaults.
 */
using System.IO;
using Xunit;
using XPayClientNet;

public class ConfigTests
{
	[Fact]
	public void ParseConfigSplitsAtTheFirstEqualsAndSkipsComments()
	{
		CConfig config = new CConfig();
		// parse_config returns true for every line, including comments, blank lines and lines it
		// ignores.
		foreach (string line in new string[] { ";skipped=1", " ;kept=2", "", "no_equals", "=no_name", " a = b=c ", "a=second", "Case=1" })
		{
			Assert.True(config.parse_config(line));
		}

		// A ';' only marks a comment in the first column. A leading space makes ";kept" an
		// ordinary name. Names and values are trimmed and split at the first '='. "a=second" loses
		// to the earlier "a", and names are case sensitive.
		Assert.Equal("", config.value(";skipped"));
		Assert.Equal("2", config.value(";kept"));
		Assert.Equal("b=c", config.value("a"));
		Assert.Equal("", config.value("case"));
		Assert.Equal("", config.value("no_equals"));
	}

	[Fact]
	public void LoadReadsRalvibexConfThenMallConf()
	{
		string home = TestHome.Make("shared=ralvibex");
		File.AppendAllText(Path.Combine(home, "conf", "mall.conf"), "shared=mall\nmall_only=1\n");
		CConfig config = new CConfig();

		Assert.Equal(0, config.load(home));
		// "shared" comes from ralvibex.conf because that file is read first and value returns the
		// first match.
		Assert.Equal("ralvibex", config.value("shared"));
		Assert.Equal("1", config.value("mall_only"));
		Assert.Equal(TestHome.Key, config.value(TestHome.MID));
	}

	[Fact]
	public void LoadReportsTheMissingFile()
	{
		string home = TestHome.Make("server_id=07");
		File.Delete(Path.Combine(home, "conf", "mall.conf"));
		CConfig config = new CConfig();
		// A missing mall.conf still leaves the settings already read from ralvibex.conf.
		Assert.Equal(10002, config.load(home));
		Assert.Equal("07", config.value("server_id"));

		File.Delete(Path.Combine(home, "conf", "ralvibex.conf"));
		Assert.Equal(10003, new CConfig().load(home));
	}

	[Fact]
	public void ValueIntFallsBackToEachDefault()
	{
		CConfig config = new CConfig();
		config.parse_config("timeout=0");
		config.parse_config("log_level=5");
		config.parse_config("verify_host=0");
		config.parse_config("output_UTF8=x");
		config.parse_config("other=x");
		config.parse_config("number=42");

		// Out-of-range values fall back to defaults: timeout 0 becomes 20 and log_level 5 becomes
		// 1. Absent verify_cert, report_error and auto_rollback give 1, a bad output_UTF8 gives 0,
		// and a non-numeric value of any other name gives -1.
		Assert.Equal(20, config.valueInt("timeout"));
		Assert.Equal(1, config.valueInt("log_level"));
		Assert.Equal(0, config.valueInt("verify_host"));
		Assert.Equal(1, config.valueInt("verify_cert"));
		Assert.Equal(1, config.valueInt("report_error"));
		Assert.Equal(1, config.valueInt("auto_rollback"));
		Assert.Equal(0, config.valueInt("output_UTF8"));
		Assert.Equal(-1, config.valueInt("other"));
		Assert.Equal(42, config.valueInt("number"));
	}
}
