using Newtonsoft.Json.Linq;

namespace Utility
{
    public class ResponseMessagePackage
    {
        /// <summary>
        /// An empty JObject, new at each read, sent as the data of Failed replies.
        /// </summary>
        public static JObject NullData
        {
            get { return new JObject(); }
        }
    }
}
