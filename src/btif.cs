/******************************************************************************

btif.cs - the interface of a Component: its enums, the client ends that talk to
a named interface and the server end that answers the supervisor

An interface's name is "host:port", the UDP endpoint on which its server listens.
A request is a method name and its in-arguments, one to a line; its reply is the
return value, then the out values, one to a line, or a line starting with ERROR.

****************************************************************************/

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace Qualevex.BTIF
{
	public interface IComponent_ENUMS
	{
		// A DEBUG_MODE above 0 is cast to a higher level.
		enum LOG_LEVEL { NONE = 0 }

		enum COMPONENT_STATE { CTSM_NOT_INITIALIZED, CTSM_READY, CTSM_ACTIVE, CTSM_CRASHED }
	}

	/// <summary>
	/// The client end of a named interface.
	/// </summary>
	public class ComponentIF
	{
		public string IFName { get; private set; }
		public int MaxWaitMillis { get; set; } = 1000;	// how long a request waits for its reply
		public IPEndPoint Endpoint { get; private set; }

		public ComponentIF(string ifname)
		{
			IFName = ifname;
		}

		// Resolves the name to an IPv4 endpoint; throws when it does not resolve.
		public void initialize()
		{
			int colon = IFName.LastIndexOf(':');
			IPAddress host = Dns.GetHostAddresses(IFName.Substring(0, colon)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
			Endpoint = new IPEndPoint(host, int.Parse(IFName.Substring(colon + 1), CultureInfo.InvariantCulture));
		}

		// Sends a request and returns the lines of its reply; throws when none comes within MaxWaitMillis.
		public string[] request(string method, params string[] args)
		{
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = MaxWaitMillis;
				udp.Connect(Endpoint);
				byte[] b = Encoding.UTF8.GetBytes(string.Join("\n", args.Prepend(method)));
				udp.Send(b, b.Length);
				IPEndPoint from = null;
				return Encoding.UTF8.GetString(udp.Receive(ref from)).Split('\n');
			}
		}
	}

	public class SupervisorIF : ComponentIF
	{
		public SupervisorIF(string name) : base(name)
		{
		}
	}

	public class LogServerIF : ComponentIF
	{
		public LogServerIF(string name) : base(name)
		{
		}

		// One datagram a message, with no reply awaited.
		public void add_log_msg(string text)
		{
			using (UdpClient udp = new UdpClient())
			{
				byte[] b = Encoding.UTF8.GetBytes(text);
				udp.Send(b, b.Length, Endpoint);
			}
		}
	}

	/// <summary>
	/// The server end of a component's interface: each request calls the component's public int
	/// method of that name.
	/// </summary>
	public class ComponentIFS
	{
		private string _ifname;
		private object _component;
		private UdpClient _udp = null;

		public ComponentIFS(string ifname, object component)
		{
			_ifname = ifname;
			_component = component;
		}

		public void initialize()
		{
			ComponentIF cif = new ComponentIF(_ifname);
			cif.initialize();
			_udp = new UdpClient(cif.Endpoint);
		}

		// Answers every request waiting on entry, on the calling thread, so that a request sent
		// after a reply waits for the next pass of the main loop (a reset is done by then).
		public void service_interface()
		{
			List<(byte[], IPEndPoint)> waiting = new List<(byte[], IPEndPoint)>();
			while (_udp.Available > 0)
			{
				IPEndPoint from = null;
				waiting.Add((_udp.Receive(ref from), from));
			}
			foreach ((byte[] data, IPEndPoint from) in waiting)
			{
				string[] req = Encoding.UTF8.GetString(data).Split('\n');
				string reply;
				try
				{
					reply = call(req);
				}
				catch (Exception e)
				{
					reply = "ERROR " + (e.InnerException ?? e).Message;
				}
				byte[] b = Encoding.UTF8.GetBytes(reply);
				_udp.Send(b, b.Length, from);
			}
		}

		private string call(string[] req)
		{
			MethodInfo m = _component.GetType().GetMethods().FirstOrDefault(x => x.Name == req[0] && x.ReturnType == typeof(int)
				&& x.GetParameters().Count(p => !p.IsOut) == req.Length - 1) ?? throw new MissingMethodException("no method " + req[0]);
			ParameterInfo[] ps = m.GetParameters();
			object[] args = new object[ps.Length];
			int k = 1;
			foreach (ParameterInfo p in ps.Where(p => !p.IsOut))
				args[p.Position] = Convert.ChangeType(req[k++], p.ParameterType, CultureInfo.InvariantCulture);
			object rv = m.Invoke(_component, args);
			return string.Join("\n", ps.Where(p => p.IsOut).Select(p => args[p.Position]).Prepend(rv)
				.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)));
		}
	}
}
