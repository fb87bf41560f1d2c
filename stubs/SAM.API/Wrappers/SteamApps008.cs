// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
namespace SAM.API.Wrappers
{
    public class SteamApps008
    {
        private readonly AppList apps;

        internal SteamApps008(AppList apps)
        {
            this.apps = apps;
        }

        /// <summary>
        /// Whether the user owns the app, per standin/apps.txt.
        /// </summary>
        public bool IsSubscribedApp(uint id)
        {
            return apps.Owns(id);
        }
    }
}
