/******************************************************************************

requests.cs - the start and each request of a Component, run through an Example
started with Component.main<Example> on its own thread and commanded over its
interface

****************************************************************************/

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Qualevex.BTIF;
using Qualevex.Component;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// An Example from a .cfg written to a folder of its own, and the supervisor's end of its interface.
sealed class Running : IDisposable
{
	/// <summary>
	/// Each Running has its own temporary folder holding c.cfg and c.log.
	/// </summary>
	public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
	private readonly ComponentIF _if;
	private readonly Thread _main;

	public Running(int port, string cfg)
	{
		// The .cfg is written before the thread starts, because the component loads it when it is
		// built.
		File.WriteAllText(Cfg, cfg);
		string name = "localhost:" + port;
		// These are the same three arguments Example's Main passes: interface name, log path and
		// cfg path.
		_main = new Thread(() => Component.main<Example>(new List<string> { name, Path.Combine(Dir, "c.log"), Cfg }));
		_main.Start();
		_if = new ComponentIF(name);
		_if.initialize();
		// Polls get_state until the server answers, trying at most 51 times 100 ms apart. A
		// SocketException, such as a timed-out reply, is retried; on the last try the filter is
		// false and the exception escapes.
		for (int i = 0; ; i++)
		{
			try
			{
				Ask("get_state");
				return;
			}
			catch (SocketException) when (i < 50)
			{
				Thread.Sleep(100);
			}
		}
	}

	public string Cfg => Path.Combine(Dir, "c.cfg");

