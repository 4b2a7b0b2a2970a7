/******************************************************************************

example.cs - a Component that logs each pass of its task loop

Run as: example <interface host:port> <log file> <cfg file>

****************************************************************************/

using System.Collections.Generic;

using Qualevex.BTIF;

namespace Qualevex.Component
{
	public class Example : Component
	{
		private int _passes = 0;

		public Example()
		{
		}

		public Example(string name, string logPath, string cfgPath) : base(name, logPath, cfgPath)
		{
			int success;
			// The out value is not read here.
			load_config(cfgPath, out success);
			init_iserver(new ComponentIFS(name, this));
		}

		protected override void task_loop()
		{
			// Pre-increment, so the first pass logs 1; the tests count lines by the text
			// "task_loop pass".
			log_msg("task_loop pass " + (++_passes));
		}

		public static void Main(string[] args)
		{
			Component.main<Example>(new List<string>(args));
		}
	}
}
