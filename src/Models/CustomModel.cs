/*
 * Request and response body for HomeController.Post, which fills FullName from Name.
 */
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class CustomModel
    {
        public string Name { get; set; }
        public string FullName { get; set; }
    }
}
