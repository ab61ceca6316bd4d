namespace DraveNor
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Ixtelin_Common;

    public static class Program
    {
        /// <summary>
        /// This reads the settings beside the program, runs the updater, then acts on the page it
        /// leaves: after a finished update the user is told so; Close ends.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Common.Info.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form_Main());

            if (Common.NextPage == PageIndex.FormCongratulation)
            {
                MessageBox.Show(Localization.ResourceStr.updatefinished, string.Format(Localization.ResourceStr.Title, Common.Info.product_name.ToUpper()));
            }
        }
    }
}
