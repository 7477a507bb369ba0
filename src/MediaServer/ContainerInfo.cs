/*
 * Holds a container's ID, name, album and top flags, and search key.
 */
namespace DMCStack.MediaServer
{
    internal class ContainerInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public bool IsAlbum { get; set; }
        public bool IsTop { get; set; }
        public string SearchKey { get; set; }
    }
}
