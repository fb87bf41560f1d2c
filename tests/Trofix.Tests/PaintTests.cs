using System.Drawing;
using CaldeVio.Core;
using CaldeVio.UI;
using Xunit;
using static CaldeVio.Tests.Sandbox;

namespace CaldeVio.Tests
{
    public class PaintTests : System.IDisposable
    {
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        /// <summary>
        /// Every Draw and Fonts member the game window uses runs in one paint: cards, chips,
        /// toggles, locks, trophies, bars, wrapped and clipped text, and the title bar's logo.
        /// </summary>
        [Fact]
        public void GameWindow_PaintsALoadedGame()
        {
            using var client = Connect(220200);
            var session = new GameSession(client, 220200);
            using (var form = new GameForm(session))
            using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                Reload(session);
                session.Achievements[1].Target = true;
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                Assert.Equal(Palette.Accent.ToArgb(), bmp.GetPixel(15, 15).ToArgb());
            }
        }
    }
}
