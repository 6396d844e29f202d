/*
 * Request body that names the API key and the stored procedure to validate and look up.
 */
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class RequestParameterClass
    {
        public string SP { get; set; }
        public string ApiKey { get; set; }
    }
}
