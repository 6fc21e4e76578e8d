using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;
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
				IUserSession session = host.Logon(new UserInfo { userId = CommonSets.AdminId, password = Host.AdminPassword() });

				Assert.Equal("MASTER", session.UserName);
				Assert.True(session.IsAdmin);
				Assert.Null(host.Logon(new UserInfo { userId = CommonSets.AdminId, password = "0" }));
			}
		}
	}
}
