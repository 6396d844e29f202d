/*
 * Request body for executing a procedure; each ParameterValues entry is a pair with the name at
 * index 0 and the value at index 1.
 */
using System.Collections.Generic;
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class RequestResultParameterClass
    {
        public string SP { get; set; }
        public string ApiKey { get; set; }
        public List<string[]> ParameterValues { get; set; }
    }
}
