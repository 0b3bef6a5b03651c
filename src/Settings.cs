/*
 * Exposes configuration read from the main bundle's Info dictionary; every value is computed once
 * when the class is first used, so an entry that cannot be parsed makes that first access throw.
 */
using System;
using System.Globalization;
using Foundation;

namespace DorteNo
{
    static class Settings
    {
        public static string TerminalServerHost { get; } = NSBundle.MainBundle.InfoDictionary["ServerName"].ToString();
        public static int TerminalServerPort { get; } = int.Parse(NSBundle.MainBundle.InfoDictionary["ServerPort"].ToString());
        /// <summary>
        /// The entry holds an integer: 0 gives false and any other integer gives true.
        /// </summary>
        public static bool UseSSL { get; } = Convert.ToBoolean(int.Parse(NSBundle.MainBundle.InfoDictionary["UseSSL"].ToString()));
        public static string DeviceName { get; } = NSBundle.MainBundle.InfoDictionary["DeviceName"].ToString();
        public static string AutoUpdateUrl { get; } = NSBundle.MainBundle.InfoDictionary["AutoUpdateUrl"].ToString();
        /// <summary>
        /// Parsed with en-GB rules, so day comes before month, surrounding whitespace is allowed
        /// and the result is taken as local time.
        /// </summary>
        public static DateTime LastUpdateCheck { get; } = DateTime.Parse(NSBundle.MainBundle.InfoDictionary["LastUpdateCheck"].ToString(), new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal);
        public static string ProductSite { get; } = NSBundle.MainBundle.InfoDictionary["ProductSite"].ToString();
        public static string Version { get; } = NSBundle.MainBundle.InfoDictionary["Version"].ToString();
        public static string AppName { get; } = NSBundle.MainBundle.InfoDictionary["CFBundleName"].ToString();
    }
}
