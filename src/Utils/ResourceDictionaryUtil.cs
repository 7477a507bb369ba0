/*
 * Keeps one shared static ResourceDictionary for building colors and styles in code; it stays null
 * until something assigns it.
 */
using System.Windows;

namespace DMCStack.Utils
{
    public class ResourceDictionaryUtil
    {
        // Resource dictionary required to initialize colors/styles programmatically
        private static ResourceDictionary _ResourceDictionary;
        public static ResourceDictionary Resources
        {
            get { return _ResourceDictionary; }                        
            set { _ResourceDictionary = value; }
        }
    }
}
