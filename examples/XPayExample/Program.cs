/*
 * Runs one payment transaction from the command line. The arguments are a home directory, a test
 * or live mode, a MID, and NAME=VALUE fields. Init and Init_TX must both succeed before any field
 * is set. The program then calls TX and prints its result and every reply row. It exits with 2 for
 * too few arguments, 1 for a failure and 0 for success.
 */
using System;
using XPayClientNet;

/// <summary>
/// XPayExample &lt;home_dir&gt; &lt;test|live&gt; &lt;MID&gt; NAME=VALUE...: runs one transaction and prints its reply.
/// </summary>
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 3)
		{
			Console.WriteLine("usage: XPayExample <home_dir> <test|live> <MID> NAME=VALUE...");
			return 2;
		}

		XPayClient xpay = new XPayClient();
		// The || short-circuits, so Init_TX runs only after Init succeeds. Either failure leaves
		// its reason in m_szResCode and m_szResMsg.
		if (!xpay.Init(args[0], args[1]) || !xpay.Init_TX(args[2]))
		{
			Console.WriteLine("init failed: " + xpay.m_szResCode + " " + xpay.m_szResMsg);
			return 1;
		}

		for (int i = 3; i < args.Length; i++)
		{
			int pos = args[i].IndexOf('=');
			// The argument is split at its first '=', so "A=b=c" sets A to "b=c".
			xpay.Set(args[i].Substring(0, pos), args[i].Substring(pos + 1));
		}

		bool ok = xpay.TX();
		Console.WriteLine("TX() = " + ok);
		Console.WriteLine("m_szResCode = " + xpay.m_szResCode);
		Console.WriteLine("m_szResMsg = " + xpay.m_szResMsg);

		for (int i = 0; i < xpay.ResponseCount(); i++)
		{
			for (int j = 0; j < xpay.ResponseNameCount(); j++)
			{
				string name = xpay.ResponseName(j);
				Console.WriteLine("[" + i + "] " + name + " = " + xpay.Response(name, i));
			}
		}
		return ok ? 0 : 1;
	}
}
