/*
 * Tracks when a list of USB parts is plugged in or pulled out, by reading Windows WM_DEVICECHANGE
 * messages. AddDevice fills the list, and Start then registers the window handle for interface
 * notifications and sets each listed part's is_connected, so parts added after Start are not
 * checked. Process takes each window message, pulls the VID and PID out of the interface path and
 * raises RaiseDeviceEvent only when a part's is_connected really changes. The shared state is the
 * VidPid objects themselves, which both Start and Process write.
 */
namespace Ixtelin_Common
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    /// <summary>
    /// This watches the added VID/PIDs through WM_DEVICECHANGE and raises RaiseDeviceEvent once
    /// per arrival or removal of each, although a composite device announces every interface.
    /// </summary>
    public class DeviceListener
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        /// <summary>
        /// Groups 1 and 2 hold the hex VID and PID, and IgnoreCase matches paths that write them in
        /// either case.
        /// </summary>
        private static readonly Regex vidPidPattern = new Regex("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        private readonly List<Common.VidPid> devices = new List<Common.VidPid>();

        public event EventHandler<DeviceListenerEvent> RaiseDeviceEvent;

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Only the first UTF-16 unit of the variable-length device path; Process uses its
            /// offset to find where the string starts.
            /// </summary>
            public short dbcc_name;
        }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE notificationFilter, int flags);

        public void AddDevice(Common.VidPid vidPid)
        {
            devices.Add(vidPid);
        }

        /// <summary>
        /// This registers the window for the notifications of every device interface, and takes
        /// the parts that open already as connected, since they announce no arrival.
        /// </summary>
        public void Start(IntPtr windowHandle)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            // No class GUID is set, so together with DEVICE_NOTIFY_ALL_INTERFACE_CLASSES this asks
            // for every interface class.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            RegisterDeviceNotification(windowHandle, ref filter, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);

            foreach (Common.VidPid device in devices)
            {
                // A part counts as connected when OpenDevice returns a non-zero handle; the
                // strings are parsed as base 16, so "0A1B" gives 2587.
                device.is_connected = ActionsCommandsLib.OpenDevice(Convert.ToUInt16(device.vid, 16), Convert.ToUInt16(device.pid, 16), 0) != IntPtr.Zero;
            }
        }

        /// <summary>
        /// The device path of the interface, in UTF-16, names the part as ...VID_xxxx&amp;PID_xxxx...
        /// </summary>
        public void Process(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE)
                return;

            int eventType = m.WParam.ToInt32();
            // Offset 4 is dbcc_devicetype, just after the 4-byte dbcc_size, so other broadcast
            // types are dropped before any name is read.
            if ((eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE) || Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_DEVICEINTERFACE)
                return;

            string path = Marshal.PtrToStringUni(m.LParam + Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name").ToInt32());
            Match match = vidPidPattern.Match(path);
            if (!match.Success)
                return;

            bool arrived = eventType == DBT_DEVICEARRIVAL;
            foreach (Common.VidPid device in devices)
            {
                // Comparing parsed numbers makes "0a1b" match "0A1B", and the is_connected check
                // drops the later announcements of the same change.
                if (Convert.ToUInt16(device.vid, 16) == Convert.ToUInt16(match.Groups[1].Value, 16) && Convert.ToUInt16(device.pid, 16) == Convert.ToUInt16(match.Groups[2].Value, 16) && device.is_connected != arrived)
                {
                    device.is_connected = arrived;
                    // The event carries the same VidPid object that was just updated.
                    RaiseDeviceEvent?.Invoke(this, new DeviceListenerEvent(device, arrived));
                }
            }
        }
    }
}
