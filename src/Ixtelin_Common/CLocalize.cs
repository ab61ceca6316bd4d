namespace Ixtelin_Common
{
    using System.Globalization;

    public class CLocalize
    {
        private static readonly CLocalize instance = new CLocalize();

        public static CLocalize getInstance()
        {
            return instance;
        }

        /// <summary>
        /// This is the UI culture the program runs in; the texts follow it.
        /// </summary>
        public CultureInfo getCulture()
        {
            return CultureInfo.CurrentUICulture;
        }
    }
}
