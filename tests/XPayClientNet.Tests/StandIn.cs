/*
 * An xUnit collection fixture, built once for the "gateway" collection. It picks a free port,
 * creates a TestHome directory with a served.conf file, and starts python3 stubs/xpay_gateway.py
 * with that port, mall.conf and the directory. It waits until the port accepts connections. Each
 * line the script prints is collected in a shared list, which Line polls. Dispose kills the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[CollectionDefinition("gateway")]
public class GatewayCollection : ICollectionFixture<StandIn>
{
}

/// <summary>
/// Runs stubs/xpay_gateway.py on a free port for the tests of the "gateway" collection, and keeps
/// the line it prints for each request.
/// </summary>
public class StandIn : IDisposable
{
	/// <summary>
	/// Static so TestHome.Make can read it when writing the URLs.
	/// </summary>
	public static int Port;

	/// <summary>
	/// Written by the output callback thread and read by Line, both under a lock on the list.
	/// </summary>
	private static List<string> s_lines = new List<string>();
	private Process m_process;

	public StandIn()
	{
		Port = FreePort();
		string files = TestHome.Make();
		File.WriteAllText(Path.Combine(files, "served.conf"), "patched=1\n");

		string root = AppDomain.CurrentDomain.BaseDirectory;
		// Walks up from the test binaries' folder until it finds the stubs directory.
		while (!File.Exists(Path.Combine(root, "stubs", "xpay_gateway.py")))
		{
			root = Path.GetDirectoryName(root.TrimEnd('/'));
		}
		ProcessStartInfo info = new ProcessStartInfo("python3", String.Format("\"{0}\" --port {1} --conf \"{2}\" --files \"{3}\"",
			Path.Combine(root, "stubs", "xpay_gateway.py"), Port, Path.Combine(files, "conf", "mall.conf"), files));
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.RedirectStandardError = true;
		m_process = Process.Start(info);
		// Only stdout lines are kept. stderr is read but discarded.
		m_process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (s_lines) s_lines.Add(e.Data); };
		m_process.BeginOutputReadLine();
		m_process.BeginErrorReadLine();

		// Up to 600 attempts 100 ms apart, about 60 seconds. The first successful connection
		// returns.
		for (int i = 0; i < 600; i++)
		{
			try
			{
				using (TcpClient client = new TcpClient("127.0.0.1", Port))
				{
					return;
				}
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
		throw new Exception("the stand-in gateway did not start");
	}

	/// <summary>
	/// The stand-in's line for the first request whose line holds every part, or null.
	/// </summary>
	public static string Line(params string[] parts)
	{
		// Polls up to 50 times 100 ms apart, about 5 seconds, because lines arrive asynchronously
		// from the process.
		for (int wait = 0; wait < 50; wait++)
		{
			lock (s_lines)
			{
				foreach (string line in s_lines)
				{
					if (Array.TrueForAll(parts, part => line.Contains(part)))
					{
						return line;
					}
				}
			}
			Thread.Sleep(100);
		}
		return null;
	}

	public static int FreePort()
	{
		// Binding port 0 makes the OS pick a port, which is freed again by Stop.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		m_process.Kill();
	}
}
