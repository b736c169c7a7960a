/*
 * Turns network device configuration text from Cisco IOS, MikroTik RouterOS or Juniper set-style
 * exports into a Device model of interfaces, servers, users, VLANs, routes and feature flags.
 * Parser.Parse picks a vendor by substring markers, splits the text into lines and hands them to
 * that vendor's line parser, which fills one fresh Device. Each vendor parser walks the lines in
 * order, keeps a small context (current interface, VLAN, RouterOS menu path) and tokenises with
 * Arg or Value. Subnet does the address arithmetic on packed 32-bit values, and Finding is a
 * separate result record with chainable evidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElneRen.ConfigAudit
{
    // ------------------------------------------------------------------
    // Model
    // ------------------------------------------------------------------
    internal sealed class Subnet
    {
        public uint Network;     // network address as 32-bit value
        public int Prefix;       // /nn
        public string Original = "";

        /// <summary>
        /// The second argument may be empty (treated as /32), a dotted netmask, a dotted wildcard
        /// mask, or a decimal prefix. Any text with a dot is read as a mask. On failure s stays
        /// null and the method returns false.
        /// </summary>
        public static bool TryParse(string address, string maskOrPrefix, out Subnet s)
        {
            s = null;
            uint ip;
            if (!TryParseIp(address, out ip)) return false;
            int prefix;
            if (string.IsNullOrEmpty(maskOrPrefix))
                prefix = 32;
            else if (maskOrPrefix.IndexOf('.') >= 0)
            {
                uint mask;
                if (!TryParseIp(maskOrPrefix, out mask)) return false;
                prefix = MaskToPrefix(mask);
                if (prefix < 0) prefix = MaskToPrefix(~mask);   // wildcard mask
                if (prefix < 0) return false;
            }
            else if (!int.TryParse(maskOrPrefix, NumberStyles.Integer, CultureInfo.InvariantCulture, out prefix))
                return false;

            // Only a decimal prefix can fail here, for example "33" or "-1". A dotted mask always
            // yields 0 to 32.
            if (prefix < 0 || prefix > 32) return false;
            s = new Subnet();
            s.Prefix = prefix;
            // /0 is handled apart because C# uses only the low five bits of a uint shift count.
            // 0xFFFFFFFF << 32 would therefore keep every bit instead of none. For /24 the mask is
            // 0xFFFFFF00.
            s.Network = prefix == 0 ? 0U : (ip & (0xFFFFFFFFU << (32 - prefix)));
            s.Original = address + "/" + prefix.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        public static bool TryParseIp(string s, out uint value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // Split keeps empty pieces, so "1..2.3" yields an empty part that int.TryParse
            // rejects. A trailing dot makes five parts and fails the count check.
            string[] parts = s.Trim().Split('.');
            if (parts.Length != 4) return false;
            uint v = 0;
            foreach (string p in parts)
            {
                int n;
                if (!int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return false;
                if (n < 0 || n > 255) return false;
                v = (v << 8) | (uint)n;
            }
            value = v;
            return true;
        }

        /// <summary>
        /// Scans from bit 31 down, counting ones. It returns -1 as soon as a one follows a zero, so
        /// 0xFFFFFF00 gives 24, 0 gives 0 and 0xFF00FF00 gives -1.
        /// </summary>
        private static int MaskToPrefix(uint mask)
        {
            int count = 0;
            bool seenZero = false;
            for (int i = 31; i >= 0; i--)
            {
                bool bit = ((mask >> i) & 1) == 1;
                if (bit)
                {
                    if (seenZero) return -1;   // non-contiguous mask
                    count++;
                }
                else seenZero = true;
            }
            return count;
        }

        public bool Overlaps(Subnet other)
        {
            int p = Prefix < other.Prefix ? Prefix : other.Prefix;
            // Same shift rule as in TryParse: a /0 side contains everything, and shifting by 32
            // would not give a zero mask.
            if (p == 0) return true;
            uint mask = 0xFFFFFFFFU << (32 - p);
            return (Network & mask) == (other.Network & mask);
        }

        public override string ToString()
        {
            return IpToString(Network) + "/" + Prefix.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Inverse of TryParseIp: it prints the four bytes from most to least significant in
        /// invariant culture.
        /// </summary>
        public static string IpToString(uint v)
        {
            return ((v >> 24) & 0xFF).ToString(CultureInfo.InvariantCulture) + "." +
                   ((v >> 16) & 0xFF).ToString(CultureInfo.InvariantCulture) + "." +
                   ((v >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + "." +
                   (v & 0xFF).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One addressed or configured interface as read by a vendor parser. Address holds the raw
    /// address token even when Net could not be parsed, in which case Net stays null. Line is the
    /// 1-based source line where the interface first appears, and the MikroTik parser leaves it 0.
    /// </summary>
    internal sealed class Iface
    {
        public string Name = "";
        public string Description = "";
        public string Address = "";
        public Subnet Net;
        public bool Shutdown;
        public int Mtu;
        public string Speed = "";
        public string Duplex = "";
        public string Vrf = "";
        public int Line;

        /// <summary>
        /// Case-insensitive. "Loopback0" and "lo0" both count, and so does any other name starting
        /// with "lo" except those starting with "local".
        /// </summary>
        public bool IsLoopback
        {
            get
            {
                string n = Name.ToLowerInvariant();
                return n.StartsWith("loopback") || (n.StartsWith("lo") && !n.StartsWith("local"));
            }
        }
    }

    /// <summary>
    /// Everything the vendor parsers extract from one configuration file. Lists keep parse order,
    /// and only some additions skip duplicates, through AddIfPresent. Vlans maps VLAN id to name,
    /// with an empty name when none was seen.
    /// </summary>
    internal sealed class Device
    {
        public string File = "";
        public string Name = "";
        public string Vendor = "";
        public string Version = "";
        public List<Iface> Interfaces = new List<Iface>();
        public List<string> NtpServers = new List<string>();
        public List<string> DnsServers = new List<string>();
        public List<string> SyslogServers = new List<string>();
        public List<string> SnmpCommunities = new List<string>();
        public List<string> Users = new List<string>();
        public Dictionary<int, string> Vlans = new Dictionary<int, string>();
        public List<string> StaticRoutes = new List<string>();
        public List<string> Redistributions = new List<string>();
        public List<string> FilteredRedistributions = new List<string>();

        public bool TelnetEnabled;
        public bool HttpEnabled;
        public bool HasEnableSecret;
        public bool HasEnablePassword;
        public bool PasswordEncryption;
        public bool HasLogging;
        public bool HasBanner;
        public bool HasOspf;
        public bool HasBgp;
        public bool HasSnmpV3;

        /// <summary>
        /// Falls back to the file name when no hostname or identity line was parsed.
        /// </summary>
        public string ShortName
        {
            get { return string.IsNullOrEmpty(Name) ? Path.GetFileName(File) : Name; }
        }
    }

    internal sealed class Finding
    {
        public Severity Level;
        public string Category = "";
        public string Title = "";
        public string Detail = "";
        public List<string> Evidence = new List<string>();

        public Finding(Severity level, string category, string title, string detail)
        {
            Level = level;
            Category = category;
            Title = title;
            Detail = detail;
        }

        /// <summary>
        /// Returns the same instance, so evidence can be chained, as in new
        /// Finding(...).With(a).With(b).
        /// </summary>
        public Finding With(string evidence)
        {
            Evidence.Add(evidence);
            return this;
        }
    }

    // ------------------------------------------------------------------
    // Vendor parsers
    // ------------------------------------------------------------------
    internal static class Parser
    {
        /// <summary>
        /// Tests run in a fixed order and the first match wins. Text holding both a RouterOS marker
        /// such as "/ip address" and a Cisco "hostname " line is therefore MikroTik.
        /// "Juniper-curly" is returned only when no set-style Juniper marker matched. An empty
        /// result means no marker was found.
        /// </summary>
        public static string DetectVendor(string text)
        {
            string t = text.ToLowerInvariant();
            if (t.Contains("/interface") || t.Contains("/ip address") ||
                t.Contains("by routeros") || t.Contains("/system identity"))
                return "MikroTik";
            if (t.Contains("set system host-name") || t.Contains("set interfaces ") ||
                t.Contains("set routing-options"))
                return "Juniper";
            if (t.Contains("system {") && t.Contains("host-name"))
                return "Juniper-curly";
            if (t.Contains("hostname ") || t.Contains("interface gigabitethernet") ||
                t.Contains("ip cef") || t.Contains("version 1"))
                return "Cisco";
            return "";
        }

        /// <summary>
        /// Returns null, after adding a warning, for unrecognised text and for curly-brace Junos.
        /// Callers must therefore check for null, and warnings must not be null. Otherwise it
        /// returns a new Device with File and Vendor set.
        /// </summary>
        public static Device Parse(string path, string text, List<string> warnings)
        {
            string vendor = DetectVendor(text);
            if (vendor == "")
            {
                warnings.Add(Path.GetFileName(path) + ": vendor not recognised, skipped");
                return null;
            }
            if (vendor == "Juniper-curly")
            {
                warnings.Add(Path.GetFileName(path) +
                    ": Junos in curly-brace format. Re-export with " +
                    "'show configuration | display set' so it can be read properly; " +
                    "skipped for now.");
                return null;
            }

            Device d = new Device();
            d.File = path;
            d.Vendor = vendor;
            // CRLF is replaced before lone CR. In the other order each CRLF would turn into two
            // newlines and add an empty line, shifting the Line numbers recorded for Cisco and
            // Juniper interfaces.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            // Only RouterOS output has its backslash continuations joined, and any vendor not
            // caught above is parsed as Juniper set-style.
            if (vendor == "Cisco") ParseCisco(d, lines);
            else if (vendor == "MikroTik") ParseMikroTik(d, JoinContinuations(lines));
            else ParseJuniperSet(d, lines);
            return d;
        }

        // RouterOS allows a command to continue onto the next line when the
        // previous line ends with a backslash (how it is re-exported when the
        // text outgrows a single row). Folding those lines back together lets
        // the per-line parser read such a command as one statement; a command
        // broken across lines would otherwise be invisible to it.
        public static string[] JoinContinuations(string[] lines)
        {
            List<string> joined = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (string line in lines)
            {
                string t = line.TrimEnd();
                if (t.EndsWith("\\"))
                {
                    current.Append(t.Substring(0, t.Length - 1).TrimEnd());
                    current.Append(' ');
                }
                else
                {
                    current.Append(line.Trim());
                    joined.Add(current.ToString());
                    // Clears the builder so it can be reused for the next command.
                    current.Length = 0;
                }
            }
            // Keeps a last command whose final line still ends in a backslash, rather than
            // dropping it.
            if (current.Length > 0) joined.Add(current.ToString());
            return joined.ToArray();
        }

        // ---- Cisco IOS ------------------------------------------------
        private static void ParseCisco(Device d, string[] lines)
        {
            // State machine over IOS lines. An unindented line may open an interface, VLAN, vty or
            // router context, and indented lines that follow apply to it. Every test ends in
            // continue, so the first matching rule wins and rule order matters.
            Iface cur = null;
            int vlan = -1;
            bool inVty = false;
            string routerCtx = "";   // ospf / bgp

            for (int n = 0; n < lines.Length; n++)
            {
                string raw = lines[n];
                string t = raw.Trim();
                // "!" separators are skipped before the context reset, so a context stays open
                // across them.
                if (t.Length == 0 || t == "!") continue;
                // Indentation is judged only by the first raw character, a space or a tab.
                bool indented = raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t');

                if (!indented)
                {
                    // New top-level statement ends any open context.
                    cur = null;
                    vlan = -1;
                    inVty = false;
                    routerCtx = "";
                }

                string low = t.ToLowerInvariant();

                if (low.StartsWith("hostname "))
                {
                    // Matched at any indentation. Arg(t, 1) is the first token after the keyword,
                    // with its case kept.
                    d.Name = Arg(t, 1);
                    continue;
                }
                if (low.StartsWith("version ") && !indented)
                {
                    d.Version = Arg(t, 1);
                    continue;
                }
                // Matched even when indented and always opens a new interface context. The full
                // rest of the line is the name, and Line is 1-based.
                if (low.StartsWith("interface "))
                {
                    cur = new Iface();
                    cur.Name = t.Substring("interface ".Length).Trim();
                    cur.Line = n + 1;
                    d.Interfaces.Add(cur);
                    continue;
                }
                // A repeated vlan line keeps any name already stored. Lists such as "vlan 10,20"
                // fail int.TryParse, so no VLAN context opens and later name lines are ignored.
                if (low.StartsWith("vlan ") && !indented)
                {
                    int v;
                    if (int.TryParse(Arg(t, 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    {
                        vlan = v;
                        if (!d.Vlans.ContainsKey(v)) d.Vlans[v] = "";
                    }
                    continue;
                }
                // Only the first token is kept, so "name Guest WiFi" stores "Guest". Indentation
                // is not checked here.
                if (vlan >= 0 && low.StartsWith("name "))
                {
                    d.Vlans[vlan] = Arg(t, 1);
                    continue;
                }

                // Interface commands
                if (cur != null && indented)
                {
                    if (low.StartsWith("ip address "))
                    {
                        // A secondary address leaves the primary as it is. Otherwise Address is
                        // overwritten with the second token, but Net only when address and mask
                        // parse. So "ip address dhcp" sets Address to "dhcp" and leaves Net as it was.
                        if (Arg(low, 4) == "secondary") continue;
                        string addr = Arg(t, 2);
                        string mask = Arg(t, 3);
                        cur.Address = addr;
                        Subnet s;
                        if (Subnet.TryParse(addr, mask, out s)) cur.Net = s;
                        continue;
                    }
                    if (low.StartsWith("description "))
                    {
                        // The rest of the line keeps its original case and inner spaces.
                        cur.Description = t.Substring("description ".Length).Trim();
                        continue;
                    }
                    if (low == "shutdown")
                    {
                        cur.Shutdown = true;
                        continue;
                    }
                    if (low.StartsWith("mtu ") || low.StartsWith("ip mtu "))
                    {
                        int m;
                        // The number sits at token 2 for "ip mtu 9000" and at token 1 for "mtu
                        // 1500". A non-numeric value leaves Mtu unchanged.
                        string candidate = low.StartsWith("ip mtu ") ? Arg(t, 2) : Arg(t, 1);
                        if (int.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out m))
                            cur.Mtu = m;
                        continue;
                    }
                    if (low.StartsWith("speed ")) { cur.Speed = Arg(t, 1); continue; }
                    if (low.StartsWith("duplex ")) { cur.Duplex = Arg(t, 1); continue; }
                    // The VRF name is token 2 after "vrf forwarding" and token 3 after "ip vrf
                    // forwarding".
                    if (low.StartsWith("vrf forwarding ")) { cur.Vrf = Arg(t, 2); continue; }
                    if (low.StartsWith("ip vrf forwarding ")) { cur.Vrf = Arg(t, 3); continue; }
                }

                // Globals
                if (low.StartsWith("ntp server "))
                {
                    d.NtpServers.Add(Arg(t, 2));
                    continue;
                }
                if (low.StartsWith("ip name-server "))
                {
                    // Cisco allows several addresses on one line.
                    int i = 2;
                    string addr;
                    // Arg tokenises the line again on each call, and the loop ends at the first
                    // missing token.
                    while (!string.IsNullOrEmpty(addr = Arg(t, i)))
                    {
                        d.DnsServers.Add(addr);
                        i++;
                    }
                    continue;
                }
                if (low.StartsWith("logging host "))
                {
                    d.SyslogServers.Add(Arg(t, 2));
                    d.HasLogging = true;
                    continue;
                }
                if (low.StartsWith("logging ") && IsIp(Arg(t, 1)))
                {
                    d.SyslogServers.Add(Arg(t, 1));
                    d.HasLogging = true;
                    continue;
                }
                if (low.StartsWith("logging buffered") || low.StartsWith("logging trap"))
                {
                    d.HasLogging = true;
                    continue;
                }
                // The community string itself is stored as token 2, without any access keyword
                // that follows it.
                if (low.StartsWith("snmp-server community "))
                {
                    d.SnmpCommunities.Add(Arg(t, 2));
                    continue;
                }
                // The spaces around v3 stop words that merely contain "v3" from matching.
                if (low.StartsWith("snmp-server group ") && low.Contains(" v3 "))
                {
                    d.HasSnmpV3 = true;
                    continue;
                }
                if (low.StartsWith("snmp-server user "))
                {
                    d.HasSnmpV3 = true;
                    continue;
                }
                if (low.StartsWith("username "))
                {
                    d.Users.Add(Arg(t, 1));
                    continue;
                }
                if (low.StartsWith("enable secret")) { d.HasEnableSecret = true; continue; }
                if (low.StartsWith("enable password")) { d.HasEnablePassword = true; continue; }
                if (low == "service password-encryption") { d.PasswordEncryption = true; continue; }
                if (low.StartsWith("banner ")) { d.HasBanner = true; continue; }

                // Management plane
                if (low == "ip http server") { d.HttpEnabled = true; continue; }
                // inVty stays set until the next unindented line resets it.
                if (low.StartsWith("line vty")) { inVty = true; continue; }
                if (inVty && low.StartsWith("transport input "))
                {
                    // Any transport line naming telnet, for example "transport input ssh telnet",
                    // or containing "all" enables Telnet.
                    if (low.Contains("telnet") || low.Contains("all"))
                        d.TelnetEnabled = true;
                    continue;
                }

                // Routing
                if (low.StartsWith("ip route "))
                {
                    d.StaticRoutes.Add(t);
                    continue;
                }
                // routerCtx labels later redistribute lines with "ospf" or "bgp". Outside a router
                // block the label starts with ": ".
                if (low.StartsWith("router ospf")) { d.HasOspf = true; routerCtx = "ospf"; continue; }
                if (low.StartsWith("router bgp")) { d.HasBgp = true; routerCtx = "bgp"; continue; }
                if (low.StartsWith("redistribute "))
                {
                    string label = routerCtx + ": " + t;
                    // Redistribution through a route-map or route-policy goes to the filtered
                    // list, and any other redistribution goes to Redistributions.
                    if (low.Contains("route-map") || low.Contains("route-policy"))
                        d.FilteredRedistributions.Add(label);
                    else
                        d.Redistributions.Add(label);
                    continue;
                }
            }

            // If line vty existed with no transport line at all, telnet may still apply:
            bool sawVty = false, sawTransport = false;
            // This second pass ignores indentation and context. A "transport input" line anywhere,
            // under any line block, counts as seen.
            foreach (string raw in lines)
            {
                string low = raw.Trim().ToLowerInvariant();
                if (low.StartsWith("line vty")) sawVty = true;
                if (low.StartsWith("transport input ")) sawTransport = true;
            }
            if (sawVty && !sawTransport) d.TelnetEnabled = true;
        }

        // ---- MikroTik RouterOS ---------------------------------------
        private static void ParseMikroTik(Device d, string[] lines)
        {
            // context holds the lower-cased RouterOS menu path from the last header line. Lines
            // without a leading "/" are read as commands in that menu.
            string context = "";
            foreach (string raw in lines)
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;

                if (t.StartsWith("/"))
                {
                    // Context header, e.g. /interface or /ip service,
                    // optionally followed by the command on the same line
                    // (export does exactly that when there is only one item).
                    int verbAt = FindVerb(t);
                    // FindVerb returns the verb start, so "/ip address add address=..." splits
                    // into context "/ip address" and the command "add address=...". A header with
                    // no known verb only changes the context.
                    if (verbAt > 0)
                    {
                        // The context is lower-cased but the command keeps its case, so values
                        // such as names and comments are stored as written.
                        context = t.Substring(0, verbAt).Trim().ToLowerInvariant();
                        t = t.Substring(verbAt).Trim();
                    }
                    else
                    {
                        context = t.ToLowerInvariant();
                        continue;
                    }
                }

                string low = t.ToLowerInvariant();

                if (context.StartsWith("/system identity") && low.StartsWith("set ") && low.Contains("name="))
                {
                    d.Name = Value(t, "name");
                    continue;
                }
                if (context.StartsWith("/ip address") && low.StartsWith("add "))
                {
                    string address = Value(t, "address");
                    string iface = Value(t, "interface");
                    if (!string.IsNullOrEmpty(address))
                    {
                        Iface i = new Iface();
                        i.Name = string.IsNullOrEmpty(iface) ? "(unnamed)" : iface;
                        i.Description = Value(t, "comment");
                        string addr = address;
                        string mask = "";
                        int slash = address.IndexOf('/');
                        if (slash > 0) { addr = address.Substring(0, slash); mask = address.Substring(slash + 1); }
                        i.Address = addr;
                        Subnet s;
                        if (Subnet.TryParse(addr, mask, out s)) i.Net = s;
                        i.Shutdown = Value(t, "disabled") == "yes";
                        d.Interfaces.Add(i);
                    }
                    continue;
                }
                if (context.StartsWith("/interface vlan") && low.StartsWith("add "))
                {
                    int v;
                    // A later entry with the same vlan-id overwrites the name.
                    if (int.TryParse(Value(t, "vlan-id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        d.Vlans[v] = Value(t, "name");
                    continue;
                }
                // StartsWith also matches the "/system ntp client servers" menu, so "set" lines
                // there land here and only "add" lines reach the next rule. Entries from servers=
                // are added without the duplicate check used for primary-ntp and secondary-ntp.
                if (context.StartsWith("/system ntp client") && low.StartsWith("set "))
                {
                    AddIfPresent(d.NtpServers, Value(t, "primary-ntp"));
                    AddIfPresent(d.NtpServers, Value(t, "secondary-ntp"));
                    foreach (string srv in SplitList(Value(t, "servers"))) d.NtpServers.Add(srv);
                    continue;
                }
                if (context.StartsWith("/system ntp client servers") && low.StartsWith("add "))
                {
                    AddIfPresent(d.NtpServers, Value(t, "address"));
                    continue;
                }
                if (context.StartsWith("/ip dns") && low.StartsWith("set "))
                {
                    foreach (string srv in SplitList(Value(t, "servers"))) d.DnsServers.Add(srv);
                    continue;
                }
                if (context.StartsWith("/system logging action") && low.StartsWith("add "))
                {
                    AddIfPresent(d.SyslogServers, Value(t, "remote"));
                    d.HasLogging = true;
                    continue;
                }
                // Every command in this menu counts, set lines included. Any
                // authentication-protocol value marks SNMPv3 as present.
                if (context.StartsWith("/snmp community"))
                {
                    string n = Value(t, "name");
                    if (!string.IsNullOrEmpty(n)) d.SnmpCommunities.Add(n);
                    if (Value(t, "authentication-protocol") != "") d.HasSnmpV3 = true;
                    continue;
                }
                // Exact match, so "/user group" and other sub-menus are not read as users.
                if (context == "/user" && low.StartsWith("add "))
                {
                    AddIfPresent(d.Users, Value(t, "name"));
                    continue;
                }
                if (context.StartsWith("/ip service"))
                {
                    if (low.Contains("telnet") && Value(t, "disabled") != "yes") d.TelnetEnabled = true;
                    if (low.Contains("www") && !low.Contains("www-ssl") && Value(t, "disabled") != "yes")
                        d.HttpEnabled = true;
                    continue;
                }
                if (context.StartsWith("/ip route") && low.StartsWith("add "))
                {
                    d.StaticRoutes.Add(t);
                    continue;
                }
                // These two tests have no continue, so a line in a routing menu can still be
                // collected by the redistribute rule below.
                if (context.StartsWith("/routing ospf")) d.HasOspf = true;
                if (context.StartsWith("/routing bgp")) d.HasBgp = true;
                // Applies in any menu: a line mentioning redistribute with some "=yes" value is
                // recorded with its menu path.
                if (low.Contains("redistribute") && low.Contains("=yes"))
                {
                    d.Redistributions.Add(context + ": " + t);
                    continue;
                }
            }
            // RouterOS always encrypts; flag nothing.
            d.HasEnableSecret = true;
            d.PasswordEncryption = true;
        }

        // Finds where the command verb starts on a /context header line.
        // Context paths (eg /interface bridge port) contain spaces,
        // so look for a known verb rather than assuming a single word.
        private static int FindVerb(string line)
        {
            // Verbs are tested in list order, not by position, and each must be preceded by a
            // space. The return value points past that space. Example: in "/ip address add x", "
            // add " is found at 11, so 12 is returned. No verb gives -1.
            string[] verbs = { " add ", " set ", " remove ", " print" };
            foreach (string v in verbs)
            {
                int at = line.IndexOf(v, StringComparison.OrdinalIgnoreCase);
                if (at > 0) return at + 1;
            }
            return -1;
        }

        // ---- Juniper set-style ----------------------------------------
        private static void ParseJuniperSet(Device d, string[] lines)
        {
            // byName merges the many set lines of one interface into a single Iface, whose Line is
            // its first occurrence. Keys use the default case-sensitive comparer.
            Dictionary<string, Iface> byName = new Dictionary<string, Iface>();
            for (int n = 0; n < lines.Length; n++)
            {
                string t = lines[n].Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string low = t.ToLowerInvariant();
                if (!low.StartsWith("set ")) continue;

                // Tokens count from "set" as 0, so the host name in "set system host-name R1" is
                // token 3.
                if (low.StartsWith("set system host-name ")) { d.Name = Arg(t, 3); continue; }
                if (low.StartsWith("set version ")) { d.Version = Arg(t, 2); continue; }
                if (low.StartsWith("set system name-server ")) { d.DnsServers.Add(Arg(t, 3)); continue; }
                if (low.StartsWith("set system ntp server ")) { d.NtpServers.Add(Arg(t, 4)); continue; }
                if (low.StartsWith("set system syslog host ")) { d.SyslogServers.Add(Arg(t, 4)); d.HasLogging = true; continue; }
                // Comes after the syslog host rule, so any other syslog setting only marks logging
                // as present.
                if (low.StartsWith("set system syslog ")) { d.HasLogging = true; continue; }
                if (low.StartsWith("set snmp community ")) { d.SnmpCommunities.Add(Arg(t, 3)); continue; }
                if (low.StartsWith("set snmp v3 ")) { d.HasSnmpV3 = true; continue; }
                if (low.StartsWith("set system login user ")) { AddIfPresent(d.Users, Arg(t, 4)); continue; }
                if (low.StartsWith("set system login message") || low.StartsWith("set system login announcement")) { d.HasBanner = true; continue; }
                if (low.StartsWith("set system services telnet")) { d.TelnetEnabled = true; continue; }
                // Requiring a space or the end of the line after "http" keeps "web-management
                // https" from setting HttpEnabled.
                if (low.StartsWith("set system services web-management http ")
                    || low == "set system services web-management http") { d.HttpEnabled = true; continue; }
                if (low.StartsWith("set routing-options static route ")) { d.StaticRoutes.Add(t); continue; }
                // No continue, so these lines can still reach the export/import rule at the end.
                if (low.StartsWith("set protocols ospf")) d.HasOspf = true;
                if (low.StartsWith("set protocols bgp")) d.HasBgp = true;

                if (low.StartsWith("set interfaces "))
                {
                    // set interfaces ge-0/0/0 unit 0 family inet address 10.0.0.1/30
                    string name = Arg(t, 2);
                    Iface i;
                    if (!byName.TryGetValue(name, out i))
                    {
                        i = new Iface();
                        i.Name = name;
                        i.Line = n + 1;
                        byName[name] = i;
                        d.Interfaces.Add(i);
                    }
                    // Each address line for the same interface overwrites Address and Net, so the
                    // last one read wins.
                    int addrAt = low.IndexOf(" address ");
                    if (addrAt > 0)
                    {
                        // Only the first token after " address " is the address; options such as
                        // primary or vrrp-group may follow it.
                        string cidr = t.Substring(addrAt + " address ".Length).Trim().Split(' ')[0];
                        string addr = cidr;
                        string mask = "";
                        int slash = cidr.IndexOf('/');
                        if (slash > 0) { addr = cidr.Substring(0, slash); mask = cidr.Substring(slash + 1); }
                        i.Address = addr;
                        Subnet s;
                        if (Subnet.TryParse(addr, mask, out s)) i.Net = s;
                    }
                    // Only a line ending in " disable" marks the interface shut.
                    if (low.EndsWith(" disable")) i.Shutdown = true;
                    int descAt = low.IndexOf(" description ");
                    // Quotes and spaces are trimmed, so description "uplink to core" becomes
                    // uplink to core.
                    if (descAt > 0) i.Description = t.Substring(descAt + " description ".Length).Trim('"', ' ');
                    int mtuAt = low.IndexOf(" mtu ");
                    if (mtuAt > 0)
                    {
                        int m;
                        // Split always returns at least one element, so bits[0] exists even when
                        // nothing follows " mtu ".
                        string[] bits = t.Substring(mtuAt + " mtu ".Length).Trim().Split(' ');
                        if (int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out m)) i.Mtu = m;
                    }
                    continue;
                }

                // Any policy-options line, or any line with an export or import clause, is
                // recorded whole as a filtered redistribution.
                if (low.StartsWith("set policy-options") || low.Contains(" export ") || low.Contains(" import "))
                {
                    d.FilteredRedistributions.Add(t);
                    continue;
                }
            }
            // Set unconditionally for Junos, as for RouterOS, so no password-storage flags are
            // raised for these devices.
            d.HasEnableSecret = true;
            d.PasswordEncryption = true;
        }

        // ---- Small helpers --------------------------------------------
        private static string[] SplitWs(string s)
        {
            return s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Tokens are split on spaces and tabs with empty entries dropped, and index 0 is the
        /// command word. An index past the end returns "", which callers use as "absent".
        /// </summary>
        public static string Arg(string line, int index)
        {
            string[] bits = SplitWs(line);
            return index < bits.Length ? bits[index] : "";
        }

        // RouterOS 'key="value with spaces"' extractor.
        public static string Value(string line, string key)
        {
            // Only the first occurrence of key= is examined, and the key match ignores case.
            int at = line.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return "";
            // Require a word boundary so 'name=' does not match inside 'rename='.
            char before = at > 0 ? line[at - 1] : ' ';
            if (before != ' ' && before != '\t') return "";
            int start = at + key.Length + 1;
            if (start >= line.Length) return "";
            // A quoted value ends at the next quote, or runs to the end of the line if there is
            // none. Example: comment="core link" disabled=yes gives core link. An unquoted value
            // ends at the next space only, not at a tab.
            if (line[start] == '"')
            {
                int end = line.IndexOf('"', start + 1);
                return end >= 0 ? line.Substring(start + 1, end - start - 1) : line.Substring(start + 1);
            }
            int space = line.IndexOf(' ', start);
            return space >= 0 ? line.Substring(start, space - start) : line.Substring(start);
        }

        public static List<string> SplitList(string csv)
        {
            List<string> r = new List<string>();
            if (string.IsNullOrEmpty(csv)) return r;
            foreach (string p in csv.Split(','))
            {
                string v = p.Trim();
                if (v.Length > 0) r.Add(v);
            }
            return r;
        }

        /// <summary>
        /// Skips empty values and exact duplicates. List.Contains on strings compares
        /// case-sensitively.
        /// </summary>
        public static void AddIfPresent(List<string> list, string value)
        {
            if (!string.IsNullOrEmpty(value) && !list.Contains(value)) list.Add(value);
        }

        /// <summary>
        /// True only for a dotted IPv4 address that TryParseIp accepts. Host names and CIDR text
        /// return false.
        /// </summary>
        public static bool IsIp(string s)
        {
            uint v;
            return Subnet.TryParseIp(s, out v);
        }
    }
}
