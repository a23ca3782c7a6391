/*
 * Checks a list of buttons on a device where one item is current at a time. setMode changes the
 * current item without touching the device, press also sets the device's Button, and an item
 * beyond the list's button count is ignored by both.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Ratgdo;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ListTests
    {
        [Fact]
        public void OneButtonIsCurrentAndAPressReachesTheDevice()
        {
            using var platform = (CPLLCSDKPlatform)new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
            var device = new SOLNOTECListButtonsDevice { Name = "Scenes" };
            device.Items.AddRange(new[] { "Away", "Home", "Night" });
            // The last argument limits the list to two buttons, so Night, the third item, has no
            // button.
            var list = new CPLLCSDKDeviceListInterlock(platform, device, "scenes", 2);

            list.setMode("Home");
            Assert.Equal("Home", list.Current);
            Assert.Equal(string.Empty, device.Button);

            list.press("Away");
            Assert.Equal("Away", list.Current);
            Assert.Equal("Away", device.Button);

            // Past the list's number of buttons: no such button.
            list.setMode("Night");
            list.press("Night");
            Assert.Equal("Away", list.Current);
            Assert.Equal("Away", device.Button);
        }
    }
}
