/*
 * Checks the rights that ISecurityManager reads from the group tables, each test on a fresh Host.
 * It covers flags only with HOSInstalled, the masking of stored values, caching for
 * SecurityRefreshPeriod, the administrator's business-mode caps, function locks by language and
 * the text of UserNotRegisteredException.
 */
using System.Threading;
using Torretra.MWS.Common;
using Xunit;

namespace Torretra.MWS.Server.Security.Tests
{
	public class RightsTests
	{
		[Fact]
		public void RightsOfALoggedOnUserComeFromItsGroupWithFlagsOnlyWhereHOSIsInstalled()
		{
			using (Host host = new Host("HOSInstalled", "true"))
			{
				host.AddUser(12);
				host.AddRight(100, (int)UserRightState.Write, 3);
				host.Logon(12, language: "1031");
				UserRightFlags flags;

				Assert.Equal(UserRightState.Write, host.Security.GetRightState(12, "100", out flags));
				Assert.Equal(UserRightFlags.Visible | UserRightFlags.Writeable, flags);
				Assert.Equal(UserRightState.Denied, host.Security.GetRightState(12, "101"));
			}
			// This host neither logs the user on nor sets HOSInstalled; the right is named only in
			// 1031, the default language set here, and its state is expected with no flags.
			using (Host host = new Host("DefaultLanguage", "1031"))
			{
				host.AddUser(12);
				host.AddRight(100, (int)UserRightState.Write, 3, lang: 1031);
				UserRightFlags flags;

				Assert.Equal(UserRightState.Write, host.Security.GetRightState(12, "100", out flags));
				Assert.Equal(UserRightFlags.None, flags);
			}
		}

		[Fact]
		public void StoredRightsKeepTheirLowBitsAndOnlyDefinedStates()
		{
			using (Host host = new Host("HOSInstalled", "true"))
			{
				host.AddUser(12);
				// 0x13 is expected to read as Read (3), its value without the 0x10 bit, and flags
				// 0x6 as Writeable alone, since 0x4 is no defined flag; 0x0C is no defined state
				// and is expected to read as Denied.
				host.AddRight(100, 0x13, 0x6);
				host.AddRight(101, 0x0C, 0x1);
				UserRightFlags flags;

				Assert.Equal(UserRightState.Read, host.Security.GetRightState(12, "100", out flags));
				Assert.Equal(UserRightFlags.Writeable, flags);
				Assert.Equal(UserRightState.Denied, host.Security.GetRightState(12, "101", out flags));
				Assert.Equal(UserRightState.NoAccess, host.Security.GetRightState(77, "100"));
			}
		}

		[Fact]
		public void RightsAreCachedForTheRefreshPeriod()
		{
			using (Host host = new Host("SecurityRefreshPeriod", "1"))
			{
				host.AddUser(12);
				host.AddRight(100, (int)UserRightState.Write, 0);
				host.Logon(12);
				host.Security.GetRightState(12, "100");
				// The read just above fills the cache, so this change stays unseen until the
				// one-second period has passed.
				host.Execute("update bos03 set fctper = @0", (int)UserRightState.Read);

				Assert.Equal(UserRightState.Write, host.Security.GetRightState(12, "100"));
				Thread.Sleep(1100);
				Assert.Equal(UserRightState.Read, host.Security.GetRightState(12, "100"));
			}
		}

		[Fact]
		public void AdministratorIsGrantedAllUnlessTheSitesBusinessModeCapsIt()
		{
			using (Host host = new Host())
			{
				UserRightFlags flags;

				Assert.Equal(UserRightState.Granted, host.Security.GetRightState(CommonSets.AdminId, "100", out flags));
				Assert.Equal(UserRightFlags.Visible | UserRightFlags.Writeable, flags);
			}
			using (Host host = new Host("Configurations", "Configuration_HOS_BusinessRules", "SecurityRefreshPeriod", "60"))
			{
				host.Execute("insert into stn00 (ID, recno, SiteID, IsHOS) values (1, 1, null, 0)");
				host.Execute("insert into stn01 (recno, SiteID, BusinessModeID) values (1, 1, 7)");
				// Business mode 7, linked to the site by the stn00 and stn01 rows, caps right 100
				// at Read with fctflg 1 and right 101 at Write; yet 101 is still expected as
				// Granted with both flags.
				host.Execute("insert into BusinessModesBosfc (BusinessModeID, fctno, maxfctper, fctflg) values (7, 100, @0, 1), (7, 101, @1, 1)", (int)UserRightState.Read, (int)UserRightState.Write);
				UserRightFlags flags;

				Assert.Equal(UserRightState.Read, host.Security.GetRightState(CommonSets.AdminId, "100", out flags));
				Assert.Equal(UserRightFlags.Visible, flags);
				Assert.Equal(UserRightState.Granted, host.Security.GetRightState(CommonSets.AdminId, "101", out flags));
				Assert.Equal(UserRightFlags.Visible | UserRightFlags.Writeable, flags);
				// The 60-second period keeps the cap cached, so Read is still expected after the
				// rows are deleted.
				host.Execute("delete from BusinessModesBosfc");
				Assert.Equal(UserRightState.Read, host.Security.GetRightState(CommonSets.AdminId, "100"));
			}
		}

		[Fact]
		public void FunctionLockFallsBackTo1033AndIsLockedWhereNoLanguageHasIt()
		{
			using (Host host = new Host())
			{
				host.AddUser(12);
				host.AddRight(100, 4, 0, lang: 1031);
				host.AddRight(101, 4, 0, lockfl: 1);
				host.AddRight(102, 4, 0);
				host.Logon(12, language: "1031");

				// With user language 1031, right 100 is named in 1031 and unlocked, 101 and 102
				// exist only in 1033 (locked and unlocked), and 103 has no row in any language.
				Assert.False(host.Security.GetFuctionLocked(12, "100"));
				Assert.True(host.Security.GetFuctionLocked(12, "101"));
				Assert.False(host.Security.GetFuctionLocked(12, "102"));
				Assert.True(host.Security.GetFuctionLocked(12, "103"));
			}
		}

		[Fact]
		public void UserNotRegisteredNamesTheDataManagersServerAndDatabase()
		{
			using (Host host = new Host())
			{
				// The exception is built with no reference to the host, yet its message is
				// expected to name this host's data manager server and database file.
				string message = new UserNotRegisteredException("77").Message;

				Assert.Contains("User 77 ", message);
				Assert.Contains(host.AppServer.DataManagerObject.ServerName, message);
				Assert.Contains(host.Database, message);
			}
		}
	}
}
