/*
 * Exposes JSON web methods that each require the Core.AppManagement.UpdateApplication permission.
 * They pass Steam credentials and Steam Guard actions to a Steamcmdhelper instance, and workshop
 * browse queries to a WorkshopBrowserProxy, with no input checks of their own.
 */
using ModuleShared;
using ModuleShared.Web;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    class WebMethods : WebMethodsBase
    {
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly Steamcmdhelper app;
        /// <summary>
        /// Created per WebMethods instance, so its HttpClient lives as long as this object.
        /// </summary>
        private readonly WorkshopBrowserProxy workshop = new WorkshopBrowserProxy();

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, Steamcmdhelper app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        [RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
        public void SteamUsernamePassword(string username, string password)
        {
            // Stored on the helper exactly as given; nothing here checks for empty values.
            app.Username = username;
            app.Password = password;
        }

        [JSONMethod]
        [RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
        public void SteamGuardCode(string code)
        {
            app.SendSteamGuardCode(code);
        }

        [JSONMethod]
        [RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
        public void CancelSteamGuard()
        {
            app.CancelSteamGuard();
        }

        [JSONMethod]
        [RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
        public Task<string> BrowseWorkshop(string queryString)
        {
            return workshop.Browse(queryString);
        }
    }
}
