/*
 * Three service codes numbered 0 to 2; ToString returns these lowercase names exactly as written.
 */
namespace Privenex.Scrap.AfipShared.CoreLib
{
    public enum ServicioAutoLogin
    {
        kitmariaregistro,
        kitmariaregw10,
        kitmariaoficw10
    }
}
