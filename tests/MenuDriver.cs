using System;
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

        readonly Thread m_Thread;
        public readonly Form Form;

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
            m_Thread = new Thread(() => Program.EntryPoint.Invoke(null, null));
            m_Thread.SetApartmentState(ApartmentState.STA);
            m_Thread.CurrentUICulture = new CultureInfo(uiCulture);
            m_Thread.Start();
            Form = (Form)WaitFor(() => Find("InstallationMenuForm"), 30000);
            WaitFor(() => Form.Visible ? Form : null, 30000);
            Form.Invoke(new Action(() => { }));
        }

        static Form Find(string typeName)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name == typeName)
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
            Form box = (Form)WaitFor(() => done.IsCompleted ? (object)Form : Find("MessageBoxForm"), 30000);
            if (box == Form)
            {
                return null;
            }
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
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
            get { return m_Thread.Join(5000); }
        }

        public void Dispose()
        {
            if (m_Thread.IsAlive)
            {
                Form.BeginInvoke(new Action(() => Application.ExitThread()));
                m_Thread.Join(10000);
            }
        }
    }
}
