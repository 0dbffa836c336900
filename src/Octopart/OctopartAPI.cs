/*
 * Looks up one part string in a remote parts catalogue and turns the JSON reply into a RootObject.
 * The single query is sent as a JSON array holding one object with the search text and a result
 * limit, together with GET parameters that choose which related data the reply includes and shows.
 * The request goes to the "parts/match" path under the base address, and Newtonsoft deserializes
 * the raw response body.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using RestSharp;
using Newtonsoft.Json;

namespace bom_manager.Octopart
{
    public static class OctopartAPI
    {
        /// <summary>
        /// Sent as the "apikey" parameter on every request.
        /// </summary>
        private const string APIKEY = "YOUR_OCTOPART_API_KEY";

        /// <summary>
        /// Returns null on any failure, whether network, HTTP or JSON, so callers must check for
        /// null. With a utills, the base address comes from its "octopart_url" setting, which
        /// defaults to the catalogue's own address.
        /// </summary>
        public static RootObject ExecuteSearch(string part, utills __utills = null, int limit = 10)
        {
            RootObject ret = null;
            try
            {
                // Caps the limit at 20, so a request for 50 results asks for 20; zero and negative
                // values pass through unchanged.
                if (limit > 20) { limit = 20; }
                // JavaScriptSerializer turns this into a one-element array such as
                // [{"q":"LM317","limit":"10"}]; the limit is a string because the dictionary holds
                // only strings.
                List<Object> Queries = new List<object>
                {
                    new Dictionary<string, string>
                    {
                        {"q", part},
                        {"limit", limit.ToString()},
                    }
                };
                string url = "http://octopart.com/api/v3";
                if (__utills != null) { url = __utills.ReadSettings("octopart_url", url); }
                var client = new RestClient(url);

                // Each repeated "include[]" and "show[]" call adds a separate parameter with the
                // same key, and "start" 0 asks for the first page of matches.
                IRestRequest request = new RestRequest("parts/match", Method.GET)
                .AddParameter("apikey", APIKEY)
                .AddParameter("queries", new JavaScriptSerializer().Serialize(Queries))
                .AddParameter("start", 0)
                .AddParameter("include[]", "manufacturer")
                .AddParameter("include[]", "short_description")
                .AddParameter("include[]", "datasheets")
                .AddParameter("include[]", "reference_designs")
                .AddParameter("include[]", "specs")
                .AddParameter("show[]", "mpn")
                .AddParameter("show[]", "brand")
                .AddParameter("show[]", "datasheets")
                .AddParameter("show[]", "short_description")
                .AddParameter("show[]", "reference_designs")
                .AddParameter("show[]", "specs")
                .AddParameter("pretty_print", "true");

                var res = client.Execute(request);
                var content = res.Content;

                // ret is assigned only here, so any exception before this point leaves it null.
                ret = JsonConvert.DeserializeObject<RootObject>(content);
            }
            catch
            {

            }
            return ret;
        }
    }
}
