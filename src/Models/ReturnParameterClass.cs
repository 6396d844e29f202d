/*
 * Response for the parameter lookup; the constructor allocates a two-slot Message so it is not
 * null before a result is copied in.
 */
using System.Collections.Generic;
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class ReturnParameterClass
    {
        public ReturnParameterClass()
        {
            Message = new string[2];
        }
        public List<Parameter> ParameterList { get; set; }
        public string[] Message { get; set; }
    }
}
