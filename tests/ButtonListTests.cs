/*
 * Checks that CPLLCSDKDeviceListInterlock, built on an Extension for a list device, registers one
 * action per entry up to its count and keeps a single current mode. That mode starts empty and is
 * mirrored into the owner's "Mode" property.
 */
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Assets;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Generac;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ButtonListTests
    {
        [Fact]
        public void TheInterlockListFollowsTheMode()
        {
            using Extension owner = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            // With a count of 3 the actions end at Mode_3, and Mode_4 is never registered.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode", 3);
            Assert.Equal(string.Empty, list.Current);
            Assert.Contains("Mode_3", owner.Actions);
            Assert.DoesNotContain("Mode_4", owner.Actions);
            list.setMode("Auto");
            Assert.Equal("Auto", list.Current);
            // setMode replaces the current mode, so only the latest value remains in Current and
            // in the property.
            list.setMode("Manual");
            Assert.Equal("Manual", list.Current);
            Assert.Equal("Manual", owner.Properties["Mode"]);
        }
    }
}
