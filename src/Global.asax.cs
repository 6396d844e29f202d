/*
 * Registers the Web API routes once, when the application starts, through WebApiConfig.Register.
 */
using System.Web;
using System.Web.Http;

namespace Json_API_TelviRen
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
