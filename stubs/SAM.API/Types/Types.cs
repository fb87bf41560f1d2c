// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
namespace SAM.API.Types
{
    /// <summary>
    /// Answer to RequestCurrentStats; Result 1 is OK.
    /// </summary>
    public struct UserStatsReceived
    {
        public ulong GameId;
        public int Result;
    }

    /// <summary>
    /// Answer to RequestGlobalAchievementPercentages; Result 1 is OK.
    /// </summary>
    public struct GlobalAchievementPercentagesReady
    {
        public ulong GameId;
        public int Result;
    }
}
