namespace Ixtelin_Common
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.IO;

    public static class Common
    {
        public static readonly Color greendarktheme = Color.FromArgb(68, 214, 44);
        public static readonly Color lightgray = Color.LightGray;
        public static readonly Color btnfontcolor = Color.White;
        public static readonly int logowidth = 120;
        public static readonly int hspacebtnbottom = 25;
        public static readonly int wspacebutton = 23;
        public static PageIndex NextPage = PageIndex.Close;

        /// <summary>
        /// A watched USB part, by hex VID and PID. is_connected tells whether it is plugged in.
        /// </summary>
        public class VidPid
        {
            public readonly string vid;
            public readonly string pid;
            public bool is_connected;

            public VidPid(string vid, string pid, bool is_connected)
            {
                this.vid = vid;
                this.pid = pid;
                this.is_connected = is_connected;
            }
        }

        /// <summary>
        /// The settings of the product, read at start from the settings file.
        /// </summary>
        public static class Info
        {
            public static string product_name;
            public static bool is_dummy;
            public static bool is_wireless;
            public static string dongle_vid;
            public static string dongle_pid;
            public static string device_vid;
            public static string device_pid;
            public static string dongle_version;
            public static string speaker_version;
            public static string dsp_version;
            public static string dongle_fw_path;
            public static string speaker_fw_path;
            public static string dsp_fw_path;

            /// <summary>
            /// Each line is "name = value", where name is a field of Info; lines starting with #
            /// are comments. Firmware paths are taken relative to the settings file's folder.
            /// </summary>
            public static void Load(string path)
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("#") || equals < 0)
                        continue;

                    string name = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    if (name.EndsWith("_fw_path"))
                        value = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), value);
                    System.Reflection.FieldInfo field = typeof(Info).GetField(name);
                    field.SetValue(null, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
