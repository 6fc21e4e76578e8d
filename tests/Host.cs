using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Mono.Data.Sqlite;
using Torretra.Core.Configuration;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server;
using Torretra.MWS.Server.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torretra.MWS.Server.Security.Tests
{
	/// <summary>
	/// Joins the module as the application server does: the app server stand-in on a new database,
	/// SessionManager initialised with it and published over TCP remoting on 127.0.0.1.
	/// </summary>
	public class Host: IDisposable
	{
		private static readonly string url;

		static Host()
		{
			Hashtable props = new Hashtable();
			props["port"] = 0;
			props["bindTo"] = "127.0.0.1";
			props["machineName"] = "127.0.0.1";
			BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
			server.TypeFilterLevel = TypeFilterLevel.Full;
			TcpChannel channel = new TcpChannel(props, new BinaryClientFormatterSinkProvider(), server);
			ChannelServices.RegisterChannel(channel, false);
			url = ((ChannelDataStore)channel.ChannelData).ChannelUris[0] + "/";
			// Short leases, so that lost clients and released objects show within the tests.
			LifetimeServices.LeaseTime = TimeSpan.FromSeconds(2);
			LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(2);
			LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
		}

		public readonly string Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		public readonly AppServer AppServer;
		public readonly SessionManager Manager;
		public readonly ISessionManager Remote;
		public readonly ISecurityManager Security;
		/// <summary>
		/// What the module logs while the host runs.
		/// </summary>
		public readonly StringWriter Log = new StringWriter();
		private readonly TextWriter console = Console.Out;

		public Host(params string[] settings)
		{
			Console.SetOut(Log);
			ConfigTree.Settings.Clear();
			ConfigTree.Settings["DatabaseFile"] = Database;
			for (int i = 0; i < settings.Length; i += 2)
				ConfigTree.Settings[settings[i]] = settings[i + 1];
			AppServer = new AppServer();
			Manager = new SessionManager();
			AppServer.SessionManager = Manager;
			Manager.Initialize(AppServer);
			string uri = Guid.NewGuid() + ".rem";
			RemotingServices.Marshal(Manager, uri);
			new ClientSponsor().Register(Manager);
			Remote = (ISessionManager)Activator.GetObject(typeof(ISessionManager), url + uri);
			Security = (ISecurityManager)Remote;
		}

		/// <summary>
		/// Runs SQL with its values as parameters @0, @1, ... on the host's database.
		/// </summary>
		public void Execute(string sql, params object[] values)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
			using (SqliteCommand command = new SqliteCommand(sql, connection))
			{
				connection.Open();
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Adds user persno (row id persno too) in group 5, "Clerks", with password "pw".
		/// </summary>
		public void AddUser(int persno, int lockfl = 0, int hosType = 0)
		{
			Execute("insert or ignore into lev00 (uclass, utext, sysid) values (5, 'Clerks', 0)");
			Execute("insert into emp00 (id, persno, persname, passw, lockfl, HOSType, bclass) values (@0, @0, @1, 'pw', @2, @3, 5)", persno, "User " + persno, lockfl, hosType);
		}

		/// <summary>
		/// Gives group 5 the right fctno with the state and flags stored, named in lang.
		/// </summary>
		public void AddRight(int fctno, int fctper, int fctflg, int lang = 1033, int lockfl = 0)
		{
			Execute("insert into bos03 (bclass, fctno, fctper, fctflg) values (5, @0, @1, @2)", fctno, fctper, fctflg);
			Execute("insert into bosfc (fctno, lang, device_no, fcttext, lockfl) values (@0, @1, 0, 'Function', @2)", fctno, lang, lockfl);
		}

		public IUserSession Logon(int userId, string password = "pw", string language = "1033")
		{
			return Logon(new UserInfo { userId = userId, password = password, userLanguage = language, hostName = "client", ipAddr = "127.0.0.1" });
		}

		public IUserSession LogonAdmin(string language = "1033")
		{
			return Logon(CommonSets.AdminId, AdminPassword(), language);
		}

		public IUserSession Logon(UserInfo info)
		{
			return Remote.Logon(new Client(), info);
		}

		public void Dispose()
		{
			RemotingServices.Disconnect(Manager);
			Console.SetOut(console);
			File.Delete(Database);
		}

		/// <summary>
		/// Waits up to ten seconds for the condition.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
				Thread.Sleep(50);
			return condition();
		}

		public static string AdminPassword()
		{
			DateTime today = DateTime.Today;
			return (100 - today.Day - today.Month).ToString() + (today.Day + today.Month + (int)today.DayOfWeek).ToString("00");
		}
	}

	/// <summary>
	/// The client's object, called back by ForciblyDisconnectClient.
	/// </summary>
	public class Client: MarshalByRefObject, ITorretraClient
	{
		public int Logoffs;

		public void Logoff()
		{
			Logoffs++;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
