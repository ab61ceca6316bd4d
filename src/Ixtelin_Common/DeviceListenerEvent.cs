namespace Ixtelin_Common
{
    using System;

    public class DeviceListenerEvent : EventArgs
    {
        private readonly Common.VidPid vidPid;
        private readonly bool connected;

        public DeviceListenerEvent(Common.VidPid vidPid, bool connected)
        {
            this.vidPid = vidPid;
            this.connected = connected;
        }

        /// <summary>
        /// This is the same object that was added to the listener.
        /// </summary>
        public Common.VidPid GetVidPid()
        {
            return vidPid;
        }

        public bool IsConnected()
        {
            return connected;
        }
    }
}
