/*
 * Runs a fixed series of cross-device checks over parsed configurations and collects the results
 * as Finding objects in one shared list. RunAll creates the list and passes it to each check in
 * turn. Each check only appends, so the call order in RunAll is the order of findings and, within
 * a severity, the order the report prints them. Most checks create at most one Finding, on the
 * first offending device, and add each further device to it as evidence. They add that Finding to
 * the list only after their loop, so a check that matches nothing adds nothing. The address check
 * and DriftCheck instead group devices by a value and report the groups that disagree.
 */
using System;
using System.Collections.Generic;

namespace ElneRen.ConfigAudit
{
    /// What the auditor has to say about the set of devices. Each check reports
    /// a pattern, not a value, because there is rarely a correct answer - only
    /// agreement between devices that ought to be doing the same thing.
    internal static class Checks
    {
        /// <summary>
        /// The input is the list of devices that parsed. An empty list gives an empty result,
        /// because every check only loops over it. No check reads another's findings, so reordering
        /// these calls changes only the order of the output.
        /// </summary>
        public static List<Finding> RunAll(List<Device> devices)
        {
            List<Finding> findings = new List<Finding>();

            DuplicateAndOverlappingAddresses(devices, findings);
            ServiceDrift(devices, findings);
            SnmpHygiene(devices, findings);
            InsecureManagement(devices, findings);
            PasswordHygiene(devices, findings);
            UnfilteredRedistribution(devices, findings);
            SinglePath(devices, findings);
            MtuConsistency(devices, findings);
            VlanNaming(devices, findings);
            HardcodedSpeedDuplex(devices, findings);
            ConfiguredButDown(devices, findings);
            NoLogging(devices, findings);

            return findings;
        }

        ////////////////////////////////////////////////////////////////////////
        // Addressing

