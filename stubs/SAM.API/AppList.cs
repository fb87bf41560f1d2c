// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SAM.API
{
    /// <summary>
    /// standin/apps.txt: a line an app, "&lt;appid&gt; &lt;type&gt; &lt;owned 0|1&gt; &lt;name&gt;".
    /// </summary>
    internal sealed class AppList
    {
        internal sealed class App
        {
            internal string Type;
            internal bool Owned;
            internal string Name;
        }

        private readonly Dictionary<uint, App> apps = new Dictionary<uint, App>();

        internal static AppList Load(string path)
        {
            var list = new AppList();
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] parts = line.Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4
                    || !uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out uint id)
                    || (parts[2] != "0" && parts[2] != "1")
                    || list.apps.ContainsKey(id))
                {
                    continue;
                }
                list.apps[id] = new App { Type = parts[1], Owned = parts[2] == "1", Name = parts[3].Trim() };
            }
            return list;
        }

        internal App Find(uint id)
        {
            return apps.TryGetValue(id, out App app) ? app : null;
        }

        internal bool Owns(uint id)
        {
            App app = Find(id);
            return app != null && app.Owned;
        }
    }
}
