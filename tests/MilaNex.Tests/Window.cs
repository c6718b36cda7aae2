using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MilaNex.Ui;

namespace MilaNex.Tests
{
    /// <summary>
    /// The program's MainForm, shown on one long-lived UI thread and driven through its own
    /// controls and handlers, as the user's clicks and keys would.
    /// </summary>
    sealed class Window : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Type Type = typeof(MainForm);
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Window()
        {
            var ui = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>Runs a test body on the UI thread, which every window of the tests shares.</summary>
        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public readonly MainForm Form;

        public Window(bool history = false, bool measure = false)
        {
            Form = new MainForm { StartOnHistory = history, MeasureNow = measure };
            Form.Show();
            Pump();
        }

        public void Dispose()
        {
            Pump(() => !Get<bool>("_busy"));
            Form.Close();
            Form.Dispose();
        }

        public T Get<T>(string field) => (T)Type.GetField(field, Any).GetValue(Form);
        public object Call(string method, params object[] args) => Type.GetMethod(method, Any).Invoke(Form, args);

        /// <summary>What the notice under the header says, or null while it is hidden.</summary>
        public string Notice
        {
            get { var n = Get<Notice>("_notice"); return n.Visible ? (string)typeof(Notice).GetField("_text", Any).GetValue(n) : null; }
        }

        /// <summary>A left click: button down, then the click, as the mouse gives them.</summary>
        public static void Click(Control c, bool twice = false)
        {
            Raise(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
            Raise(c, twice ? "OnDoubleClick" : "OnClick", EventArgs.Empty);
            Pump();
        }

        public void Click(string field, bool twice = false) => Click(Get<Control>(field), twice);

        /// <summary>A click on a grid row: the pointer moves over it, the wheel turns down so many notches, then the button goes down.</summary>
        public static void Row(Grid grid, int row, int wheel = 0)
        {
            int h = (int)typeof(Grid).GetProperty("RowH", Any).GetValue(grid);
            Raise(grid, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, h * (row + 1) + h / 2, 0));
            if (wheel != 0) Raise(grid, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, h * (row + 1) + h / 2, -120 * wheel));
            Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, h * (row + 1) + h / 2, 0));
            Pump();
        }

        public void Key(Keys keys) { Raise(Form, "OnKeyDown", new KeyEventArgs(keys)); Pump(); }

        static void Raise(Control c, string method, EventArgs e) => c.GetType().GetMethod(method, Any, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });

        /// <summary>Lets the window work until the condition holds (a run goes on another thread).</summary>
        public static void Pump(Func<bool> until = null, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            do { Application.DoEvents(); Thread.Sleep(10); } while (until != null && !until() && DateTime.Now < end);
            Application.DoEvents();
        }

        /// <summary>Answers the next modal dialog: its text box gets the text, then OK, or Esc when text is null.</summary>
        public static void Answer(string text)
        {
            OnDialog(dialog =>
            {
                if (text == null) { Raise(dialog, "OnKeyDown", new KeyEventArgs(Keys.Escape)); return; }
                foreach (var box in dialog.Controls.OfType<TextBox>()) box.Text = text;
                Raise(dialog, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            });
        }

        /// <summary>Acts on the next modal dialog once it is open.</summary>
        static void OnDialog(Action<Form> act)
        {
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (dialog == null) return;
                t.Dispose();
                act(dialog);
            };
            t.Start();
        }

        /// <summary>Answers the next save dialog with this file.</summary>
        public static void SaveAs(string path)
        {
            OnDialog(dialog =>
            {
                foreach (var box in All(dialog).OfType<ComboBox>().Where(c => c.DropDownStyle == ComboBoxStyle.DropDown)) box.Text = path;
                All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            });
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
