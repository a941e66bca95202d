using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace InstallationTools.Tests
{
    /// <summary>
    /// Starts the built menu's Program.Main from &lt;Setup&gt;/Menu on a UI thread of its own and drives
    /// the InstallationMenuForm that it opens; message boxes are read and closed.
    /// </summary>
    sealed class MenuDriver : IDisposable
    {
        public static readonly string Setup = TestSupport.NewFolder();
        static readonly Assembly Program = CopyMenu();

        // Mono's WinForms posts the BackgroundWorker's completion to the first UI thread of the
        // process, so every menu runs on this one thread, one after another.
        static readonly BlockingCollection<Action> Starts = new BlockingCollection<Action>();
        static readonly Thread UiThread = StartUiThread();

        // The menus of earlier tests, which may still be listed as open for a moment.
        static readonly List<Form> Earlier = new List<Form>();

        readonly ManualResetEvent m_Ended = new ManualResetEvent(false);
        public readonly Form Form;

        static Thread StartUiThread()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action start in Starts.GetConsumingEnumerable())
                {
                    start();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        static Assembly CopyMenu()
        {
            string menu = Path.Combine(Setup, "Menu");
            Directory.CreateDirectory(menu);
            File.Copy(Path.Combine(TestSupport.BinDir, "InstallationMenu.exe"), Path.Combine(menu, "InstallationMenu.exe"));
            foreach (string culture in new[] { "de", "es", "pl" })
            {
                Directory.CreateDirectory(Path.Combine(menu, culture));
                File.Copy(Path.Combine(TestSupport.BinDir, culture, "InstallationMenu.resources.dll"), Path.Combine(menu, culture, "InstallationMenu.resources.dll"));
            }
            return Assembly.LoadFrom(Path.Combine(menu, "InstallationMenu.exe"));
        }

        public MenuDriver(string uiCulture)
        {
            Exception failure = null;
            Starts.Add(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);
                    Program.EntryPoint.Invoke(null, null);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                m_Ended.Set();
            });
            Form = (Form)WaitFor(() => failure != null ? throw failure : Find(null), 30000);
            Earlier.Add(Form);
            // Load has run once it has chosen a language in the list.
            WaitFor(() => Get(() => Field<ComboBox>("m_cboLanguage").SelectedIndex) >= 0 ? Form : null, 30000);
        }

        /// <summary>The open menu form, or with a menu given, any other form: a message box or error dialog.</summary>
        static Form Find(Form menu)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (!form.IsDisposed && (menu == null ? form.GetType().Name == "InstallationMenuForm" && !Earlier.Contains(form) : form != menu))
                {
                    return form;
                }
            }
            return null;
        }

        static object WaitFor(Func<object> found, int milliseconds)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(50))
            {
                object result = null;
                try
                {
                    result = found();
                }
                catch (InvalidOperationException)
                {
                    // OpenForms changed while it was read.
                }
                if (result != null)
                {
                    return result;
                }
            }
            throw new TimeoutException();
        }

        public T Field<T>(string name)
        {
            return (T)Form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T Get<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public string Text(string control)
        {
            return Get(() => Field<Control>(control).Text);
        }

        /// <summary>Runs an action on the UI thread; returns the text of the message box it shows, or null.</summary>
        public string Do(Action action)
        {
            // As a user's input, the action runs in the UI thread's own context, so a culture that
            // it sets stays.
            IAsyncResult done;
            using (ExecutionContext.SuppressFlow())
            {
                done = Form.BeginInvoke(action);
            }
            Form box = (Form)WaitFor(() => done.IsCompleted ? Form : Find(Form), 30000);
            if (box == Form)
            {
                return null;
            }
            FieldInfo message = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string text = message == null ? box.Text : (string)message.GetValue(box);
            box.Invoke(new Action(box.Close));
            WaitFor(() => done.IsCompleted ? (object)done : null, 30000);
            return text;
        }

        public string Click(string button)
        {
            return Do(() => Field<Button>(button).PerformClick());
        }

        public bool Closed
        {
            get { return m_Ended.WaitOne(5000); }
        }

        public void Dispose()
        {
            if (!m_Ended.WaitOne(0))
            {
                Form.BeginInvoke(new Action(Form.Close));
                m_Ended.WaitOne(10000);
            }
        }
    }
}
