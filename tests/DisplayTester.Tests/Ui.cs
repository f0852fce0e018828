/*
 * Helpers that open a MainWindow, run its message loop until a condition holds, and reach its
 * non-public fields, properties and methods by reflection to read state and fake keys and clicks.
 * Get and Call walk from the runtime type up through its base types, so inherited members are
 * found. Key and Click go through Call, then handle pending messages. Open waits, through Pump and
 * Get, until the window lists at least one display.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

// The tests open real windows under the X display that test.sh starts, one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.DisplayTester.Tests
{
    /// <summary>Drives windows as a user would, through the program's own handlers.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Combined with DeclaredOnly, each step of a type-chain walk searches just that one type.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        static Ui()
        {
            AppInfo.Init("LanmeLio Display Tester", "display-tests", "1.0");
        }

        /// <summary>Runs the window's messages until done() holds; false after the timeout.</summary>
        public static bool Pump(Func<bool> done, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // done() is tested before the clock, so a condition that already holds returns
                // true at once.
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // One more pass handles messages queued while done() turned true.
            Application.DoEvents();
            return true;
        }

        public static T Get<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // A field is tried before a property, and the nearest declaring type wins.
                FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (f != null) return (T)f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, Any | BindingFlags.DeclaredOnly);
                if (p != null) return (T)p.GetValue(o, null);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // Only name and argument count are matched, so among equal-count overloads the
                // first one listed is taken.
                MethodInfo m = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(o, args);
            }
            throw new MissingMethodException(o.GetType().Name, name);
        }

        /// <summary>A key as the window's own key handling sees it.</summary>
        public static void Key(Control c, Keys k)
        {
            // Key and Click raise MissingMethodException if the control has no matching method.
            Call(c, "ProcessCmdKey", new Message(), k);
            Application.DoEvents();
        }

        public static void Click(Control c)
        {
            Call(c, "OnClick", EventArgs.Empty);
            Application.DoEvents();
        }

        /// <summary>The button with this text anywhere in the window.</summary>
        public static FlatButton Button(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                FlatButton b = c as FlatButton;
                // Hidden buttons are skipped, but their children are still searched, depth first.
                if (b != null && b.Text == text && b.Visible) return b;
                b = Button(c, text);
                if (b != null) return b;
            }
            return null;
        }

        public static MainWindow Open(bool demo)
        {
            MainWindow w = new MainWindow(demo, null, null);
            w.Show();
            // With the default 8000 ms, no displays by then throws TimeoutException.
            if (!Pump(() => Get<System.Collections.Generic.List<DisplayInfo>>(w, "displays").Count > 0)) throw new TimeoutException("no page");
            return w;
        }
    }
}
