using Newtonsoft.Json;

namespace ConnectMyApps.Repositories
{
    public static class JsonObjectSerializerHelper
    {
        /// <summary>
        /// JSON text of an object, e.g. an exception with its message and stack trace.
        /// </summary>
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
