/*
 * Holds one device's settings as four plain properties: a unique device name, a display name, type
 * text and a marked flag.
 */
namespace DMCStack.Utils
{
    public class DeviceConfig
    {
        public string UniqueDeviceName
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public bool IsMarked
        {
            get;
            set;
        }
    }
}
