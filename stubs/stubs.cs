/******************************************************************************

stubs.cs - a stand-in for the supervisor and the log server, the two programs
that command a component and collect its log lines; not part of the library.

  supervisor <component interface> <request> [arguments...]
      sends one request through ComponentIF and prints the reply, a line each
  logserver <interface>
      prints each log line received on that endpoint, until it is ended

****************************************************************************/

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Qualevex.BTIF;

public static class Stubs
{
	public static void Main(string[] args)
	{
		ComponentIF cif = new ComponentIF(args[1]);
		cif.initialize();
		if (args[0] == "supervisor")
		{
			foreach (string line in cif.request(args[2], args.Skip(3).ToArray()))
				Console.WriteLine(line);
			return;
		}
		using (UdpClient udp = new UdpClient(cif.Endpoint))
		{
			while (true)
			{
				IPEndPoint from = null;
				Console.WriteLine(Encoding.UTF8.GetString(udp.Receive(ref from)));
			}
		}
	}
}
