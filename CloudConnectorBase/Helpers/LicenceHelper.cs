/*
 * Sends a licence key action to a remote licensing API as a JSON PUT and deserialises the reply
 * into KeyResponse.
 */
using System;
using CloudConnectorBase.Model;
using RestSharp;
using RestSharp.Serialization.Json;

namespace CloudConnectorBase.Helpers
{
    public class LicenceHelper
    {
        public enum ActionType
        {
            Activate,
            Release,
            Revoke,
            Validate,
            Delete
        }
        private const string baseUrl = "https://licensing.example/data/";

        public static IRestResponse<KeyResponse> Update(string email, string key, ActionType type)
        {
            RestClient client = new RestClient(baseUrl + "licencekey");
            client.ClearHandlers();
            client.AddHandler("application/json", new JsonDeserializer());
            RestRequest request = new RestRequest(Method.PUT);
            // Doubled braces emit literal braces, and the action is sent as its enum number, e.g.
            // Validate is 3, giving Type: 3.
            string buff = string.Format("{{ Email: '{0}', KeyText: '{1}', Type: {2}}}", email, key, ((int)type));
            request.AddParameter("application/json", buff, ParameterType.RequestBody);
            // Execute reports HTTP and network failures in the response instead of throwing, so
            // callers inspect StatusCode.
            return client.Execute<KeyResponse>(request);
        }
    }
}
