namespace Ixtelin_Common
{
    public static class STATE
    {
        /// <summary>
        /// True for a wireless product, whose speaker and DSP are reached through the dongle;
        /// false for a wired headset.
        /// </summary>
        public static bool IsWirelessUpdatingWay()
        {
            return Common.Info.is_wireless;
        }
    }
}
