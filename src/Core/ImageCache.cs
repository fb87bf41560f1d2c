using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeVio.Core
{
    /// <summary>
    /// Covers and icons: kept in memory, saved under AppData/imagens and downloaded in the
    /// background. Get is called while painting, on the UI thread, and never waits.
    /// </summary>
    internal static class ImageCache
    {
        public static event Action Loaded;

        private static readonly string Folder = Path.Combine(Paths.AppData, "imagens");
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A null value: the picture is on its way, or failed and is not tried again in this run.
        private static readonly Dictionary<string, Bitmap> Memory = new Dictionary<string, Bitmap>();

        public static void Init()
        {
            Directory.CreateDirectory(Folder);
        }

        public static Bitmap Get(string key, params string[] urls)
        {
            if (Memory.TryGetValue(key, out Bitmap bmp)) return bmp;
            string file = Path.Combine(Folder, Regex.Replace(key, @"[^\w.\-]", "_"));
            Memory[key] = bmp = Open(file);
            if (bmp != null) return bmp;

            var ui = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            Download(file, urls).ContinueWith(t =>
            {
                if (!t.Result) return;
                Memory[key] = Open(file);
                Loaded?.Invoke();
            }, ui);
            return null;
        }

        /// <summary>
        /// Tries each address in turn; true once one gave a picture that is now on disk.
        /// </summary>
        private static async Task<bool> Download(string file, string[] urls)
        {
            foreach (string url in urls)
            {
                try
                {
                    byte[] data = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                    using (var ms = new MemoryStream(data)) Image.FromStream(ms).Dispose();
                    File.WriteAllBytes(file, data);
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        private static Bitmap Open(string file)
        {
            if (!File.Exists(file)) return null;
            try
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(file)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
