/*
 * Splits a comma-separated protocolInfo list into ProtocolInfo entries without trimming; empty
 * input yields one empty entry.
 */
namespace DMCStack.Formats
{
    using System;
    using System.Collections.Generic;

    internal class ProtocolInfoParser
    {
        public static List<ProtocolInfo> GetProtocolInfos(string data)
        {
            List<ProtocolInfo> list = new List<ProtocolInfo>();
            foreach (string str in data.Split(new char[] { ',' }))
            {
                list.Add(new ProtocolInfo(str));
            }
            return list;
        }
    }
}
