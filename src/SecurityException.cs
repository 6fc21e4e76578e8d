/*
 * Defines a small hierarchy of security errors rooted in SecurityException, which derives from the
 * application block's BaseApplicationException, so callers can catch the base type for any of
 * them. Each subclass builds its message from the login, server, database or domain it is given,
 * and some wrap an inner exception.
 */
using System;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace Torretra.MWS.Server.Security
{
	public class SecurityException: BaseApplicationException
    {
		public SecurityException(string msg): base(msg){}
		public SecurityException(string msg, Exception ex): base(msg, ex){}
	}

	public class DatabaseLoginFailedException: SecurityException
    {
		public DatabaseLoginFailedException(string server, string db, string user, Exception ex): base(	string.Format("Login of user {0} to SQL server '{1}', database '{2}' failed", user, server, db),  ex){}
	}

	
	public class UserNotRegisteredException: SecurityException
    {
		public UserNotRegisteredException(string server, string db, string user): base(string.Format("User {0} is not registered in the system. SQL server '{1}', database '{2}'", user, server, db)){}
		/// <summary>
		/// Takes the server and database names from SessionManager.DataManager at construction
		/// time, so that data manager must be set up before this overload runs.
		/// </summary>
		public UserNotRegisteredException(string user): this(SessionManager.DataManager.ServerName, SessionManager.DataManager.DatabaseName, user){}
	}
	
	public class UserAuthentificationException: SecurityException
    {
		public UserAuthentificationException(string user, string domain): base(string.Format("User authentification error, login: {0} , domain: {1} ", user, domain)) {}
		public UserAuthentificationException(string user, string domain, Exception ex): base(string.Format("User authentification error, login: {0} , domain: {1} ", user, domain), ex) {}
	}

	public class InvalidSessionCallException: SecurityException 
    {
		public InvalidSessionCallException(string msg): base(msg) {}
	}   
}
