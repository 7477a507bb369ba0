/*
 * Holds one renderer protocolInfo entry, keeping the raw string for matching and a Format
 * extracted by regular expression, or "*" when none is found.
 */
namespace DMCStack.Formats
{
    using System.Text.RegularExpressions;

    internal class ProtocolInfo
    {
        /// <summary>
        /// Case-insensitive. The dot in the pattern matches any character, and only the first
        /// occurrence is used.
        /// </summary>
        private static Regex formatExpression = new Regex(@"(DLNA.PN=[A-Z0-9_]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private string originalString;

        public string OriginalString
        {
            get { return originalString; }
            set { originalString = value; }
        }

        public string Format { get; set; }

        public ProtocolInfo(string infoString)
        {
            this.OriginalString = infoString;
            this.Format = "*";
            Match match = formatExpression.Match(this.OriginalString);
            if (match.Success)
            {
                // $1 is the whole capture, so Format includes the "DLNA.PN=" prefix, not just the
                // value.
                this.Format = match.Result("$1");
            }
        }
    }
}
