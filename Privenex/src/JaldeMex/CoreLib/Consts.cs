using System;

namespace Privenex.JaldeMex.CoreLib
{
    public static class Consts
    {
        /// <summary>
        /// The default account, from the settings PELVEBEX_CUIT and PELVEBEX_PASS; no credential is kept in source.
        /// </summary>
        public static string CuitPelvebex => Environment.GetEnvironmentVariable("PELVEBEX_CUIT");
        public static string PassPelvebex => Environment.GetEnvironmentVariable("PELVEBEX_PASS");
    }
}
