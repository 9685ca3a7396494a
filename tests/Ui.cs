using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs WinForms code on its own STA thread and answers the program's message dialogs.</summary>
    static class Ui
    {
        public static void Run(Action action)
        {
            Exception error = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(5)), "the UI thread hangs");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until the condition holds or the time runs out.</summary>
        public static bool Pump(Func<bool> done, int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(5); }
            return done();
        }
    }

    /// <summary>While it lives, closes every message dialog the program shows, pressing OK or
    /// Cancel as queued (OK when the queue is empty), and keeps what each dialog said.</summary>
    sealed class DialogAnswerer : IDisposable
    {
        public readonly List<string> Shown = new List<string>();
        readonly Queue<bool> answers;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        public DialogAnswerer(params bool[] okAnswers)
        {
            answers = new Queue<bool>(okAnswers);
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.OfType<messageForm>().Where(f => f.Visible).ToList())
                {
                    Shown.Add(form.FormTitle + "|" + form.FormMessage + "|" + (form.codeLabel.Visible ? form.codeLabel.Text : ""));
                    bool ok = answers.Count == 0 || answers.Dequeue();
                    (ok || !form.cancelButton.Visible ? form.okButton : form.cancelButton).PerformClick();
                }
            };
            timer.Start();
        }

        public void Dispose() { timer.Dispose(); }
    }

    /// <summary>Marks a sample-package writer for trying the program by hand: it runs only when its
    /// environment variable names the file to write, and is skipped otherwise.</summary>
    sealed class SampleWriterAttribute : FactAttribute
    {
        public SampleWriterAttribute(string variable)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable))) Skip = "writes a sample package only when " + variable + " is set";
        }
    }
}
