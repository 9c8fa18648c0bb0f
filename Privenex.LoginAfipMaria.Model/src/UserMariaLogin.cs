/*
 * Entity holding one login's credentials, operator, group and terminal identifiers, sender IP and
 * MAC, login kind and creation time; the length attributes bound its text fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Privenex.LoginAfipMaria.Model
{
    public class UserMariaLogin
    {
        /// <summary>
        /// Primary key; being a string, it must be set before saving.
        /// </summary>
        [Key]
        [MaxLength(100)]
        public string RegValue { get; set; }
        [MaxLength(20)]
        public string CUIT { get; set; }
        [MaxLength(100)]
        public string Pass { get; set; }
        [MaxLength(100)]
        public string Operador { get; set; }
        public long? GroupId { get; set; }
        public long? TerminalId { get; set; }
        [MaxLength(20)]
        public string SenderIpAddress { get; set; }
        [MaxLength(20)]
        public string SenderMacAddress { get; set; }
        public TipoLoginMaria Tipo { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed, not when it is stored.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// None is the zero value, so an unset Tipo reads as None.
    /// </summary>
    public enum TipoLoginMaria
    {
        None,
        Autorizado,
        Titular
    }
}
