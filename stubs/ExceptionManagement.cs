// Stand-in for Microsoft's Exception Management Application Block: the base of the module's exceptions.
using System;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	public class BaseApplicationException: ApplicationException
	{
		public BaseApplicationException(string message): base(message) {}
		public BaseApplicationException(string message, Exception inner): base(message, inner) {}
	}
}
