/*
 * Observer callbacks for servers added, removed, and a finished search.
 */
namespace DMCStack.MediaServer
{
    public interface IServerManagerCallback
    {
        void ServerAdded(Server server);
        void ServerRemoved(Server server);
        void ServerSearchComplete();
    }
}
