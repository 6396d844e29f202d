/*
 * Describes one stored-procedure parameter as read from the catalog; ParameterValue adds a value
 * field to the same three properties.
 */
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class Parameter
    {
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public bool OutPutParameter { get; set; }
    }
    public class ParameterValue : Parameter
    {
        public string ParameterVal { get; set; }
    }
}
