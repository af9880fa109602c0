using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.UI;
using Xunit;

namespace ixteVia.Tests
{
    public class WindowSmokeTests
    {
        [Fact]
        public void Start_ListsSavedSpeakers()
        {
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.LivingRoom, "Living Room");
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.Kitchen, "Kitchen");
            var form = UiThread.Run(() => { ThemeManager.Initialize(); var f = new DeviceForm(); f.Show(); return f; });
            try
            {
                Assert.True(Wait.Until(() => form.Field<ListView>("_deviceList").Items.Count == 2));
            }
            finally
            {
                UiThread.Run(() => form.Close());
            }
        }
    }
}
