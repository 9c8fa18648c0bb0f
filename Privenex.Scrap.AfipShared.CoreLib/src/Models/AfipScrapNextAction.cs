/*
 * Next step for a scrap attempt; values start at 1, so the enum's default value 0 names no member.
 */
namespace Privenex.Scrap.AfipShared.CoreLib.Models
{
    public enum AfipScrapNextAction
    {
        Try = 1,
        Retry = 2,
        Notify = 3,
        None = 4,
        ActionRequired = 5
    }
}
