/*
 * Tests the main window's firmware download against the shared local firmware server. Each test
 * opens a fresh FormMain through Download, clicks download, waits for the run to end, and then
 * checks the labels, the toolbar, the message boxes and the files under Esp32Firmware. FlashTests
 * reuse Download to start from a finished download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    public class DownloadTests : IClassFixture<FirmwareServer>
    {
        /// <summary>
        /// The order matters because FlashTests pairs the image at index i with the flash address
        /// at the same index.
        /// </summary>
        internal static readonly string[] Images = { "bootloader.bin", "partitions.bin", "firmware.bin" };
        internal static readonly string Firmware = Path.Combine(Ui.Dir, "Esp32Firmware");
        private readonly FirmwareServer server;

        public DownloadTests(FirmwareServer server)
        {
            this.server = server;
            // Deleting the folder makes each test start with no images, so the checks see only
            // what this test's download wrote.
            if (Directory.Exists(Firmware))
                Directory.Delete(Firmware, true);
        }

        /// <summary>
        /// Clicks Download in a new main window, lets <paramref name="during"/> act on it, and returns
        /// the window's labels once the download has ended, after <paramref name="after"/> has used the
        /// window with the message boxes seen so far.
        /// </summary>
        internal static Dictionary<string, string> Download(Action<FormMain> during = null, Action<FormMain, List<string>> after = null)
        {
            var seen = new Dictionary<string, string>();
            var messages = Ui.Run(shown => {
                using (var form = new FormMain()) {
                    form.Show();
                    during?.Invoke(form);
                    var download = Ui.Control<Button>(form, "btnDownload");
                    download.PerformClick();
                    // Waits up to 30 seconds, until the total-files label is filled and the button
                    // is enabled again, which is taken as the end of the run; meanwhile Ui's timer
                    // keeps answering message boxes.
                    Assert.True(Ui.PumpUntil(() => Ui.Control<Label>(form, "lblTotalFiles").Text != "" && download.Enabled));
                    foreach (var name in new[] { "lblStatus", "lblTotalFiles", "lblCompletedFiles", "lblTotalSize" })
                        seen[name] = Ui.Control<Label>(form, name).Text;
                    seen["toolbar"] = Ui.Control<ToolStrip>(form, "toolStripToolbar").Enabled.ToString();
                    // after runs while the window is still open, and shown is the live list that
                    // grows as boxes appear.
                    after?.Invoke(form, shown);
                }
            });
            // An empty string here means no message box opened.
            seen["messages"] = string.Join("|", messages);
            return seen;
        }

        [Fact]
        public void DownloadFetchesEveryImageAndEnablesToolbar()
        {
            var seen = Download();

            Assert.Equal("下载完成！", seen["lblStatus"]);
            Assert.Equal("总数: 3", seen["lblTotalFiles"]);
            Assert.Equal("已完成: 3", seen["lblCompletedFiles"]);
            Assert.Equal("21 KB", seen["lblTotalSize"]);
            Assert.Equal("True", seen["toolbar"]);
            Assert.Equal("", seen["messages"]);
            foreach (var image in Images)
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Stub, image)), File.ReadAllBytes(Path.Combine(Firmware, image)));
        }

        [Fact]
        public void CancelStopsTheDownload()
        {
            var seen = Download(form => {
                var cancel = Ui.Control<Button>(form, "btnCancel");
                // Cancel is clicked whenever the current-file label changes; the assertions expect
                // that no image completed.
                Ui.Control<Label>(form, "lblCurrentFile").TextChanged += (s, e) => cancel.PerformClick();
            });

            Assert.Equal("下载已取消", seen["lblStatus"]);
            Assert.Equal("已完成: 0", seen["lblCompletedFiles"]);
            Assert.Equal("False", seen["toolbar"]);
            Assert.False(File.Exists(Path.Combine(Firmware, Images[0])));
            Assert.False(File.Exists(Path.Combine(Firmware, Images[1])));
        }

        [Fact]
        public void MissingImageShowsTheError()
        {
            // The altered manifest goes into the server's temporary copy, not stubs. It renames
            // firmware.bin to a file the server lacks, so that request fails with 404.
            File.WriteAllText(Path.Combine(server.Root, "missing.json"),
                File.ReadAllText(Path.Combine(server.Stub, "flash.json")).Replace("firmware.bin", "missing.bin"));
            var cfg = Path.Combine(Ui.Dir, "config.json");
            var shipped = File.ReadAllText(cfg);
            // config.json is pointed at the altered manifest, and finally restores the shipped
            // text so that later tests read the original.
            File.WriteAllText(cfg, shipped.Replace("flash.json", "missing.json"));
            try {
                var seen = Download();

                Assert.StartsWith("错误: ", seen["lblStatus"]);
                Assert.Contains("404", seen["lblStatus"]);
                Assert.Equal("已完成: 2", seen["lblCompletedFiles"]);
                Assert.Equal("False", seen["toolbar"]);
                Assert.False(File.Exists(Path.Combine(Firmware, "missing.bin")));
            }
            finally {
                File.WriteAllText(cfg, shipped);
            }
        }
    }
}
