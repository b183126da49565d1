// SQL Server stand-in: its command line.
//   SqlServer.exe --address 127.0.0.1[,ADDRESS…] --port 14330 --instance SPSQL --data DIR --sa-password PASSWORD
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ "--address", "127.0.0.1" }, { "--port", "0" }, { "--instance", "SPSQL" }, { "--data", "data" }, { "--sa-password", "" },
			};
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (!options.ContainsKey(args[i]))
				{
					Console.Error.WriteLine("Unknown option " + args[i]);
					return 2;
				}
				options[args[i]] = args[i + 1];
			}
			Server server = new Server(options["--address"], int.Parse(options["--port"]), options["--instance"], options["--data"], options["--sa-password"]);
			server.Start();
			Console.WriteLine("SQL Server stand-in for instance {1} listening on {0}, port {2}, data in {3}", options["--address"], options["--instance"], server.Port, server.DataDir);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
