/*
 * Returns a new IdentificacionAplicacionWS whose only set member is Aplicacion, a new
 * AplicacionWS.
 */
using Privenex.Utilidades.General.Entidades.WebService;

namespace Privenex.Utilidades.General
{
    public static class IdentificacionUtils
    {
        public static IdentificacionAplicacionWS ObtenerIdentificacion() =>
            new IdentificacionAplicacionWS { Aplicacion = new AplicacionWS() };
    }
}
