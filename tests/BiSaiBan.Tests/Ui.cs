using System;
using System.Collections.Concurrent;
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

        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>
        /// One UI thread serves every test: Mono posts each await's continuation to the thread that
        /// made the first WindowsFormsSynchronizationContext.
        /// </summary>
        static Ui()
        {
            var thread = new Thread(() => {
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs body on the UI thread, pressing the button of each message box that opens meanwhile;
        /// body and the caller see their texts.
        /// </summary>
        public static List<string> Run(Action<List<string>> body)
        {
            var messages = new List<string>();
            Exception error = null;
            using (var done = new ManualResetEventSlim()) {
                work.Add(() => {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                        timer.Tick += (s, e) => {
                            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                                messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                                box.Controls.OfType<Button>().First().PerformClick();
                            }
                        };
                        timer.Start();
                        try { body(messages); } catch (Exception ex) { error = ex; }
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception("UI thread failed", error);
            return messages;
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

        public static T Control<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        public static ToolStripButton Tool(Form form, string name) =>
            (ToolStripButton)Control<ToolStrip>(form, "toolStripToolbar").Items[name];
    }
}
