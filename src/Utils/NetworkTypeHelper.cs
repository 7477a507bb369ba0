/*
 * Asks the Windows Network List Manager for connected networks and returns true at the first one
 * categorised private or domain-authenticated; with none connected, or only public ones, it
 * returns false.
 */
using System.Windows;
using NETWORKLIST;
namespace DMCStack.Utils
{
    public class NetworkTypeHelper
    {
        public static bool IsNetworkPrivate()
        {
            var manager = new NetworkListManagerClass();

            var networks = manager.GetNetworks(NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED);
            foreach (INetwork network in networks)
            {
                var type = network.GetCategory();
                if (type == NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PRIVATE
                    || type == NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
