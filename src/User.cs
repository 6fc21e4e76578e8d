/*
 * Loads a user's record and level from the database and answers permission questions for that user
 * with SQL built from fixed templates. The constructor formats the base rights query once and, for
 * anyone but the admin, fetches the user and level rows or throws. GetRightState asks GetRightRow
 * for the row matching a function number, and GetRightRow serves it from a per-instance cache
 * until the refresh period passes, then queries again. The admin skips every query and gets full
 * rights.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Data;
using Torretra.MWS.Common;
using Torretra.Core;
using Torretra.Core.Configuration;
using Torretra.Core.Logger;
using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Server.Security
{
	public class User
    {
		private int userId;
		private string userLanguage;
		/// <summary>
		/// Rights query with user, language, flag column and type list already filled in;
		/// GetRightRow appends a function filter to it.
		/// </summary>
		private string curSql;
		private DataRow levelRow;
		private DataRow userRow;

		private static readonly string LEVELID_COL = "uclass";
		private static readonly string LEVELNAME_COL = "utext";
		private static readonly string FUNCID_COL = "fctno";
		private static readonly string FUNCNAME_COL = "fcttext";
		private static readonly string PERM_COL = "fctper";
		private static readonly string FLAG_COL = "fctflg";

		private static readonly string RIGHTS_TABLE = "bos03";
		private static readonly string FUNCS_TABLE = "bosfc";
		private static readonly string LEVELS_TABLE = "lev00";
		private static readonly string USERS_TABLE = "emp00";
        private static readonly string WA_USERS_TABLE = "emp01";

		/// <summary>
		/// Placeholders: {0} user number, {1} language number, {2} flag column expression, {3}
		/// HOSType list. The function table is joined twice, as the _main alias at the fixed
		/// language 1033 and plainly at the user's language, and isnull prefers the user's text,
		/// falling back to the 1033 text. The where clause drops rights whose function exists in
		/// neither.
		/// </summary>
		private static readonly string BASE_SQL =  "select " + LEVELS_TABLE + "." + LEVELID_COL + 
							", " + LEVELS_TABLE + "." + LEVELNAME_COL + 
							", " + RIGHTS_TABLE + "." + FUNCID_COL + 
							", isnull(" + FUNCS_TABLE + "." + FUNCNAME_COL + ", " + FUNCS_TABLE + "_main." + FUNCNAME_COL + 
							") as " + FUNCNAME_COL + 
							", " + RIGHTS_TABLE + "." + PERM_COL + 
							", {2}" + 
							" from " + LEVELS_TABLE + 
							" inner join " + RIGHTS_TABLE + 
							" on " + LEVELS_TABLE + "." + LEVELID_COL + "=" + RIGHTS_TABLE + ".bclass and " + LEVELS_TABLE + ".sysid='0'" + 
							" inner join " + USERS_TABLE + " on " +  LEVELS_TABLE + "." + LEVELID_COL + "=" + USERS_TABLE + ".bclass and " + USERS_TABLE + ".lockfl='0' and " + USERS_TABLE + ".HOSType in ({3})" +
							" and " + USERS_TABLE + ".persno={0}" +
                            " left join " + FUNCS_TABLE + " " + FUNCS_TABLE + "_main" +
                            " on " + RIGHTS_TABLE + "." + FUNCID_COL + "=" + FUNCS_TABLE + "_main." + FUNCID_COL +
                            " and " + FUNCS_TABLE + "_main.lockfl='0'" +
                            " and " + FUNCS_TABLE + "_main.device_no=0" + 
                            " and " + FUNCS_TABLE + "_main.lang=1033" +
                            " left join " + FUNCS_TABLE + 
							" on " + RIGHTS_TABLE + "." + FUNCID_COL + "=" + FUNCS_TABLE + "." + FUNCID_COL +
							" and " + FUNCS_TABLE + ".lockfl='0'" +
                            " and " + FUNCS_TABLE + ".device_no=0" + 
                            " and " + FUNCS_TABLE + ".lang={1}" + 
                            " where isnull(" + FUNCS_TABLE + "." + FUNCID_COL + ", " + FUNCS_TABLE + "_main." + FUNCID_COL + ") is not null ";

		private static readonly string LEVEL_SQL = "select " + LEVELS_TABLE + "." + LEVELID_COL + 
							", " + LEVELS_TABLE + "." + LEVELNAME_COL + 
							" from " + LEVELS_TABLE + 
							" inner join " + USERS_TABLE + 
							" on " + LEVELS_TABLE + "." + LEVELID_COL + "=" + USERS_TABLE + ".bclass and " + LEVELS_TABLE + ".sysid='0'" + 
							" and " + USERS_TABLE + ".lockfl='0' and " + USERS_TABLE + ".HOSType in ({1})" +
                            " and " + USERS_TABLE + ".persno={0} ";

		private static readonly string USER_SQL = "select " + USERS_TABLE + ".* from " + USERS_TABLE + 
							" where " + USERS_TABLE + ".lockfl='0' and " + USERS_TABLE + ".HOSType in ({1})" +
						    " and " + USERS_TABLE + ".persno={0} ";

        /// <summary>
        /// {0} and {1} sit inside quotes, so the domain and name pass through ToSqlText first; {2}
        /// is the HOSType list.
        /// </summary>
        private static readonly string WA_USER_SQL = "select "
                            + USERS_TABLE
                            + ".persno from "
                            + USERS_TABLE
                            + " inner join " + WA_USERS_TABLE
                            + " on " + WA_USERS_TABLE
                            + ".empid = " + USERS_TABLE
                            + ".id and " + WA_USERS_TABLE + ".userdomain = '{0}' and " + WA_USERS_TABLE + ".username = '{1}'"
							+ " and " + USERS_TABLE + ".lockfl='0' and " + USERS_TABLE + ".HOSType in ({2})";

		
		/// <summary>
		/// {0} table, {1} language number, {2} function number; yields the function's lockfl value.
		/// </summary>
		private static readonly string FUNC_SQL = "select lockfl from {0} where lang = {1} and device_no=0 and fctno = {2}";


		Torretra.Core.Logger.ILogger Log { get { return SessionManager.Log; } }

		private static string ToSqlText(string value)
		{
			// Doubles single quotes so the value stays inside a quoted literal, e.g. it's becomes
			// it''s; null passes through.
			return value == null ? null : value.Replace("'", "''");
		}

		private static string ToSqlNumber(string value)
		{
			long number;
			// Accepts only an integer after trimming and re-renders it; anything else, including
			// null, becomes the SQL keyword NULL, e.g. " 42 " gives 42 and "abc" gives NULL.
			if (value != null && long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
			{
				return number.ToString(CultureInfo.InvariantCulture);
			}
			return "NULL";
		}

		internal static object GetUserPersNo(string userdomain, string username)
        {
            // The type list is 1 when COSInstalled and 0,1 otherwise, the same rule the user,
            // level and rights queries use.
            return SessionManager.DataManager.GetScalarValue(string.Format(WA_USER_SQL, ToSqlText(userdomain), ToSqlText(username), (SessionManager.AppServer.COSInstalled ? "1" : "0,1")));
		}

		internal static DataTable GetUserTable(int userId)
        {
			return SessionManager.DataManager.GetDataTable(USERS_TABLE, string.Format(USER_SQL, userId, (SessionManager.AppServer.COSInstalled ? "1" : "0,1"))) as DataTable;
		}

		internal static DataTable GetLevelTable(int userId)
        {
			return SessionManager.DataManager.GetDataTable(LEVELS_TABLE, string.Format(LEVEL_SQL, userId, (SessionManager.AppServer.COSInstalled ? "1" : "0,1"))) as DataTable;
		}
		internal User(IUserSession session) : this(session.UserID, session.UserLanguage) {}


        /// <summary>
        /// Lifetime of loadedRights entries; the constructor replaces it with a positive
        /// SecurityRefreshPeriod setting.
        /// </summary>
        private readonly int securityRefreshPeriod = 120; //seconds
		private string defaultLanguage = "1033";
		private Hashtable loadedRights = new Hashtable(); // <right>:<rights DataRow> - permissions filter for required right

		internal User(int userId, string userLanguage)
		{
            int period;
            object val = ConfigTree.AppSetting("SecurityRefreshPeriod");
            // A missing, non-numeric, zero or negative setting keeps the 120-second default.
            if (val != null && int.TryParse(val.ToString(), out period) && period > 0)
            {
                securityRefreshPeriod = period;
            }
            this.userId = userId;
			this.userLanguage = userLanguage;

			// Built once, so the language and installed-component choices are fixed for this
			// instance. Without HOSInstalled the flag column is a constant 0, so GetRightState
			// yields no flags.
			this.curSql = string.Format(BASE_SQL, this.userId, ToSqlNumber(this.userLanguage), SessionManager.AppServer.HOSInstalled ? RIGHTS_TABLE + "." + FLAG_COL :
			 "0 as " + FLAG_COL, (SessionManager.AppServer.COSInstalled ? "1" : "0,1"));
			// The admin has no user or level rows, so UserRow and LevelRow stay null for it.
			if(!IsAdmin)
			{
				DataTable users = GetUserTable(this.userId);
				DataTable levels = GetLevelTable(this.userId);
				if (users != null && users.Rows.Count > 0 && levels != null && levels.Rows.Count > 0)
				{
					// The password column is dropped before the row is kept, so UserRow and
					// Property never return it.
					users.Columns.Remove("passw");
					this.userRow = users.Rows[0];
					this.levelRow = levels.Rows[0];
				}
				else
				{
					// Both a user row and a level row are required; the error is logged before it
					// propagates and no object is created.
					Exception ex = new UserNotRegisteredException(this.userId.ToString());
					Log.LogException(this, ex, true);
					throw ex;
				}
			}
		}

		internal DataRow LevelRow { get { return levelRow; } }

		internal DataRow UserRow { get { return userRow; } }

		// <right>:<rights DataRow> - permissions filter for required right
		internal DataRow GetRightRow(string right)
		{
			DataRow res = null;

            // Entries are two-element arrays holding the DataRow and its UTC load time; one loaded
            // at time T is reused through T plus 120 seconds under the default period, then
            // reloaded.
            object[] cacheRow = loadedRights[right] as object[];
            if (cacheRow != null && ((DateTime)cacheRow[1]).AddSeconds(securityRefreshPeriod) >= DateTime.UtcNow)
            {
                res = (DataRow)cacheRow[0];                    
            }
            else
            {
                DataTable rights = SessionManager.DataManager.GetDataTable(RIGHTS_TABLE, curSql + string.Format(" and isnull({0}.{1}, {0}_main.{1})={2}", FUNCS_TABLE, FUNCID_COL, ToSqlNumber(right))) as DataTable;
                // A right with no row is not cached, so every call for it queries again.
                if (rights != null && rights.Rows.Count > 0)
                {
                    res = rights.Rows[0];
                    loadedRights[right] = new object[] { res, DateTime.UtcNow };
                }                
            }
			return res;
		}		

		#region Public members

		/// <summary>
		/// Access denied if UserRightState.Denied or UserRightState.Banned. 
		/// Access granted if UserRightState.Read, UserRightState.Write, UserRightState.Create, UserRightState.Delete or  UserRightState.All. 
		/// </summary>
		public UserRightState GetRightState(string right)
		{
			UserRightFlags flags;
			return GetRightState(right, out flags);
		}


        /// <summary>
        /// Reads the lock flag in the user's language; if that language has no row it checks
        /// defaultLanguage, and a function absent from both counts as locked. An exception in
        /// either query or conversion leaves the result false.
        /// </summary>
        public bool GetFuctionLocked(string right)
        {
            bool ret = false;
            object obj = null;
            try
            {
                obj = SessionManager.DataManager.GetScalarValue(string.Format(FUNC_SQL, FUNCS_TABLE, ToSqlNumber(this.userLanguage), ToSqlNumber(right)));
                if (obj != null)
                {
                    ret = int.Parse(obj.ToString()) > 0;
                }
                else
                {
                    obj = SessionManager.DataManager.GetScalarValue(string.Format(FUNC_SQL, FUNCS_TABLE, this.defaultLanguage, ToSqlNumber(right)));
                    ret = (obj == null) || Convert.ToInt32(obj) > 0;
                }
            }
            catch
            {
            }
            return ret;
        }

		/// <summary>
		/// Access denied if UserRightState.Denied or UserRightState.Banned. 
		/// Access granted if UserRightState.Read, UserRightState.Write, UserRightState.Create, UserRightState.Delete or  UserRightState.All. 
		/// </summary>
		public UserRightState GetRightState(string right, out UserRightFlags flags)
		{
			flags = UserRightFlags.None;
			UserRightState state = UserRightState.Denied;
			if(IsAdmin)
			{
				flags = UserRightFlags.All;
				return UserRightState.All;
			}

			DataRow rights = GetRightRow(right);
			if (rights != null) 
			{				
				try
				{
					int permVal = int.Parse(rights[PERM_COL].ToString());                    
					int flagsVal = int.Parse(rights[FLAG_COL].ToString());                    
					
					// The low four bits of the permission hold the state and the low two bits of
					// the flag value hold flags, e.g. permission 37 (0x25) gives state 5 and flag
					// value 6 gives flags 2. A state not defined in UserRightState leaves the
					// result Denied.
					int stateVal = (permVal & 0xF);					
					flags = (UserRightFlags)(flagsVal & 0x3);
				
					if(Enum.IsDefined(typeof(UserRightState), stateVal))
                    {
						state = (UserRightState)stateVal;						
                    }
				}
				catch(Exception ex)
				{
					// A non-numeric column value is logged and the right falls back to Denied with
					// no flags.
					Log.LogException(this, ex, true);
					flags = UserRightFlags.None;
					state = UserRightState.Denied;
				}
			}
			
			return state;
		}

		/// <summary>
		/// public access to user properties
		/// </summary>
		public object Property(string propertyName)
		{
			// Returns null for unknown column names, and for the admin, who has no user row,
			// instead of throwing.
			return (UserRow != null && UserRow.Table.Columns.Contains(propertyName))? UserRow[propertyName] : null;
		} 

		#endregion

		#region Properties

		public int UserID { get { return userId; } }

		/// <summary>
		/// The admin name needs no UserRow; for everyone else persname is cast to string.
		/// </summary>
		public string UserName { get { return IsAdmin ? "MASTER" : (string)UserRow["persname"];} }

		public bool IsAdmin { get { return UserID == CommonSets.AdminId; }}

		#endregion
	}
}
