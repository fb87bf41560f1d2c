// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;

namespace SAM.API.Wrappers
{
    public class SteamApps001
    {
        private readonly AppList apps;

        internal SteamApps001(AppList apps)
        {
            this.apps = apps;
        }

        /// <summary>
        /// "name" or "type" of an app in standin/apps.txt; null for an unknown app or key.
        /// </summary>
        public string GetAppData(uint id, string key)
        {
            AppList.App app = apps.Find(id);
            if (app == null)
            {
                return null;
            }
            if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase))
            {
                return app.Name;
            }
            if (string.Equals(key, "type", StringComparison.OrdinalIgnoreCase))
            {
                return app.Type;
            }
            return null;
        }
    }
}
