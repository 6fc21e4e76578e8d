// Stand-in for the Torretra service registry: service objects that the host adds, found by type or by the type's name.
using System;
using System.Collections;

namespace Torretra.Core.Services
{
	public class ServiceManager
	{
		public static readonly ServiceManager Services = new ServiceManager();

		private readonly Hashtable services = Hashtable.Synchronized(new Hashtable());

		public void AddService(Type type, object service)
		{
			services[type] = service;
		}

		public object GetService(Type type)
		{
			return services[type];
		}

		public object GetService(string typeName)
		{
			foreach (Type type in new ArrayList(services.Keys))
			{
				if (type.FullName == typeName || type.Name == typeName)
					return services[type];
			}
			return null;
		}
	}
}
