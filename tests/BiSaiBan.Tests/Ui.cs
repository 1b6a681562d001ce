using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    /// <summary>
    /// Drives the program's windows as a user would: on a UI thread of their own, reading and
    /// closing each message box as it opens.
    /// </summary>
    static class Ui
    {
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;

        public static void Run(Action body)
        {
            Exception error = null;
            var thread = new Thread(() => {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                try { body(); } catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception("UI thread failed", error);
        }

        public static bool PumpUntil(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Collects the text of each message box that opens on this thread and presses its button.
        /// </summary>
        public static List<string> AnswerMessageBoxes()
        {
            var messages = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Controls.OfType<Button>().First().PerformClick();
                }
            };
            timer.Start();
            return messages;
        }

        public static T Control<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        public static ToolStripButton Tool(Form form, string name) =>
            (ToolStripButton)Control<ToolStrip>(form, "toolStripToolbar").Items[name];
    }
}
