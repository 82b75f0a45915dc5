/*
 * Tests that send requests to the gateway script StandIn runs on localhost. Each client comes from
 * TestHome.Client, so its URLs point at that port. StandIn.Line confirms what the gateway
 * received. The result codes checked are 20001 for plain http, 20009 for a timeout, 20004 for a
 * dead proxy, 20101 for a certificate name mismatch, and 30000 plus the HTTP status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using XPayClientNet;

[Collection("gateway")]
public class GatewayTests
{
	[Fact]
	public void TxPostsSignedFieldsAndReadsTheReplyTable()
	{
		XPayClient client = TestHome.Client();
		client.Set("LGD_TXNAME", "PaymentByKey");
		client.Set("LGD_OID", "order 1");

		// The reply has one row whose five names keep the gateway's order. The OID comes back with
		// its space intact.
		Assert.True(client.TX());
		Assert.Equal("S001", client.m_szResCode);
		Assert.Equal(1, client.ResponseCount());
		Assert.Equal(5, client.ResponseNameCount());
		Assert.Equal("LGD_TXID", client.ResponseName(0));
		Assert.Equal("LGD_AUTHCODE", client.ResponseName(1));
		Assert.Equal(TestHome.MID, client.Response("LGD_MID", 0));
		Assert.Equal("order 1", client.Response("LGD_OID", 0));
		// The gateway saw a request on the /test path carrying the returned TXID.
		Assert.NotNull(StandIn.Line("/test ", client.Response("LGD_TXID", 0)));
	}

	[Fact]
	public void TxRefusesPlainHttp()
	{
		XPayClient client = TestHome.Client("test_url=http://localhost:" + StandIn.Port + "/test");

		Assert.False(client.TX());
		Assert.Equal("20001", client.m_szResCode);
	}

	[Fact]
	public void RollbackPostsTheLastTxId()
	{
		XPayClient client = TestHome.Client();
		client.Set("LGD_TXNAME", "PaymentByKey");
		client.TX();
		string txid = client.Response("LGD_TXID", 0);

		Assert.True(client.Rollback("customer asked"));
		// Rollback sends the TXID of the last TX as LGD_RB_TXID, together with the given reason.
		Assert.NotNull(StandIn.Line("\"LGD_TXNAME\": \"Rollback\"", "\"LGD_RB_TXID\": \"" + txid + "\"", "customer asked"));
	}

	[Fact]
	public void PatchWritesTheServedFileIntoConfOnly()
	{
		XPayClient client = TestHome.Client();
		// The conf directory is found as a sibling of log_dir, because TestHome puts log under the
		// home directory.
		string conf = Path.GetDirectoryName(Path.GetFullPath(client.Config.value("log_dir"))) + "/conf/";

		Assert.True(client.Patch("served.conf"));
		Assert.Equal("patched=1\n", File.ReadAllText(conf + "served.conf"));

		// A name containing ".." is refused, and nothing is written outside conf.
		Assert.False(client.Patch("../served.conf"));
		Assert.False(File.Exists(conf + "../served.conf"));
	}

	[Fact]
	public void TextReplyToTxIsRolledBack()
	{
		XPayClient client = TestHome.Client();
		client.Set("LGD_TXNAME", "Patch");
		client.Set("LGD_FILE", "served.conf");
		// The Patch transaction gets file text instead of JSON, so TX fails and posts a Rollback
		// with the reason "JSON decode fail".
		Assert.False(client.TX());

		Assert.NotNull(StandIn.Line("\"LGD_TXNAME\": \"Rollback\"", "JSON decode fail"));
	}

	[Fact]
	public void HttpErrorStatusIsReportedAndA5xxRolledBack()
	{
		XPayClient client = TestHome.Client();
		client.Set("LGD_TXNAME", "Patch");
		client.Set("LGD_FILE", "missing.conf");

		Assert.False(client.TX());
		Assert.Equal("30404", client.m_szResCode);
		// A 404 produces a Report to aux_url rather than a Rollback.
		Assert.NotNull(StandIn.Line("/aux ", "\"LGD_TXNAME\": \"Report\"", "\"LGD_STATUS\": \"HTTP response 404\""));

		client = TestHome.Client();
		// A TX with no fields draws a 500 from the gateway, which is rolled back with the reason
		// "HTTP 500".
		client.TX();
		Assert.Equal("30500", client.m_szResCode);
		Assert.NotNull(StandIn.Line("\"LGD_TXNAME\": \"Rollback\"", "\"LGD_RB_REASON\": \"HTTP 500\""));
	}

	[Fact]
	public void TimeoutGives20009()
	{
		// The listener is never accepted on and never answers, so the one-second timeout expires.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		XPayClient client = TestHome.Client("timeout=1", "test_url=https://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/test");

		Assert.False(client.TX());
		Assert.Equal("20009", client.m_szResCode);
		silent.Stop();
	}

	/// <summary>
	/// A proxy that isn't there. WebProxy itself is never used for localhost.
	/// </summary>
	class DeadProxy : IWebProxy
	{
		public ICredentials Credentials { get; set; }
		/// <summary>
		/// Each call returns a loopback port that has no listener, so every connection through the
		/// proxy is refused.
		/// </summary>
		public Uri GetProxy(Uri destination) { return new Uri("http://127.0.0.1:" + StandIn.FreePort()); }
		public bool IsBypassed(Uri host) { return false; }
	}

	[Fact]
	public void ProxyIsUsedForTheNextTx()
	{
		XPayClient client = new XPayClient();
		client.Init(TestHome.Make(), "test");
		// The proxy is set before Init_TX, which is enough for the next TX to use it.
		client.SetProxy(new DeadProxy());
		client.Init_TX(TestHome.MID);

		Assert.False(client.TX());
		Assert.Equal("20004", client.m_szResCode);
	}

	[Fact]
	public void VerifyHostChecksTheCertificateName()
	{
		string url = "test_url=https://127.0.0.1:" + StandIn.Port + "/test";
		XPayClient client = TestHome.Client(url);
		Assert.False(client.TX());
		Assert.Equal("20101", client.m_szResCode);

		client = TestHome.Client(url, "verify_host=0");
		client.Set("LGD_TXNAME", "PaymentByKey");
		Assert.True(client.TX());
		Assert.Equal("S001", client.m_szResCode);
	}
}
