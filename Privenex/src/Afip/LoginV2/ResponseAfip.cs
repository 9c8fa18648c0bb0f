namespace Privenex.Afip.LoginV2
{
    /// <summary>
    /// The session manager's answer to a login; its callers read only the wrapper around it.
    /// </summary>
    public class ResponseAfip
    {
    }
}
