/*
 * Chooses which of an item's resolutions a renderer can play and orders them best first. The
 * renderer's comma-separated protocolInfo list is parsed once at construction. IsMatch compares
 * the colon-separated fields of two protocolInfo strings. The first three fields must agree or be
 * "*", and the fourth then decides between a partial (THREE) and a full (FOUR) match.
 * GetPossibleMatches filters resolutions with these levels and sorts the result with a music or a
 * video comparer, chosen by the playlist item.
 */
namespace DMCStack.Formats
{
    using DMCStack.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Drawing;

    internal class ProtocolHelper
    {
        private List<ProtocolInfo> protocolInfos;
        private PlayListItem playListItem;

        internal List<ProtocolInfo> ProtocolInfos
        {
            get { return protocolInfos; }
            set { protocolInfos = value; }
        }

        public ProtocolHelper(string data, PlayListItem item)
        {
            this.protocolInfos = ProtocolInfoParser.GetProtocolInfos(data);
            this.playListItem = item;
        }

        /// <summary>
        /// Example: "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL" against
        /// "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD" gives THREE. Against
        /// "http-get:*:video/mp4:*" it gives FOUR.
        /// </summary>
        public static Resolution.ProtocolInfoSubstring IsMatch(string s1, string s2)
        {
            Resolution.ProtocolInfoSubstring result = Resolution.ProtocolInfoSubstring.NONE;
            try
            {
                string[] parts1 = s1.Split(new char[] { ':' });
                string[] parts2 = s2.Split(new char[] { ':' });
                int index = 0;
                while (index < 3)
                {
                    if (parts1[index] != "*" && parts2[index] != "*" && parts1[index] != parts2[index])
                    {
                        // Any mismatch in the first three fields returns NONE at once.
                        return result;
                    }
                    index++;
                }
                // From here on, an exception returns THREE. For example, a string with only three
                // fields throws on parts1[3] and yields THREE.
                result = Resolution.ProtocolInfoSubstring.THREE;
                if (parts1[3] == "*" || parts2[3] == "*")
                {
                    result = Resolution.ProtocolInfoSubstring.FOUR;
                    return result;
                }
                parts1 = parts1[3].Split(new char[] { ';' });
                parts2 = parts2[3].Split(new char[] { ';' });

                Dictionary<string, string> d1 = new Dictionary<string, string>();
                Dictionary<string, string> d2 = new Dictionary<string, string>();

                foreach (string s in parts1)
                {
                    string[] kv = s.Split(new char[] { '=' });
                    if (kv.Length == 2)
                    {
                        // A repeated key makes Add throw, and the catch then returns THREE.
                        d1.Add(kv[0], kv[1]);
                    }
                }

                foreach (string s in parts2)
                {
                    string[] kv = s.Split(new char[] { '=' });
                    if (kv.Length == 2)
                    {
                        d2.Add(kv[0], kv[1]);
                    }
                }

                // Only DLNA.ORG_PN decides a full match. Other parameters such as flags are
                // ignored.
                if (d1.ContainsKey("DLNA.ORG_PN") && d2.ContainsKey("DLNA.ORG_PN") &&
                    d1["DLNA.ORG_PN"] == d2["DLNA.ORG_PN"])
                {
                    result = Resolution.ProtocolInfoSubstring.FOUR;
                    return result;
                }
                return result;
            }
            catch
            {
                // Null strings and strings with fewer than three fields give NONE.
                return result;
            }
        }

        public List<Resolution> GetPossibleMatches(IEnumerable<Resolution> resolutions)
        {
            List<Resolution> originalMatches = new List<Resolution>();
            List<Resolution> convertedMatches = new List<Resolution>();
            bool isOriginal = false;
            foreach (Resolution resolution in resolutions)
            {
                // A resolution whose protocol contains "CI=1" counts as converted. All others
                // count as original.
                isOriginal = !resolution.Protocol.Contains("CI=1");
                foreach (ProtocolInfo info in protocolInfos)
                {
                    // MatchPart is overwritten for each renderer entry, so it keeps the value from
                    // the entry that matched or from the last entry tried.
                    resolution.MatchPart = IsMatch(resolution.Protocol, info.OriginalString);
                    if (isOriginal)
                    {
                        // Originals are accepted on a partial or a full match. Converted
                        // resolutions below need FOUR.
                        if ((resolution.MatchPart == Resolution.ProtocolInfoSubstring.THREE) || (resolution.MatchPart == Resolution.ProtocolInfoSubstring.FOUR))
                        {
                            originalMatches.Add(resolution);
                            break;
                        }
                        continue;
                    }
                    if (resolution.MatchPart == Resolution.ProtocolInfoSubstring.FOUR)
                    {
                        convertedMatches.Add(resolution);
                        break;
                    }
                }
            }
            // Converted matches win whenever there are any, even if originals also matched.
            List<Resolution> list = (convertedMatches.Count > 0) ? convertedMatches : originalMatches;
            // A null playListItem falls back to the video ordering.
            if ((playListItem != null) && playListItem.LibraryContainer.IsMusicItem)
            {
                list.Sort(new Comparison<Resolution>(this.BestMatchMusicTrack));
                return list;
            }
            list.Sort(new Comparison<Resolution>(this.BestMatch));
            return list;
        }

        /// <summary>
        /// http sorts before rtsp, and equal sizes tie. An unknown (empty) size sorts after a known
        /// one. Aspect ratio is truncated to one decimal, so 1920x1080 and 1280x720 both give 1.7,
        /// and the larger area comes first. Otherwise the wider ratio sorts first.
        /// </summary>
        private int BestMatch(Resolution a, Resolution b)
        {
            // Protocols that are neither http nor rtsp, or that share a prefix, fall through to
            // the size comparison.
            if (a.Protocol.StartsWith("rtsp") && b.Protocol.StartsWith("http"))
            {
                return 1;
            }
            if (a.Protocol.StartsWith("http") && b.Protocol.StartsWith("rtsp"))
            {
                return -1;
            }
            if (a.Size == b.Size)
            {
                return 0;
            }
            // 0/0 gives no ratio to compare.
            if (a.Size.IsEmpty || b.Size.IsEmpty)
            {
                return a.Size.IsEmpty ? 1 : -1;
            }
            double ratioA = Math.Truncate((double)a.Size.Width / a.Size.Height * 10.0) / 10.0;
            double ratioB = Math.Truncate((double)b.Size.Width / b.Size.Height * 10.0) / 10.0;
            if (ratioA == ratioB)
            {
                if ((a.Size.Height * a.Size.Width) >= (b.Size.Height * b.Size.Width))
                {
                    return -1;
                }
                return 1;
            }
            if (!(ratioA < ratioB))
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Puts audio/L16 entries last. Otherwise the higher bitrate comes first, so 320000 sorts
        /// before 128000, and equal bitrates tie.
        /// </summary>
        private int BestMatchMusicTrack(Resolution a, Resolution b)
        {
            if (a.Protocol.Contains("audio/L16") && !b.Protocol.Contains("audio/L16"))
            {
                return 1;
            }
            if (!a.Protocol.Contains("audio/L16") && b.Protocol.Contains("audio/L16"))
            {
                return -1;
            }
            if (a.Bitrate == b.Bitrate)
            {
                return 0;
            }
            if (a.Bitrate < b.Bitrate)
            {
                return 1;
            }
            return -1;
        }
    }
}
