/*
 * Exception that carries only the message it passes to the base Exception.
 */
namespace Privenex.Scrap.AfipShared.CoreLib.Models
{
    public class ScrapLoginException : System.Exception
    {
        public ScrapLoginException(string message) : base(message) { }
    }
}
