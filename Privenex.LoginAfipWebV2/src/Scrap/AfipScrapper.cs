/*
 * Drives a login to an AFIP service through one cookie-keeping HttpClient that never follows
 * redirects. PostTokenSignToServiceUrl must come first, because it posts the credential and
 * records the host and controller that OpenEntryPage builds the entry address from.
 * GetServiciosAfip then picks the operator and maybe the agent type, and PostIngresar picks the
 * role. Every step reads and replaces CurrentPage through Submit and Send, treats a redirect as
 * having gone in, and records its outcome in LoginResult.
 */
using Privenex.LoginAfipMaria.Model;
using Privenex.Scrap.AfipShared.CoreLib;
using Privenex.Scrap.AfipShared.CoreLib.Models;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Privenex.LoginAfipWebV2.Scrap
{
    /// <summary>
    /// Enters a Kit María service on AFIP's pages with the token and sign the session manager hands out,
    /// and picks operator, agent type and role on the external-user entry page.
    /// </summary>
    public class AfipScrapper : ILoginMaria
    {
        private readonly ILogger Logger;
        private readonly bool V2;
        /// <summary>
        /// Redirects stay unfollowed so Send can read Location itself, and the cookie container
        /// carries the session from one call to the next.
        /// </summary>
        private readonly HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
        private string Host;
        private string Controller;
        private Uri CurrentUrl;
        private HtmlDocument CurrentPage;

        /// <summary>
        /// Stays Unknown until a step decides the outcome; PostIngresar refuses to act once it has
        /// changed.
        /// </summary>
        public LoginEventType LoginResult { get; set; } = LoginEventType.Unknown;

        public AfipScrapper(ILogger Logger, bool V2)
        {
            this.Logger = Logger;
            this.V2 = V2;
        }

        public void PostTokenSignToServiceUrl(string Url, (string Token, string Sign) Credential, out string ErrorAfip)
        {
            Uri ServiceUrl = new Uri(Url);
            this.Host = ServiceUrl.Authority;
            this.Controller = ServiceUrl.Segments[2].Trim('/');
            this.Logger.LogInformation($"Posting token and sign to {ServiceUrl}");

            ErrorAfip = null;
            // A redirect means AFIP accepted the credential, while any page shown instead counts
            // as a rejection.
            if (this.Send(ServiceUrl, new Dictionary<string, string> { ["token"] = Credential.Token, ["sign"] = Credential.Sign }) == null)
            {
                ErrorAfip = this.ErrorText() ?? "AFIP did not accept the token and sign.";
                this.LoginResult = LoginEventType.AfipError;
                this.Logger.LogError(ErrorAfip);
            }
        }

        public void GetServiciosAfip(string CuitDespa, string Rol, string TipoAgente, out bool SeIngresoOperador,
            out IEnumerable<string> ListComboOperadores,
            out IEnumerable<string> ListRolApp,
            out IEnumerable<string> ListRolIngresado,
            out string LocationUrl)
        {
            this.OpenEntryPage();
            SeIngresoOperador = false;
            ListRolApp = null;
            ListRolIngresado = null;
            LocationUrl = null;
            // Keys are the option value attributes, so CuitDespa must match a value rather than
            // the visible text.
            ListComboOperadores = this.Options("cboOperador").Keys.ToList();
            if (!ListComboOperadores.Any())
            {
                this.LoginResult = LoginEventType.NoComboCuit;
                return;
            }
            if (!ListComboOperadores.Contains(CuitDespa))
            {
                this.LoginResult = LoginEventType.InvalidComboCuit;
                return;
            }

            // Send has already replaced CurrentPage when no redirect came, so the checks below
            // read the page that followed the operator choice.
            LocationUrl = this.Submit(("cboOperador", CuitDespa));
            SeIngresoOperador = true;
            // The agent type is posted only when that page still offers TipoAgente.
            if (LocationUrl == null && !string.IsNullOrEmpty(TipoAgente) && this.Options("cboTipoAgente").ContainsKey(TipoAgente))
                LocationUrl = this.Submit(("cboTipoAgente", TipoAgente));

            if (LocationUrl != null)
            {
                this.LoginResult = LoginEventType.Success;
                return;
            }
            // LoginResult stays Unknown here, leaving the caller free to choose from these lists
            // and call PostIngresar.
            ListRolIngresado = this.Options("cboTipoAgente").Keys.ToList();
            ListRolApp = this.Options("cboRol").Keys.ToList();
        }

        /// <summary>
        /// Presses Ingresar with Rol chosen; null, with LoginResult saying why, when AFIP does not go in
        /// or an earlier step already failed.
        /// </summary>
        public string PostIngresar(string Rol)
        {
            if (this.LoginResult != LoginEventType.Unknown || this.CurrentPage == null)
                return null;
            if (!this.Options("cboRol").ContainsKey(Rol))
            {
                this.LoginResult = LoginEventType.InvalidComboRol;
                return null;
            }

            // The button is named explicitly because Submit leaves out every submit input.
            string Location = this.Submit(("cboRol", Rol), ("cmdAceptar", "Ingresar"));
            this.LoginResult = Location != null ? LoginEventType.Success : LoginEventType.AfipError;
            if (Location == null)
                this.Logger.LogError($"AFIP did not go in: {this.ErrorText()}");
            return Location;
        }

        public Dictionary<string, string> GetComboValues()
        {
            // Once a page is loaded it is read as it stands, and a page without cboOperador yields
            // an empty dictionary.
            if (this.CurrentPage == null)
                this.OpenEntryPage();
            return this.Options("cboOperador");
        }

        private void OpenEntryPage()
        {
            // Host and Controller come from PostTokenSignToServiceUrl, so calling this before it
            // builds the address from nulls.
            Uri EntryUrl = this.V2 ? UrisAfip.MgenEntradaUsuarioExternoV2(this.Host, this.Controller) : UrisAfip.MgenEntradaUsuarioExterno(this.Host, this.Controller);
            // A redirect, or an error label with no operator combo, throws. A page that has
            // neither goes on and later reports NoComboCuit.
            if (this.Send(EntryUrl) != null || (this.CurrentPage.GetElementbyId("cboOperador") == null && this.ErrorText() != null))
            {
                this.LoginResult = LoginEventType.AfipError;
                throw new ScrapLoginException($"No valid AFIP session for {EntryUrl}: {this.ErrorText()}");
            }
        }

        /// <summary>
        /// A missing select yields an empty dictionary, and duplicate option values make
        /// ToDictionary throw.
        /// </summary>
        private Dictionary<string, string> Options(string Select) =>
            (this.CurrentPage.DocumentNode.SelectNodes($"//select[@name='{Select}']/option") ?? Enumerable.Empty<HtmlNode>())
                .ToDictionary(x => x.GetAttributeValue("value", ""), x => HtmlEntity.DeEntitize(x.InnerText).Trim());

        private string ErrorText()
        {
            // Null when there is no page, no lblError element, or only blank text.
            string Text = this.CurrentPage?.GetElementbyId("lblError")?.InnerText.Trim();
            return string.IsNullOrEmpty(Text) ? null : HtmlEntity.DeEntitize(Text);
        }

        /// <summary>
        /// Posts the current page's form with every field it holds, hidden ones too, and the given choices.
        /// </summary>
        private string Submit(params (string Name, string Value)[] Choices)
        {
            HtmlNode Form = this.CurrentPage.DocumentNode.SelectSingleNode("//form");
            var Fields = new Dictionary<string, string>();
            foreach (HtmlNode Input in Form.SelectNodes(".//input[@name]") ?? Enumerable.Empty<HtmlNode>())
            {
                // An input without a type counts as text.
                if (Input.GetAttributeValue("type", "text").ToLower() != "submit")
                    Fields[Input.GetAttributeValue("name", "")] = HtmlEntity.DeEntitize(Input.GetAttributeValue("value", ""));
            }
            foreach (HtmlNode Select in Form.SelectNodes(".//select[@name]") ?? Enumerable.Empty<HtmlNode>())
            {
                // Like a browser, this takes the selected option or else the first one.
                HtmlNode Option = Select.SelectSingleNode("option[@selected]") ?? Select.SelectSingleNode("option");
                if (Option != null)
                    Fields[Select.GetAttributeValue("name", "")] = Option.GetAttributeValue("value", "");
            }
            // Choices are applied last so they override the values read from the form.
            foreach (var Choice in Choices)
                Fields[Choice.Name] = Choice.Value;

            // The action is resolved against CurrentUrl, so an empty action posts back to the same
            // address.
            return this.Send(new Uri(this.CurrentUrl, HtmlEntity.DeEntitize(Form.GetAttributeValue("action", ""))), Fields);
        }

        /// <summary>
        /// Sends a GET, or a form POST when Fields are given; returns the absolute Location of a redirect,
        /// else keeps the answer as the current page and returns null.
        /// </summary>
        private string Send(Uri Url, Dictionary<string, string> Fields = null)
        {
            var Request = new HttpRequestMessage(Fields == null ? HttpMethod.Get : HttpMethod.Post, Url);
            if (Fields != null)
                Request.Content = new FormUrlEncodedContent(Fields);

            using (HttpResponseMessage Response = this.Client.Send(Request))
            {
                if (Response.Headers.Location != null)
                    return new Uri(Url, Response.Headers.Location).ToString();

                // This is updated only together with CurrentPage, so Submit always resolves
                // actions against the page it reads.
                this.CurrentUrl = Url;
                this.CurrentPage = new HtmlDocument();
                this.CurrentPage.Load(Response.Content.ReadAsStream());
                return null;
            }
        }
    }
}
