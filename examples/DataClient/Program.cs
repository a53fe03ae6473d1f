// The library's example: logs in, prints who is logged in, runs one query and logs out.
// Usage: mono DataClient.exe <server url> <user name> <password> <query xml>
using System;
using Nordalix.Data.Components.Wrapper;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.Error.WriteLine("usage: DataClient <server url> <user name> <password> <query xml>");
			return 2;
		}

		var session = new Session { Server = args[0] };
		try
		{
			string actualServer = null, actualDatabase = null;
			var sessionId = session.Login(args[1], args[2], null, Environment.MachineName, false, "DataClient", "en_us", ref actualServer, ref actualDatabase);
			Console.WriteLine($"Logged in as {session.Username} (id {session.UserID}) to {actualDatabase} on {actualServer}");

			var dataAccess = new DataAccess { Server = args[0], SessionIdentifier = sessionId };
			Console.WriteLine(dataAccess.GetXMLData(args[3], sessionId));

			session.Logout(sessionId);
			Console.WriteLine("Logged out");
			return 0;
		}
		catch (Exception error)
		{
			Console.Error.WriteLine($"Failed (0x{error.HResult:X8}): {error.Message}");
			return 1;
		}
	}
}
