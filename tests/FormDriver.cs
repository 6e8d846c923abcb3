using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrashCart.Tests
{
    /// <summary>
    /// Opens the main window and runs its handlers on the test thread, pumping messages while an
    /// async job waits, as the program's own message loop would.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        internal readonly MainForm Form = new MainForm();

        internal FormDriver()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form.Show();
            Application.DoEvents();
        }

        internal T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true)[0]; }

        internal string Text(string name) { return Find<Control>(name).Text; }

        internal void Run(Func<Task> job)
        {
            Task task = job();
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
            task.GetAwaiter().GetResult();
        }

        internal void Click(string name) { Find<Button>(name).PerformClick(); Application.DoEvents(); }

        public void Dispose() { Form.Dispose(); }
    }
}
