/*
 * Holds one application setting as a pair of name and value strings.
 */
namespace Privenex.Utilidades.General.Entidades.WebService
{
    public class ConfiguracionAplicacionWS
    {
        public string Nombre { get; set; }
        public string Valor { get; set; }
    }
}
