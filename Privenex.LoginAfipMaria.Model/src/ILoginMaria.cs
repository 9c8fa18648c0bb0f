/*
 * Contract for any object that exposes a readable and writable login outcome.
 */
namespace Privenex.LoginAfipMaria.Model
{
    public interface ILoginMaria
    {
        LoginEventType LoginResult { get; set; }
    }
}
