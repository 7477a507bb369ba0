/*
 * Tests SharingService, NetworkTypeHelper and Helper.GetMacAddress against values taken from
 * environment variables. NETWORK_CATEGORY supplies the network type, and ARP_TABLE names an ARP
 * table file. The constructor redirects the console into a StringWriter so a test can see whether
 * the control panel message was printed. Dispose restores the console and clears both variables so
 * later tests in the shared collection start clean.
 */
namespace DMCStack.Tests
{
    using System;
    using System.IO;
    using DMCStack.Common;
    using DMCStack.Utils;
    using Xunit;

    [Collection("DMCStack")]
    public class SharingTests : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public SharingTests()
        {
            Console.SetOut(this.output);
        }

        public void Dispose()
        {
            Console.SetOut(this.console);
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", null);
            Environment.SetEnvironmentVariable("ARP_TABLE", null);
        }

        [Fact]
        public void OnAPrivateNetworkSharingIsSetWithoutTheControlPanel()
        {
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", "Private");
            var sharing = new SharingService();

            sharing.SetSharing(true);
            Assert.True(sharing.GetSharing());
            sharing.SetSharing(false);
            Assert.False(sharing.GetSharing());
            sharing.SetLibraryName("Living Room");
            Assert.Equal("Living Room", sharing.GetLibraryName());
            // Nothing is asserted on this call directly; the log checks below show it logged no
            // failure.
            sharing.SharingToDevice("00-1A-2B-3C-4D-5E", true);

            // On a private network nothing, including a control panel message, should reach the
            // console.
            Assert.Equal(string.Empty, this.output.ToString());
            string marker = "sharing-" + Guid.NewGuid();
            // Waiting for a fresh marker means anything logged by the calls above is already in
            // the file before the negative checks run.
            FileLogger.Instance.Log(LogLevel.INFO, marker);
            string log = TestEnvironment.WaitForLog(marker);
            Assert.DoesNotContain("SharingToDevice failed.", log);
            Assert.DoesNotContain("Failed to set media sharing.", log);
        }

        [Fact]
        public void OnAPublicNetworkSharingReadsOffAndOpensTheControlPanel()
        {
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", "Public");
            var sharing = new SharingService();

            // On a public network sharing reads off, and asking to turn it on prints a message
            // mentioning the control panel instead.
            Assert.False(sharing.GetSharing());
            sharing.SetSharing(true);

            Assert.Contains("control panel", this.output.ToString());
        }

        [Fact]
        public void NetworkIsPrivateForPrivateAndDomainCategories()
        {
            // An unset category counts as not private.
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", null);
            Assert.False(NetworkTypeHelper.IsNetworkPrivate());
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", "Private");
            Assert.True(NetworkTypeHelper.IsNetworkPrivate());
            Environment.SetEnvironmentVariable("NETWORK_CATEGORY", "DomainAuthenticated");
            Assert.True(NetworkTypeHelper.IsNetworkPrivate());
        }

        [Fact]
        public void MacAddressComesFromACompleteArpEntryOnly()
        {
            string table = Path.Combine(TestEnvironment.Folder, "arp");
            // The file uses the /proc/net/arp column layout; flags 0x2 marks a complete entry and
            // 0x0 an incomplete one.
            File.WriteAllText(table,
                "IP address       HW type     Flags       HW address            Mask     Device\n" +
                "127.0.0.20       0x1         0x2         00:1a:2b:3c:4d:5e     *        lo\n" +
                "127.0.0.21       0x1         0x0         00:00:00:00:00:00     *        lo\n");
            Environment.SetEnvironmentVariable("ARP_TABLE", table);

            // The colon-separated address comes back with dashes and upper-case hex digits.
            Assert.Equal("00-1A-2B-3C-4D-5E", Helper.GetMacAddress("127.0.0.20"));
            Assert.Null(Helper.GetMacAddress("127.0.0.21"));
            // An address that is absent from the table also yields null.
            Assert.Null(Helper.GetMacAddress("127.0.0.22"));
        }
    }
}
