/*
 * Code-behind for a page whose markup supplies form1; Page_Load does nothing, so the page adds no
 * server-side behavior.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Json_API_TelviRen
{
    public class help_doc : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
