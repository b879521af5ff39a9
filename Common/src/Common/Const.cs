/*
 * Holds shared protocol text: four request prefixes, a separator for path lists, and regular
 * expressions that split location strings.
 */
namespace Common
{
    public static class Const
    {
        public const string REQ0 = "EUDC00:";
        public const string REQ1 = "EUDC01:";
        public const string REQ2 = "EUDC02:";
        public const string REQP = "EUDC0P:";
        public const string REGEX_UNC = "^UNC:(?<unc>.+)";
        /// <summary>
        /// The port is one to five digits and is not range-checked here. The last group takes
        /// exactly one digit.
        /// </summary>
        public const string REGEX_FTP = @"^FTP:(?<ftp>.+):(?<port>\d{1,5}):PATH=(?<path>.+):U=(?<user>.+):P=(?<psw>.+):PAS=(?<pas>\d{1})";
        public const string REGEX_HTTP = @"^HTTP:(?<http>.+):(?<port>\d{1,5}):PATH=(?<path>.+)";
        public const string PATHS_SP = "#|#";
    }
}
