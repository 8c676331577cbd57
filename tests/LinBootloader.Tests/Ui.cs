/*
 * Drives a real Form1 for the tests. A WinForms timer, running on the test's thread, answers the
 * boxes and the file dialog, and Pump keeps that timer and the window working while a test waits.
 * Reflection helpers reach private fields and methods. Log helpers read the program's log file
 * from a byte position. Tests run one at a time because icsNeoDll keeps its state in static fields
 * and allows only one open handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace neoCSNet2003.Tests
{
    /// <summary>
    /// Shows a Form1 on the test's thread and plays its user: each message box is answered with
    /// OK and its text kept, and the file dialog is given FileToPick. While a test waits, the
    /// window's messages are pumped.
    /// </summary>
    sealed class Ui : IDisposable
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        public static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinBootloader.log");

        public readonly Form1 Form = new Form1();
        public readonly List<string> Boxes = new List<string>();
        public string FileToPick;
        /// <summary>
        /// This timer fires only while messages are pumped, which is why waits go through Pump.
        /// </summary>
        readonly System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 20 };
        /// <summary>
        /// Holds boxes already handled, so a box whose click is still queued is not recorded twice.
        /// </summary>
        readonly HashSet<Form> answered = new HashSet<Form>();

        public Ui()
        {
            user.Tick += Answer;
            user.Start();
            Form.Show();
        }

        void Answer(object sender, EventArgs e)
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                Button ok = open.Controls.OfType<Button>().FirstOrDefault();
                // A message box shows up as a form of type MessageBoxForm, and its text is read
                // from its private msgbox_text field.
                if (open.GetType().Name == "MessageBoxForm" && ok != null && answered.Add(open))
                {
                    lock (Boxes)
                        Boxes.Add((string)open.GetType().GetField("msgbox_text", Private).GetValue(open));
                    // The click is posted to the box rather than performed inside the tick.
                    open.BeginInvoke(new MethodInvoker(ok.PerformClick));
                }
                // The file dialog is found by its "Open" button. Its file name is typed into the
                // editable combo box, and FileToPick is cleared so it is used once.
                Button openFile = Controls(open).OfType<Button>().FirstOrDefault(b => b.Text == "Open");
                if (openFile != null && FileToPick != null)
                {
                    Controls(open).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileToPick;
                    FileToPick = null;
                    openFile.PerformClick();
                }
            }
        }

        static IEnumerable<Control> Controls(Control parent)
        {
            // Flattens the whole control tree, depth first, each parent ahead of its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        public bool Pump(Func<bool> done, int milliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!done() && waited.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Checks once more, so a condition met at the deadline still counts.
            return done();
        }

        public void Until(Func<bool> done, int milliseconds = 20000)
        {
            Assert.True(Pump(done, milliseconds), "timed out");
        }

        public string[] Listed()
        {
            return Form.lstMessage.Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        public void Dispose()
        {
            Form.Close();
            user.Dispose();
            int errors = 0;
            // Closes the port by the handle kept in m_hObject, so that the next test can open the
            // stub again. A window that never opened passes 0, which the stub refuses.
            icsNeoDll.icsneoClosePort((int)Get(Form, "m_hObject"), ref errors);
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, Private).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Private).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Static is included so that static private methods are found too.
            MethodInfo method = target.GetType().GetMethod(name, Private | BindingFlags.Static);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the method's own exception, so that Assert.Throws sees, for example,
                // FormatException rather than the reflection wrapper.
                throw e.InnerException;
            }
        }

        /// <summary>Writes the lines into a new S-record file, each ended by CR LF.</summary>
        public static string Records(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, string.Concat(lines.Select(l => l + "\r\n")));
            return file;
        }

        public static long LogLength()
        {
            // A length in bytes, to be passed later to LogSince as its starting position.
            return new FileInfo(LogFile).Length;
        }

        /// <summary>The messages that the program logged after the log held from bytes.</summary>
        public static string[] LogSince(long from)
        {
            // ReadWrite sharing lets this read open the file while a writer still has it open.
            using (FileStream log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(from, SeekOrigin.Begin);
                string text = new StreamReader(log, Encoding.UTF8).ReadToEnd();
                return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Substring(l.IndexOf(" - ") + 3)).ToArray();
            }
        }
    }
}
