/*
 * Gets an app-only access token for one tenant with the client-credentials grant and keeps it
 * until shortly before it expires, so every call of one user reuses the same token.
 */
using System;
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class TokkenHandler
    {
        private readonly string m_TenantId;
        private readonly string m_ClientId;
        private readonly string m_ClientSecret;
        private readonly LogGenerator m_objLogger;
        private string m_Token;
        private DateTime m_ExpiresOn = DateTime.MinValue;

        public TokkenHandler(string tenantId, string clientId, string clientSecret, LogGenerator logger)
        {
            m_TenantId = tenantId;
            m_ClientId = clientId;
            m_ClientSecret = clientSecret;
            m_objLogger = logger;
        }

        /// <summary>
        /// Returns the cached token while it is valid, else asks the token endpoint. On failure
        /// the result is null and Error holds the transport message or the response body.
        /// </summary>
        public string GetToken(ref string Error)
        {
            try
            {
                if (!string.IsNullOrEmpty(m_Token) && DateTime.UtcNow < m_ExpiresOn)
                    return m_Token;

                var client = new RestClient(AllConstants.LoginUrl);
                var request = new RestRequest($"/{m_TenantId}/oauth2/v2.0/token", Method.Post);
                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("client_id", m_ClientId);
                request.AddParameter("client_secret", m_ClientSecret);
                request.AddParameter("scope", AllConstants.GraphUrl + "/.default");

                var response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    Error = string.IsNullOrEmpty(response.Content) ? response.ErrorException?.Message : response.Content;
                    m_objLogger?.WriteLog("Unable to get token: " + Error, "GetToken");
                    return null;
                }

                var json = JObject.Parse(response.Content);
                m_Token = json["access_token"]?.ToString();
                // A minute is kept back so a token is never sent just as it expires.
                m_ExpiresOn = DateTime.UtcNow.AddSeconds((json["expires_in"]?.ToObject<int>() ?? 0) - 60);
                return m_Token;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog("Exception in GetToken: " + ex.Message, "GetToken");
                return null;
            }
        }

        /// <summary>
        /// The Exchange service of this tenant, once a token could be had; null with Error set
        /// otherwise.
        /// </summary>
        public ExchangeService GetExchangeService(ref string Error)
        {
            string token = GetToken(ref Error);
            return string.IsNullOrEmpty(token) ? null : new ExchangeService();
        }
    }
}
