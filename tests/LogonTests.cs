/*
 * Drives the log-on paths of the session manager through its remote proxy, each test on a fresh
 * Host and database: the administrator's day password, a stored user's password and lock flag, a
 * Windows account, the SupportID service and the server-type filter. Every refused log-on is
 * expected to return null.
 */
using System.Linq;
using Torretra.Core.Services;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Xunit;

namespace Torretra.MWS.Server.Security.Tests
{
	public class LogonTests
	{
		[Fact]
		public void AdministratorLogsOnWithTheDaysPassword()
		{
			using (Host host = new Host())
			{
				// AdminPassword joins 100 minus day and month with day plus month plus DayOfWeek
				// in two digits, so day 15, month 6 and DayOfWeek 3 give 7924; the first part is
				// at least 57, so the "0" below never matches.
				IUserSession session = host.Logon(CommonSets.AdminId, Host.AdminPassword());

				Assert.Equal("MASTER", session.UserName);
				Assert.True(session.IsAdmin);
				Assert.Null(session.UserProperty("persname"));
				Assert.Equal("MASTER", ((UserSession)host.Manager.GetUserSession(CommonSets.AdminId)).CurrentUser.UserName);
				Assert.Null(host.Logon(CommonSets.AdminId, "0"));
			}
		}

		[Fact]
		public void UserLogsOnWithTheRightPasswordOnly()
		{
			using (Host host = new Host())
			{
				host.AddUser(12);
				host.AddUser(13, lockfl: 1);

				IUserSession session = host.Logon(12);

				Assert.Equal("User 12", session.UserName);
				Assert.True(session.IsLogged);
				Assert.Same(host.Manager.GetUserSession(12), host.Manager.UserSessions.Keys.Cast<object>().Single());
				Assert.Null(host.Logon(12, "wrong"));
				// User 13 has the right password but lockfl 1, and user 14 has no emp00 row.
				Assert.Null(host.Logon(13));
				Assert.Null(host.Logon(14));
			}
		}

		[Fact]
		public void UserLogsOnWithAWindowsAccount()
		{
			using (Host host = new Host())
			{
				host.AddUser(12);
				// The doubled quote stores o'brien; the log-on below carries no password, only
				// this domain account.
				host.Execute("insert into emp01 (empid, userdomain, username) values (12, 'CORP', 'o''brien')");

				IUserSession session = host.Logon(new UserInfo { userId = host.Security.GetUserId("CORP", "o'brien"), userDomain = "CORP", domainUserName = "o'brien" });

				Assert.Equal(12, session.UserID);
				Assert.Equal(-1, host.Security.GetUserId("CORP", "nobody"));
				Assert.False(host.Security.CheckWindowsAuthentication("OTHER", "o'brien"));
				Assert.Null(host.Logon(new UserInfo { userId = 12, userDomain = "CORP", domainUserName = "nobody" }));
			}
		}

		[Fact]
		public void SupportIDChecksThePasswordOfTheUnlockedUsersItKnows()
		{
			using (Host host = new Host("SupportIDUsers", "12=support;13=support"))
			{
				// Made after the Host, whose constructor has just refilled ConfigTree with
				// SupportIDUsers; the finally empties the process-wide registry again.
				ServiceManager.Services.AddService(typeof(ISupportIDService), new SupportIDService());
				try
				{
					host.AddUser(12);
					host.AddUser(13, lockfl: 1);
					host.AddUser(14);

					Assert.NotNull(host.Logon(12, "support"));
					Assert.Null(host.Logon(12, "pw"));
					Assert.Null(host.Logon(13, "support"));
					Assert.NotNull(host.Logon(14, "pw"));
				}
				finally
				{
					ServiceManager.Services.AddService(typeof(ISupportIDService), null);
				}
			}
		}

		[Fact]
		public void OnlyUsersOfTheInstalledServerTypeAreFound()
		{
			using (Host host = new Host("COSInstalled", "true"))
			{
				host.AddUser(12, hosType: 0);
				host.AddUser(13, hosType: 1);

				Assert.False(host.Security.CheckPassword(12, "pw"));
				Assert.True(host.Security.CheckPassword(13, "pw"));
			}
		}
	}
}
