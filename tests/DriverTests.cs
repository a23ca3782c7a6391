/*
 * Drives the driver the way the host does: EntryPoint creates the platform controller, the address
 * list is applied as the Setup step's IPAddress item, and the tests then watch PairedDevices and
 * the configuration errors. Helpers start boards, create platforms, apply a list and wait for the
 * expected number of paired devices, while one() picks a paired device by type and name suffix.
 * Board-side events go through the board's command method, and the shared until helper polls for
 * each expected state within a deadline.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Ratgdo;
using Xunit;
using static SOLNOTEC.Tests.AnalogTests;
using Board = Ratgdo.StandIn.Board;

namespace SOLNOTEC.Tests
{
    /// <summary>The driver as the host drives it, through EntryPoint, against board stand-ins (run inside netns-run).</summary>
    [Collection("driver")]
    public class DriverTests
    {
        /// <summary>
        /// Starts a board on the given address; callers dispose it through using.
        /// </summary>
        private static Board board(string address, string name)
        {
            var board = new Board(address, name);
            board.Start();
            return board;
        }

        /// <summary>
        /// Casts the created controller to CPLLCSDKPlatform to reach PairedDevices, retrySeconds
        /// and the debugging hook used below.
        /// </summary>
        private static CPLLCSDKPlatform start() =>
            (CPLLCSDKPlatform)new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());

        /// <summary>
        /// Applies the list as the Setup step's IPAddress item during device creation and returns
        /// the errors for each item. An empty result only means the value was accepted, not that
        /// any board answered, as the test with no listener shows.
        /// </summary>
        private static ConfigurationItemErrors apply(CPLLCSDKPlatform platform, string list) =>
            platform.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.DeviceCreation,
                "Setup", new Dictionary<string, DriverEntityValue?> { ["IPAddress"] = new DriverEntityValue(list) });

        /// <summary>
        /// Six paired devices make up one board: an entry, a light, a switch and three binary
        /// sensors, going by the type names asserted below. The 15 second wait covers linking that
        /// finishes after apply has returned.
        /// </summary>
        private static CPLLCSDKPlatform linked(string list, int paired = 6)
        {
            var platform = start();
            Assert.Empty(apply(platform, list));
            Assert.True(until(() => platform.PairedDevices.Count == paired, 15000));
            return platform;
        }

        /// <summary>
        /// Takes the single paired device of type T whose Name ends with the suffix; the empty
        /// default matches any name, so it only works when exactly one device of that type exists.
        /// </summary>
        private static T one<T>(CPLLCSDKPlatform platform, string suffix = "") =>
            platform.PairedDevices.OfType<T>().Single(d => (d as SDK.Extension.CPLLCSDKExtensionBase).Name.EndsWith(suffix));

        /// <summary>
        /// True only when the errors map exists and holds IPAddress with the message key the driver
        /// shows for an address that does not answer.
        /// </summary>
        private static bool error(CPLLCSDKPlatform platform) =>
            platform.ConfigurationController.Errors?.TryGetValue("IPAddress", out var key) == true && key == "msgVSAlertKeepAliveRemoteIP";

        /// <summary>
        /// With nothing applied, the definition offers one step, Setup, holding one item,
        /// IPAddress, whose default value is 127.0.0.1.
        /// </summary>
        [Fact]
        public void StartOffersTheSetupStep()
        {
            using var platform = start();
            var definition = platform.ConfigurationController.Definition;
            Assert.Equal(("Setup", "https://www.ratcloud.llc/device/ratgdo"), (definition.Steps.Single().Id, definition.Steps.Single().LearnMoreUrl));
            var item = definition.Items.Single();
            Assert.Equal(("Setup", "IPAddress", "IP Address", "127.0.0.1"), (item.StepId, item.Id, item.Label, item.Value.ToString()));
        }

        /// <summary>
        /// Two boards in one apply give twelve paired devices. Substring(14) strips the
        /// fourteen-letter CPLLCSDKPaired prefix from each type name, and the bay_one prefix comes
        /// from the name Bay One. Applying the same boards again, now separated by a comma and a
        /// space, must not add devices, so the count is still twelve after five seconds.
        /// </summary>
        [Fact]
        public void AnAddressListPairsEachBoardsDevicesOnce()
        {
            using var one = board("127.0.1.1:8180", "Bay One");
            using var two = board("127.0.1.9:8189", "Bay Nine");
            using var platform = linked("127.0.1.1:8180;127.0.1.9:8189", 12);
            Assert.Equal(new[] { "BinarySensor", "BinarySensor", "BinarySensor", "Entry", "Light", "Switch" },
                platform.PairedDevices.Where(d => d.ControllerId.StartsWith("bay_one")).Select(d => d.GetType().Name.Substring(14)).OrderBy(n => n));
            // The lock's switch starts out as Locked and the button's sensor as Released.
            Assert.Equal("Locked", one<CPLLCSDKPairedSwitch>(platform, "One Lock").Text);
            Assert.Equal("Released", one<CPLLCSDKPairedBinarySensor>(platform, "Nine Button").Text);

            Assert.Empty(apply(platform, "127.0.1.1:8180, 127.0.1.9:8189"));
            Thread.Sleep(5000);
            Assert.Equal(12, platform.PairedDevices.Count);
        }

        /// <summary>
        /// Motion text turns from Clear to Detected, and the obstruction marks the door's entry
        /// error as blocked. After a drop both devices become unavailable, and they come back once
        /// the driver reconnects, which is allowed twelve seconds.
        /// </summary>
        [Fact]
        public void LiveStateReachesThePairedDevices()
        {
            using var bay = board("127.0.1.2:8181", "Bay Two");
            using var platform = linked("127.0.1.2:8181");
            var door = one<CPLLCSDKPairedEntry>(platform);
            var motion = one<CPLLCSDKPairedBinarySensor>(platform, "Motion");
            Assert.Equal((SOLNOTECMoveState.closed, 0.0, "Clear"), (door.State, door.Position, motion.Text));

            bay.command("motion on");
            bay.command("obstruction on");
            Assert.True(until(() => motion.Text == "Detected" && door.EntryError == SOLNOTECEntryError.blocked, 3000));

            bay.command("drop");
            Assert.True(until(() => !door.isAvailable && !motion.isAvailable, 3000));
            Assert.True(until(() => door.isAvailable && motion.isAvailable, 12000));
        }

        /// <summary>
        /// Each command is followed through the state the board reports. Stopping after
        /// SetPosition(0.2) from fully open is expected to leave the door at exactly 0.5, where
        /// BoardTests only asks for a position below 1.
        /// </summary>
        [Fact]
        public void CommandsReachTheBoardAndComeBackAsState()
        {
            using var bay = board("127.0.1.3:8182", "Bay Three");
            using var platform = linked("127.0.1.3:8182");
            var door = one<CPLLCSDKPairedEntry>(platform);
            var light = one<CPLLCSDKPairedLight>(platform);
            var garageLock = one<CPLLCSDKPairedSwitch>(platform);

            door.Open();
            Assert.True(until(() => door.State == SOLNOTECMoveState.opening, 3000));
            Assert.True(until(() => door.State == SOLNOTECMoveState.opened && door.Position == 1, 3000));
            door.SetPosition(0.2);
            Assert.True(until(() => door.State == SOLNOTECMoveState.closing, 3000));
            door.Stop();
            Assert.True(until(() => door.State == SOLNOTECMoveState.opened && door.Position == 0.5, 3000));

            light.On();
            Assert.True(until(() => light.isOn && light.Level == 1, 3000));
            // Level 0 is expected to switch the light off, not leave it on at zero.
            light.SetLevel(0);
            Assert.True(until(() => !light.isOn, 3000));

            // On the paired switch, Off shows as Off and On shows as Locked.
            garageLock.Off();
            Assert.True(until(() => garageLock.Text == "Off", 3000));
            garageLock.On();
            Assert.True(until(() => garageLock.Text == "Locked", 3000));
        }

        /// <summary>
        /// retrySeconds is cut to one so the retry after a failure comes quickly. The error appears
        /// while nothing listens and clears by itself once a board starts there, with no second
        /// apply. A second platform then shows that applying a corrected address also clears the
        /// error and pairs the board.
        /// </summary>
        [Fact]
        public void AnAddressWhereNothingListensShowsTheErrorAndIsTriedAgain()
        {
            using var platform = start();
            platform.retrySeconds = 1;
            Assert.Empty(apply(platform, "127.0.1.4:8183"));
            Assert.True(until(() => error(platform), 10000));

            using var bay = board("127.0.1.4:8183", "Bay Four");
            Assert.True(until(() => platform.PairedDevices.Count == 6 && platform.ConfigurationController.Errors.IsEmpty, 15000));

            using var other = start();
            Assert.Empty(apply(other, "127.0.1.4:8184"));
            Assert.True(until(() => error(other), 10000));
            Assert.Empty(apply(other, "127.0.1.4:8183"));
            Assert.True(until(() => other.PairedDevices.Count == 6 && other.ConfigurationController.Errors.IsEmpty, 15000));
        }

        /// <summary>
        /// Console output goes through a synchronized writer so that writes from any thread are
        /// serialised; finally restores the original writer so later tests still print.
        /// </summary>
        [Fact]
        public void ConsoleLinesFollowTheDebuggingState()
        {
            var console = new StringWriter();
            var was = System.Console.Out;
            System.Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                using var bay = board("127.0.1.5:8185", "Bay Five");
                using var platform = start();
                // With debugging on, configuration and stream events are logged; the sleep gives
                // late lines time to arrive before the text is searched.
                platform.onDebuggingStateChange(true);
                apply(platform, "127.0.1.5:8185");
                Assert.True(until(() => platform.PairedDevices.Count == 6, 15000));
                Thread.Sleep(1000);
                Assert.Contains("Ratgdo.ApplyConfigurationItems", console.ToString());
                Assert.Contains("ratgdo 127.0.1.5:8185: event state", console.ToString());

                // With debugging off, the buffer is cleared and a motion event must reach the
                // device without any line containing atgdo, a substring that catches both Ratgdo
                // and ratgdo.
                platform.onDebuggingStateChange(false);
                console.GetStringBuilder().Clear();
                bay.command("motion on");
                Assert.True(until(() => one<CPLLCSDKPairedBinarySensor>(platform, "Motion").isOn, 3000));
                Assert.DoesNotContain("atgdo", console.ToString());
            }
            finally
            {
                System.Console.SetOut(was);
            }
        }

        /// <summary>
        /// Switching the licence off raises StateChanged once and disables the light, and a command
        /// sent while it is off has no effect a second later. Switching it on raises StateChanged
        /// again, and commands work once more.
        /// </summary>
        [Fact]
        public void TheLicenceFromTheHostEnablesCommands()
        {
            using var bay = board("127.0.1.6:8186", "Bay Six");
            using var platform = linked("127.0.1.6:8186");
            var light = one<CPLLCSDKPairedLight>(platform);
            int told = 0;
            light.StateChanged += _ => told++;

            light.onLicenseStateChanged(false);
            Assert.Equal((1, false), (told, light.isEnabled));
            light.On();
            Thread.Sleep(1000);
            Assert.False(light.isOn);

            light.onLicenseStateChanged(true);
            Assert.Equal((2, true), (told, light.isEnabled));
            light.On();
            Assert.True(until(() => light.isOn, 3000));
        }

        /// <summary>
        /// One platform is linked while a second keeps failing with a one second retry. After both
        /// are disposed, the board logs its stream closed with none left open, the paired door is
        /// disabled and the list is empty. A board started later at the failing address hears
        /// nothing for five seconds, showing that the retry was cancelled.
        /// </summary>
        [Fact]
        public void DisposeClosesStreamsDisposesPairedDevicesAndCancelsTheRetry()
        {
            using var bay = board("127.0.1.7:8187", "Bay Seven");
            var log = new List<string>();
            // Board log lines are collected under a lock, which the poll also takes when searching
            // them.
            bay.Log = line => { lock (log) log.Add(line); };
            var platform = linked("127.0.1.7:8187");
            var door = one<CPLLCSDKPairedEntry>(platform);
            var failing = start();
            failing.retrySeconds = 1;
            apply(failing, "127.0.1.7:8188");
            Assert.True(until(() => error(failing), 10000));
            Thread.Sleep(500);

            platform.Dispose();
            failing.Dispose();
            Assert.True(until(() => { lock (log) return log.Contains("stream closed by client (0 open)"); }, 3000));
            Assert.False(door.isEnabled);
            Assert.Empty(platform.PairedDevices);

            using var late = board("127.0.1.7:8188", "Bay Ten");
            var heard = 0;
            late.Log = _ => heard++;
            Thread.Sleep(5000);
            Assert.Equal(0, heard);
        }

        /// <summary>
        /// CreatePairedObject builds the paired type for a domain name such as PairedEntry, with
        /// ControllerId equal to the device's ID, and returns null for a name it does not know.
        /// </summary>
        [Fact]
        public void CreatePairedObjectBuildsTheDomainsPairedDevice()
        {
            using var bay = board("127.0.1.8:8188", "Bay Eight");
            using var driver = new SOLNOTECRatgdo();
            Assert.True(driver.Link("127.0.1.8:8188", 0));
            var door = driver.Devices.OfType<RatgdoDoor>().Single();
            using var platform = start();

            var entry = Assert.IsType<CPLLCSDKPairedEntry>(PlatformPair.CreatePairedObject("PairedEntry", platform, door));
            Assert.Equal(door.ID, entry.ControllerId);
            Assert.Null(PlatformPair.CreatePairedObject("PairedNothing", platform, door));
        }
    }
}
