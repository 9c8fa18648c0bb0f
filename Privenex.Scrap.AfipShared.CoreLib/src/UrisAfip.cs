/*
 * Builds the absolute addresses a scraper visits on the AFIP and MECON sites: login pages, the
 * per-CUIT service authorization API on portalcf, and the DIA and DIAV2 web forms of each service.
 * Fixed pages are static Uri properties, and pages whose host, controller, CUIT or query varies
 * come from methods that build a new Uri on every call by string interpolation. Many DIA pages
 * have a V2 twin under the DIAV2 path prefix, sometimes on another host as well.
 */
using System;

namespace Privenex.Scrap.AfipShared.CoreLib
{
    public static class UrisAfip
    {
        public static Uri MgenInicioGen(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenInicioGen.aspx");

        public static Uri MgenEntradaUsuarioExterno(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.Webapp/formularios/mgenEntradaUsuarioExterno.aspx");

        public static Uri MgenEntradaUsuarioExternoV2(string Host, string Controller) =>
            new Uri($"https://{Host}/DIAV2/{Controller}/Gen.Webapp/formularios/mgenEntradaUsuarioExterno.aspx");

        public static Uri MgenEntrada(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.Webapp/formularios/mgenEntrada.aspx");

        /// <summary>
        /// Unlike the other V2 builders, the host here is fixed to serviciosadu.afip.gob.ar and
        /// only the controller varies.
        /// </summary>
        public static Uri MgenEntradaV2(string Controller) =>
            new Uri($"https://serviciosadu.afip.gob.ar/DIAV2/{Controller}/Gen.Webapp/formularios/mgenEntrada.aspx");

        public static Uri MgenDatosConexion(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenDatosConexion.aspx");

        public static Uri MgenDatosConexionV2(string Host, string Controller) =>
            new Uri($"https://{Host}/DIAV2/{Controller}/Gen.WebApp/formularios/mgenDatosConexion.aspx");

        public static Uri MgenInicioLinks(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenLinks.aspx");

        public static Uri MgenInicioLinksV2(string Host, string Controller) =>
            new Uri($"https://{Host}/DIAV2/{Controller}/Gen.WebApp/formularios/mgenLinks.aspx");

        public static Uri MgenTreeMenu(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenTreeMenu.aspx ");

        public static Uri MgenCabecera(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenCabecera.aspx");

        public static Uri MgenCabeceraV2(string Host, string Controller) =>
            new Uri($"https://{Host}/DIAV2/{Controller}/Gen.WebApp/formularios/mgenCabecera.aspx");

        public static Uri MgenMarcoPpal(string Host, string Controller) =>
            new Uri($"https://{Host}/DIA/{Controller}/Gen.WebApp/formularios/mgenMarcoPpal.aspx");

        public static Uri MgenMarcoPpalV2(string Host, string Controller) =>
            new Uri($"https://{Host}/DIAV2/{Controller}/Gen.WebApp/formularios/mgenMarcoPpal.aspx");

        /// <summary>
        /// Fixed addresses are get-only properties initialized once, when the class is first used,
        /// so every caller receives the same Uri instance.
        /// </summary>
        public static Uri ContribuyenteLogin { get; } =
            new Uri("https://auth.afip.gob.ar/contribuyente_/login.xhtml");

        public static Uri ContribuyenteLoginClave { get; } =
            new Uri("https://auth.afip.gob.ar/contribuyente_/loginClave.xhtml");

        public static Uri PortalCfLogin { get; } =
            new Uri("https://portalcf.cloud.afip.gob.ar/portal/login");

        public static Uri PortalCfIndexCompat { get; } =
            new Uri("https://portalcf.cloud.afip.gob.ar/portal/app/index-compat.html");

        /// <summary>
        /// The CUIT is inserted as a path segment exactly as given, with no format check; the
        /// portalcf authorization builders below differ only in the service segment after servicio.
        /// </summary>
        public static Uri PortalCfSicneaAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/sicnea_externos/autorizacion");

        public static Uri PortalCfFacturaAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/fce_externos/autorizacion");

        public static Uri PortalCfMoaAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/misoperadu/autorizacion");

        public static Uri PortalCfPermisoAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/fef_externos/autorizacion");

        public static Uri PortalCfSolicitudContactoAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/mecon_contactosci/autorizacion");

        public static Uri PortalCfRatificacionAuth(string Cuit) =>
            new Uri($"https://portalcf.cloud.afip.gob.ar/portal/api/servicios/{Cuit}/servicio/gestion_raf/autorizacion");

        public static Uri SicneaBandejaEntrada { get; } =
            new Uri("https://servicios1.afip.gov.ar/DIA/OTEN/Sicnea.WebApp/formularios/csicneaOceBandejaEntrada.aspx");

        public static Uri SicneaBandejaEntradaV2 { get; } =
            new Uri("https://serviciosadu.afip.gob.ar/DIAV2/Sicnea.Web/Sicnea.WebApp/formularios/csicneaOceBandejaEntrada.aspx");

        public static Uri SicneaOceConsulta { get; } =
            new Uri("https://servicios1.afip.gov.ar/DIA/OTEN/Sicnea.WebApp/formularios/csicneaOceConsulta.aspx");

        public static Uri FacturaFceCierre { get; } =
            new Uri("https://serviciosweb.afip.gob.ar/DIA/IMDE/FCE.WebApp/formularios/fceCierre.aspx");

        public static Uri FacturaFceCierreV2 { get; } =
            new Uri("https://serviciosadu.afip.gob.ar/DIAV2/FCE.Web/FCE.WebApp/formularios/fceCierre.aspx");

        /// <summary>
        /// Same address that MgenDatosConexionV2 builds for host serviciosadu.afip.gob.ar and
        /// controller FCE.Web, kept here as a fixed instance.
        /// </summary>
        public static Uri FacturaFceCierreMgenDatosConexion { get; } =
            new Uri("https://serviciosadu.afip.gob.ar/DIAV2/FCE.Web/Gen.WebApp/formularios/mgenDatosConexion.aspx");

        public static Uri PermisoEmbarqueFefConsulta { get; } =
            new Uri("https://serviciosweb.afip.gob.ar/DIA/IMDE/FEF.WebApp/formularios/FEF_consulta.aspx");

        public static Uri PermisoEmbarqueFefConsultaV2 { get; } =
            new Uri("https://serviciosadu.afip.gob.ar/DIAV2/FEF.Web/FEF.WebApp/formularios/FEF_consulta.aspx");

        public static Uri SolicitudContactoMisTramites { get; } =
            new Uri("https://serviciosw.mecon.gob.ar/audienciasSCI/misTramites.do");

        public static Uri SolicitudContactoAudienciasSci { get; } =
            new Uri("https://serviciosw.mecon.gob.ar/audienciasSCI/inicioAudienciasSCI.do");

        /// <summary>
        /// The three values are interpolated into the query string as given, so callers must pass
        /// them already URL-safe; an &amp; or # inside a value would split or cut the query.
        /// </summary>
        public static Uri SolicitudContactoVerMensajes(string IdAudiencia, string Cuit, string Djai) =>
            new Uri($"https://serviciosw.mecon.gob.ar/audienciasSCI/verMensajes.do?idAudiencia={IdAudiencia}&cuit={Cuit}&djai={Djai}");

        /// <summary>
        /// Only the host varies here; the controller and form path are fixed under DIAV2/Raf.Web.
        /// </summary>
        public static Uri RatificacionRafIngreso(string Host) =>
            new Uri($"https://{Host}/DIAV2/Raf.Web/Raf.WebApp/formularios/mrafIngreso.aspx");

        /// <summary>
        /// Holds a full origin, https scheme included, as a settable static field rather than a
        /// get-only property.
        /// </summary>
        public static string ServiciosAduDefaultHost = "https://serviciosadu2.afip.gob.ar";
    }
}
