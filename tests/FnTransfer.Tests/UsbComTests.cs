/*
 * Checks that UsbCom.GetSupportedComDevices returns only the one usable CH340 device, COM3 with
 * number 3, and logs only changes between calls. An empty FN_DEVICES folder first sets a known
 * empty starting list. Switching to Log.Devices then logs three devices as found, an identical
 * second call logs nothing, and switching back logs the same three as removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FnTransfer.Tests
{
    public class UsbComTests
    {
        [Fact]
        public void FindsOnlyWorkingCh340AndLogsDevicesFoundAndRemoved()
        {
            var logger = new Logger();
            var none = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Environment.SetEnvironmentVariable("FN_DEVICES", none);
            UsbCom.GetSupportedComDevices(logger);

            Environment.SetEnvironmentVariable("FN_DEVICES", Log.Devices);
            List<UsbCom.DeviceInfo> devices = null;
            var found = Log.During(() => devices = UsbCom.GetSupportedComDevices(logger));
            var device = Assert.Single(devices);
            Assert.Equal("COM3", device.ComName);
            Assert.Equal(3, device.ComNumber);
            Assert.Equal(3, Regex.Matches(found, "Найдено COM-устройство").Count);
            Assert.Equal("", Log.During(() => UsbCom.GetSupportedComDevices(logger)));

            Environment.SetEnvironmentVariable("FN_DEVICES", none);
            var removed = Log.During(() => Assert.Empty(UsbCom.GetSupportedComDevices(logger)));
            Assert.Equal(3, Regex.Matches(removed, "Извлечено COM-устройство").Count);
        }
    }
}
