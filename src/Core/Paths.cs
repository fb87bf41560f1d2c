using System;
using System.IO;

namespace CaldeVio.Core
{
    /// <summary>
    /// Where the program keeps its own files: logs, the progress cache and downloaded pictures.
    /// </summary>
    internal static class Paths
    {
        public static string AppData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Trofix"); }
        }

        public static void Ensure()
        {
            Directory.CreateDirectory(AppData);
        }
    }
}
