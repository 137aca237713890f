/*
 * Directory look-ups over Microsoft Graph for the create-job wizard: the tenant's default domain
 * and its users. Each call takes the caller's token; errors come back through the ref strings.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MOCommunicator
{
    public class GraphUser
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string mail { get; set; }
    }

    public class OtherOpearations
    {
        /// <summary>
        /// The id of the domain marked isDefault; null when the request fails or none is marked.
        /// </summary>
        public string GetDomainName(string token, ref string error)
        {
            return GraphRequest.List(token, "/v1.0/domains", d => d, null, ref error)
                .FirstOrDefault(d => (bool?)d["isDefault"] == true)?["id"]?.ToString();
        }

        public List<GraphUser> GetUsers(string token, ref string error)
        {
            return GraphRequest.List(token, "/v1.0/users", u => new GraphUser
            {
                id = u["id"]?.ToString(),
                displayName = u["displayName"]?.ToString(),
                mail = u["mail"]?.ToString()
            }, null, ref error);
        }
    }
}
