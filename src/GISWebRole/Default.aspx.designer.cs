namespace GISWebRole
{
    public partial class _Default
    {
        protected global::System.Web.UI.WebControls.FileUpload BaseFile;

        protected global::System.Web.UI.WebControls.FileUpload OverlayFile;

        protected global::System.Web.UI.WebControls.DropDownList Operation;

        protected global::System.Web.UI.WebControls.Button Submit;

        protected global::System.Web.UI.WebControls.Label Message;

        protected global::System.Web.UI.WebControls.Label Status;

        protected global::System.Web.UI.WebControls.Button Download;
    }
}
