/*
 * Tests the parsers, the cross-device checks and the report helpers directly, without going
 * through Program or the window. Parse insists that a configuration produces no warnings.
 * WithAddress builds a one-interface device by hand. Titled picks findings out of Checks.RunAll by
 * their exact title, so each check can be exercised on a small hand-made device list.
 */
using System.Collections.Generic;
using Xunit;

namespace ElneRen.ConfigAudit.Tests
{
    // The rules the audit rests on, grouped by part.
    public class RuleTests
    {
        private static Device Parse(string name, string text)
        {
            List<string> warnings = new List<string>();
            Device d = Parser.Parse(name, text, warnings);
            // Any warning fails the test, so each sample below must parse cleanly.
            Assert.Empty(warnings);
            return d;
        }

        private static Device WithAddress(string name, string address, string mask)
        {
            Device d = new Device();
            d.Name = name;
            Iface i = new Iface();
            i.Name = "eth0";
            i.Address = address;
            Subnet.TryParse(address, mask, out i.Net);
            d.Interfaces.Add(i);
            return d;
        }

        private static List<Finding> Titled(List<Finding> findings, string title)
        {
            List<Finding> r = new List<Finding>();
            // Titles are compared exactly, so a reworded finding title makes these lookups come
            // back empty.
            foreach (Finding f in findings) if (f.Title == title) r.Add(f);
            return r;
        }

        [Fact]
        public void CiscoParserReadsContextsAndTheVtyDefault()
        {
            Device d = Parse("r1.cfg",
                "hostname r1\n" +
                "vlan 20\n name Voice\n" +
                "interface GigabitEthernet0/0\n ip address 10.1.1.9 255.255.255.0\n ip address 10.1.2.9 255.255.255.0 secondary\n ip mtu 1400\n shutdown\n" +
                "interface GigabitEthernet0/1\n ip address dhcp\n" +
                "router bgp 65000\n redistribute connected route-map LOOPS\n redistribute static\n" +
                "line vty 0 4\n login local\n");
            Assert.Equal("Cisco", d.Vendor);
            Assert.Equal("Voice", d.Vlans[20]);
            Assert.Equal("10.1.1.0/24", d.Interfaces[0].Net.ToString());
            Assert.Equal(1400, d.Interfaces[0].Mtu);
            Assert.True(d.Interfaces[0].Shutdown);
            Assert.Equal("dhcp", d.Interfaces[1].Address);
            Assert.Null(d.Interfaces[1].Net);
            // Only the redistribution without a route-map is listed, prefixed by its protocol; the
            // route-mapped one counts as filtered.
            Assert.Equal(new List<string> { "bgp: redistribute static" }, d.Redistributions);
            Assert.Single(d.FilteredRedistributions);
            // A vty with no transport input at all still takes telnet.
            Assert.True(d.TelnetEnabled);
        }

        [Fact]
        public void RouterOsParserJoinsContinuationsAndReadsInlineHeaders()
        {
            // The address line ends in a backslash and carries on into the next line. The bare
            // "set www-ssl" line falls under the /ip service header before it. /routing ospf
            // appears with no command after it.
            Device d = Parse("e1.rsc",
                "/system identity set name=e1\n" +
                "/ip address add address=10.2.0.1/24 \\\n    interface=ether2 disabled=yes\n" +
                "/system ntp client set servers=10.9.9.1,10.9.9.2\n" +
                "/ip service set telnet disabled=yes\nset www-ssl disabled=no\n" +
                "/routing ospf\n");
            Assert.Equal("e1", d.Name);
            Assert.Equal("ether2", d.Interfaces[0].Name);
            Assert.True(d.Interfaces[0].Shutdown);
            Assert.Equal(new List<string> { "10.9.9.1", "10.9.9.2" }, d.NtpServers);
            Assert.False(d.TelnetEnabled);
            // Turning on www-ssl does not count as HTTP.
            Assert.False(d.HttpEnabled);
            // A bare /routing ospf header with nothing under it does not count as OSPF.
            Assert.False(d.HasOspf);
        }

        [Fact]
        public void JunosSetParserMergesInterfaceLines()
        {
            // Three set lines name ge-0/0/2 and must end up as one interface holding the
            // description, the address and the disable.
            Device d = Parse("j1.set",
                "set version 12.3\n" +
                "set system host-name j1\n" +
                "set interfaces ge-0/0/2 description \"to the lab\"\n" +
                "set interfaces ge-0/0/2 unit 0 family inet address 10.3.0.1/29 primary\n" +
                "set interfaces ge-0/0/2 disable\n" +
                "set system services web-management https\n" +
                "set protocols bgp group peers export NO-DEFAULT\n");
            Assert.Equal("Juniper", d.Vendor);
            Assert.Single(d.Interfaces);
            Assert.Equal("to the lab", d.Interfaces[0].Description);
            Assert.Equal("10.3.0.0/29", d.Interfaces[0].Net.ToString());
            Assert.True(d.Interfaces[0].Shutdown);
            // web-management https on its own does not count as HTTP.
            Assert.False(d.HttpEnabled);
            Assert.True(d.HasBgp);
            // The BGP export policy counts as a filtered redistribution.
            Assert.Single(d.FilteredRedistributions);
        }

