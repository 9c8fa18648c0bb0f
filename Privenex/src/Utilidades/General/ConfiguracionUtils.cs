using System;

namespace Privenex.Utilidades.General
{
    public static class ConfiguracionUtils
    {
        /// <summary>
        /// The configuration service's base address, ending in '/', from the setting PRIVENEX_URL_LOGIN.
        /// </summary>
        public static string ObtenerUrlLogin(bool Interna) =>
            Environment.GetEnvironmentVariable("PRIVENEX_URL_LOGIN");
    }
}
