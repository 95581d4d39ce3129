/*
 * Lists serial-port devices through WMI, logs devices that have appeared or disappeared since the
 * previous call, and returns the attached devices whose DeviceID contains VID_1A86 and PID_7523
 * and whose Status is "OK". A device counts as a serial device only if its caption contains
 * "(COM". The static SavedComDevices list carries state between calls, so each call reports
 * changes relative to the one before. The port name and number of each returned device are parsed
 * from its caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace FnTransfer
{
    public static class UsbCom
    {
        /// <summary>
        /// One returned device: its full caption, a port name such as "COM3", the number parsed
        /// from that name, and its PnP device ID.
        /// </summary>
        public class DeviceInfo
        {
            public string Caption;
            public string ComName;
            public int ComNumber;
            public string DeviceId;
        }

        public sealed class ComDeviceInfo
        {
            public string Caption { get; set; }

            public uint? ConfigManagerErrorCode { get; set; }
            public string Description { get; set; }

            public string DeviceId { get; set; }
            public string ErrorDescription { get; set; }

            public string HardwareId { get; set; }
            public uint? LastErrorCode { get; set; }

            /// <summary>Производитель.</summary>
            public string Manufacturer { get; set; }

            /// <summary>Имя, например, "USB-SERIAL CH340".</summary>
            public string Name { get; set; }

            public string Service { get; set; }
            public string Status { get; set; }

            /// <summary>
            /// Compares all eleven properties, so a change in any one of them makes two snapshots
            /// of the same device unequal. A null error code is read as 0, so null and 0 compare
            /// equal.
            /// </summary>
            public static bool Equals(ComDeviceInfo d1, ComDeviceInfo d2)
            {
                return
                        d1.Caption == d2.Caption &&
                        d1.ConfigManagerErrorCode.GetValueOrDefault() == d2.ConfigManagerErrorCode.GetValueOrDefault() &&
                        d1.Description == d2.Description &&
                        d1.DeviceId == d2.DeviceId &&
                        d1.ErrorDescription == d2.ErrorDescription &&
                        d1.HardwareId == d2.HardwareId &&
                        d1.LastErrorCode.GetValueOrDefault() == d2.LastErrorCode.GetValueOrDefault() &&
                        d1.Manufacturer == d2.Manufacturer &&
                        d1.Name == d2.Name &&
                        d1.Service == d2.Service &&
                        d1.Status == d2.Status;
            }
        }
        /// <summary>
        ///     Найденные ранее COM-устройства, для которых сообщено об их наличии.
        /// </summary>
        private static readonly List<ComDeviceInfo> SavedComDevices = new List<ComDeviceInfo>();

        /// <summary>
        /// A ManagementException from the WMI query is rethrown to the caller. In that case the
        /// saved list is not updated and nothing is logged.
        /// </summary>
        public static List<DeviceInfo> GetSupportedComDevices(Logger logger)
        {
            var comDevices = new List<ComDeviceInfo>();
            try
            {
                var wmiSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
                foreach (var m in wmiSearcher.Get())
                {
                    var caption = m["Caption"] as string;
                    // Entries without a "(COM" caption are skipped here, so the saved list and the
                    // result only ever hold port devices.
                    if (caption == null || !caption.Contains("(COM"))
                        continue;
                    var dev = new ComDeviceInfo
                    {
                        Caption = caption,
                        ConfigManagerErrorCode = (uint?) m["ConfigManagerErrorCode"],
                        Description = m["Description"] as string,
                        DeviceId = m["DeviceID"] as string,
                        ErrorDescription = m["ErrorDescription"] as string,
                        HardwareId = m["HardwareID"] as string,
                        LastErrorCode = (uint?) m["LastErrorCode"],
                        Manufacturer = m["Manufacturer"] as string,
                        Name = m["Name"] as string,
                        Service = m["Service"] as string,
                        Status = m["Status"] as string
                    };
                    comDevices.Add(dev);
                }
            }
            catch (ManagementException)
            {
                throw;
            }
            // Any saved device that is not in the new snapshot is logged as removed. The i--
            // offsets the index shift after RemoveAt, so the next element is not skipped.
            for (var i = 0; i < SavedComDevices.Count; i++)
            {
                var dev = SavedComDevices[i];
                if (comDevices.Any(d => ComDeviceInfo.Equals(d, dev)))
                    continue;
                logger.Write(string.Format("Извлечено COM-устройство: {0}, {1}", dev.Caption, dev.DeviceId));
                SavedComDevices.RemoveAt(i);
                i--;
            }
            // A device whose properties changed, for example its Status, fails the equality check.
            // It is then logged once as removed and once as found.
            foreach (var dev in comDevices)
            {
                if (SavedComDevices.Any(d => ComDeviceInfo.Equals(d, dev)))
                    continue;
                logger.Write(string.Format(
                        "Найдено COM-устройство: Caption={0}, ConfigManagerErrorCode={1}, Description={2}, DeviceId={3}, ErrorDescription={4}, HardwareId={5}, LastErrorCode={6}, Manufacturer={7}, Name={8}, Service={9}, Status={10}",
                        dev.Caption, dev.ConfigManagerErrorCode, dev.Description, dev.DeviceId, dev.ErrorDescription,
                        dev.HardwareId, dev.LastErrorCode, dev.Manufacturer, dev.Name, dev.Service, dev.Status));
                SavedComDevices.Add(dev);
            }
            var ret = new List<DeviceInfo>();
            foreach (var c in comDevices)
            {
                // Only devices that are present and report Status "OK" are returned. Devices with
                // errors still appear in the log.
                if (c.DeviceId == null || !c.DeviceId.Contains("VID_1A86") || !c.DeviceId.Contains("PID_7523") ||
                    c.Status != "OK")
                    continue;
                // Example: for "USB-SERIAL CH340 (COM3)", Substring(lbi + 1) gives "COM3)" and rbi
                // is 4, so comPort becomes "COM3". If there is no ')', comPort keeps the whole
                // tail of the caption.
                var lbi = c.Caption.IndexOf("(COM", StringComparison.Ordinal);
                var comPort = c.Caption.Substring(lbi + 1);
                var rbi = comPort.IndexOf(')');
                if (rbi > 0)
                    comPort = comPort.Substring(0, rbi);
                int comNumber;
                // The digit run right after the first non-digit characters is parsed, so "COM3"
                // gives 3. If there are no digits or the value overflows int, TryParse fails and
                // ComNumber stays 0.
                int.TryParse(new string(comPort.SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).ToArray()),
                             out comNumber);
                ret.Add(new DeviceInfo {Caption = c.Caption, ComName = comPort, ComNumber = comNumber, DeviceId = c.DeviceId});
            }
            return ret;
        }
    }
}
