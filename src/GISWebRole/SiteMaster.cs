/*
 * Master page code-behind whose Page_Load handler is empty, so it adds no load-time behavior.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GISWebRole
{
    public partial class SiteMaster : MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
