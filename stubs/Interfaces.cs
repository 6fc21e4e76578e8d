// Stand-in for the Torretra remoting interfaces of the sessions, the client and the SupportID service.
using System;
using System.Collections;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Interfaces
{
	public interface IUserSession
	{
		int UserID { get; }
		string UserName { get; }
		string UserLanguage { get; }
		string GUID { get; }
		string HostName { get; }
		string IPAddr { get; }
		ServerLocation ServerLocation { get; }
		int GroupID { get; }
		int[] Groups { get; }
		string GroupName { get; }
		string[] GroupNames { get; }
		bool IsAdmin { get; }
		bool IsLogged { get; }
		bool IsInGroup(int groupID);
		object UserProperty(string name);
		UserRightState GetRightState(string right);
		UserRightState GetRightState(string right, out UserRightFlags flags);
		bool GetFuctionLocked(string right);
		IModel CurrentModel { get; }
		IModel ChangeModel(Guid modelID);
		void SetData(string key, object data);
		object GetData(string key);
		void RegisterRemoteObject(object obj, ITorretraSponsor objSponsor, TimeSpan initialLifetime);
		void RegisterRemoteObject(Guid identity, object obj, ITorretraSponsor objSponsor, TimeSpan initialLifetime);
		object RegisterRemoteService(Guid identity, string serviceType, ITorretraSponsor objSponsor, TimeSpan initialLifetime);
		void UnregisterRemoteObject(object obj, ITorretraSponsor objSponsor);
		void UnregisterRemoteObject(Guid identity, object obj, ITorretraSponsor objSponsor);
		void UnregisterRemoteObject(object obj);
	}

	public interface ISessionManager
	{
		IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo);
		void RemoveSession(IUserSession currentSession);
		void ForciblyDisconnectClient(int userId);
		void RestrictNewConnections(bool restricted);
		IUserSession GetUserSession(int userId);
		IUserSession GetUserSession(string guid);
		IUserSession CurrentSession { get; }
		string CurrentSessionGuid { get; }
		Hashtable UserSessions { get; }
	}

	public interface ISecurityManager
	{
		bool CheckPassword(int userId, string userPasswd);
		bool CheckWindowsAuthentication(string domain, string userName);
		int GetUserId(string domain, string userName);
		UserRightState GetRightState(int userId, string right);
		UserRightState GetRightState(int userId, string right, out UserRightFlags flags);
		bool GetFuctionLocked(int userId, string right);
	}

	/// <summary>
	/// The client's object, a MarshalByRefObject on the client's side.
	/// </summary>
	public interface ITorretraClient
	{
		void Logoff();
	}

	/// <summary>
	/// A lease sponsor; the client's one is also an ISponsor.
	/// </summary>
	public interface ITorretraSponsor
	{
		Guid Identity { get; }
		TimeSpan LifeTime { get; set; }
	}
}

namespace Torretra.MWS.Common.Services.Interfaces
{
	public interface ISupportIDService
	{
		bool IsSuppIDServiceAvailable { get; }
		bool IsUserInSuppID(int userId);
		bool CheckPassword(int userId, string password);
	}
}
