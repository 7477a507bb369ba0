using System.Collections.Generic;

namespace DMCStack.MediaServer
{
    /// <summary>
    /// Server-side manager. Server.IsValid and Validate rely on Present, CheckAccess and
    /// ReportRemoval keyed by UDN.
    /// </summary>
    public interface IServerManager
    {
        /// <summary>
        /// A list of observers that are being notified 
        /// </summary>
        List<IServerManagerCallback> Observers
        {
            get;
        }

        void FindServers();
        Server FindByUDN(string udn);
        bool Present(string udn);
        Server GetActiveByUDN(string udn);
        bool CheckAccess(string udn);
        void ReportRemoval(Server server);
    }
}
