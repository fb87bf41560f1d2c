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
    /// standin/&lt;appid&gt;.txt: "ach &lt;id&gt; &lt;achieved 0|1&gt; &lt;unlockUnixTime&gt;
    /// &lt;globalPercent or -1&gt; [refuse]" and "stat &lt;id&gt; &lt;value&gt;". Comments, blank lines and
    /// lines it cannot read are kept as they are when the file is written back.
    /// </summary>
    internal sealed class StatsFile
    {
        internal sealed class Achievement
        {
            internal string Id;
            internal bool Achieved;
            internal uint UnlockTime;
            internal float Percent;
            internal bool Refuse;
        }

        /// <summary>
        /// An integer in the file is an int stat; anything else that parses is a float stat.
        /// </summary>
        internal sealed class Stat
        {
            internal string Id;
            internal bool IsFloat;
            internal int IntValue;
            internal float FloatValue;
        }

        internal readonly Dictionary<string, Achievement> Achievements = new Dictionary<string, Achievement>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Stat> Stats = new Dictionary<string, Stat>(StringComparer.Ordinal);

        // Each entry is a kept line (string), an Achievement or a Stat, in file order.
        private readonly List<object> lines = new List<object>();

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A missing file reads as one with no achievements and no stats.
        /// </summary>
        internal static StatsFile Read(string path)
        {
            var file = new StatsFile();
            if (!File.Exists(path))
            {
                return file;
            }
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                file.lines.Add(file.Parse(raw) ?? (object)raw);
            }
            return file;
        }

        private object Parse(string raw)
        {
            string[] p = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
            {
                return null;
            }
            if (p[0] == "ach" && (p.Length == 5 || (p.Length == 6 && p[5] == "refuse"))
                && (p[2] == "0" || p[2] == "1")
                && uint.TryParse(p[3], NumberStyles.None, Inv, out uint time)
                && float.TryParse(p[4], NumberStyles.Float, Inv, out float percent)
                && !Achievements.ContainsKey(p[1]))
            {
                var a = new Achievement { Id = p[1], Achieved = p[2] == "1", UnlockTime = time, Percent = percent, Refuse = p.Length == 6 };
                Achievements.Add(a.Id, a);
                return a;
            }
            if (p[0] == "stat" && p.Length == 3 && !Stats.ContainsKey(p[1]))
            {
                var s = new Stat { Id = p[1] };
                if (int.TryParse(p[2], NumberStyles.Integer, Inv, out int i))
                {
                    s.IntValue = i;
                }
                else if (float.TryParse(p[2], NumberStyles.Float, Inv, out float f))
                {
                    s.IsFloat = true;
                    s.FloatValue = f;
                }
                else
                {
                    return null;
                }
                Stats.Add(s.Id, s);
                return s;
            }
            return null;
        }

        /// <summary>
        /// Writes every line back; a file that does not start with a comment gets the given
        /// header comment.
        /// </summary>
        internal void Write(string path, string header)
        {
            var sb = new StringBuilder();
            if (lines.Count == 0 || !(lines[0] is string first && first.TrimStart().StartsWith("#", StringComparison.Ordinal)))
            {
                sb.Append("# ").Append(header).Append('\n');
            }
            foreach (object line in lines)
            {
                if (line is Achievement a)
                {
                    sb.Append("ach ").Append(a.Id)
                      .Append(a.Achieved ? " 1 " : " 0 ")
                      .Append(a.UnlockTime.ToString(Inv)).Append(' ')
                      .Append(a.Percent.ToString("R", Inv))
                      .Append(a.Refuse ? " refuse" : "");
                }
                else if (line is Stat s)
                {
                    sb.Append("stat ").Append(s.Id).Append(' ').Append(s.IsFloat ? FloatText(s.FloatValue) : s.IntValue.ToString(Inv));
                }
                else
                {
                    sb.Append((string)line);
                }
                sb.Append('\n');
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        // Always has a point or an exponent, so the value reads back as a float stat.
        private static string FloatText(float value)
        {
            string text = value.ToString("R", Inv);
            return text.IndexOfAny(new[] { '.', 'E' }) < 0 ? text + ".0" : text;
        }
    }
}
