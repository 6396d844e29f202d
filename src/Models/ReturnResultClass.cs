/*
 * Response for procedure execution; Results holds each result set, and Message is pre-sized to two
 * slots like the other response types.
 */
using System.Collections.Generic;
using System.Data;

namespace Json_API_TelviRen.Models
{
    public class ReturnResultClass
    {
        public ReturnResultClass()
        {
            Message = new string[2];
        }
        public List<DataTable> Results { get; set; }
        public string[] Message { get; set; }
    }
}
