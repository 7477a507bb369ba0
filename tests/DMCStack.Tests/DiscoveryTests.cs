/*
 * Checks that ServerManager and RendererManager find a device, started as a StandInServer, by its
 * UDN. They must report its details, skip locations that do not answer, and tell observers when it
 * is removed. The Observer records only removal callbacks, so each test can count how often a UDN
 * was reported gone.
 */
namespace DMCStack.Tests
{
    using System.Collections.Generic;
    using System.Net;
    using DMCStack.MediaRenderer;
    using DMCStack.MediaServer;
    using Xunit;

    [Collection("DMCStack")]
    public class DiscoveryTests
    {
        /// <summary>
        /// All three tests use this UDN, and each starts its own device with it.
        /// </summary>
        private const string Udn = "uuid:11111111-2222-3333-4444-000000000001";

        [Fact]
        public void ServerManagerFindsTheServerByUdnAndSkipsUnreachableLocations()
        {
            using (var unreachable = new StandInServer("uuid:gone", TestEnvironment.Library))
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                // Disposing the first device before UseDevices leaves a listed location that
                // nothing answers. FindByUDN must pass over it and still find the second device.
                unreachable.Dispose();
                TestEnvironment.UseDevices(unreachable, device);
                var manager = new ServerManager();

                Server server = manager.FindByUDN(Udn);

                Assert.Equal(Udn, server.UniqueDeviceName);
                Assert.Equal("Stand-in Media Server", server.Name);
                Assert.Equal("Stand-in Media Server", server.ModelName);
                Assert.Equal(IPAddress.Loopback, server.IPAddress);
                Assert.Same(server, manager.GetActiveByUDN(Udn));
                Assert.Null(manager.FindByUDN("uuid:unknown"));
            }
        }

        [Fact]
        public void ServerIsValidWhileRunningAndReportedRemovedOnceStopped()
        {
            var manager = new ServerManager();
            var observer = new Observer();
            manager.Observers.Add(observer);
            Server server;
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);
                server = manager.FindByUDN(Udn);
                Assert.True(manager.Present(Udn));
                Assert.True(manager.CheckAccess(Udn));
                Assert.True(server.IsValid());
            }

            // Once the device has stopped, the first Validate fails and reports the removal. A
            // second Validate fails without reporting it again, so Removed holds the UDN once.
            Assert.False(manager.CheckAccess(Udn));
            Assert.False(server.Validate());
            Assert.Equal(new[] { Udn }, observer.Removed);
            Assert.False(manager.Present(Udn));
            Assert.False(server.Validate());
            Assert.Single(observer.Removed);

            // ReportRemoval notifies observers even though the removal was already reported, which
            // gives the UDN a second time.
            server.ReportRemoval();
            Assert.Equal(new[] { Udn, Udn }, observer.Removed);
        }

        [Fact]
        public void RendererManagerFindsADeviceByUdnAndReportsItsRemoval()
        {
            var manager = new RendererManager();
            var observer = new Observer();
            manager.Observers.Add(observer);
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);

                Renderer renderer = manager.FindByUDN(Udn);

                // The same MediaServer device is found here through RendererManager by its UDN.
                Assert.Equal("Stand-in Media Server", renderer.Name);
                Assert.Equal(IPAddress.Loopback, renderer.IPAddress);
                Assert.True(manager.Present(Udn));
                Assert.True(manager.CheckAccess(Udn));
                Assert.Same(renderer, manager.GetActiveByUDN(Udn));
                Assert.Same(renderer, manager.FindByUDN(Udn));
                Assert.Equal(new[] { renderer }, manager.GetRenderers());
                Assert.Null(manager.FindByUDN("uuid:unknown"));

                // ReportRemoval also drops the renderer from the manager: Present turns false and
                // GetRenderers is empty.
                renderer.ReportRemoval();

                Assert.Equal(new[] { Udn }, observer.Removed);
                Assert.False(manager.Present(Udn));
                Assert.Empty(manager.GetRenderers());
            }
        }

        /// <summary>
        /// Implements both callback interfaces so one instance can watch either manager. Additions
        /// and search completion are ignored.
        /// </summary>
        private class Observer : IServerManagerCallback, IRendererManagerCallback
        {
            public readonly List<string> Removed = new List<string>();

            public void ServerAdded(Server server)
            {
            }

            public void ServerRemoved(Server server)
            {
                this.Removed.Add(server.UniqueDeviceName);
            }

            public void ServerSearchComplete()
            {
            }

            public void RendererAdded(Renderer renderer)
            {
            }

            public void RendererRemoved(Renderer renderer)
            {
                this.Removed.Add(renderer.UniqueDeviceName);
            }

            public void RendererSearchComplete()
            {
            }
        }
    }
}
