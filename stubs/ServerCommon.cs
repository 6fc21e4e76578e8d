// Stand-in for Torretra.MWS.Server.Common and the relational model interfaces: what the application server hands its modules.
using System;
using System.Runtime.Remoting;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Common
{
	public class RemoteObject: MarshalByRefObject, IDisposable
	{
		public void Dispose()
		{
			ObjectDispose();
		}

		/// <summary>
		/// Ends the object's remoting.
		/// </summary>
		protected virtual void ObjectDispose()
		{
			RemotingServices.Disconnect(this);
		}
	}

	public interface IAppServerObject
	{
		void Initialize(IAppServerGlobal appServer);
	}

	public interface IAppServerGlobal
	{
		object AppSetting(string name);
		string RunMode { get; }
		IDataManager DataManagerObject { get; }
		bool COSInstalled { get; }
		bool HOSInstalled { get; }
		ISessionManager SessionManager { get; }
	}

	public interface IModelManagerOwner
	{
		IModel GetCurrentModel();
		IModel GetCurrentModel(string language);
		IModel ChangeModel(Guid modelID);
	}
}

namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	public interface IModel
	{
	}

	/// <summary>
	/// The application server's access to the database.
	/// </summary>
	public interface IDataManager
	{
		object GetDataTable(string table, string sql);
		object GetScalarValue(string sql);
		string ServerName { get; }
		string DatabaseName { get; }
	}
}
