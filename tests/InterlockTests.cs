/*
 * A unit test for the list interlock: with the last constructor argument at 2, Current starts
 * empty and follows each set mode, and re-setting a known mode works, but a third distinct mode is
 * refused.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Device.Extension;
using Xunit;

namespace Tests
{
    public class InterlockTests
    {
        private class Owner : ICPLLCOwner
        {
            public string Name { get { return "owner"; } }
        }

        [Fact]
        public void SetModeMakesTheModeCurrentAndDropsItWhenTheListIsFull()
        {
            CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice() { coverType = "round" }, "mode", 2);
            Assert.Equal(string.Empty, modes.Current);
            modes.setMode("Auto");
            Assert.Equal("Auto", modes.Current);
            modes.setMode("Eco");
            Assert.Equal("Eco", modes.Current);
            modes.setMode("Auto");
            Assert.Equal("Auto", modes.Current);
            // Auto and Eco already fill the list, so Boost leaves Current at Auto.
            modes.setMode("Boost");
            Assert.Equal("Auto", modes.Current);
        }
    }
}
