// Stand-in for the Torretra configuration tree: the running program's appSettings.
using System.Collections.Specialized;
using System.Configuration;

namespace Torretra.Core.Configuration
{
	public static class ConfigTree
	{
		/// <summary>
		/// A copy of appSettings that the host and the tests may change.
		/// </summary>
		public static readonly NameValueCollection Settings = new NameValueCollection(ConfigurationManager.AppSettings);

		public static object AppSetting(string name)
		{
			return Settings[name];
		}
	}
}
