// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;
using System.Collections.Generic;
using System.IO;
using SAM.API.Callbacks;

namespace SAM.API
{
    public class Client : IDisposable
    {
        public Wrappers.SteamApps001 SteamApps001;
        public Wrappers.SteamApps008 SteamApps008;
        public Wrappers.SteamUserStats SteamUserStats;

        private readonly object gate = new object();
        private readonly List<Callback> registered = new List<Callback>();
        private List<object> queued = new List<object>();
        private bool disposed;

        public void Initialize(long appId)
        {
            string install = Steam.GetInstallPath();
            if (install == null)
            {
                throw new ClientInitializeException(ClientInitializeFailure.GetInstallPath,
                    "Steam install path not found (STEAM_PATH unset or missing)");
            }
            // A missing apps.txt stands for Steam running with no user logged in.
            string standin = Path.Combine(install, "standin");
            string appsPath = Path.Combine(standin, "apps.txt");
            AppList apps;
            try
            {
                apps = AppList.Load(appsPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new ClientInitializeException(ClientInitializeFailure.ConnectToGlobalUser,
                    "no logged-in user (" + e.Message + ")");
            }

            SteamApps001 = new Wrappers.SteamApps001(apps);
            SteamApps008 = new Wrappers.SteamApps008(apps);
            SteamUserStats = new Wrappers.SteamUserStats(this, apps, standin, (uint)appId);
        }

        /// <summary>
        /// Delivers, on the caller's thread, the callbacks queued before this call; those queued
        /// by a handler wait for the next call. All of them are client callbacks, so a server
        /// run delivers nothing.
        /// </summary>
        public void RunCallbacks(bool server)
        {
            if (server)
            {
                return;
            }

            List<object> batch;
            Callback[] targets;
            lock (gate)
            {
                if (disposed || queued.Count == 0)
                {
                    return;
                }
                batch = queued;
                queued = new List<object>();
                targets = registered.ToArray();
            }

            foreach (object param in batch)
            {
                foreach (Callback target in targets)
                {
                    if (target.ParamType == param.GetType())
                    {
                        target.Run(param);
                    }
                }
            }
        }

        public TCallback CreateAndRegisterCallback<TCallback>()
            where TCallback : Callback, new()
        {
            var callback = new TCallback();
            lock (gate)
            {
                registered.Add(callback);
            }
            return callback;
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                registered.Clear();
                queued.Clear();
            }
        }

        internal void Enqueue(object param)
        {
            lock (gate)
            {
                if (!disposed)
                {
                    queued.Add(param);
                }
            }
        }
    }
}
