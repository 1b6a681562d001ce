using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    public class FlashTests : IClassFixture<FirmwareServer>
    {
        private static readonly string Esptool = Path.Combine(Ui.Dir, "esptool");
        private readonly FirmwareServer server;

        public FlashTests(FirmwareServer server)
        {
            this.server = server;
            if (Directory.Exists(Esptool))
                Directory.Delete(Esptool, true);
            // The folder is recreated empty before each test, so no board is plugged in until
            // PlugIn adds one.
            Directory.CreateDirectory(Esptool);
        }

        private static void PlugIn(params string[] ports)
        {
            foreach (var port in ports)
                File.WriteAllBytes(Path.Combine(Esptool, port), new byte[0]);
        }

        private static string Log(FormMain form) => Ui.Control<RichTextBox>(form, "richTextBoxEsp32Log").Text;

        [Fact]
        public void StartFlashesEveryBoard()
        {
            // As Logger.SetLog4NetConfiguration does in the program, whose base directory ends with a
            // separator; the test host's does not.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(Ui.Dir, "conf", "log4net.config")));
            PlugIn("COM3", "COM4");
            string log = null;
            DownloadTests.Download(after: (form, messages) => {
                Ui.Tool(form, "toolStripButtonEsp32Start").PerformClick();
                Assert.True(Ui.PumpUntil(() => messages.Contains("烧录完成")));
                log = Log(form);
                // Exactly one message box must have opened, and it must be the completion notice.
                Assert.Equal(new[] { "烧录完成" }, messages);
                Assert.True(Ui.Tool(form, "toolStripButtonEsp32Start").Enabled);
            });

            // The same lines must also reach Logs/esp32.log, which is written through log4net.
            var logs = File.ReadAllText(Path.Combine(Ui.Dir, "Logs", "esp32.log"));
            var addresses = new[] { 0x1000, 0x8000, 0x10000 };
            foreach (var port in new[] { "COM3", "COM4" }) {
                foreach (var line in new[] { port + " - 擦除 - 成功", port + " - 烧录 - 成功" }) {
                    Assert.Contains(line, log);
                    Assert.Contains(line, logs);
                }
                var flash = File.ReadAllBytes(Path.Combine(Esptool, port));
                // Every board ends with a 4 MiB flash whose offset 0, below the first image at
                // 0x1000, holds 0xFF.
                Assert.Equal(4 * 1024 * 1024, flash.Length);
                Assert.Equal(0xFF, flash[0]);
                for (var i = 0; i < addresses.Length; i++) {
                    var image = File.ReadAllBytes(Path.Combine(server.Stub, DownloadTests.Images[i]));
                    // Image i must sit at address i: the bootloader at 0x1000, the partitions at
                    // 0x8000 and the firmware at 0x10000.
                    Assert.Equal(image, flash.Skip(addresses[i]).Take(image.Length));
                }
            }
        }

        [Fact]
        public void StopEndsTheRun()
        {
            PlugIn("COM3", "COM4");
            DownloadTests.Download(after: (form, messages) => {
                Ui.Tool(form, "toolStripButtonEsp32Start").PerformClick();
                Ui.Tool(form, "toolStripButtonEsp32Stop").PerformClick();
                // The condition never holds, so this pumps events for the full 3 seconds and gives
                // the stopped run time to settle before the checks.
                Ui.PumpUntil(() => false, 3);

                Assert.Contains("请求停止烧录", Log(form));
                Assert.DoesNotContain("烧录完成", messages);
                Assert.True(Ui.Tool(form, "toolStripButtonEsp32Start").Enabled);
                Assert.False(Ui.Tool(form, "toolStripButtonEsp32Stop").Enabled);
            });
        }

        [Fact]
        public void StartAlertsWhenAnImageOrBoardIsMissing()
        {
            // No PlugIn is called here, so the first start finds no board.
            DownloadTests.Download(after: (form, messages) => {
                var start = Ui.Tool(form, "toolStripButtonEsp32Start");
                start.PerformClick();
                Assert.True(Ui.PumpUntil(() => messages.Count == 1));
                Assert.Equal("请通过 USB 线连接设备", messages[0]);

                PlugIn("COM3");
                // With a board now present, deleting partitions.bin leaves the downloaded set
                // incomplete, which causes the second alert.
                File.Delete(Path.Combine(DownloadTests.Firmware, DownloadTests.Images[1]));
                start.PerformClick();
                Assert.True(Ui.PumpUntil(() => messages.Count == 2));
                Assert.Equal("固件文件不完整，请先下载固件！", messages[1]);
                Assert.True(start.Enabled);
            });
        }
    }
}
