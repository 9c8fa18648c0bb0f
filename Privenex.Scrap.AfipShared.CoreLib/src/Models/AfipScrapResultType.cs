/*
 * Outcomes a scrap run can report: success, credential and CUIT errors, AFIP and session failures,
 * captcha, and errors for Factura and PermisoEmbarque queries. Values are implicit from 0, so
 * Success is also the enum's default, and inserting a member renumbers every member after it.
 */
namespace Privenex.Scrap.AfipShared.CoreLib.Models
{
    public enum AfipScrapResultType
    {
        Success,
        IncorrectCredentials,
        InvalidComboCuit,
        Unknown,
        WrongQueryString,
        RegValueNotFound,
        AccessDenied,
        MalformedCuit,
        InvalidCuit,
        InvalidPassword,
        AfipError,
        PasswordChange,
        OutOfSession,
        NullCookieContainer,
        FacturaPermisosSinCumplidoOPostembarque,
        FacturaCerradaConAnterioridad,
        FacturaNoExistente,
        SessionExpired,
        PermisoEmbarqueErrorBuscar,
        PermisoEmbarqueNingunaFactura,
        PermisoEmbarquePermisoCerrado,
        Captcha
    }
}
