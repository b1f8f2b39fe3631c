using System.Reflection;
using System.Text.RegularExpressions;
using HidSharp;

namespace RecoveryFlash.Helper;

public static class GetDeviceHid
{
    /// <summary>
    /// HidSharp's Device does not expose the raw device id publicly, so the private _id field, where
    /// the Windows HID device keeps HID\VID_xxxx&amp;PID_yyyy\…, is read through reflection, walking up
    /// the base types.
    /// </summary>
    public static bool MatchesVidPid(this Device device, int VendorId, int ProductId)
    {
        if (device != null)
        {
            // Проверяем, есть ли у Device поле _id через рефлексию
            var type = device.GetType();
            FieldInfo deviceIdField = null;

            // Попробуем найти это поле в текущем классе или базовых классах
            while (type != null)
            {
                deviceIdField = type.GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance);
                if (deviceIdField != null)

                    break;

                type = type.BaseType;
            }

            if (deviceIdField != null)
            {
                var deviceId = deviceIdField.GetValue(device).ToString();
                if (deviceId != null)
                {
                    var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
                    var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");

                    if (vidMatch.Success && pidMatch.Success)
                    {
                        var vid = Convert.ToInt32(vidMatch.Groups[1].Value, 16);
                        var pid = Convert.ToInt32(pidMatch.Groups[1].Value, 16);

                        // Returns true only when both VID_ and PID_ are present in the device id
                        // and both match.
                        return VendorId == vid && pid == ProductId;
                    }
                }
            }
        }

        return false;
    }
}
