/*
 * Reads a UPnP object property as a TimeSpan, giving TimeSpan.Zero whenever the property string
 * does not parse.
 */
using System;
using UPNPAVTOOLKITlib;

namespace DMCStack.Common
{
    static class ExtensionMethods
    {
        public static TimeSpan GetPropertyTimeSpan(this IUPnPObject obj, string name, int index)
        {
            TimeSpan s = TimeSpan.Zero;
            TimeSpan.TryParse(obj.GetPropertyString(name, index), out s);
            return s;
        }
    }
}
