/*
 * Checks FlashControl when no Flash Player is available. Creation reports a control error in a
 * message box. A missing path and an existing empty SWF are each refused through OnLoadError, each
 * with a load error box, and CurrentMovie stays empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SXDWeiDuan.Tests
{
    [Collection("App")]
    public class FlashControlTests
    {
        private readonly AppEnvironment env;

        public FlashControlTests(AppEnvironment env) => this.env = env;

        [Fact]
        public void WithoutFlash_ShowsCreationError_AndLoadMovieReportsErrors()
        {
            var messageBoxes = new List<string>();
            var seen = new HashSet<Form>();
            var errors = new List<Exception>();
            FlashControl? control = null;
            var existing = Path.Combine(env.Root, "game.swf");
            Directory.CreateDirectory(env.Root);
            // The file exists on disk, so the second load fails with a different exception than
            // the missing path does.
            File.WriteAllText(existing, "");

            Ui.Run(() =>
            {
                control = new FlashControl();
                control.OnLoadError += errors.Add;
                control.LoadMovie(Path.Combine(env.Root, "missing.swf"));
                control.LoadMovie(existing);
            }, f =>
            {
                // The set records each message box title once, even though the same box is offered
                // on several ticks.
                if (seen.Add(f))
                {
                    messageBoxes.Add(f.Text);
                }
                // Every dialog is accepted with OK so the calls inside Ui.Run can continue.
                f.DialogResult = DialogResult.OK;
            });

            Assert.False(control!.IsFlashAvailable);
            Assert.Equal(new[] { "Flash 控件错误", "加载错误", "加载错误" }, messageBoxes);
            Assert.IsType<FileNotFoundException>(errors[0]);
            Assert.IsType<InvalidOperationException>(errors[1]);
            Assert.Equal("", control.CurrentMovie);
            control.Dispose();
        }
    }
}
