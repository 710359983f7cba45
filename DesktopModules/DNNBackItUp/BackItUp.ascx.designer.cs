public partial class DesktopModules_DNNBackItUp_BackItUp
{
    protected global::System.Web.UI.WebControls.Literal ltlMessage;
    protected global::System.Web.UI.WebControls.Button btnExecuteBackup;
    protected global::System.Web.UI.WebControls.Button btnReturn;
    protected global::System.Web.UI.WebControls.Literal ltlProcessMessage;
    protected global::System.Web.UI.WebControls.HyperLink hypDownload;
}
