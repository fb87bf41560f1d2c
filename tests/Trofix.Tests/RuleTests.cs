/*
 * Tests rules that need no Steam folder: rarity bands by global percentage, the KeyValue reader on
 * a hand-built binary file, catalog sorting, library totals and progress with no achievements.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CaldeVio.Core;
using Xunit;

namespace CaldeVio.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The bands include their lower bound: under 5 is Legendary, under 10 Epic, under 20 Rare,
        /// under 50 Uncommon, and 50 and up Common. A percentage of -1 also gives Common.
        /// </summary>
        [Theory]
        [InlineData(-1f, "Common")]
        [InlineData(0f, "Legendary")]
        [InlineData(4.99f, "Legendary")]
        [InlineData(5f, "Epic")]
        [InlineData(9.99f, "Epic")]
        [InlineData(10f, "Rare")]
        [InlineData(19.99f, "Rare")]
        [InlineData(20f, "Uncommon")]
        [InlineData(49.99f, "Uncommon")]
        [InlineData(50f, "Common")]
        [InlineData(100f, "Common")]
        public void Rarity_Boundaries(float percent, string rarity)
        {
            Assert.Equal(rarity, RarityOf.Get(percent).ToString());
        }

        /// <summary>
        /// KeyValue.Load takes a path, so the bytes go to a temp file, which finally deletes even
        /// when Load throws, as in the last check below.
        /// </summary>
        private static KeyValue Read(byte[] data)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, data);
                return KeyValue.Load(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void KeyValue_ReadsBinaryTypesAndLooksUpLeniently()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Each entry is a type byte, then a NUL-terminated UTF-8 name, then its value; type 0
            // opens a child node, and a bare byte 8 closes the current one.
            void Key(byte type, string name) { w.Write(type); w.Write(Encoding.UTF8.GetBytes(name + "\0")); }
            void Str(string s) { w.Write(Encoding.UTF8.GetBytes(s + "\0")); }
            Key(0, "Root");
            Key(1, "Nome"); Str("Ação");
            Key(2, "i"); w.Write(-5);
            Key(3, "f"); w.Write(1.5f);
            Key(7, "u"); w.Write(9UL);
            Key(10, "l"); w.Write(-7L);
            Key(1, "texto"); Str("12");
            // This 8 closes Root, so "depois" becomes a second top-level node and kv has two
            // children.
            w.Write((byte)8);
            Key(1, "depois"); Str("x");
            w.Write((byte)8);
            var kv = Read(ms.ToArray());

            Assert.Equal(2, kv.Children.Count);
            var root = kv["ROOT"];
            Assert.Equal("Ação", root["nome"].AsString(null));
            Assert.Equal(-5, root["I"].AsInt(0));
            Assert.Equal(1.5f, root["f"].Value);
            // AsInt accepts uint64, int64 and numeric strings, while the non-numeric "Ação" falls
            // back to the default 3.
            Assert.Equal(9, root["u"].AsInt(0));
            Assert.Equal(-7, root["l"].AsInt(0));
            Assert.Equal(12, root["texto"].AsInt(0));
            Assert.Equal(3, root["nome"].AsInt(3));
            Assert.Equal("x", kv["depois"].AsString(null));
            // A missing key yields an empty node whose getters return their defaults, so chained
            // lookups do not throw.
            Assert.Equal("vazio", kv["falta"]["mais"].AsString("vazio"));
            Assert.Equal(4, kv["falta"].AsInt(4));
            Assert.Empty(kv["falta"].Children);
            // Type 9 is not one the reader knows, so Load throws.
            Assert.Throws<InvalidDataException>(() => Read(new byte[] { 9, (byte)'z', 0 }));
        }

        /// <summary>
        /// Zeta has no Progress at all, and alfa has progress without user data.
        /// </summary>
        private static readonly GameEntry[] Sample =
        {
            G("alfa", 9, 0, false, null),
            G("Beta", 4, 1, true, 2),
            G("Delta", 6, 0, true, null),
            G("gama", 2, 2, true, 1),
            new GameEntry { Name = "Zeta" },
        };

        private static GameEntry G(string name, int total, int unlocked, bool data, int? day)
        {
            var last = day == null ? (DateTime?)null : new DateTime(2025, 1, day.Value);
            return new GameEntry { Name = name, Progress = new GameProgress { Total = total, Unlocked = unlocked, HasUserData = data, LastUnlock = last } };
        }

        /// <summary>
        /// Sample is reversed first, so the expected order can't come from input order. Names sort
        /// ignoring case. By progress, gama (2 of 2) comes before Beta (1 of 4), and Delta, with
        /// data at 0, before alfa, which has none. By count, totals go 9, 6, 4, 2. By recent, Beta
        /// (day 2) comes before gama (day 1), then the rest by name. Zeta comes last in every sort.
        /// </summary>
        [Theory]
        [InlineData("name", "alfa Beta Delta gama Zeta")]
        [InlineData("progress", "gama Beta Delta alfa Zeta")]
        [InlineData("count", "alfa Delta Beta gama Zeta")]
        [InlineData("recent", "Beta gama alfa Delta Zeta")]
        public void Sort_OrdersWithTiesByName(string sort, string expected)
        {
            Assert.Equal(expected, string.Join(" ", GameCatalog.Sort(Sample.Reverse(), sort).Select(g => g.Name)));
        }

        [Fact]
        public void LibraryStats_CountsOnlyGamesWithUserData()
        {
            // Only Beta, Delta and gama have data: total 4+6+2 = 12, unlocked 1+0+2 = 3, locked 9,
            // perfect only gama. Games still counts all five.
            var st = LibraryStats.From(Sample);
            Assert.Equal(new[] { 5, 3, 12, 3, 9, 1 }, new[] { st.Games, st.GamesWithData, st.Total, st.Unlocked, st.Locked, st.Perfect });
            // Percent is a fraction: 3/12 = 0.25.
            Assert.Equal(3f / 12, st.Percent);
        }

        [Fact]
        public void Progress_TotalZeroIsNotCompleteNorDivided()
        {
            // A total of 0 must give a Percent of 0 and not count as complete.
            var p = new GameProgress { HasUserData = true };
            Assert.False(p.Complete);
            Assert.Equal(0f, p.Percent);
            Assert.Equal(0f, LibraryStats.From(new[] { new GameEntry { Progress = p } }).Percent);
        }
    }
}
