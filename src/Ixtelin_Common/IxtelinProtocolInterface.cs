namespace Ixtelin_Common
{
    /// <summary>
    /// The form creates this and calls nothing else on it.
    /// </summary>
    public class IxtelinProtocolInterface
    {
    }
}
