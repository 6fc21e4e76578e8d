// Stand-in for Torretra.MWS.Common: the log-on data and the rights that cross remoting.
using System;

namespace Torretra.MWS.Common
{
	public enum ServerLocation
	{
		Local,
		Remote
	}

	[Serializable]
	public class UserInfo
	{
		public int userId;
		public string password;
		public string userDomain;
		public string domainUserName;
		public string hostName;
		public string ipAddr;
		public string userLanguage;
		public ServerLocation serverLocation;

		public override string ToString()
		{
			return string.Format("{0} ({1}\\{2}) on {3}({4})", userId, userDomain, domainUserName, hostName, ipAddr);
		}
	}

	public static class CommonSets
	{
		public const int AdminId = 9999;
	}

	public enum UserRightState
	{
		NoAccess,
		Denied,
		Banned,
		Read,
		Write,
		Create,
		Delete,
		All,
		Granted
	}

	[Flags]
	public enum UserRightFlags
	{
		None = 0,
		Visible = 1,
		Writeable = 2,
		All = Visible | Writeable
	}
}
