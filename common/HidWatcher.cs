/*
 * Goes through the VID/PID pairs in order. For each one it opens its USB key and looks at every
 * instance under it, and the first non-empty PortName found is put into port. It returns false,
 * with port unchanged, when no pair has one.
 */
using Microsoft.Win32;

/// <summary>
/// Finds the virtual COM port of a USB device where Windows keeps it:
/// HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_xxxx&amp;PID_xxxx\&lt;instance&gt;\Device Parameters, PortName.
/// </summary>
public class HidWatcher
{
    public struct _HIDD
    {
        public int VID;
        public int PID;
    }

    public bool SearchDevice_VCOM(_HIDD[] devices, ref string port)
    {
        foreach (_HIDD device in devices)
        {
            // Gives four uppercase hex digits: VID 0x1A2B becomes VID_1A2B.
            string path = string.Format(@"SYSTEM\CurrentControlSet\Enum\USB\VID_{0:X4}&PID_{1:X4}", device.VID, device.PID);
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(path))
            {
                // A pair with no key in the registry is skipped.
                if (usb == null) continue;
                foreach (string instance in usb.GetSubKeyNames())
                {
                    using (RegistryKey parameters = usb.OpenSubKey(instance + @"\Device Parameters"))
                    {
                        string name = parameters == null ? null : parameters.GetValue("PortName") as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            port = name;
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
}
