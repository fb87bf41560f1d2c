// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;

namespace SAM.API.Callbacks
{
    /// <summary>
    /// Base of the objects made by Client.CreateAndRegisterCallback; only this assembly derives
    /// from it.
    /// </summary>
    public abstract class Callback
    {
        internal Callback()
        {
        }

        internal abstract Type ParamType { get; }

        internal abstract void Run(object param);
    }

    public abstract class Callback<TParam> : Callback
        where TParam : struct
    {
        internal Callback()
        {
        }

        public event Action<TParam> OnRun;

        internal override Type ParamType => typeof(TParam);

        internal override void Run(object param)
        {
            OnRun?.Invoke((TParam)param);
        }
    }

    public class UserStatsReceived : Callback<Types.UserStatsReceived>
    {
    }

    public class GlobalAchievementPercentagesReady : Callback<Types.GlobalAchievementPercentagesReady>
    {
    }
}