        [Fact]
        public void DuplicateAddressIsNotAlsoAnOverlap()
        {
            string dup = "The same address is configured on more than one device";
            string overlap = "Two address ranges overlap";

            List<Finding> same = Checks.RunAll(new List<Device> { WithAddress("a", "10.0.0.1", "24"), WithAddress("b", "10.0.0.1", "255.255.255.0") });
            Assert.Single(Titled(same, dup));
            Assert.Empty(Titled(same, overlap));

            List<Finding> nested = Checks.RunAll(new List<Device> { WithAddress("a", "10.0.0.1", "24"), WithAddress("b", "10.0.0.17", "0.0.0.15") });
            Assert.Empty(Titled(nested, dup));
            Assert.Equal(new List<string> { "a eth0  10.0.0.0/24", "b eth0  10.0.0.16/28" }, Titled(nested, overlap)[0].Evidence);

            // Ranges on one device, and shut-down interfaces, never clash.
            Device one = WithAddress("a", "10.0.0.1", "24");
            // Borrows the second device's interface, so device a holds both a /24 and a /28 that
            // overlap.
            one.Interfaces.Add(WithAddress("a", "10.0.0.2", "28").Interfaces[0]);
            Device off = WithAddress("c", "10.0.0.1", "24");
            off.Interfaces[0].Shutdown = true;
            List<Finding> quiet = Checks.RunAll(new List<Device> { one, off });
            Assert.Empty(Titled(quiet, dup));
            Assert.Empty(Titled(quiet, overlap));
        }

        [Fact]
        public void ServiceDriftComparesSetsAndNamesTheMissing()
        {
            Device a = WithAddress("a", "10.0.0.1", "24");
            Device b = WithAddress("b", "10.0.1.1", "24");
            Device c = WithAddress("c", "10.0.2.1", "24");
            a.NtpServers.AddRange(new string[] { "10.9.9.1", "10.9.9.2" });
            // The same two servers are given in the opposite order. The comparison treats them as
            // sets, so no drift is reported.
            b.NtpServers.AddRange(new string[] { "10.9.9.2", "10.9.9.1" });
            List<Finding> agreed = Checks.RunAll(new List<Device> { a, b, c });
            Assert.Empty(Titled(agreed, "NTP servers differ between devices"));
            // Device c has no servers, so it is named in the missing finding instead of counting
            // as drift.
            Assert.Equal(new List<string> { "c" }, Titled(agreed, "No NTP servers configured on some devices")[0].Evidence);

            c.NtpServers.Add("10.9.9.3");
            List<Finding> drift = Checks.RunAll(new List<Device> { a, b, c });
            // Devices that share a set are joined on one line: the names, then an arrow, then the
            // servers.
            Assert.Equal(new List<string> { "a, b  ->  10.9.9.1, 10.9.9.2", "c  ->  10.9.9.3" },
                Titled(drift, "NTP servers differ between devices")[0].Evidence);
        }

        [Fact]
        public void WrapAndCsvQuoting()
        {
            // At width 10, "aaa bbb" is 7 characters and adding " cccc" would make 12, so cccc
            // starts a new line.
            Assert.Equal(new List<string> { "aaa bbb", "cccc" }, Report.Wrap("aaa bbb cccc", 10));
            // A word longer than the width is kept whole on a line of its own rather than split.
            Assert.Equal(new List<string> { "a", "overlongword", "b" }, Report.Wrap("a overlongword b", 5));

            Finding bare = new Finding(Severity.Low, "Physical", "no evidence", "");
            Finding quoted = new Finding(Severity.High, "Say \"hi\"", "a, b", "").With("x").With("y");
            // Line endings are normalised and the trailing newline trimmed before the text is
            // split into rows.
            string[] rows = Report.BuildCsv(new List<Finding> { bare, quoted }).Replace("\r\n", "\n").TrimEnd().Split('\n');
            // Each evidence item gets its own row repeating the first three fields. A finding
            // without evidence gets one row ending in an empty, unquoted field. Inner quotes are
            // doubled, and commas stay inside the quotes.
            Assert.Equal(new string[]
            {
                "severity,category,finding,evidence",
                "\"Low\",\"Physical\",\"no evidence\",",
                "\"High\",\"Say \"\"hi\"\"\",\"a, b\",\"x\"",
                "\"High\",\"Say \"\"hi\"\"\",\"a, b\",\"y\"",
            }, rows);
        }
    }
}
