namespace Privenex.Afip.LoginV2
{
    /// <summary>
    /// The AFIP session the session manager holds for a CUIT; no caller reads its members.
    /// </summary>
    public class AfipSession
    {
    }
}