	public string Log
	{
		get
		{
			// ReadWrite sharing lets the test read the log while the component may be appending to
			// it.
			using (StreamReader r = new StreamReader(new FileStream(Path.Combine(Dir, "c.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return r.ReadToEnd();
		}
	}

	public string[] Ask(string method, params string[] args) => _if.request(method, args);

	public bool Ended() => _main.Join(5000);

	public void Dispose()
	{
		// Join(0) checks, without waiting, whether main has already returned, for example after a
		// test's own kill; kill is sent only if it has not.
		if (!_main.Join(0))
			Ask("kill");
		Assert.True(Ended());
	}

	/// <summary>
	/// The component listens on port, the supervisor is port+1 and the log server port+2. Each test
	/// uses its own block of ten ports.
	/// </summary>
	public static string CfgText(int port, string freq = "20") =>
		$"# written by a test\nSUPERVISORIF = localhost:{port + 1}\nLOGSERVERIF = localhost:{port + 2}\nFREQ = {freq}\n";
}

public class Requests
{
	[Fact]
	public void start_builds_from_three_arguments_and_answers()
	{
		// A reply holds the return value, then each out value.
		using (Running c = new Running(47110, Running.CfgText(47110)))
			Assert.Equal(new[] { "0", "localhost:47110" }, c.Ask("get_name"));
		// With one argument instead of three, main is expected to return without throwing.
		Component.main<Example>(new List<string> { "localhost:47111" });
	}

	[Fact]
	public void load_config_requires_names_and_a_freq_in_range()
	{
		using (Running c = new Running(47120, Running.CfgText(47120)))
		{
			// An empty path reloads c.Cfg, so rewriting that file changes the next result.
			Assert.Equal(new[] { "0", "0" }, c.Ask("load_config", ""));
			File.WriteAllText(c.Cfg, "SUPERVISORIF = localhost:47121\nFREQ = 5\n");
			Assert.Equal(new[] { "0", "-1" }, c.Ask("load_config", ""));
			Assert.Contains("LOGSERVERIF not specified", c.Log);
			string fast = Path.Combine(c.Dir, "fast.cfg");
			File.WriteAllText(fast, Running.CfgText(47120, "1001"));
			Assert.Equal(new[] { "0", "-1" }, c.Ask("load_config", fast));
			Assert.Contains("input out of range", c.Log);
		}
	}

	[Fact]
	public void save_config_writes_freq_and_debug_mode_or_reports_failure()
	{
		using (Running c = new Running(47130, Running.CfgText(47130, "4")))
		{
			string copy = Path.Combine(c.Dir, "copy.cfg");
			Assert.Equal(new[] { "0", "0" }, c.Ask("save_config", copy));
			Assert.Equal(new[] { "0", "0" }, c.Ask("load_config", copy));
			Assert.Equal(new[] { "0", "0" }, c.Ask("save_config", ""));
			// save_config with an empty path wrote to copy.cfg, the file last loaded.
			Assert.EndsWith("FREQ = 4\nDEBUG_MODE = 0\n", File.ReadAllText(copy));
			Assert.Equal(new[] { "-1", "-1" }, c.Ask("save_config", Path.Combine(c.Dir, "no", "such.cfg")));
		}
	}

	[Fact]
	public void state_machine_follows_reset_run_stop_and_kill()
	{
		using (Running c = new Running(47140, Running.CfgText(47140)))
		{
			c.Ask("run");
			// States are COMPONENT_STATE ordinals: 0 not initialized, 1 ready, 2 active, 3
			// crashed. Because run came before reset, the state stays 0.
			Assert.Equal("0", c.Ask("get_state")[1]);
			c.Ask("reset");
			Assert.Equal("1", c.Ask("get_state")[1]);
			c.Ask("run");
			Assert.Equal("2", c.Ask("get_state")[1]);
			Thread.Sleep(500);
			c.Ask("reset");
			c.Ask("stop");
			Assert.Equal("1", c.Ask("get_state")[1]);
			// The range 4 to 14 leaves slack for timing around the number of passes expected in
			// half a second at FREQ 20.
			Assert.InRange(c.Log.Split("task_loop pass").Length - 1, 4, 14);
			Assert.Contains("can't start component, illegal state", c.Log);
			Assert.Contains("illegal state, cannot perform reset", c.Log);

			// A SUPERVISORIF without a port is expected to make the next reset end in state 3.
			File.WriteAllText(c.Cfg, "SUPERVISORIF = localhost\nLOGSERVERIF = localhost:47142\nFREQ = 20\n");
			c.Ask("load_config", "");
			c.Ask("reset");
			Assert.Equal("3", c.Ask("get_state")[1]);
			c.Ask("kill");
			Assert.True(c.Ended());
		}
	}

	[Fact]
	public void log_msg_reaches_the_local_log_and_after_reset_the_log_server()
	{
		// The test binds the log server's port itself before the component starts.
		using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47152)))
		using (Running c = new Running(47150, Running.CfgText(47150)))
		{
			server.Client.ReceiveTimeout = 5000;
			IPEndPoint from = null;
			// Before reset, log lines go only to the local log. A message at level 1 is expected
			// to appear nowhere.
			c.Ask("log_msg", "before reset", "0");
			c.Ask("reset");
			c.Ask("log_msg", "hidden", "1");
			c.Ask("log_msg", "hello", "0");
			// The first datagram is expected to be reset's "initialize() completed"; hello follows
			// with its "<name>:" prefix.
			Assert.EndsWith("initialize() completed", Encoding.UTF8.GetString(server.Receive(ref from)));
			string hello = Encoding.UTF8.GetString(server.Receive(ref from));
			Assert.EndsWith("<localhost:47150>:hello", hello);
			Assert.Contains(hello + "\n", c.Log);
			Assert.Contains("before reset", c.Log);
			Assert.DoesNotContain("hidden", c.Log);
		}
	}

	[Fact]
	public void queries_answer_and_bad_requests_get_an_error()
	{
		using (Running c = new Running(47160, Running.CfgText(47160)))
		{
			Assert.Equal(new[] { "0", "0" }, c.Ask("get_state"));
			Assert.Equal(new[] { "0", c.Dir }, c.Ask("get_cfg_dir"));
			// FileVersion can be null; the expected answer is then an empty string.
			string version = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion ?? "";
			Assert.Equal(new[] { "0", version }, c.Ask("get_component_version"));
			// An unknown name and an argument that does not convert both give one ERROR line, and
			// later requests are still answered.
			Assert.StartsWith("ERROR", c.Ask("no_such_method")[0]);
			Assert.StartsWith("ERROR", c.Ask("log_msg", "x", "not a number")[0]);
			Assert.Equal(new[] { "0", "localhost:47160" }, c.Ask("get_name"));
		}
	}
}
