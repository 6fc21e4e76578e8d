/*
 * xUnit tests that drive a session manager through a Host fixture, created in a using block in
 * every test, logging users on through its Remote or Manager facade and checking the returned
 * IUserSession, the manager's lookups and the host log. The tests cover restricted connections,
 * lookup by user and GUID, lookups during concurrent logons, per-session data, the session model,
 * logoff with forced disconnect, and lease expiry.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;
using Xunit;

namespace Torretra.MWS.Server.Security.Tests
{
	public class SessionTests
	{
		[Fact]
		public void RestrictedConnectionsRefuseEveryLogonUntilLifted()
		{
			using (Host host = new Host())
			{
				host.Remote.RestrictNewConnections(true);
				Assert.Null(host.LogonAdmin());
				host.Remote.RestrictNewConnections(false);
				Assert.NotNull(host.LogonAdmin());
			}
		}

		[Fact]
		public void SessionsAreFoundByUserAndGuidAndTellTheirUser()
		{
			using (Host host = new Host())
			{
				host.AddUser(12);
				Client client = new Client();
				IUserSession session = host.Remote.Logon(client, new UserInfo { userId = 12, password = "pw", hostName = "pc7", serverLocation = ServerLocation.Remote });
				// CurrentSessionGuid and CurrentSession resolve through the logical call context
				// slot "contextGUID". The finally block frees the slot so it does not outlive this
				// block, even when an assertion throws.
				CallContext.LogicalSetData("contextGUID", session.GUID);
				try
				{
					Assert.Equal(RemotingServices.GetObjectUri(client), session.GUID);
					Assert.Equal(session.GUID, host.Remote.CurrentSessionGuid);
					Assert.Equal(12, host.Remote.CurrentSession.UserID);
				}
				finally
				{
					CallContext.FreeNamedDataSlot("contextGUID");
				}
				// Looking the session up by user ID and by GUID must return the very same
				// instance.
				Assert.Same(host.Manager.GetUserSession(12), host.Manager.GetUserSession(session.GUID));
				Assert.Single(host.Remote.UserSessions);
				Assert.Equal(new[] { 5 }, session.Groups);
				Assert.Equal(new[] { "Clerks" }, session.GroupNames);
				Assert.True(session.IsInGroup(5));
				Assert.False(session.IsInGroup(6));
				Assert.False(session.IsAdmin);
				Assert.Equal("User 12", session.UserProperty("persname"));
				Assert.Null(session.UserProperty("passw"));
				Assert.Equal(ServerLocation.Remote, session.ServerLocation);
				Assert.Contains("host = [pc7]", session.ToString());
				// Unlike user 12, the admin belongs to group 6.
				Assert.True(host.LogonAdmin().IsInGroup(6));
			}
		}

		[Fact]
		public void SessionsAreLookedUpWhileOthersLogOn()
		{
			using (Host host = new Host())
			{
				Exception error = null;
				// A background thread logs the admin on 500 times while this thread keeps looking
				// up user 12. The first exception from a lookup is kept and fails the test.
				Thread logons = new Thread(() =>
				{
					for (int i = 0; i < 500; i++)
						host.Manager.Logon(new Client(), new UserInfo { userId = CommonSets.AdminId, password = Host.AdminPassword() });
				});
				logons.Start();
				// The loop stops when the logon thread ends or when the first error is caught.
				while (logons.IsAlive && error == null)
				{
					try
					{
						host.Manager.GetUserSession(12);
					}
					catch (Exception e)
					{
						error = e;
					}
				}
				logons.Join();

				Assert.Null(error);
			}
		}

		[Fact]
		public void SessionDataIsKeptUntilSetToNull()
		{
			using (Host host = new Host())
			{
				IUserSession session = host.LogonAdmin();
				session.SetData("key", "value");
				Assert.Equal("value", session.GetData("key"));
				// Storing null removes the value, so the next read returns null.
				session.SetData("key", null);
				Assert.Null(session.GetData("key"));
			}
		}

		[Fact]
		public void SessionModelFollowsTheUsersLanguageAndChangeModel()
		{
			using (Host host = new Host())
			{
				// A logon with "1031" is expected to give the model language de-DE, while "none"
				// leaves Language null.
				IUserSession german = host.LogonAdmin("1031");
				IUserSession none = host.LogonAdmin("none");
				Guid id = Guid.NewGuid();

				Assert.Equal("de-DE", ((Model)german.CurrentModel).Language);
				Assert.Null(((Model)none.CurrentModel).Language);
				// The model ID changed through the first session is expected to show through the
				// second session's CurrentModel too.
				Assert.Equal(id, ((Model)german.ChangeModel(id)).ID);
				Assert.Equal(id, ((Model)none.CurrentModel).ID);
			}
		}

		[Fact]
		public void LogoffRemovesTheSessionAndForcedDisconnectEveryOneOfTheUser()
		{
			using (Host host = new Host())
			{
				host.AddUser(12);
				host.AddUser(13);
				IUserSession session = host.Logon(12);
				host.Remote.RemoveSession(session);

				Assert.Null(host.Manager.GetUserSession(12));
				Assert.False(session.IsLogged);
				Assert.Contains("Notify UserLogOut", host.Log.ToString());
				Assert.Contains("Notify ClientDisconnect", host.Log.ToString());

				Client client = new Client();
				// One client logs on twice as user 12. ForciblyDisconnectClient(12) must log off
				// both sessions, leaving the client with two logoffs and only user 13's session.
				host.Remote.Logon(client, new UserInfo { userId = 12, password = "pw" });
				host.Remote.Logon(client, new UserInfo { userId = 12, password = "pw" });
				host.Logon(13);
				host.Remote.ForciblyDisconnectClient(12);

				Assert.Equal(2, client.Logoffs);
				Assert.Equal(13, ((IUserSession)host.Manager.UserSessions.Keys.Cast<object>().Single()).UserID);
			}
		}

		[Fact]
		public void ASessionWhoseLeaseExpiredIsDroppedByThePollAndReleasesItsObjects()
		{
			// Setting pairs: short lease and renew periods so that the session's lease runs out
			// quickly.
			using (Host host = new Host("LeaseLivingPeriod", "200", "RemotingLeasePeriod", "1", "RemotingAutoRenewPeriod", "1"))
			{
				host.AddUser(12);
				IUserSession session = host.Logon(12);
				Sponsor sponsor = new Sponsor();
				// The sponsor tracks the registered object's lease and reports when the dropped
				// session releases it.
				session.RegisterRemoteObject(Service.Marshaled(), sponsor, sponsor.LifeTime);

				Assert.True(Host.WaitFor(() => host.Manager.GetUserSession(12) == null));
				Assert.Contains("Notify ClientLost", host.Log.ToString());
				Assert.True(Host.WaitFor(sponsor.Released));
			}
		}
	}
}
