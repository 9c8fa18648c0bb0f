/*
 * Three role codes, implicitly numbered 0 to 2 in declared order.
 */
namespace Privenex.Scrap.AfipShared.CoreLib
{
    public enum RolAutoLogin
    {
        APOD,
        TITU,
        EXTE
    }
}
