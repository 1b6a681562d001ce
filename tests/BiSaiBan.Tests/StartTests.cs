/*
 * Checks start-up: launching the program through its entry point opens the main window with the
 * shipped config, and a missing config.json is reported in a message box.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensWithShippedConfig()
        {
            string title = null;
            var messages = Ui.Run(_ => {
                // Polls every 200 ms on the UI thread while the entry point runs, records the
                // title of the first visible FormMain and closes that window.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (s, e) => {
                    var form = Application.OpenForms.OfType<FormMain>().FirstOrDefault();
                    if (form == null || !form.Visible)
                        return;
                    timer.Stop();
                    title = form.Text;
                    form.Close();
                };
                timer.Start();
                typeof(FormMain).Assembly.EntryPoint.Invoke(null, null);
            });

            Assert.StartsWith("比赛板烧录-", title);
            Assert.Empty(messages);
        }

        [Fact]
        public void MissingConfigIsReported()
        {
            var cfg = Path.Combine(Ui.Dir, "config.json");
            // Moving the file away, and back again in finally, hides it for this test only.
            File.Move(cfg, cfg + ".bak");
            try {
                var messages = Ui.Run(_ => new FormMain().Dispose());
                Assert.Equal(new[] { "程序目录下面似乎没有一个叫 config.json 的配置文件哦！" }, messages);
            }
            finally {
                File.Move(cfg + ".bak", cfg);
            }
        }
    }
}
