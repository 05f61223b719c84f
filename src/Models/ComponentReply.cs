/*
 * Holds an HTTP status code together with a broker URL and a settings string.
 */
using System.Net;

namespace ConnectBA.Models
{
    public class ComponentReply
    {
        public HttpStatusCode StatusCode { get; set; }
        public string BrokerUrl;
        public string AppSettingString;
    }
}
