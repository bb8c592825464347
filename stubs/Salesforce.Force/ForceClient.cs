// Stand-in for the Force.com toolkit (NuGet DeveloperForce.Force), which is not served here: only the
// calls that SalesforceHelper makes, sent for real to the Salesforce REST API over HTTP.
namespace Salesforce.Common
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    /// <summary>Signs in by the OAuth username-password flow.</summary>
    public class AuthenticationClient
    {
        public string InstanceUrl { get; private set; }
        public string AccessToken { get; private set; }

        public async Task UsernamePasswordAsync(string clientId, string clientSecret, string username, string password, string tokenRequestEndpointUrl)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" }, { "client_id", clientId }, { "client_secret", clientSecret }, { "username", username }, { "password", password }
            });
            HttpResponseMessage response = await Transport.Http.PostAsync(tokenRequestEndpointUrl, form);
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode)
            {
                throw new ForceException((string)body["error"] + ": " + (string)body["error_description"]);
            }

            InstanceUrl = (string)body["instance_url"];
            AccessToken = (string)body["access_token"];
        }
    }

    internal static class Transport
    {
        internal static readonly HttpClient Http = new HttpClient();
    }

    /// <summary>An error that Salesforce answered with.</summary>
    public class ForceException : Exception
    {
        public ForceException(string message) : base(message)
        {
        }
    }
}

namespace Salesforce.Common.Models
{
    using System.Collections.Generic;

    public class QueryResult<T>
    {
        /// <summary>
        /// The stub's QueryResult carries only records. The toolkit's QueryResult also carries
        /// totalSize, done and nextRecordsUrl, so here a query exposes only the records of its
        /// first response.
        /// </summary>
        public List<T> records { get; set; }
    }

    public class SuccessResponse
    {
        public string id { get; set; }
    }

    public class DescribeGlobalResult
    {
        public List<ObjectDescription> sobjects { get; set; }
    }

    public class ObjectDescription
    {
        public string name { get; set; }
    }
}

namespace Salesforce.Force
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Salesforce.Common;
    using Salesforce.Common.Models;

    /// <summary>Calls the REST API of a signed-in Salesforce instance.</summary>
    public class ForceClient
    {
        private readonly string _baseUrl;
        private readonly string _accessToken;

        public ForceClient(string instanceUrl, string accessToken, string apiVersion)
        {
            _baseUrl = instanceUrl.TrimEnd('/') + "/services/data/" + apiVersion + "/";
            _accessToken = accessToken;
        }

        public Task<QueryResult<T>> QueryAsync<T>(string query)
        {
            return SendAsync<QueryResult<T>>(HttpMethod.Get, "query?q=" + Uri.EscapeDataString(query), null);
        }

        public Task<DescribeGlobalResult> GetObjectsAsync()
        {
            return SendAsync<DescribeGlobalResult>(HttpMethod.Get, "sobjects", null);
        }

        public Task<T> DescribeAsync<T>(string objectName)
        {
            return SendAsync<T>(HttpMethod.Get, "sobjects/" + objectName + "/describe", null);
        }

        public Task<SuccessResponse> CreateAsync(string objectName, object record)
        {
            return SendAsync<SuccessResponse>(HttpMethod.Post, "sobjects/" + objectName, record);
        }

        /// <summary>
        /// This stub returns a plain Task, while the toolkit's UpdateAsync returns a
        /// SuccessResponse; the body of the PATCH reply is read and then dropped.
        /// </summary>
        public Task UpdateAsync(string objectName, string recordId, object record)
        {
            return SendAsync<object>(HttpMethod.Patch, "sobjects/" + objectName + "/" + Uri.EscapeDataString(recordId), record);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object record)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            if (record != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(record), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response = await Transport.Http.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                JToken error = JArray.Parse(json)[0];
                throw new ForceException((string)error["errorCode"] + ": " + (string)error["message"]);
            }

            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
    }
}
