namespace Privenex.Afip.LoginV2
{
    /// <summary>
    /// A service opened by the session manager: its address and the token and sign it is entered with.
    /// </summary>
    public class ResponseAppAfip
    {
        public AppAfip AppSelected { get; set; }
        public CredentialAfip ServiceCredential { get; set; }

        public class AppAfip
        {
            public ServicioAfip servicio { get; set; }
        }

        public class ServicioAfip
        {
            public string url { get; set; }
        }

        public class CredentialAfip
        {
            public string token { get; set; }
            public string sign { get; set; }
        }
    }
}
