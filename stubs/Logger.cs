// Stand-in for the Torretra logger: writes each message as a line on standard output.
using System;

namespace Torretra.Core.Logger
{
	public enum NotifyEventId
	{
		UserLogIn,
		UserLogOut,
		ClientLost,
		ClientDisconnect
	}

	public interface ILogger
	{
		void LogMsg(object sender, string msg);
		void LogError(object sender, string msg);
		void LogException(object sender, Exception ex, bool isError);
		void Notify(object sender, NotifyEventId eventId, string msg);
	}

	public static class CLoggerManager
	{
		private static readonly ILogger logger = new ConsoleLogger();

		public static ILogger GetLogger()
		{
			return logger;
		}

		private class ConsoleLogger: ILogger
		{
			public void LogMsg(object sender, string msg) { Write(sender, "Message", msg); }
			public void LogError(object sender, string msg) { Write(sender, "Error", msg); }
			public void LogException(object sender, Exception ex, bool isError) { Write(sender, "Exception", ex.ToString()); }
			public void Notify(object sender, NotifyEventId eventId, string msg) { Write(sender, "Notify " + eventId, msg); }

			private static void Write(object sender, string kind, string msg)
			{
				Console.WriteLine("{0:HH:mm:ss.fff} {1} [{2}]: {3}", DateTime.Now, kind, sender.GetType().FullName, msg);
			}
		}
	}
}
