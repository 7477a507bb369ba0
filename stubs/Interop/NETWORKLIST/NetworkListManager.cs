// Stand-in for Windows' network list manager (NETWORKLIST). This machine has one connected
// network, whose category comes from the environment variable NETWORK_CATEGORY: Public (the
// default), Private or DomainAuthenticated.
namespace NETWORKLIST
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public enum NLM_ENUM_NETWORK
    {
        NLM_ENUM_NETWORK_CONNECTED = 1
    }

    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0,
        NLM_NETWORK_CATEGORY_PRIVATE = 1,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 2
    }

    public interface INetwork
    {
        NLM_NETWORK_CATEGORY GetCategory();
    }

    public interface IEnumNetworks : IEnumerable
    {
    }

    public class NetworkListManagerClass
    {
        /// <summary>
        /// Windows lists the networks the machine really has, and with other flags it can also list
        /// disconnected ones. This stub yields its one network only when the connected bit is set
        /// and an empty list otherwise.
        /// </summary>
        public IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags)
        {
            var networks = new NetworkList();
            if ((Flags & NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED) != 0)
            {
                networks.Add(new Network());
            }
            return networks;
        }

        private class NetworkList : List<INetwork>, IEnumNetworks
        {
        }

        private class Network : INetwork
        {
            public NLM_NETWORK_CATEGORY GetCategory()
            {
                string category = Environment.GetEnvironmentVariable("NETWORK_CATEGORY");
                switch (string.IsNullOrEmpty(category) ? "Public" : category)
                {
                    case "Public":
                        return NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC;
                    case "Private":
                        return NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PRIVATE;
                    case "DomainAuthenticated":
                        return NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED;
                    default:
                        throw new InvalidOperationException("NETWORK_CATEGORY must be Public, Private or DomainAuthenticated, not " + category + ".");
                }
            }
        }
    }
}
