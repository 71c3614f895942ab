// Stand-ins for PribeTix's peers, run as "Peers.exe website PORT" or
// "Peers.exe appserver PORT FRAMES_FILE".
using System;

namespace Peers
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "website")
			{
				Website.Run(int.Parse(args[1]));
			}
			else if (args.Length == 3 && args[0] == "appserver")
			{
				AppServer.Run(int.Parse(args[1]), args[2]);
			}
			else
			{
				Console.Error.WriteLine("usage: Peers.exe website PORT | Peers.exe appserver PORT FRAMES_FILE");
				return 2;
			}
			return 0;
		}
	}
}
