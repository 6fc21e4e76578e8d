/*
 * Tests how a session keeps the objects that a client registers with its sponsor. Each host uses
 * one-second lease and renewal settings under the process-wide two-second leases that Host sets.
 * Each Service is marshaled in this process, and each Sponsor counts the server's renewal calls,
 * so that Released can tell when the server stops asking.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using Torretra.Core.Services;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Xunit;

namespace Torretra.MWS.Server.Security.Tests
{
	public class RemoteObjectTests
	{
		private static Host NewHost(string exceptionsMaxCount = "10")
		{
			// Settings go in name, value pairs; the tests expect RemotingExceptionsMaxCount failed
			// renewals in a row to end a registration.
			return new Host("RemotingLeasePeriod", "1", "RemotingAutoRenewPeriod", "1", "RemotingExceptionsMaxCount", exceptionsMaxCount);
		}

		private static Sponsor Register(IUserSession session, Service service, string failures = "")
		{
			Sponsor sponsor = new Sponsor { Failures = failures };
			// The sponsor's own LifeTime, 100 ms unless set, is given as the initial lifetime.
			session.RegisterRemoteObject(service, sponsor, sponsor.LifeTime);
			return sponsor;
		}

		private static bool Disconnected(MarshalByRefObject obj)
		{
			// A marshaled Service has a URI until it is disconnected, so null stands for released.
			return RemotingServices.GetObjectUri(obj) == null;
		}

		[Fact]
		public void ARegisteredObjectLivesOnItsLeaseUntilTheClientsSponsorAnswersZero()
		{
			using (Host host = NewHost())
			{
				Service service = Service.Marshaled();
				IUserSession session = host.LogonAdmin();
				Sponsor sponsor = Register(session, service);

				// Three seconds outlasts the two-second lease, so a still-connected object shows
				// that the sponsor kept renewing it; a zero answer is then expected to end it.
				Thread.Sleep(3000);
				Assert.False(Disconnected(service));
				Assert.True(sponsor.Renewals > 0);
				sponsor.LifeTime = TimeSpan.Zero;
				Assert.True(Host.WaitFor(sponsor.Released));
				Assert.True(Host.WaitFor(() => Disconnected(service)));
			}
		}

		[Fact]
		public void FailuresInARowOfTheClientsSponsorReleaseTheObjects()
		{
			using (Host host = NewHost("3"))
			{
				IUserSession session = host.LogonAdmin();
				Sponsor sponsor = Register(session, Service.Marshaled(), "FF.FFF");

				Assert.True(Host.WaitFor(sponsor.Released));
				// Calls 1 and 2 fail, 3 succeeds and 4 to 6 fail, so only the last three are three
				// in a row; exactly 6 calls means that the success reset the count and that no
				// call followed the third failure.
				Assert.Equal(6, sponsor.Renewals);
			}
		}

		[Fact]
		public void ADisconnectedObjectIsReleasedThroughTheTrackingHandler()
		{
			using (Host host = NewHost())
			{
				Service service = Service.Marshaled();
				IUserSession session = host.LogonAdmin();
				Sponsor sponsor = Register(session, service);
				RemotingServices.Disconnect(service);

				Assert.True(Host.WaitFor(sponsor.Released));
			}
		}

		[Fact]
		public void ADisposedSessionReleasesItsObjects()
		{
			using (Host host = NewHost())
			{
				Service service = Service.Marshaled();
				IUserSession session = host.LogonAdmin();
				Sponsor sponsor = Register(session, service);
				((IDisposable)session).Dispose();

				Assert.True(Host.WaitFor(sponsor.Released));
				Assert.True(Host.WaitFor(() => Disconnected(service)));
			}
		}

		[Fact]
		public void ARegisteredServiceIsHandedOutAndReleasedOnUnregister()
		{
			using (Host host = NewHost())
			{
				ServiceManager.Services.AddService(typeof(ISupportIDService), new SupportIDService());
				try
				{
					IUserSession session = host.LogonAdmin();
					Sponsor sponsor = new Sponsor();
					// Found by the interface's short name; the host sets no SupportIDUsers, so the
					// false below is the answer of the instance added just above.
					ISupportIDService service = (ISupportIDService)session.RegisterRemoteService(sponsor.Identity, "ISupportIDService", sponsor, sponsor.LifeTime);

					Assert.False(service.IsSuppIDServiceAvailable);
					Assert.True(Host.WaitFor(() => sponsor.Renewals > 0));
					session.UnregisterRemoteObject(service, sponsor);
					Assert.True(Host.WaitFor(sponsor.Released));
				}
				finally
				{
					ServiceManager.Services.AddService(typeof(ISupportIDService), null);
				}
			}
		}

		[Fact]
		public void ObjectsOfOneIdentityShareTheSponsorAndARepeatedRegistrationCountsOnce()
		{
			using (Host host = NewHost())
			{
				IUserSession session = host.LogonAdmin();
				Service first = Service.Marshaled();
				Service second = Service.Marshaled();
				Sponsor sponsor = Register(session, first);
				// First is registered twice and second once under the same Identity; one
				// unregister is expected to disconnect first while second keeps the sponsor in
				// use.
				session.RegisterRemoteObject(first, sponsor, sponsor.LifeTime);
				session.RegisterRemoteObject(second, sponsor, sponsor.LifeTime);
				session.UnregisterRemoteObject(first, sponsor);

				Assert.True(Host.WaitFor(() => Disconnected(first)));
				Assert.False(Disconnected(second));
				Assert.False(sponsor.Released());
				session.UnregisterRemoteObject(second, sponsor);
				Assert.True(Host.WaitFor(sponsor.Released));
			}
		}
	}

	public class Service: MarshalByRefObject
	{
		public static Service Marshaled()
		{
			Service service = new Service();
			RemotingServices.Marshal(service);
			return service;
		}
	}

	/// <summary>
	/// The client's lease sponsor: answers its lifetime, or fails where Failures says 'F' for that call.
	/// </summary>
	public class Sponsor: MarshalByRefObject, ITorretraSponsor, ISponsor
	{
		public int Renewals;
		public string Failures = "";

		public Guid Identity { get; set; } = Guid.NewGuid();

		public TimeSpan LifeTime { get; set; } = TimeSpan.FromMilliseconds(100);

		public TimeSpan Renewal(ILease lease)
		{
			// Renewals may come on several threads, hence the interlocked count; a call past the
			// end of Failures, or on any character but 'F', answers LifeTime.
			int renewal = Interlocked.Increment(ref Renewals);
			if (renewal <= Failures.Length && Failures[renewal - 1] == 'F')
				throw new RemotingException("client lost");
			return LifeTime;
		}

		/// <summary>
		/// True where the server no longer asks this sponsor.
		/// </summary>
		public bool Released()
		{
			int renewals = Renewals;
			// Half a second spans several 100 ms lifetimes, so a sponsor that is still held would
			// be asked in between.
			Thread.Sleep(500);
			return renewals == Renewals;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
