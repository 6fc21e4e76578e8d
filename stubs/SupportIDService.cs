// Stand-in for the SupportID sign-in service: its users and passwords come from the setting "SupportIDUsers" (id=password;...).
using System;
using System.Collections;
using Torretra.Core.Configuration;
using Torretra.MWS.Common.Services.Interfaces;

namespace Torretra.MWS.Server
{
	public class SupportIDService: MarshalByRefObject, ISupportIDService
	{
		private readonly Hashtable passwords = new Hashtable();
		private readonly bool available;

		public SupportIDService()
		{
			string users = ConfigTree.AppSetting("SupportIDUsers") as string;
			available = users != null;
			if (available)
			{
				foreach (string user in users.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] pair = user.Split(new char[] { '=' }, 2);
					passwords[int.Parse(pair[0])] = pair[1];
				}
			}
		}

		public bool IsSuppIDServiceAvailable { get { return available; } }

		public bool IsUserInSuppID(int userId)
		{
			return passwords.ContainsKey(userId);
		}

		public bool CheckPassword(int userId, string password)
		{
			return password == (string)passwords[userId];
		}
	}
}
