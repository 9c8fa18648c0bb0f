/*
 * Holds one session as the session service returns it: its Id, the Cuit, the AfipSession, the
 * creation and refresh times, the refresh count and past login results.
 */
using Privenex.Afip.LoginV2;

using System;
using System.Collections.Generic;

namespace Privenex.Scrap.SessionManager.Client
{
    public class AfipSessionUnitClient
    {
        public string Id { get; set; }
        public string Cuit { get; set; }
        public AfipSession Afip { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastRefresh { get; set; }
        public int RefreshCount { get; set; }
        public List<ResponseAfip> RequestResults { get; set; }

        /// <summary>
        /// Only Afip and Id are set here. The other properties keep their defaults until assigned,
        /// so RequestResults is null, not empty.
        /// </summary>
        public AfipSessionUnitClient(AfipSession Session, string Id)
        {
            this.Afip = Session;
            this.Id = Id;
        }
    }
}
