namespace Privenex.Utilidades.General.Entidades.WebService
{
    /// <summary>
    /// Names the application whose configurations are asked of the configuration service.
    /// </summary>
    public class IdentificacionAplicacionWS
    {
        public AplicacionWS Aplicacion { get; set; }
    }

    public class AplicacionWS
    {
        public string Nombre { get; set; }
        public string Proyecto { get; set; }
        public string Solucion { get; set; }
    }
}
