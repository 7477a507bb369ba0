using System.Runtime.InteropServices;

namespace DMCStack.Utils
{
    /// <summary>
    /// Native methods used for network functions
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Sends an ARP request
        /// </summary>
        /// <param name="DestIP">Destination IP to send ARP to</param>
        /// <param name="SrcIP">Source IP of the network interface adapter</param>
        /// <param name="pMacAddr">MAC address of the network interface adapter</param>
        /// <param name="PhyAddrLen">Physical address length as part of ARP spec</param>
        /// <returns></returns>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern int SendARP(int DestIP, int SrcIP,
            [Out] byte[] pMacAddr, ref uint PhyAddrLen);
    }
}
