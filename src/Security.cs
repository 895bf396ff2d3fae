using System;
using System.Text.RegularExpressions;

namespace Selvotro
{
    #region class Security

    /// <summary>
    /// Reads the command-line arguments that ProVis6 acts on.
    /// </summary>
    public static class Security
    {
        // An IPv4 address, then an optional ':' part that Load turns into the port.
        private static readonly Regex IPv4 = new Regex(@"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)(:.*)?$");

        /// <summary>
        /// Sets IP to the first argument after the program itself that is an IPv4 address, with
        /// its port part if any, and returns whether there was one.
        /// </summary>
        public static bool FindIPinArgs(string[] args, ref string IP)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (IPv4.IsMatch(args[i]))
                {
                    IP = args[i];
                    return true;
                }
            }
            return false;
        }

        // Whether the word stands among the arguments, in any case.
        public static bool FindinArgs(string[] args, string word)
        {
            return Array.Exists(args, arg => String.Equals(arg, word, StringComparison.OrdinalIgnoreCase));
        }
    }

    #endregion
}
