namespace Ixtelin_Common
{
    /// <summary>
    /// The page the program shows after the updater closes.
    /// </summary>
    public enum PageIndex
    {
        Close,
        FormCongratulation
    }
}
