/*
 * Exercises the driver class directly against boards served over HTTP on loopback addresses, each
 * started by a helper and disposed at the end of its test. A test links the driver to one or more
 * listed addresses, or finds boards by multicast DNS, then polls with the shared until helper
 * until the driver reflects what the board reports or was told. Board-side changes are injected
 * through the board's command method, using the same text lines its console accepts. Each test
 * uses its own address and port pair, and the driver collection keeps these tests from running
 * alongside DriverTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Makaretu.Dns;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;
using static SOLNOTEC.Tests.AnalogTests;

namespace SOLNOTEC.Tests
{
    /// <summary>The driver against board stand-ins on loopback (run inside netns-run).</summary>
    [Collection("driver")]
    public class BoardTests
    {
        /// <summary>
        /// Starts the board before returning it, so the driver can link to it at once; each caller
        /// disposes it through using.
        /// </summary>
        private static Ratgdo.StandIn.Board start(string address, string name)
        {
            var board = new Ratgdo.StandIn.Board(address, name);
            board.Start();
            return board;
        }

        /// <summary>
        /// Two boards on different loopback addresses, listed with a semicolon, each contribute six
        /// devices, hence twelve devices in all and twelve onAdd calls. The obstruction is switched
        /// on before linking, so the state read at link time already shows the door blocked.
        /// </summary>
        [Fact]
        public void LinksListedBoardsWithTheirDevices()
        {
            using var garage = start("127.0.0.1:8081", "Garage");
            using var shed = start("127.0.0.2:8081", "Shed");
            garage.command("obstruction on");
            using var driver = new SOLNOTECRatgdo();
            var added = new List<SOLNOTECBaseDevice>();
            // The same lock guards the final count, so the handler and the assertion never touch
            // the list at once.
            driver.onAdd = device => { lock (added) added.Add(device); };

            // Link is expected to succeed, yet the device count is polled for afterwards rather
            // than checked at once.
            Assert.True(driver.Link("127.0.0.1:8081; 127.0.0.2:8081", 0));
            Assert.True(until(() => driver.Devices.Count == 12, 3000));

            var board = driver.Boards.Single(b => b.Name == "Garage");
            // The key is the board name lower-cased, Garage giving garage, and it prefixes every
            // device ID checked below.
            Assert.Equal("garage", board.Key);
            Assert.StartsWith("v", board.Firmware);
            Assert.Equal(SOLNOTECMoveState.closed, board.Door.state);
            Assert.Equal(0, board.Door.position);
            Assert.Equal(SOLNOTECEntryError.blocked, board.Door.entryError);
            Assert.True(board.Sensors.Single(s => s.Entity.Key == "obstruction").isOn);
            // IDs join the board key and an entity key with a comma and a space; sorting makes the
            // comparison independent of the order in which devices were created.
            Assert.Equal(new[] { "garage, 1", "garage, 2", "garage, 3", "garage, button", "garage, motion", "garage, obstruction" },
                         board.Devices.Select(d => d.ID).OrderBy(id => id));
            // A sensor's display name combines the board name with the entity's name.
            Assert.Equal("Garage Button", board.Sensors.Single(s => s.Entity.Key == "button").Name);
            Assert.True(driver.isLinked && driver.isOnline);
            lock (added) Assert.Equal(12, added.Count);
        }

        /// <summary>
        /// Each command goes through the driver's device, and the test waits for the state the
        /// board reports, not for the command's return, so the whole round trip is covered. On the
        /// way to opened the door passes through opening, which onUpdate records as text.
        /// </summary>
        [Fact]
        public void CommandsComeBackAsState()
        {
            using var garage = start("127.0.0.1:8082", "Garage");
            using var driver = new SOLNOTECRatgdo();
            var seen = new List<string>();
            driver.onUpdate = device => { lock (seen) seen.Add(device.ToString()); };
            Assert.True(driver.Link("127.0.0.1:8082", 0));
            var board = driver.Boards.Single();

            board.Door.setOpen();
            Assert.True(until(() => board.Door.state == SOLNOTECMoveState.opened && board.Door.position == 1, 4000));
            lock (seen) Assert.Contains(seen, line => line.Contains("opening"));
            // Asking for position 0.2 from fully open sends the door closing; stopping it
            // mid-travel leaves it reported as opened with a position below 1.
            board.Door.setPosition(0.2);
            Assert.True(until(() => board.Door.state == SOLNOTECMoveState.closing, 2000));
            board.Door.setStop();
            Assert.True(until(() => board.Door.state == SOLNOTECMoveState.opened && board.Door.position < 1, 2000));

            board.Light.I = 0.4;
            board.Light.setI();
            Assert.True(until(() => board.Light.isOn && board.Light.I == 1, 2000));
            board.Light.setOff();
            Assert.True(until(() => !board.Light.isOn, 2000));

            // The lock reports closed until it is opened, and opened is expected together with
            // isOn.
            Assert.Equal(SOLNOTECMoveState.closed, board.Lock.state);
            board.Lock.setOpen();
            Assert.True(until(() => board.Lock.state == SOLNOTECMoveState.opened && board.Lock.isOn, 2000));
            board.Lock.setClose();
            Assert.True(until(() => board.Lock.state == SOLNOTECMoveState.closed, 2000));

            // Motion is raised on the board side, checking that events the driver did not cause
            // reach the sensor.
            garage.command("motion on");
            Assert.True(until(() => board.Sensors.Single(s => s.Entity.Key == "motion").isOn, 2000));
        }

        /// <summary>
        /// The drop command ends the board's event stream. The driver must then mark the board,
        /// every device on it and itself offline, and reconnect within nine seconds, restoring
        /// availability.
        /// </summary>
        [Fact]
        public void ADroppedStreamGoesOfflineAndReopens()
        {
            using var garage = start("127.0.0.1:8083", "Garage");
            using var driver = new SOLNOTECRatgdo();
            Assert.True(driver.Link("127.0.0.1:8083", 0));
            var board = driver.Boards.Single();

            garage.command("drop");
            Assert.True(until(() => !board.isOnline, 3000));
            Assert.All(board.Devices, device => Assert.False(device.isAvailable));
            Assert.False(driver.isOnline);

            Assert.True(until(() => board.isOnline && board.isStreaming, 9000));
            Assert.All(board.Devices, device => Assert.True(device.isAvailable));
        }

        /// <summary>
        /// Nothing listens on port 8089, so Link fails, no board is kept and the driver stays
        /// unlinked.
        /// </summary>
        [Fact]
        public void AnAddressWhereNothingListensLinksNothing()
        {
            using var driver = new SOLNOTECRatgdo();
            Assert.False(driver.Link("127.0.0.1:8089", 0));
            Assert.Empty(driver.Boards);
            Assert.False(driver.isLinked);
        }

        /// <summary>
        /// A second responder advertises the same service type with a different project_name.
        /// Discovery must report only the board, keyed by IP address with the board name as value.
        /// Linking with an empty address list and a discovery argument of 3 then links the
        /// discovered board.
        /// </summary>
        [Fact]
        public void DiscoversRatgdoBoardsOnly()
        {
            using var barn = start("127.0.0.3:80", "Barn");
            // IPv6 is off, so the advertisement goes out over IPv4 only.
            using var mdns = new MulticastService { UseIpv6 = false };
            using var other = new ServiceDiscovery(mdns);
            var printer = new ServiceProfile("printer", "_esphomelib._tcp", 80, new[] { IPAddress.Parse("127.0.0.5") });
            printer.AddProperty("project_name", "acme.printer");
            other.Advertise(printer);
            mdns.Start();

            using var driver = new SOLNOTECRatgdo();
            var found = driver.discover(3);
            Assert.Equal("Barn", found["127.0.0.3"]);
            Assert.False(found.ContainsKey("127.0.0.5"));

            Assert.True(driver.Link("", 3));
            Assert.Equal("127.0.0.3", driver.Boards.Single().Address);
        }

        /// <summary>
        /// Two addresses are advertised as boards but nothing serves them, so the first Link fails.
        /// A board then starts at one of them and one Search pass is run by hand. It should link
        /// that board and leave only the other address in retryHosts; Distinct allows that address
        /// to appear more than once.
        /// </summary>
        [Fact]
        public void ASearchKeepsRetryingOnlyTheHostsThatStillDoNotAnswer()
        {
            using var mdns = new MulticastService { UseIpv6 = false };
            using var silent = new ServiceDiscovery(mdns);
            foreach (var ip in new[] { "127.0.0.6", "127.0.0.7" })
            {
                var profile = new ServiceProfile("ratgdo-" + ip.Replace('.', '-'), "_esphomelib._tcp", 80, new[] { IPAddress.Parse(ip) });
                profile.AddProperty("project_name", "ratgdo.esphome");
                silent.Advertise(profile);
            }
            mdns.Start();
            using var driver = new SOLNOTECRatgdo();
            Assert.False(driver.Link("", 3));

            using var barn = start("127.0.0.6:80", "Barn");
            // Search and retryHosts are non-public instance members reached by reflection, so
            // renaming either breaks this test at run time rather than at compile time.
            const BindingFlags inside = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(SOLNOTECRatgdo).GetMethod("Search", inside).Invoke(driver, null);

            Assert.Equal("127.0.0.6", driver.Boards.Single().Address);
            var retry = (List<string>)typeof(SOLNOTECRatgdo).GetField("retryHosts", inside).GetValue(driver);
            Assert.Equal(new[] { "127.0.0.7" }, retry.Distinct());
        }

        /// <summary>
        /// Boards named Garage and garage share the key garage, so only one board is linked, the
        /// one at the first address listed. This list is comma-separated with no space.
        /// </summary>
        [Fact]
        public void TheSameBoardAtASecondAddressIsLinkedOnce()
        {
            using var first = start("127.0.0.1:8084", "Garage");
            using var second = start("127.0.0.2:8084", "garage");
            using var driver = new SOLNOTECRatgdo();

            Assert.True(driver.Link("127.0.0.1:8084,127.0.0.2:8084", 0));
            Assert.Equal("127.0.0.1:8084", driver.Boards.Single().Address);
        }

        /// <summary>
        /// The driver is disposed by hand rather than by using, because the test checks its state
        /// afterwards. The board object is captured before Dispose so that its isStreaming can
        /// still be read once the driver's list is empty.
        /// </summary>
        [Fact]
        public void DisposeClosesEveryStream()
        {
            using var garage = start("127.0.0.1:8085", "Garage");
            var driver = new SOLNOTECRatgdo();
            Assert.True(driver.Link("127.0.0.1:8085", 0));
            var boards = driver.Boards;

            driver.Dispose();
            Assert.Empty(driver.Boards);
            Assert.False(boards.Single().isStreaming);
            Assert.False(driver.isLinked);
        }
    }
}