        private static void DuplicateAndOverlappingAddresses(List<Device> devices, List<Finding> findings)
        {
            // Shutdown interfaces are common and often carry the same address as
            // a planned standby; counting them produces noise, ignoring them
            // misses genuine decommissioning slips. They are ignored here.
            Dictionary<string, List<string>> byAddress = new Dictionary<string, List<string>>();
            // Groups up interfaces by the exact address string, so two entries match only when
            // their text is identical. Each entry records the device short name and the interface
            // name.
            foreach (Device d in devices)
            {
                foreach (Iface i in d.Interfaces)
                {
                    if (String.IsNullOrEmpty(i.Address) || i.Shutdown) continue;
                    if (!byAddress.ContainsKey(i.Address)) byAddress[i.Address] = new List<string>();
                    byAddress[i.Address].Add(d.ShortName + " " + i.Name);
                }
            }

            foreach (KeyValuePair<string, List<string>> kv in byAddress)
            {
                if (kv.Value.Count < 2) continue;
                Finding f = new Finding(Severity.High, "Addressing", "The same address is configured on more than one device",
                    "Two interfaces answer to " + kv.Key + ". One of them will win, and which one depends on what booted last.");
                foreach (string s in kv.Value) f.With(s);
                findings.Add(f);
            }

            // Overlap is a property of subnets, not of addresses: 10.0.0.0/24
            // and 10.0.0.0/28 are different networks that disagree about where
            // 10.0.0.1 belongs.
            List<KeyValuePair<Device, Iface>> subnets = new List<KeyValuePair<Device, Iface>>();
            // Collects every up interface with a parsed network shorter than /32. Single-host /32
            // entries are left out of the overlap test.
            foreach (Device d in devices)
                foreach (Iface i in d.Interfaces)
                    if (i.Net != null && i.Net.Prefix < 32 && !i.Shutdown)
                        subnets.Add(new KeyValuePair<Device, Iface>(d, i));

            List<string> seen = new List<string>();
            // Compares every pair once, because b starts after a. n subnets therefore cost
            // n(n-1)/2 comparisons; 40 subnets give 780.
            for (int a = 0; a < subnets.Count; a++)
            {
                for (int b = a + 1; b < subnets.Count; b++)
                {
                    Device da = subnets[a].Key, db = subnets[b].Key;
                    Iface ia = subnets[a].Value, ib = subnets[b].Value;
                    if (da == db) continue; // same device legitimately has more than one
                    if (!ia.Net.Overlaps(ib.Net)) continue;
                    if (ia.Net.Network == ib.Net.Network && ia.Net.Prefix == ib.Net.Prefix) continue; // duplicate, already reported

                    // The key keeps one finding per pair of ranges when several interface pairs
                    // share them. The pair is keyed in list order, a's range first, and is looked up
                    // either way round.
                    string key = ia.Net + "|" + ib.Net;
                    if (seen.Contains(key) || seen.Contains(ib.Net + "|" + ia.Net)) continue;
                    seen.Add(key);

                    // The evidence names both sides with device, interface and range, e.g. a /24
                    // on one device against a /28 inside it on another.
                    findings.Add(new Finding(Severity.High, "Addressing", "Two address ranges overlap",
                            ia.Net + " and " + ib.Net + " cover some of the same space. Routing between them cannot be made to work correctly; one of them has to move.")
                        .With(da.ShortName + " " + ia.Name + "  " + ia.Net)
                        .With(db.ShortName + " " + ib.Name + "  " + ib.Net));
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////
        // Services that should agree everywhere

        private delegate List<string> Selector(Device d);

        /// <summary>
        /// Runs the same grouping comparison for three per-device server lists. Each call can add
        /// up to two findings: one for devices with no servers, and one when the configured sets
        /// disagree.
        /// </summary>
        private static void ServiceDrift(List<Device> devices, List<Finding> findings)
        {
            DriftCheck(devices, findings, "NTP servers", delegate(Device d) { return d.NtpServers; },
                "Devices whose clocks are set from different sources, or not at all, produce logs that cannot be correlated during an incident.");
            DriftCheck(devices, findings, "DNS servers", delegate(Device d) { return d.DnsServers; },
                "Name resolution that differs by device makes a fault look intermittent.");
            DriftCheck(devices, findings, "Syslog servers", delegate(Device d) { return d.SyslogServers; },
                "A device logging somewhere else, or nowhere, is invisible when it matters.");
        }

        /// <summary>
        /// Groups devices by the set of values that select returns, ignoring order. The list is
        /// copied so that the device's own list is not reordered, then sorted case-insensitively
        /// and joined into a key. Example: [b, a] and [a, b] both become "a, b" and land in one
        /// group, while [a] forms a separate group. Devices with an empty list go only to without,
        /// so they never count as a differing group.
        /// </summary>
        private static void DriftCheck(List<Device> devices, List<Finding> findings, string what, Selector select, string why)
        {
            Dictionary<string, List<string>> byValue = new Dictionary<string, List<string>>();
            List<string> without = new List<string>();

            foreach (Device d in devices)
            {
                // The selector must return a list, not null, since Count is read without a check.
                List<string> values = select(d);
                if (values.Count == 0) { without.Add(d.ShortName); continue; }
                List<string> copy = new List<string>(values);
                copy.Sort(StringComparer.OrdinalIgnoreCase);
                string key = String.Join(", ", copy.ToArray());
                if (!byValue.ContainsKey(key)) byValue[key] = new List<string>();
                byValue[key].Add(d.ShortName);
            }

            if (without.Count > 0)
            {
                Finding f = new Finding(Severity.Medium, "Consistency", "No " + what + " configured on some devices", why);
                foreach (string n in without) f.With(n);
                findings.Add(f);
            }

            // Disagreement needs at least two distinct non-empty sets. If every configured device
            // shares one set, only the missing-servers finding can appear. Evidence lines read
            // like "r1, r2  ->  a, b".
            if (byValue.Count > 1)
            {
                Finding f = new Finding(Severity.Medium, "Consistency", what + " differ between devices", why);
                foreach (KeyValuePair<string, List<string>> kv in byValue)
                    f.With(String.Join(", ", kv.Value.ToArray()) + "  ->  " + kv.Key);
                findings.Add(f);
            }
        }

        ////////////////////////////////////////////////////////////////////////
        // Credentials and management

        private static readonly string[] DefaultCommunities = { "public", "private", "cisco", "admin", "default" };
        /// <summary>
        /// Both lists are matched whole-string and case-insensitively, so "Public" matches but
        /// "public1" does not. DefaultCommunities feeds SnmpHygiene and WeakUsernames feeds
        /// PasswordHygiene.
        /// </summary>
        private static readonly string[] WeakUsernames = { "admin", "cisco", "test", "guest", "user", "root", "temp" };

        private static void SnmpHygiene(List<Device> devices, List<Finding> findings)
        {
            // Each finding is created on first use and gains one evidence line per match, so all
            // devices share a single finding of each kind.
            Finding defaults = null, v1 = null;
            foreach (Device d in devices)
            {
                foreach (string c in d.SnmpCommunities)
                    foreach (string def in DefaultCommunities)
                        if (String.Equals(c, def, StringComparison.OrdinalIgnoreCase))
                        {
                            if (defaults == null) defaults = new Finding(Severity.High, "Credentials", "SNMP community left at a default value",
                                "A default community is a password everybody already knows. Read access to a router's SNMP tree is a map of the whole network.");
                            defaults.With(d.ShortName + "  community \"" + c + "\"");
                        }

                // A device counts here when it has any community and no v3 flag, whether or not
                // the community was a default. Such a device can appear in both findings.
                if (d.SnmpCommunities.Count > 0 && !d.HasSnmpV3)
                {
                    if (v1 == null) v1 = new Finding(Severity.Medium, "Credentials", "SNMP v1/v2c in use, with no v3 configured",
                        "The community string crosses the network in clear text on every poll.");
                    v1.With(d.ShortName);
                }
            }
            // The default-community finding is added before the v1/v2c one, which sets their
            // relative order in the report.
            if (defaults != null) findings.Add(defaults);
            if (v1 != null) findings.Add(v1);
        }

        private static void InsecureManagement(List<Device> devices, List<Finding> findings)
        {
            // TelnetEnabled and HttpEnabled are read as already settled per device. This check
            // adds no vendor logic of its own.
            Finding telnet = null, http = null;
            foreach (Device d in devices)
            {
                if (d.TelnetEnabled)
                {
                    if (telnet == null) telnet = new Finding(Severity.High, "Management", "Telnet is reachable",
                        "Credentials cross the network in clear text. On Cisco this is also the default when a vty line has no transport-input statement at all, which is why it survives so many rebuilds.");
                    telnet.With(d.ShortName);
                }
                if (d.HttpEnabled)
                {
                    if (http == null) http = new Finding(Severity.Medium, "Management", "Plain HTTP management is enabled",
                        "The session, including the credentials, is unencrypted. Use the HTTPS equivalent or turn it off.");
                    http.With(d.ShortName);
                }
            }
            if (telnet != null) findings.Add(telnet);
            if (http != null) findings.Add(http);
        }

        private static void PasswordHygiene(List<Device> devices, List<Finding> findings)
        {
            Finding noSecret = null, plainStore = null, weakUser = null;
            foreach (Device d in devices)
            {
                // The enable-secret and password-encryption tests apply only when Vendor equals
                // one exact, case-sensitive string. Every other vendor still gets the username
                // test below.
                if (d.Vendor == "Cisco")
                {
                    // A device is listed only when a plain enable password exists and no secret
                    // does. A device with both, or with neither, is not listed.
                    if (!d.HasEnableSecret && d.HasEnablePassword)
                    {
                        if (noSecret == null) noSecret = new Finding(Severity.High, "Credentials", "enable password without enable secret",
                            "The type-7 encoding on an enable password is reversible by anyone with a web browser. enable secret is hashed.");
                        noSecret.With(d.ShortName);
                    }
                    if (!d.PasswordEncryption)
                    {
                        if (plainStore == null) plainStore = new Finding(Severity.Medium, "Credentials", "service password-encryption is not set",
                            "Passwords are stored and displayed in clear text. This is weak encoding rather than real protection, but its absence means anyone who sees the configuration sees the passwords.");
                        plainStore.With(d.ShortName);
                    }
                }

                // Every configured user is compared with every weak name, so a device with two
                // such accounts contributes two evidence lines.
                foreach (string u in d.Users)
                    foreach (string w in WeakUsernames)
                        if (String.Equals(u, w, StringComparison.OrdinalIgnoreCase))
                        {
                            if (weakUser == null) weakUser = new Finding(Severity.Medium, "Credentials", "A predictable username is configured",
                                "Half of a credential is already known. It also suggests an account created during a build and never revisited.");
                            weakUser.With(d.ShortName + "  user \"" + u + "\"");
                        }
            }
            if (noSecret != null) findings.Add(noSecret);
            if (plainStore != null) findings.Add(plainStore);
            if (weakUser != null) findings.Add(weakUser);
        }

        ////////////////////////////////////////////////////////////////////////
        // Routing

        private static void UnfilteredRedistribution(List<Device> devices, List<Finding> findings)
        {
            // Every string in Redistributions becomes a trimmed evidence line, with no further
            // test here. A device with an empty list contributes nothing.
            Finding f = null;
            foreach (Device d in devices)
                foreach (string r in d.Redistributions)
                {
                    if (f == null) f = new Finding(Severity.High, "Routing", "Routes are redistributed with no filter",
                        "Redistribution without a route-map passes whatever the other protocol happens to hold, including whatever it learned from somewhere else. This is the usual way a mistake at one site reaches every other site.");
                    f.With(d.ShortName + "  " + r.Trim());
                }
            if (f != null) findings.Add(f);
        }

        private static void SinglePath(List<Device> devices, List<Finding> findings)
        {
            // A device that only carries one side's traffic is sometimes
            // deliberate (a spur site) and often an accident (one link added,
            // never the second). It is reported as a prompt, not an error.
            Finding f = null;
            foreach (Device d in devices)
            {
                // Only devices that route are considered, whether through OSPF, BGP or at least
                // one static route.
                if (!d.HasOspf && !d.HasBgp && d.StaticRoutes.Count == 0) continue;
                int addressed = 0;
                // Counts up, non-loopback interfaces that have a parsed network. Example: a device
                // with static routes, Gi0/0 addressed, Loopback0 addressed and Gi0/1 shut gives
                // addressed = 1 and is reported. A count of zero, or of two or more, is skipped.
                foreach (Iface i in d.Interfaces) if (i.Net != null && !i.Shutdown && !i.IsLoopback) addressed++;
                if (addressed != 1) continue;
                if (f == null) f = new Finding(Severity.Medium, "Resilience", "A device has only one routed path",
                    "One addressed interface that is not a loopback means there is no second way in or out. That may be the intended design for a small site; it should be a decision somebody made rather than one nobody noticed.");
                f.With(d.ShortName);
            }
            if (f != null) findings.Add(f);
        }

        ////////////////////////////////////////////////////////////////////////
        // Consistency of physical configuration

        private static void MtuConsistency(List<Device> devices, List<Finding> findings)
        {
            Dictionary<int, List<string>> byMtu = new Dictionary<int, List<string>>();
            // Only interfaces with an explicit MTU above zero are grouped. Interfaces left at
            // their default are not compared against anything.
            foreach (Device d in devices)
                foreach (Iface i in d.Interfaces)
                    if (i.Mtu > 0)
                    {
                        if (!byMtu.ContainsKey(i.Mtu)) byMtu[i.Mtu] = new List<string>();
                        byMtu[i.Mtu].Add(d.ShortName + " " + i.Name);
                    }

            // One distinct value, or none, counts as agreement. Two values such as 1500 and 9000
            // produce one finding with a line per value.
            if (byMtu.Count <= 1) return;

            Finding f = new Finding(Severity.Medium, "Consistency", "MTU is set to different values across the estate",
                "A mismatch shows up as large packets failing while ping succeeds, which is the hardest fault class to get reported accurately.");
            foreach (KeyValuePair<int, List<string>> kv in byMtu)
                f.With(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + String.Join(", ", kv.Value.ToArray()));
            findings.Add(f);
        }

        private static void VlanNaming(List<Device> devices, List<Finding> findings)
        {
            // The same id with two different names across the estate is the
            // classic rebuild-drift faultfinder: the network works, and then
            // somebody makes a change by id rather than by name.
            Dictionary<int, Dictionary<string, List<string>>> byId = new Dictionary<int, Dictionary<string, List<string>>>();
            // Builds a map from id to name to devices. Each device contributes at most one name
            // per id, because its Vlans are keyed by id. Unnamed VLANs are skipped.
            foreach (Device d in devices)
                foreach (KeyValuePair<int, string> kv in d.Vlans)
                {
                    if (String.IsNullOrEmpty(kv.Value)) continue;
                    if (!byId.ContainsKey(kv.Key)) byId[kv.Key] = new Dictionary<string, List<string>>();
                    string name = kv.Value;
                    if (!byId[kv.Key].ContainsKey(name)) byId[kv.Key][name] = new List<string>();
                    byId[kv.Key][name].Add(d.ShortName);
                }

            Finding f = null;
            foreach (KeyValuePair<int, Dictionary<string, List<string>>> kv in byId)
            {
                // Names are compared with the dictionary's default, case-sensitive comparer. VLAN
                // 10 named "USERS" on one device and "Users" on another therefore counts as two
                // names and is reported.
                if (kv.Value.Count <= 1) continue;
                if (f == null) f = new Finding(Severity.Medium, "Consistency", "The same VLAN id is called different things on different devices",
                    "Two conventions in one estate is how a port ends up in the wrong VLAN during a change made at speed.");
                foreach (KeyValuePair<string, List<string>> name in kv.Value)
                    f.With("VLAN " + kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " = \"" + name.Key + "\" on " + String.Join(", ", name.Value.ToArray()));
            }
            if (f != null) findings.Add(f);
        }

        private static void HardcodedSpeedDuplex(List<Device> devices, List<Finding> findings)
        {
            Finding f = null;
            foreach (Device d in devices)
                foreach (Iface i in d.Interfaces)
                {
                    // Any value that is set and is not exactly the lowercase text "auto" counts as
                    // fixed. An unset value is treated as negotiated.
                    bool hardSpeed = !String.IsNullOrEmpty(i.Speed) && i.Speed != "auto";
                    bool hardDuplex = !String.IsNullOrEmpty(i.Duplex) && i.Duplex != "auto";
                    if (!hardSpeed && !hardDuplex) continue;

                    if (f == null) f = new Finding(Severity.Low, "Physical", "Speed or duplex is fixed rather than negotiated",
                        "Fixed on one side and automatic on the other gives a duplex mismatch: the link comes up, passes small traffic, and collapses under load. If it is fixed here it must be fixed identically at the other end, and that other end is not in this configuration set.");
                    // Unset values print as auto, e.g. Speed "100" with no Duplex gives "speed=100
                    // duplex=auto".
                    f.With(d.ShortName + " " + i.Name + "  speed=" + (hardSpeed ? i.Speed : "auto") + " duplex=" + (hardDuplex ? i.Duplex : "auto"));
                }
            if (f != null) findings.Add(f);
        }

        private static void ConfiguredButDown(List<Device> devices, List<Finding> findings)
        {
            // Shutdown with an address still onboard is usually a link that was
            // decommissioned without tidying up. It is informational because the
            // other possibility is a deliberate spare, and the tool cannot tell.
            Finding f = null;
            // Reports exactly the interfaces the duplicate-address grouping skips: shut down and
            // still carrying an address.
            foreach (Device d in devices)
                foreach (Iface i in d.Interfaces)
                    if (i.Shutdown && !String.IsNullOrEmpty(i.Address))
                    {
                        if (f == null) f = new Finding(Severity.Info, "Housekeeping", "An interface has an address but is shut down",
                            "Usually a link that was decommissioned without tidying up, sometimes a second path that was turned off during an earlier project and never restored. Worth knowing which.");
                        f.With(d.ShortName + " " + i.Name + "  " + i.Address);
                    }
            if (f != null) findings.Add(f);
        }

        private static void NoLogging(List<Device> devices, List<Finding> findings)
        {
            Finding f = null;
            // HasLogging is taken as the device's own verdict. This check is separate from the
            // syslog drift check, which compares server lists.
            foreach (Device d in devices)
                if (!d.HasLogging)
                {
                    if (f == null) f = new Finding(Severity.Medium, "Operations", "No logging configured",
                        "After an incident, a device with no logging can tell you nothing about what it did. This is cheap to fix and impossible to fix retrospectively.");
                    f.With(d.ShortName);
                }
            if (f != null) findings.Add(f);
        }
    }
}
