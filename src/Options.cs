/*
 * Holds the user settings, with validators for the polling interval and for IP address lists,
 * which are normalized to one canonical address per line. Copy is a shallow clone; every field is
 * a value type or a string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace GuardDesk
{
    public class Options
    {
        public Boolean PublicIp = false;
        public Boolean PublicSetupPending = false;
        public Boolean RequireTunnel = false;
        public Boolean RequireProxyCore = false;
        public Int32 NetworkScope = 0;
        public String Theme = "system";
        public Boolean GatewayMode = false;
        public Boolean StartAtLogin = false;
        public Int32 Interval = 60;
        public Int32 IpTimeoutSeconds = 8;
        public Boolean Automatic = true;
        public Boolean PetVisible = true;
        public Boolean Notify = true;
        public Boolean AutoCloseOnMismatch = false;
        public String ExpectedIp = "";
        public String ExpectedIps = "";
        public String AllowedCountries = "";
        public String ExpectedUtc = "";
        public String LanguagePrefix = "";
        public Boolean CompactNavigation = false;

        public static Boolean IsValidInterval(Int32 seconds)
        {
            // One second to one hour inclusive, so 0 and 3601 both fail.
            return seconds >= 1 && seconds <= 3600;
        }

        public static Boolean TryAddresses(String raw, out String canonical)
        {
            canonical = "";
            List<String> values = new List<String>();
            // Entries are split on whitespace, commas, semicolons and a full-width comma. One
            // invalid entry fails the whole list, canonical duplicates are kept once, and a 129th
            // distinct entry fails it.
            foreach (String item in (raw ?? "").Split(new[] { '\r', '\n', ' ', ',', ';', '\t', '，' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                String one;
                if (!TryAddress(item, out one)) return false;
                if (!values.Contains(one)) values.Add(one);
                if (values.Count > 128) return false;
            }
            // Null or blank input gives true and an empty string.
            canonical = String.Join("\n", values.ToArray());
            return true;
        }

        public Options Copy()
        {
            return (Options)MemberwiseClone();
        }

        public static Boolean TryAddress(String input, out String canonical)
        {
            canonical = "";
            String text = (input ?? "").Trim();
            // Blank input counts as valid and leaves canonical empty.
            if (text.Length == 0) return true;
            IPAddress parsed;
            // Percent-sign zone IDs, bracketed forms and anything over 64 characters are refused
            // before parsing.
            if (text.Length > 64 || text.IndexOf('%') >= 0 || text.IndexOf('[') >= 0
                || text.IndexOf(']') >= 0 || !IPAddress.TryParse(text, out parsed)) return false;
            // Reject IPv4 forms that are not written canonically, such as 000.0.0.1.
            if (parsed.AddressFamily == AddressFamily.InterNetwork && parsed.ToString() != text) return false;
            if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
            canonical = parsed.ToString();
            return true;
        }
    }

}
