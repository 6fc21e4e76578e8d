// The host start: does the application server's part for the Security module and no more.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using Torretra.Core.Configuration;
using Torretra.Core.Services;
using Torretra.MWS.Common.Services.Interfaces;

namespace Torretra.MWS.Server.Security.Example
{
	static class Program
	{
		static void Main()
		{
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
			ServiceManager.Services.AddService(typeof(ISupportIDService), new SupportIDService());

			AppServer appServer = new AppServer();
			SessionManager sessionManager = new SessionManager();
			appServer.SessionManager = sessionManager;
			sessionManager.Initialize(appServer);

			string uri = (string)ConfigTree.AppSetting("SessionManagerUri");
			RemotingServices.Marshal(sessionManager, uri);
			// The sponsor keeps the session manager reachable while the host runs.
			new ClientSponsor().Register(sessionManager);

			Console.WriteLine("Security host: SessionManager published as {0}; stop it with Ctrl+C.", uri);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
