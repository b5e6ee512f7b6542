using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NetPE.TreeNodes;

namespace NetPE.Tests
{
    /// <summary>
    /// Drives the program's own window: opens files in Main, selects nodes, presses buttons and
    /// menu items, and answers the modal dialogs that they open.
    /// </summary>
    static class Ui
    {
        private static Control invoker;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        /// <summary>
        /// Runs a test's body on the one thread that runs the windows, with its message loop.
        /// </summary>
        public static void Run(Action body)
        {
            lock (typeof(Ui))
                if (invoker == null)
                {
                    ManualResetEvent ready = new ManualResetEvent(false);
                    // Xvfb resets when its last client leaves and refuses connections meanwhile:
                    // one connection held open for good lets the windows' own one through.
                    for (int i = 0; i < 50 && XOpenDisplay(IntPtr.Zero) == IntPtr.Zero; i++)
                        Thread.Sleep(100);
                    Exception broken = null;
                    Thread t = new Thread(delegate()
                    {
                        try
                        {
                            Control c = new Control();
                            c.CreateControl();
                            invoker = c;
                        }
                        catch (Exception e)
                        {
                            broken = e;
                        }
                        ready.Set();
                        if (broken == null)
                            Application.Run();
                    });
                    t.IsBackground = true;
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    ready.WaitOne();
                    if (broken != null)
                        throw new Exception("The window thread did not start.", broken);
                }
            Exception failure = null;
            // One test at a time: another's body would otherwise run inside this one's dialogs.
            lock (invoker)
            {
                invoker.Invoke((Action)delegate
                {
                    try
                    {
                        body();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        f.Close();
                });
            }
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static Main Open(params string[] paths)
        {
            Main m = new Main();
            m.Show();
            foreach (string p in paths)
                m.OpenFile(p);
            return m;
        }

        public static BaseNode Node(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Text == text)
                    return (BaseNode)n;
                BaseNode found = Node(n.Nodes, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static BaseEditor Select(Main m, TreeNode n)
        {
            m.tree.SelectedNode = n;
            return (BaseEditor)m.can.Panel2.Controls[0];
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && match(t))
                    return t;
                T found = Find(c, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, b => b.Text == text).PerformClick();
        }

        public static void Menu(Control c, string text)
        {
            c.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Runs act; each modal dialog that it opens is handed to the next answer in turn.
        /// </summary>
        public static void Modal(Action act, params Action<Form>[] answers)
        {
            int next = 0;
            Form last = null;
            Exception failure = null;
            List<Form> seen = new List<Form>();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            t.Tick += delegate
            {
                List<Form> open = Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList();
                seen.AddRange(open.Except(seen));
                Form f = seen.LastOrDefault(x => open.Contains(x));
                // The newest open dialog is answered, posted so that a dialog that the answer
                // opens gets answered in its turn; a dialog is answered again only after another.
                if (f != null && f != last && next < answers.Length)
                {
                    last = f;
                    Action<Form> answer = answers[next++];
                    f.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            answer(f);
                        }
                        catch (Exception e)
                        {
                            failure = e;
                            f.DialogResult = DialogResult.Cancel;
                        }
                    });
                }
            };
            t.Start();
            try
            {
                act();
            }
            finally
            {
                t.Stop();
            }
            if (failure != null)
                throw new Exception("A dialog's answer failed.", failure);
        }

        public static Action<Form> Answer(DialogResult r)
        {
            return f => f.DialogResult = r;
        }

        /// <summary>
        /// Fills the first text box of a hex input dialog and presses OK.
        /// </summary>
        public static Action<Form> Type(string text)
        {
            return f =>
            {
                Find<TextBox>(f, x => true).Text = text;
                Click(f, "OK");
            };
        }

        public static void Raise(Control c, string method, EventArgs e)
        {
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }
    }
}
