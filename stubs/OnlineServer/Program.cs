// Stand-in for the game's online server: OnlineServer PORT [--data DIR] [--challenges FILE]
using System;
using System.Threading;

static class Program
{
	static void Main(string[] args)
	{
		int port = 8085;
		string data = null, challenges = null;
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--data") data = args[++i];
			else if (args[i] == "--challenges") challenges = args[++i];
			else port = int.Parse(args[i]);
		}
		new OnlineServer(data, challenges).Start(port);
		Console.WriteLine("Online server stand-in on http://127.0.0.1:" + port + "/ (set WWW_SERVER=http://127.0.0.1:" + port + " for the game)");
		Thread.Sleep(Timeout.Infinite);
	}
}
