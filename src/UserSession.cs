/*
 * Keeps one client's server-side session: the logged-on user with its rights and groups, model
 * access that depends on the user's language, a key/value store, and the remoting leases of
 * objects handed to the client. A User is built in the constructor, but the session only counts as
 * logged once SessionExists is also set true; setting it false, like disposal, unregisters every
 * remote object. Objects are registered per client identity, and each identity gets one private
 * TorretraServerSponsor that is shared by all its objects, attached to each object's lease and
 * reported to the SessionManager. Each sponsor runs two one-shot timers that re-arm themselves:
 * one asks the client's own sponsor for a new lifetime, and the other renews its objects' leases
 * with that lifetime. When the lifetime drops to zero, or the client sponsor fails too often in a
 * row, the sponsor unregisters its objects and leaves the session's registry.
 */
namespace Torretra.MWS.Server.Security
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.Threading;
	
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Lifetime;
	
	using Torretra.Core;
	using Torretra.Core.Services;
	
	using Torretra.MWS.Server.Common;
	using Torretra.MWS.Common;
	using Torretra.MWS.Common.Interfaces;
	using Torretra.MWS.Common.RelationalModel.Interfaces;

	public class UserSession : RemoteObject, IUserSession
	{
		private int userId;
		private string hostName, ipAddr, guid;
		public string userLanguage;
		private bool logged = false;
		private bool sessionExists = false;
		private ServerLocation serverLocation;
		private User user = null;
		/// <summary>
		/// Free-form per-session values for SetData and GetData; it is not guarded by
		/// syncRegisteredObjects.
		/// </summary>
		private Hashtable m_SessionData = new Hashtable();
		private readonly object syncRegisteredObjects = new object();
		/// <summary>
		/// Maps each registered object to a Hashtable of client identity to TorretraServerSponsor,
		/// so one object can be kept alive by several identities at once.
		/// </summary>
		private Hashtable registeredObjects = new Hashtable();
		/// <summary>
		/// Maps a client identity to its single sponsor so that later objects from the same
		/// identity reuse it; entries are removed by StopServerSponsorship.
		/// </summary>
		private Hashtable registeredSponsors = new Hashtable();

		/// <summary>
		/// Constructor
		/// </summary>
		internal UserSession(UserInfo userInfo)
		{
			SessionManager.Log.LogMsg(this, "Torretra.MWS.Server.Security.UserSession constructor");
			userId = userInfo.userId;
			hostName = userInfo.hostName;
			ipAddr = userInfo.ipAddr;
			userLanguage = userInfo.userLanguage;
			serverLocation = userInfo.serverLocation;

			// Logon swallows any exception from the User constructor, so a failed logon leaves
			// logged false instead of throwing; user may then be null, and members that read it,
			// such as UserName and GroupID, would fail.
			logged = Logon();
			sessionExists = false;
		}
		/// <summary>
		/// Treats userLanguage as a numeric culture identifier and passes the culture name to the
		/// model manager; when the value is not numeric or not a known culture, the parameterless
		/// overload is used instead.
		/// </summary>
		public IModel CurrentModel
		{
			get
			{
				string language = userLanguage;
				try
				{
					// For example "1033" gives culture name "en-US", while "en" fails int.Parse
					// and falls to the catch.
					CultureInfo ci = new CultureInfo(int.Parse(language));
					language = ci.Name;
				}
				catch
				{
					language = null;
				}
				if (language != null)
					return ((IModelManagerOwner)AppServer).GetCurrentModel(language);
				else
					return ((IModelManagerOwner)AppServer).GetCurrentModel();
			}
		}
		public IModel ChangeModel(Guid ModelID)
		{
			return ((IModelManagerOwner)AppServer).ChangeModel(ModelID);
		}
		/// <summary>
		/// Setting false also clears every remote registration, and RegisterRemoteObject does
		/// nothing while this is false, so it must be set true before any objects are registered.
		/// </summary>
		internal bool SessionExists
		{
			get
			{
				return sessionExists;
			}
			set
			{
				sessionExists = value;
				if (!sessionExists)
					ClearAllRemoteRegistrations();
			}
		}

		private bool Logon()
		{
			bool logged = false;
			try
			{
				user = new User(this);
				logged = true;
			}
			catch
			{}
			return logged;
		}

		/// <summary>
		/// Returns server location
		/// </summary>		
		public ServerLocation ServerLocation
		{
			get { return serverLocation; }
		}
		/// <summary>
		/// User ID
		/// </summary>
		public int UserID
		{
			get { return userId; }
		}

		/// <summary>
		/// Returns the user login name
		/// </summary>
		public string UserName
		{
            get
            {
                // An admin always reports the fixed name "MASTER", not the stored login name.
                if (IsAdmin)
                    return "MASTER";
                else
                    return user.UserName;
			}
		}

		/// <summary>
		/// User Group ID
		/// </summary>
		public int GroupID
		{
			get { return Convert.ToInt32(user.LevelRow["uclass"]); }
		}

		/// <summary>
		/// User group
		/// </summary>
		public int[] Groups
		{
			get 
			{
				// A user has exactly one group, so the array always holds one element, GroupID;
				// GroupNames follows the same rule.
				int[] groups = new int[1];
				groups[0] = GroupID;
				return groups;
			}
		}
		/// <summary>
		/// Host name
		/// </summary>
		public string HostName
		{
			get { return hostName; }
		}
		/// <summary>
		/// IP Addr
		/// </summary>
		public string IPAddr
		{
			get { return ipAddr; }
		}
		/// <summary>
		/// User language ID
		/// </summary>
		public string UserLanguage
		{
			get { return userLanguage; }
		}

		/// <summary>
		/// Returns true if user has logged
		/// </summary>
		public bool IsLogged
		{
			get 
			{
				// Both a successful Logon and a live session are required, so a freshly
				// constructed session reports false until SessionExists is set true.
				return logged && SessionExists;
			}
		}

		public User CurrentUser
		{
			get { return user; }
		}
										
		/// <summary>
		/// User group name
		/// </summary>
		public string GroupName
		{
			get { return (string)user.LevelRow["utext"]; }
		}

		/// <summary>
		/// User group name
		/// </summary>
		public string[] GroupNames
		{
			get 
			{
				string[] groupNames = new string[1];
				groupNames[0] = GroupName;
				return groupNames;
			}
		}

		/// <summary>
		/// Returns true if user is in the specified group
		/// </summary>
		/// <param name="groupID">Group ID</param>
		/// <returns>true if user has the group</returns>
		public bool IsInGroup(int groupID)
		{
			// Admins pass every group check, whatever groupID is asked for.
			return IsAdmin || GroupID == groupID;
		}

		/// <summary>
		/// Returns true if the user is Admin
		/// </summary>
		public bool IsAdmin
		{
			get {return user.IsAdmin;}
		}

		public object UserProperty(string name)
		{
			return user.Property(name);
		}

		public UserRightState GetRightState(string right)
		{
			return user.GetRightState(right);
		}

		public UserRightState GetRightState(string right, out UserRightFlags flags)
		{
			return user.GetRightState(right, out flags);
		}

		public bool GetFuctionLocked(string right)
		{
			return user.GetFuctionLocked(right);
		}

		#region Remoting

		public void RegisterRemoteObject(object obj, ITorretraSponsor objSponsor, TimeSpan initialLifetime)
		{
			RegisterRemoteObject(objSponsor.Identity, obj, objSponsor, initialLifetime);
		}

		public void UnregisterRemoteObject(object obj, ITorretraSponsor objSponsor)
		{
			UnregisterRemoteObject(objSponsor.Identity, obj, objSponsor);
		}

		/// <summary>
		/// Returns the service found for serviceType even when it is not a MarshalByRefObject or is
		/// null; only a MarshalByRefObject service is registered with the session.
		/// </summary>
		public object RegisterRemoteService(Guid identity, string serviceType, ITorretraSponsor objSponsor, TimeSpan initialLifetime)
		{
			object service = ServiceManager.Services.GetService(serviceType);
			if (service != null)
			{
				MarshalByRefObject serviceMBR = service as MarshalByRefObject;
				if (serviceMBR != null)
				{
					ILease lease = RemotingServices.GetLifetimeService(serviceMBR) as ILease;
					// Marshal is called only when no lease is present yet; RegisterRemoteObject
					// skips objects without a lease.
					if (lease == null)
						RemotingServices.Marshal(serviceMBR);
					RegisterRemoteObject(identity, service, objSponsor, initialLifetime);
				}
			}
			return service;
		}

		/// <summary>
		/// Attaches the identity's sponsor to obj's lease and records obj with the SessionManager;
		/// nothing happens for a session that does not exist, an object that is not a
		/// MarshalByRefObject, or one without a lease.
		/// </summary>
		public void RegisterRemoteObject(Guid identity, object obj, ITorretraSponsor objSponsor, TimeSpan initialLifetime)
		{
			if (!sessionExists)
				return ;
			MarshalByRefObject mbr = obj as MarshalByRefObject;
			if (mbr != null)
			{
				ILease lease = RemotingServices.GetLifetimeService(mbr) as ILease;
				if (lease != null)
				{
					TorretraServerSponsor sponsor = null;
					lock (syncRegisteredObjects)
					{
						Hashtable objSponsors = registeredObjects[obj] as Hashtable;
						if (objSponsors == null)
						{
							objSponsors = new Hashtable();
							registeredObjects[obj] = objSponsors;
						}
						// A repeated registration of the same object and identity leaves sponsor
						// null, so the lease is not given a second registration; initialLifetime
						// of a repeat call is ignored.
						if (!objSponsors.ContainsKey(identity))
						{
							// New details -> add to register
							if ( registeredSponsors.ContainsKey(identity) )
								sponsor = registeredSponsors[identity] as TorretraServerSponsor;
							// initialLifetime and objSponsor are used only when the identity has
							// no sponsor yet; an existing sponsor keeps its own lifetime and
							// client sponsor.
							if (sponsor == null)
							{
								sponsor = new TorretraServerSponsor(identity, this, objSponsor, initialLifetime);
								registeredSponsors[identity] = sponsor;
							}
							objSponsors[identity] = sponsor;
							// Added under the lock, so the sponsor cannot stop between the lookup and
							// the addition.
							sponsor.RegisterObject(mbr);
						}
					}
					// The lease and session-manager calls happen outside the lock, so no remoting
					// call is made while it is held.
					if (sponsor != null)
					{
						lease.Register(sponsor);
					
						// Let the session map save this connection
						SessionManager sm = AppServer.SessionManager as SessionManager;
						if (sm != null)
							sm.RegisterRemoteObject(obj, this);
					}
				}
			}
		}

		/// <summary>
		/// Removes one identity's hold on obj; the SessionManager is told only once obj has no
		/// identities left, or when obj was never registered here.
		/// </summary>
		public void UnregisterRemoteObject(Guid identity, object obj, ITorretraSponsor objSponsor)
		{
			// Let the session map unregister this connection
			SessionManager sm = AppServer.SessionManager as SessionManager;
			TorretraServerSponsor sponsor = null;
			lock (syncRegisteredObjects)
			{
				Hashtable objSponsors = registeredObjects[obj] as Hashtable;
				if (objSponsors != null)
				{
					if (objSponsors.Contains(identity))
					{
						sponsor = objSponsors[identity] as TorretraServerSponsor;
						objSponsors.Remove(identity);
					}
					// Dropping the empty inner table keeps registeredObjects from filling with
					// objects that no longer have any sponsor.
					if (objSponsors.Count <= 0)
					{
						registeredObjects.Remove(obj);
						objSponsors = null;
					}
				}
				if (sm != null && objSponsors == null)
					sm.UnregisterRemoteObject(obj);
			}
			if (sponsor != null)
			{
				MarshalByRefObject mbr = obj as MarshalByRefObject;
				if (mbr != null)
				{
					sponsor.UnregisterObject(mbr);
					ILease lease = RemotingServices.GetLifetimeService(mbr) as ILease;
					if (lease != null)
						lease.Unregister(sponsor);
				}
			}
		}

		/// <summary>
		/// Removes every identity's hold on obj at once; the sponsors are detached from the lease
		/// after the lock is released, using the snapshot taken under it.
		/// </summary>
		public void UnregisterRemoteObject(object obj)
		{
			// Let the session map unregister this connection
			SessionManager sm = AppServer.SessionManager as SessionManager;
			Hashtable objSponsors = null;
			lock (syncRegisteredObjects)
			{
				objSponsors = registeredObjects[obj] as Hashtable;
				if (objSponsors != null)
					registeredObjects.Remove(obj);
				// The SessionManager is told even when obj was not registered in this session.
				if (sm != null)
					sm.UnregisterRemoteObject(obj);
			}
			if (objSponsors != null)
			{
				ILease lease = null;
				MarshalByRefObject mbr = obj as MarshalByRefObject;
				if (mbr != null)
					lease = RemotingServices.GetLifetimeService(mbr) as ILease;
				foreach(DictionaryEntry de in objSponsors)
				{
					TorretraServerSponsor sponsor = (TorretraServerSponsor)de.Value;
					sponsor.UnregisterObject(mbr);
					if (lease != null)
						lease.Unregister(sponsor);
				}
			}
		}

		/// <summary>
		/// Removes the sponsor from the registry so that the next registration with this identity
		/// builds a fresh sponsor with a new lifetime.
		/// </summary>
		private void StopServerSponsorship(TorretraServerSponsor serverSponsor)
		{
			lock(syncRegisteredObjects)
			{
				Guid identity = serverSponsor.Identity;
				if (registeredSponsors.ContainsKey(identity))
					registeredSponsors.Remove(identity);
			}
		}

		private void ClearAllRemoteRegistrations()
		{
			try
			{
				object[] objs = null;
				// The keys are copied under the lock and unregistered afterwards, because
				// UnregisterRemoteObject takes the same lock and changes registeredObjects.
				lock(syncRegisteredObjects)
				{
					objs = new object[registeredObjects.Count];
					registeredObjects.Keys.CopyTo(objs, 0);
				}
				foreach(object obj in objs)
				{
					try
					{
						// Each object is wrapped separately, so one failure is logged and the
						// remaining objects are still unregistered.
						UnregisterRemoteObject(obj);
					}
					catch(Exception lex)
					{
						SessionManager.Log.LogException(this, lex, true);
					}
				}
			}
			catch(Exception ex)
			{
				SessionManager.Log.LogException(this, ex, true);
			}
		}

		/// <summary>
		/// Unregisters all remote objects that were registered by ths server
		/// </summary>
		protected override void ObjectDispose()
		{
			// Registrations are cleared after the base disposal, so leases stop being sponsored
			// once the session is disposed.
			base.ObjectDispose();
			ClearAllRemoteRegistrations();
		}
		#endregion

		/// <summary>
		/// Application server
		/// </summary>
		public static IAppServerGlobal AppServer
		{
			get 
			{ 
				return SessionManager.AppServer; 
			}
		}

		public string GUID
		{
			internal set{guid = value;}
			get{return guid;}
		}

		/// <summary>
		/// Session list to store some data in session
		/// </summary>
		/// <param name="key">Key of session data</param>
		/// <param name="data">Session data</param>
		public void SetData(string key, object data)
		{
			// Passing null removes an existing key; for a key not present, null is stored like any
			// other value.
			if (m_SessionData.ContainsKey(key) && data == null)
			{
				m_SessionData.Remove(key);
				return;
			}

			m_SessionData[key] = data;
		}

		/// <summary>
		/// Get session data
		/// </summary>
		/// <param name="key">Key of session data</param>
        /// <returns>Session data</returns>
        public object GetData(string key)
		{
			// A missing key and a key stored with null both return null, so callers cannot tell
			// the two apart.
			if (!m_SessionData.ContainsKey(key))
				return null;

			return m_SessionData[key];
		}

		public override string ToString()
		{
			return string.Format("User session info: Id = {0}, host = [{1}], IP-address = {2}, language = {3}, location = {4}",
				userId, hostName, ipAddr, userLanguage, serverLocation);
		}

		#region Server lease
		private class TorretraServerSponsor : MarshalByRefObject, ITorretraSponsor, ISponsor
		{
			private Timer		leaseTimer, renewTimer;
			/// <summary>
			/// Multiplier on the lifetime for the lease-check timer, so the client sponsor is asked
			/// only every few lifetimes.
			/// </summary>
			private int			timerPeriodLease = 3;
			private TimeSpan	renewTime = TimeSpan.FromSeconds(30);

			private readonly object syncObj = new object();
			private TimeSpan	leaseTime;
			/// <summary>
			/// exceptionCount counts consecutive failures of the client sponsor and is reset after
			/// each successful check.
			/// </summary>
			private int			exceptionCount = 0, exceptionMaxCount = 10;
			private ITorretraSponsor realSponsor;

			private Guid		identity = Guid.Empty;
			private UserSession	session;
			private readonly object syncObjRemote = new object();
			private ArrayList	remoteObjects = new ArrayList();

			public TorretraServerSponsor(Guid identity, UserSession userSession, ITorretraSponsor objSponsor, TimeSpan initialLifetime)
			{
				try
				{
					// Each setting keeps its default when it is missing, not a number, or not
					// positive.
					string s = UserSession.AppServer.AppSetting("RemotingLeasePeriod") as string;
					int i = int.Parse(s);
					if (i > 0)
						timerPeriodLease = i;
				}
				catch{}

				try
				{
					string s = UserSession.AppServer.AppSetting("RemotingAutoRenewPeriod") as string;
					int i = int.Parse(s);
					if (i > 0)
						renewTime = TimeSpan.FromSeconds(i);
				}
				catch{}

				try
				{
					string s = UserSession.AppServer.AppSetting("RemotingExceptionsMaxCount") as string;
					int i = int.Parse(s);
					if (i > 0)
						exceptionMaxCount = i;
				}
				catch{}

				session = userSession;
				realSponsor = objSponsor;
				leaseTime = initialLifetime;
				this.identity = identity;

				// Both timers are created disabled and armed once by the calls below, after all
				// fields are set.
				leaseTimer = new Timer(LeaseTimeAnalyzer, null, Timeout.Infinite, Timeout.Infinite);
				renewTimer = new Timer(RenewTimeAnalyzer, null, Timeout.Infinite, Timeout.Infinite);

				SetTimerLease();
				SetTimerRenew();
			}

			public void RegisterObject(MarshalByRefObject proxy)
			{
				lock(syncObjRemote)
				{
					if (proxy != null)
					{
						if (!remoteObjects.Contains(proxy))
							remoteObjects.Add(proxy);
					}
				}
			}

			public void UnregisterObject(MarshalByRefObject proxy)
			{
				lock(syncObjRemote)
				{
					if (proxy != null)
					{
						if (remoteObjects.Contains(proxy))
							remoteObjects.Remove(proxy);
					}
				}
			}

			private void SetTimerLease()
			{
				try
				{
					TimeSpan ts = LifeTime;
					// With the default multiplier 3 and a 2-minute lifetime, the check runs once
					// after 6 minutes; a zero lifetime leaves the timer unarmed, which stops the
					// cycle.
					if (ts != TimeSpan.Zero)
						leaseTimer.Change((long)(ts.TotalMilliseconds * timerPeriodLease), Timeout.Infinite);  // execute only once
				}
				catch(Exception e)
				{
					SessionManager.Log.LogException(this, e, true);
				}
			}
            /// <summary>
            /// Arms the renewal pass after renewTime, 30 seconds by default, whatever the lifetime;
            /// a zero lifetime stops re-arming.
            /// </summary>
            private void SetTimerRenew()
			{
				try
				{
					TimeSpan ts = LifeTime;
					if (ts != TimeSpan.Zero)
						renewTimer.Change((long)renewTime.TotalMilliseconds, Timeout.Infinite);  // execute only once
				}
				catch(Exception e)
				{
					SessionManager.Log.LogException(this, e, true);
				}
			}

			/// <summary>
			/// Asks the client's real sponsor for a new lifetime and stores it, so later Renewal
			/// calls and lease renewals use the client's answer.
			/// </summary>
			private void LeaseTimeAnalyzer(object state)
			{
				try
				{
					TimeSpan leaseTime = LifeTime;
					if (realSponsor != null && leaseTime != TimeSpan.Zero)
					{
						leaseTime = ((ISponsor)realSponsor).Renewal(null);
						LifeTime = leaseTime;
					}
                    // A zero lifetime, whether returned by the client or already set, releases all
                    // objects of this sponsor.
                    if (leaseTime == TimeSpan.Zero)
						StopServerSponsorship();
					// Only a check without an exception resets the counter, so ProcessException
					// counts only uninterrupted failures.
					lock(syncObj)
					{
						exceptionCount = 0;
					}
				}
				catch(Exception e)
				{
					// A failing client sponsor (for example a dropped connection) is counted here.
					// After exceptionMaxCount consecutive failures, 10 by default, the
					// lifetime is forced to zero and all objects are released.
					ProcessException(e);
				}
				finally
				{
					SetTimerLease();
				}
			}

			/// <summary>
			/// Renews the lease of each tracked object with the current lifetime, working on a
			/// snapshot so that unregistering during the loop does not change the list being
			/// walked.
			/// </summary>
			private void RenewTimeAnalyzer(object state)
			{
				try
				{
					object[] objects = null;
					lock(this.syncObjRemote)
					{
						objects = remoteObjects.ToArray();
					}
					TimeSpan leaseTime = LifeTime;
					if (objects != null)
					{
						foreach(MarshalByRefObject mbr in objects)
						{
							try
							{
								if (mbr != null)
								{
									if (leaseTime != TimeSpan.Zero)
									{
										ILease lease = mbr.GetLifetimeService() as ILease;
										if (lease != null)
										{
											// An object whose lease has already expired cannot be
											// renewed, so it alone is unregistered; the others in
											// the same pass are still renewed.
											if (lease.CurrentState != LeaseState.Expired)
												lease.Renew(leaseTime);
											else
                                                session.UnregisterRemoteObject(identity, mbr, this.realSponsor);
										}
									}
									// A zero lifetime means the sponsorship is ending, so every
									// object is released instead of renewed.
									if (leaseTime == TimeSpan.Zero)
										session.UnregisterRemoteObject(identity, mbr, this.realSponsor);
								}
							}
							catch{}
						}
						// The session lock is taken before the sponsor lock, the same order
						// RegisterRemoteObject uses when it calls RegisterObject, so no object can
						// be added between the emptiness check and the removal from the registry.
						lock(session.syncRegisteredObjects)
						lock(this.syncObjRemote)
						{
							if (this.remoteObjects.Count <= 0)
							{
								// The zero lifetime makes Renewal return zero, so the leases this
								// sponsor still holds are no longer extended and both timers stop
								// re-arming.
								LifeTime = TimeSpan.Zero;
								session.StopServerSponsorship(this);
							}
						}
					}
				}
				catch(Exception e)
				{
					SessionManager.Log.LogException(this, e, true);
				}
				finally
				{
					SetTimerRenew();
				}
			}

			/// <summary>
			/// Logs the failure and counts it; with the default maximum of 10, the tenth
			/// consecutive failure forces the lifetime to zero and releases every object.
			/// </summary>
			private void ProcessException(Exception ex)
			{
				SessionManager.Log.LogException(this, ex, true);
				bool noRemoteObjects = false;
				lock(syncObj)
				{
					if (++exceptionCount >= exceptionMaxCount)
					{
						leaseTime = TimeSpan.Zero;
						noRemoteObjects = true;
					}
				}
				try
				{
					if (noRemoteObjects)
						StopServerSponsorship();
				}
				catch(Exception e)
				{
					SessionManager.Log.LogException(this, e, true);
				}
			}

			/// <summary>
			/// Unregisters every tracked object through the session, which also calls back
			/// UnregisterObject, and then removes this sponsor from the registry if nothing is
			/// left.
			/// </summary>
			private void StopServerSponsorship()
			{
				object[] objects = null;
				lock(syncObjRemote)
				{
					objects = remoteObjects.ToArray();
				}
				if (objects != null)
				{
					foreach(MarshalByRefObject mbr in objects)
					{
						try
						{
							if (mbr != null)
								session.UnregisterRemoteObject(identity, mbr, this.realSponsor);
						}
						catch{}
					}
				}
				lock(session.syncRegisteredObjects)
				lock(syncObjRemote)
				{
					// Objects registered again meanwhile keep the sponsor in the registry.
					if (remoteObjects.Count <= 0)
						session.StopServerSponsorship(this);
				}
			}

			#region ITorretraSponsor members
			/// <summary>
			/// Period of time for which the registered remote object is active
			/// </summary>
			public TimeSpan LifeTime
			{
				get
				{
					TimeSpan lifeTime;
					lock(syncObj)
					{
						lifeTime = leaseTime;
					}
					return lifeTime;
				}
				set
				{
					lock(syncObj)
					{
						leaseTime = value;
					}
				}
			}
			#endregion
			#region ISponsor members
			/// <summary>
			/// The remoting system calls this method when a lease on an object has expired
			/// </summary>
			/// <param name="lease">The lease this sponsor is registered for.</param>
			/// <returns>The lease time extension. </returns>
			public TimeSpan Renewal(ILease lease)
			{
				// Returns the lifetime last reported by the client's sponsor, or zero once
				// sponsorship has stopped, which lets the lease expire.
				return LifeTime;
			}
			#endregion

			/// <summary>
			/// Defines default time to first renewal
			/// </summary>
			public override object InitializeLifetimeService()
			{
				// For prevention of leases of the objects in server space
				ILease lease = (ILease)base.InitializeLifetimeService();
                // An initial lease time of zero gives this sponsor an infinite lease, so its own
                // lifetime does not end while it is sponsoring other leases.
                if (lease.CurrentState == LeaseState.Initial)
					lease.InitialLeaseTime = TimeSpan.Zero;
				return lease;
			}

			#region Properties
			/// <summary>
			/// Returns the real server sponsor
			/// </summary>
			public ITorretraSponsor RealSponsor
			{
				get{return realSponsor;}
			}
			/// <summary>
			/// Returns synchronization sponsor Guid
			/// </summary>
			public Guid Identity
			{
				get{return identity;}
			}
			#endregion
		}
		#endregion
	}
}
