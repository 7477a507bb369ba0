/*
 * Carries one media resource's description as independent settable properties (pixel size, URL,
 * protocol string, duration, bitrate and a matched protocol-info part) and renders them as one
 * comma-separated line.
 */
namespace DMCStack.Common
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Text;

    public class Resolution
    {
        public enum ProtocolInfoSubstring
        {
            NONE = 0,
            ONE,  
            TWO,
            THREE,
            FOUR
        };

        public Size Size { set; get; }
        public Uri Url { set; get; }

        public string Protocol { set; get; }

        public TimeSpan Duration { set; get; }

        public int Bitrate { set; get; }

        /// <summary>
        /// Starts as NONE, the enum's zero value, until it is assigned.
        /// </summary>
        public ProtocolInfoSubstring MatchPart { set; get; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Protocol: " +  Protocol);
            builder.Append(", Bitrate  : " + Bitrate);
            builder.Append(", Duration : " + Duration);
            builder.Append(", Url: " + Url);
            // Size prints through System.Drawing.Size's own ToString, for example {Width=1920,
            // Height=1080}; a null Url appends nothing.
            builder.Append(", Size: " + Size);
            return builder.ToString();
        }
    }
}
