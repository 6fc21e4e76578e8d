/*
 * Keeps the server's table of logged-on user sessions and answers authentication and permission
 * questions against it. Logon checks either a password or a Windows account. SetUserSession then
 * marshals a new UserSession, keys it by its client object's remoting URI and stores that URI in
 * the call context, so CurrentSession can find it again. A timer runs PollConnections to drop
 * sessions whose remoting lease is gone or expired, and RemoveSession and ForciblyDisconnectClient
 * drop sessions on demand; each access to sessionsHt locks its SyncRoot. A user's rights come from
 * their live session or a freshly built User; the admin id gets full rights or the per-site
 * maximum that BusinessModeMaxPermissionHelper reads and caches.
 */
using System;
using System.Runtime.Remoting;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Torretra.Core;
using Torretra.Core.Logger;
using Torretra.Core.Configuration;
using Torretra.Core.Information;
using Torretra.Core.Services;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Torretra.MWS.Server.Common;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace Torretra.MWS.Server.Security
{
	/// <summary>
	/// SessionManager.
	/// </summary>
	public class SessionManager: RemoteObject, ISessionManager, ISecurityManager, IAppServerObject
	{
		/// <summary>
		/// Shared logger, also used by BusinessModeMaxPermissionHelper.
		/// </summary>
		public static readonly ILogger          Log = CLoggerManager.GetLogger();

		/// <summary>
		/// Set by each constructor call, so it holds the most recently built instance.
		/// </summary>
		private static SessionManager		lastSessionManagerInstance;

		/// <summary>
		/// Maps each live UserSession (key) to the ITorretraClient it logged on with (value);
		/// ForciblyDisconnectClient uses the value to call Logoff.
		/// </summary>
		private Hashtable                   sessionsHt;
		/// <summary>
		/// Maps a remote object to the UserSession that registered it; the same instance is handed
		/// to the tracking handler, so both work on one table.
		/// </summary>
		private Hashtable					objectsHt;
		
		/// <summary>
		/// Static and set only by Initialize; AppServer and DataManager read it, so they depend on
		/// Initialize having run.
		/// </summary>
		private static IAppServerGlobal     appServerGlobal;

		/// <summary>
		/// Session deletion timer
		/// </summary>
		Timer               leaseTimer;
		/// <summary>
		/// Poll interval in milliseconds; Initialize replaces it with LeaseLivingPeriod when that
		/// parses as an int.
		/// </summary>
		int                 pollPeriod = 50000;
       
        /// <summary>
        /// When true, Logon refuses every new session; sessions already in the table are untouched.
        /// </summary>
        bool                connRestricted;

        const string str_Configuration_HOS_BusinessRules = "Configuration_HOS_BusinessRules";
		
		/// <summary>
		/// Contructor
		/// </summary>
		public SessionManager()
		{
            Log.LogMsg(this, "Torretra.MWS.Server.Security.SessionManager constructor");

            lastSessionManagerInstance = this;
            this.sessionsHt = new Hashtable();
            this.objectsHt = new Hashtable();
            // First poll after 60 seconds, then every pollPeriod milliseconds; Initialize later
            // restarts it at once with the configured period.
            this.leaseTimer = new Timer(new TimerCallback(this.PollConnections), null, 60000, pollPeriod);

            maxPermissionHelper = new BusinessModeMaxPermissionHelper();

            // Registers a process-wide remoting tracking handler over objectsHt, so disconnections
            // of registered objects reach their sessions.
            System.Runtime.Remoting.Services.TrackingServices.RegisterTrackingHandler(new TorretraRemotingTrackingHandler(this.objectsHt));

		}

		/// <summary>
		/// Returns null, creating no session, when connections are restricted or authentication
		/// fails. An empty domainUserName selects the password check; any other value selects the
		/// Windows account check.
		/// </summary>
		public IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo)
		{
          
            if (connRestricted)
            {
                Log.LogMsg(this, string.Format("User {0} cannot be logged in, because new connections are temporary restricted." , userInfo));
                return null;
            }

			///check passed user password
			///
			if(string.IsNullOrEmpty(userInfo.domainUserName))
			{
				if(!CheckPassword(userInfo.userId,userInfo.password))
				{
					Log.LogMsg(this, string.Format("User logon is fault. User = {0}", userInfo));
					return null;
				}
			}
			else
			{
				// Only confirms that the domain account maps to a user; no password is compared on
				// this path.
				if (false == CheckWindowsAuthentication(userInfo.userDomain, userInfo.domainUserName))
				{
					Log.LogMsg(this, string.Format("User logon is fault. User = {0}", userInfo));
					return null;
				}
			}

			return SetUserSession(clientObj, userInfo);
		}

		/// <summary>
		/// Check user enter password for log on system.
		/// </summary>
		/// <param name="userId">The log on user ID.</param>
		/// <param name="userPasswd">The log on user password.</param>
		/// <returns>True = check successful, user enter correct password.
		/// False = check fault, user enter incorrect password.</returns>
		public bool CheckPassword(int userId, string userPasswd)
		{
            // For the admin id a mismatch with GetAdminPwd does not fail at once; it falls through
            // to the ordinary user-table check below.
            if (userId == CommonSets.AdminId)
            {
                if (userPasswd == this.GetAdminPwd())
                {
                    return true;
                }
            }
            DataTable dt = User.GetUserTable(userId);
            if (dt != null && dt.Rows.Count > 0)
            {
                // For an unlocked user known to an available support-ID service, that service's
                // answer is final; locked users and all others go to the local passw column check.
                if (dt.Rows[0]["lockfl"].ToString() != "1")
                {
                    ISupportIDService suppIDService = (ISupportIDService)Torretra.Core.Services.ServiceManager.Services.GetService(typeof(ISupportIDService));
                    if(null != suppIDService 
                        && suppIDService.IsSuppIDServiceAvailable 
                        && suppIDService.IsUserInSuppID(userId)) 
                    {
                        return suppIDService.CheckPassword(userId , userPasswd);
                    }
                }
            }

            return this.CheckPasswordInternal(userPasswd, dt);
		}

		/// <summary>
		/// Check window login password
		/// </summary>
		/// <param name="domain">Windows domain.</param>
		/// <param name="userName">Windows user name.</param>
		/// <returns>True = The log on user is a right torretra user.</returns>
		public bool CheckWindowsAuthentication(string domain, string userName)
		{
			// Logon succeeds on this path whenever a personnel number is found for the account.
			object userID = User.GetUserPersNo(domain, userName);

			return (false == object.Equals(userID, null));
		}


		/// <summary>
		/// Returns -1 when the account is unknown or its number does not parse as an int.
		/// </summary>
		public int GetUserId(string domain, string userName)
		{
			object userID = User.GetUserPersNo(domain, userName);
			int ret =-1;
			if (false == object.Equals(userID, null))
			{
				if (!int.TryParse(userID.ToString() , out ret))
				{
					ret = -1 ;
				}
			}
			return ret;
		}

		public UserRightState GetRightState(int userId, string right)
		{
			UserRightFlags flags ;
			return this.GetRightState(userId , right , out flags);
		}

		/// <summary>
		/// flags is zeroed first so every return path leaves it defined. Sources are tried in
		/// order: admin rule, live session, then a User built in the default language. An exception
		/// in the last step is logged and yields NoAccess with flags still 0.
		/// </summary>
		public UserRightState GetRightState(int userId, string right, out UserRightFlags flags)
		{
            flags = 0;

			// This is where we check if a regular user has permission(states) to 
			// certain functions (FctList or aszun).
			// If userId = admin userId (determined by a check function), 
			// access is granted.

            if (userId == CommonSets.AdminId)
            {
                // Without the helper or without the HOS business-rules configuration, the admin
                // gets full rights with no lookup; otherwise rights are capped by the site's
                // business mode.
                if (this.maxPermissionHelper == null || !Torretra.Core.Information.SystemInfo.CurrentInfo.IsConfigurationDefined(str_Configuration_HOS_BusinessRules))
                {
                    flags = UserRightFlags.Visible | UserRightFlags.Writeable;
                    return UserRightState.Granted; //put right to max for admin, get rid of performance cost
                }
                else
                {
                    return this.maxPermissionHelper.GetRights(right , out flags);
                }
            }

			// A live session answers from its own loaded rights rather than rereading the user.
			IUserSession session = this.GetUserSession(userId); //get information
			if (session != null)
			{
                return session.GetRightState(right , out flags);
			}

			try
			{
                return new User(userId , Torretra.Core.Information.SystemInfo.CurrentInfo.DefaultLanguage).GetRightState(right , out flags);
			}
			catch(Exception exp)
			{
				Log.LogException(this, exp, true);
			}
			return UserRightState.NoAccess;
		}
		#region GetFuctionLocked
		/// <summary>
		/// Returns false when there is no session and building the User throws, because the
		/// exception is only logged.
		/// </summary>
		public bool GetFuctionLocked(int userId, string right)
		{
			bool ret = false;

			IUserSession session = this.GetUserSession(userId); //get information
			if(session!=null)
			{
				ret = session.GetFuctionLocked(right);
			}
			else
			{
				try
				{
                    ret = new User(userId, Torretra.Core.Information.SystemInfo.CurrentInfo.DefaultLanguage).GetFuctionLocked(right);
				}
				catch(Exception exp)
				{
					Log.LogException(this, exp, true);
				}
			}
			return ret;
		}
		#endregion
		/// <summary>
		/// Get Adinistrator password : for check login password
		/// </summary>
		/// <returns></returns>
        private string GetAdminPwd()
		{
			//week
			int maxDay=0;
			switch(DateTime.Today.DayOfWeek)
			{
				case DayOfWeek.Sunday:
					maxDay = 0;
					break;
				case DayOfWeek.Monday:
					maxDay = 1;
					break;
				case DayOfWeek.Tuesday:
					maxDay = 2;
					break;
				case DayOfWeek.Wednesday:
					maxDay = 3;
					break;
				case DayOfWeek.Thursday:
					maxDay = 4;
					break;
				case DayOfWeek.Friday:
					maxDay = 5;
					break;
				case DayOfWeek.Saturday:
					maxDay = 6;
					break;
			}
			int month = DateTime.Today.Month;
			int day   = DateTime.Today.Day;
			int subs  = 100-day-month;
			int add   = day+month+maxDay;
			string a1 = add.ToString();
			if(add<10)
				a1 = "0" +a1;
			string pwd = subs.ToString()+a1;
			return pwd;
		}

		/// <summary>
		/// Fails on a missing or empty table or a lock flag of "1"; otherwise compares the given
		/// password with the first row's passw column, both trimmed, so surrounding spaces are
		/// ignored.
		/// </summary>
		private bool CheckPasswordInternal(string userPasswd, DataTable userTable)
		{
			bool ret=true;
			if(userTable==null || userTable.Rows==null || userTable.Rows.Count==0)
			{
				ret = false;
			}
			else
			{
				if(userPasswd.Trim() != userTable.Rows[0]["passw"].ToString().Trim()
					|| userTable.Rows[0]["lockfl"].ToString() == "1")
				{
					ret = false;
				}
			}
			
			return ret;
		}

		/// <summary>
		/// A missing or non-numeric LeaseLivingPeriod leaves pollPeriod unchanged because the parse
		/// failure is swallowed; Change(0, ...) then runs a poll immediately.
		/// </summary>
		public void Initialize(IAppServerGlobal appServer)
		{
            SessionManager.appServerGlobal = appServer;
			string leaseTime = appServerGlobal.AppSetting("LeaseLivingPeriod") as string;
			try
			{
				pollPeriod = int.Parse(leaseTime);
			}
			catch
			{
			}
			leaseTimer.Change(0, pollPeriod);

			Log.LogMsg(this, "Torretra.MWS.Security.SessionManager.Initialize with mode="+appServer.RunMode);
		}

		private IUserSession SetUserSession(ITorretraClient clientObj, UserInfo userInfo)
		{
			//create user session
			UserSession userSession = new UserSession(userInfo);
			// Marshaled here, so that the session has its lease before the poll can see it.
			RemotingServices.Marshal(userSession);

			// The client object's remoting URI becomes the session GUID, which
			// GetUserSession(string) and CurrentSession match against.
			string newGuid = RemotingServices.GetObjectUri(clientObj as MarshalByRefObject);
			userSession.GUID = newGuid;

			// Stored under CallContextGUID in the logical call context, where CurrentSessionGuid
			// reads it back.
			CallContext.SetData(CallContextGUID, newGuid);


			lock(sessionsHt.SyncRoot)
			{
				this.sessionsHt.Add(userSession, clientObj);
				// SessionExists is raised only once the session is in the table and each removal
				// path clears it, so RegisterRemoteObject ignores objects of sessions no longer
				// held.
				userSession.SessionExists = true;
			}

			Log.Notify(this,NotifyEventId.UserLogIn,
				string.Format("User Log In {0}({1})\\{2}",userInfo.hostName,userInfo.ipAddr,userInfo.userId));
			Log.LogMsg(this, string.Format("User logon is successfull. User = {0}", userInfo));

			return userSession;
		}
		private const string CallContextGUID = "contextGUID";

        /// <summary>
        /// Timer callback. A session whose remoting lease is missing or expired is removed, flagged
        /// as gone and reported as a lost client.
        /// </summary>
        private void PollConnections(object sender)
        {
            IDictionaryEnumerator idict = null;
            IUserSession session = null;
            ILease iLease = null;

            // Any exception ends this pass; the sessions not yet checked are checked on the next
            // tick.
            try
            {

                lock (sessionsHt.SyncRoot)
                {
                    idict = sessionsHt.GetEnumerator();
                    while (idict.MoveNext())
                    {
                        session = idict.Key as IUserSession;
                        if (session != null)
                        {
                            iLease = (ILease)((MarshalByRefObject)session).GetLifetimeService();
                            // A session disconnected on the expiry of its lease has no lease left.
                            if (iLease == null || iLease.CurrentState == LeaseState.Expired)
                            {
                                sessionsHt.Remove(session);
                                ((UserSession)session).SessionExists = false;
                                // Removing an entry invalidates the enumerator, so the scan
                                // restarts from the beginning; sessions already checked are
                                // checked again and live ones are simply skipped.
                                idict = sessionsHt.GetEnumerator();

                                Log.Notify(this, NotifyEventId.ClientLost,
                                 string.Format("Lost connection with Client {0}({1})\\{2}", session.HostName, session.IPAddr, session.UserID));
                                Log.LogMsg(this, string.Format("Lost connection for session {0}", session));

                            }
                        }
                    }
                }
            }
            catch
            {
               //swallow exception for SessionManager to next time poll.
            }
        }

        /// <summary>
        /// Matches by reference, removes only the first match, logs logout and disconnect, then
        /// breaks, so the enumerator is not used after the removal.
        /// </summary>
        public void RemoveSession(IUserSession currentSession)
        {
            IDictionaryEnumerator idict = null;
            IUserSession session = null;

            lock (sessionsHt.SyncRoot)
            {
                idict = sessionsHt.GetEnumerator();
                while (idict.MoveNext())
                {
                    session = idict.Key as IUserSession;
                    if (session != null)
                    {
                        if (session == currentSession)
                        {
                            try
                            {
                                sessionsHt.Remove(session);
                                ((UserSession)session).SessionExists = false;
                                Log.Notify(this, NotifyEventId.UserLogOut,
                                        string.Format("User Log Out {0}({1})\\{2}", session.HostName, session.IPAddr, session.UserID));
                                Log.Notify(this, NotifyEventId.ClientDisconnect,
                                 string.Format("Client Disconnects {0}({1})\\{2}", session.HostName, session.IPAddr, session.UserID));
                                Log.LogMsg(this, string.Format("Session completed - {0}", session));
                                break;
                            }
                            catch
                            {
                                //swallow exception for SessionManager to next time poll.
                            }

                        }
                    }
                }

            }
        }

		/// <summary>
		/// Removes every session of the user, not just one. Each client is asked to Logoff first,
		/// and its session is removed even if that call throws.
		/// </summary>
		public void ForciblyDisconnectClient(int userId)
		{
			Log.LogMsg(this, string.Format("User {0} will be forcibly disconnected", userId));

			IDictionaryEnumerator			idict=null;
			IUserSession session = null;

			try
			{
				lock(sessionsHt.SyncRoot)
				{
					idict = sessionsHt.GetEnumerator();
					while(idict.MoveNext())
					{
						session = idict.Key as IUserSession;
                        if (session != null)
                        {
                            if (session.UserID == userId)
                            {
                                try
                                {
                                    ((ITorretraClient)idict.Value).Logoff();
                                }
                                catch
                                {
                                    //an unreachable client is disconnected all the same.
                                }
                                sessionsHt.Remove(session);
                                ((UserSession)session).SessionExists = false;
                                // Restarts the scan after a removal, for the same reason as in
                                // PollConnections.
                                idict = sessionsHt.GetEnumerator();
                            }
                        }
					}
				}
			}
			catch
			{
			//swallow exception for SessionManager to next time poll.
			}
		}

		/// <summary>
		/// A user may hold several sessions; this returns whichever matching one the Hashtable
		/// enumerates first.
		/// </summary>
		public IUserSession GetUserSession(int userId)
		{
			IDictionaryEnumerator			idict=null;
			IUserSession					session = null;

			lock(sessionsHt.SyncRoot)
			{
				idict = this.sessionsHt.GetEnumerator();
				while(idict.MoveNext())
				{
					session = idict.Key as IUserSession;
                    if (session != null)
                    {
                        if (session.UserID == userId)
                            return session;
                    }
				}
			}
			return null;
		}

		/// <summary>
		/// Linear scan by GUID, the client URI set at logon.
		/// </summary>
		public IUserSession GetUserSession(string guid)
		{
			IDictionaryEnumerator			idict=null;
			IUserSession					session = null;

			lock(sessionsHt.SyncRoot)
			{
				idict = this.sessionsHt.GetEnumerator();
				while(idict.MoveNext())
				{
					session = idict.Key as IUserSession;
					if (session != null)
					{
						if (session.GUID == guid)
							return session;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the live table itself; code that enumerates it should lock its SyncRoot as the
		/// methods here do.
		/// </summary>
		public Hashtable UserSessions { get { return sessionsHt; } }

		/// <summary>
		/// Null when the call context holds no GUID or no session in the table has that GUID any
		/// longer.
		/// </summary>
		public IUserSession CurrentSession
		{
			get
			{
				string guid = CurrentSessionGuid;
				if (guid != null)
					return GetUserSession(guid);
				return null;
			}
		}
		/// <summary>
		/// CurrentSessionGuid
		/// </summary>
		public string CurrentSessionGuid
		{
			get
			{
				// Reads what SetUserSession stored; a call context where nothing was stored gives
				// null.
				object guid = CallContext.GetData(CallContextGUID);
				if (guid == null)
					return null;
				return guid.ToString();
			}
		}

		/// <summary>
		/// Affects only later Logon calls.
		/// </summary>
		public void RestrictNewConnections( bool restricted)
		{
            if (restricted)
            {
                Log.LogMsg(this, "New connections are temporary restricted");
            }
            else
            {
                Log.LogMsg(this, "New connections are allowed");
            }
			connRestricted = restricted;
		}

		/// <summary>
		/// Objects of a session already removed are not registered; registering the same object
		/// again replaces its session.
		/// </summary>
		internal void RegisterRemoteObject(Object obj, UserSession session)
		{
			lock(objectsHt.SyncRoot)
			{
				if (session.SessionExists)
				{
					objectsHt[obj] = session;
				}
			}

			
		}

		/// <summary>
		/// Objects that were never registered are ignored.
		/// </summary>
		internal void UnregisterRemoteObject(Object obj)
		{
			lock(objectsHt.SyncRoot)
			{
				if (objectsHt.ContainsKey(obj))
				{
					objectsHt.Remove(obj);
				}
			}

			
		}
		
		internal static IAppServerGlobal AppServer
		{
			get { return appServerGlobal;}
		}

		/// <summary>
		/// Dereferences appServerGlobal, so Initialize must have run first.
		/// </summary>
		internal static IDataManager DataManager
		{
			get {return appServerGlobal.DataManagerObject;}
		}

        #region BusinessModeMaxPermissionHelper
        /// <summary>
        /// Built in the constructor; GetRightState treats null as no site limit for the admin.
        /// </summary>
        BusinessModeMaxPermissionHelper maxPermissionHelper;
        #endregion

        #region Event Handler for remoting objects
        /// <summary>
        /// Receives process-wide remoting tracking events; only disconnections are acted on.
        /// </summary>
        class TorretraRemotingTrackingHandler : System.Runtime.Remoting.Services.ITrackingHandler
        {
			private Hashtable objectsHt = null;

            public TorretraRemotingTrackingHandler(Hashtable registrations)
            {
				objectsHt = registrations;
            }

			/// <summary>
			/// The session is looked up under the table lock, and UnregisterRemoteObject is called
			/// after that lock is released. Errors are logged so they do not propagate into the
			/// remoting infrastructure.
			/// </summary>
			public void DisconnectedObject(object obj)
			{
				try
				{
					if (null != objectsHt && null != obj)
					{
						IUserSession session = null;
						lock (this.objectsHt.SyncRoot)
						{
							session = this.objectsHt[obj] as IUserSession;
						}

						if (null != session)
						{
							session.UnregisterRemoteObject(obj);
						}
					}
				}
				catch (Exception exc)
				{
					Log.LogException(this, exc, true);
				}
			}

			public void MarshaledObject(object obj, System.Runtime.Remoting.ObjRef or)
			{
			}

			public void UnmarshaledObject(object obj, System.Runtime.Remoting.ObjRef or)
			{
			}
        }
        #endregion
    }// end of class SessionManager


    /// <summary>
    /// 求职务最大权限
    /// </summary>
    /// 
    public class BusinessModeMaxPermissionHelper
    {
        /// <summary>
        /// Guards both dictionaries, which are updated together.
        /// </summary>
        readonly object syncObject = new object();
        /// <summary>
        /// Per right number, a two-element array holding state then flags.
        /// </summary>
        Dictionary<string, object[]> rightState = new Dictionary<string, object[]>();
        /// <summary>
        /// UTC time each right was last read from the database.
        /// </summary>
        Dictionary<string, DateTime> rightDate = new Dictionary<string, DateTime>();

        /// <summary>
        /// Cache lifetime in seconds; the default of 120 is replaced by SecurityRefreshPeriod only
        /// when that is a positive integer.
        /// </summary>
        readonly int securityRefreshPeriod = 2 * 60;

        public BusinessModeMaxPermissionHelper()
        {
            object o = Torretra.Core.Configuration.ConfigTree.AppSetting("SecurityRefreshPeriod");
            if (null != o)
            {
                int period;
                if (int.TryParse(o.ToString(), out period) && period > 0)
                {
                    this.securityRefreshPeriod = period;
                }
            }
        }

        /// <summary>
        /// Takes the maximum permission and flags for right {0} from the business mode of the
        /// matching site row; if nothing matches, returns {1} and {2} instead, so a successful
        /// query yields one row.
        /// </summary>
        const string queryTemplate = @"DECLARE @Table Table
                                            (
	                                            maxfctper INT,
	                                            fctflg INT
                                            )

                                            INSERT INTO @Table
                                            SELECT top 1 maxfctper,fctflg  FROM stn00 AS stn
                                            JOIN stn01 AS stn_bm ON stn.recno = 1 AND stn.SiteID IS NULL AND stn.IsHOS = 0 AND stn_bm.recno = stn.recno AND stn_bm.SiteID = stn.ID
                                            JOIN BusinessModesBosfc AS bmbosfc ON bmbosfc.BusinessModeID = stn_bm.BusinessModeID AND bmbosfc.fctno = {0}
                                            WHERE bmbosfc.maxfctper < 4

                                            IF NOT EXISTS(select * from @Table)
                                            BEGIN
	                                            INSERT INTO @Table
	                                            SELECT {1},{2}
                                            END

                                            select * from @Table";

        const string rightAttr = "maxfctper";
        const string flagAttr = "fctflg";

        /// <summary>
        /// A cache entry younger than the refresh period is returned directly; otherwise the
        /// database is queried and the result stored with a new timestamp. Example: "12" read at
        /// 10:00:00 UTC with a period of 120 is served from cache until 10:02:00, then queried
        /// again. A non-numeric rightNum skips the query, caches nothing and returns NoAccess with
        /// Visible|Writeable.
        /// </summary>
        public UserRightState GetRights(string rightNum ,out UserRightFlags flags)
        {
            UserRightState ret = UserRightState.NoAccess;
            flags = UserRightFlags.Writeable | UserRightFlags.Visible;

            DataTable table = null;
            bool needRequery = false;

            try
            {
                lock (syncObject)
                {
                    if (this.rightState.ContainsKey(rightNum) && this.rightDate.ContainsKey(rightNum))
                    {
                        if (this.rightDate[rightNum].AddSeconds(securityRefreshPeriod) > DateTime.UtcNow)
                        {
                            ret = (UserRightState)this.rightState[rightNum][0];
                            flags = (UserRightFlags)this.rightState[rightNum][1];
                        }
                        else
                        {
                            needRequery = true;
                        }
                    }
                    else
                    {
                        needRequery = true;
                    }
                }

                if (needRequery)
                {
                    int rightNumber;
                    if (int.TryParse(rightNum, out rightNumber))
                    {
                        // The query runs outside the lock so other lookups are not blocked; two
                        // threads may both query the same right, and the later write wins.
                        table = (DataTable)SessionManager.DataManager.GetDataTable("", string.Format(queryTemplate, rightNumber, (int)UserRightState.Granted, (int)(UserRightFlags.Visible | UserRightFlags.Writeable)));
                    }

                    lock (syncObject)
                    {
                        if (null != table && table.Rows.Count > 0)
                        {
                            object o = table.Rows[0][rightAttr];
                            ret = (UserRightState)Convert.ToInt32(o);

                            o = table.Rows[0][flagAttr];
                            flags = (UserRightFlags)Convert.ToInt32(o);

                            if (this.rightState.ContainsKey(rightNum))
                            {
                                this.rightState[rightNum] = new object[] { ret, flags };
                            }
                            else
                            {
                                this.rightState.Add(rightNum, new object[] { ret, flags });
                            }

                            if (this.rightDate.ContainsKey(rightNum))
                            {
                                this.rightDate[rightNum] = DateTime.UtcNow;
                            }
                            else
                            {
                                this.rightDate.Add(rightNum, DateTime.UtcNow);
                            }

                        }
                    }
                }
            }
            catch (Exception exc)
            {
                //swallow
                SessionManager.Log.LogError(this, "Error while reading max rights for site.");
                // After an error, ret is returned as it stood, which is NoAccess unless it was
                // already set from cache or query.
                SessionManager.Log.LogError(this, exc.Message);
                SessionManager.Log.LogException(this, exc, true);
            }

            return ret;
        }

    }



}
