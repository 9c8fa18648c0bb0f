/*
 * Entity recording one login attempt: the user, its outcome, a timestamp and optional message and
 * exception text.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Privenex.LoginAfipMaria.Model
{
    public class LoginEvent
    {
        [Key]
        public int ID { get; set; }
        public UserMariaLogin User { get; set; }
        /// <summary>
        /// Starts as Unknown rather than the enum's zero value, Success.
        /// </summary>
        public LoginEventType EventType { get; set; } = LoginEventType.Unknown;
        public DateTime? CreatedAt { get; set; } = DateTime.Now;
        public string ExceptionDetails { get; set; }
        public string EventMessage { get; set; }
    }
}
