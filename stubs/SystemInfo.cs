// Stand-in for the Torretra system information, read from the settings.
using System;
using Torretra.Core.Configuration;

namespace Torretra.Core.Information
{
	public class SystemInfo
	{
		public static readonly SystemInfo CurrentInfo = new SystemInfo();

		/// <summary>
		/// True where the setting "Configurations" (names separated by commas) lists the configuration.
		/// </summary>
		public bool IsConfigurationDefined(string name)
		{
			string defined = ConfigTree.AppSetting("Configurations") as string;
			return defined != null && Array.IndexOf(defined.Split(','), name) >= 0;
		}

		public string DefaultLanguage
		{
			get { return ConfigTree.AppSetting("DefaultLanguage") as string ?? "1033"; }
		}
	}
}
