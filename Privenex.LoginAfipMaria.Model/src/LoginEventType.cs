/*
 * Login outcomes, starting at Success as zero, so a default-initialized value means success.
 */
namespace Privenex.LoginAfipMaria.Model
{
    public enum LoginEventType
    {
        Success = 0,
        /// <summary>
        /// The remaining values count up in declaration order, so inserting a member renumbers
        /// every later one.
        /// </summary>
        IncorrectCredentials,
        InvalidComboCuit,
        Unknown,
        WrongQueryString,
        RegValueNotFound,
        AccessDenied,
        MalformedCuit,
        InvalidCuit,
        LoginEventsNotFound,
        AfipError,
        NoComboCuit,
        Captcha,
        SessionNotFound,
        FailedToGetApp,
        InvalidComboRol
    }
}
