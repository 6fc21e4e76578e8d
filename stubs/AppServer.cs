// Stand-in for the Torretra application server (the host) as its modules see it: settings, database, session manager and models.
using System;
using Torretra.Core.Configuration;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Common;

namespace Torretra.MWS.Server
{
	public class AppServer: IAppServerGlobal, IModelManagerOwner
	{
		private readonly IDataManager dataManager = new SqliteDataManager(ConfigTree.AppSetting("DatabaseFile") as string);
		private Guid currentModelID = Guid.NewGuid();

		public object AppSetting(string name)
		{
			return ConfigTree.AppSetting(name);
		}

		public string RunMode { get { return AppSetting("RunMode") as string; } }

		public IDataManager DataManagerObject { get { return dataManager; } }

		public bool COSInstalled { get { return IsSet("COSInstalled"); } }

		public bool HOSInstalled { get { return IsSet("HOSInstalled"); } }

		/// <summary>
		/// The session manager that the host runs.
		/// </summary>
		public ISessionManager SessionManager { get; set; }

		public IModel GetCurrentModel()
		{
			return GetCurrentModel(null);
		}

		/// <summary>
		/// The current model in the language given, a culture name, or without a language for null.
		/// </summary>
		public IModel GetCurrentModel(string language)
		{
			return new Model(currentModelID, language);
		}

		public IModel ChangeModel(Guid modelID)
		{
			currentModelID = modelID;
			return GetCurrentModel();
		}

		private bool IsSet(string name)
		{
			bool value;
			return bool.TryParse(AppSetting(name) as string, out value) && value;
		}
	}

	[Serializable]
	public class Model: IModel
	{
		public readonly Guid ID;
		public readonly string Language;

		public Model(Guid id, string language)
		{
			ID = id;
			Language = language;
		}
	}
}
