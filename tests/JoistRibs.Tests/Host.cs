using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.JoistRibs.Engine;
using DRADEREX.AddIns.JoistRibs.Ui;
using Xunit;

// WinForms and the static UI language don't mix with parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoistRibs.Tests
{
    /// <summary>Models for the stand-in host, and a way to reach the window's controls by name.</summary>
    static class Host
    {
        public const string TwoSlabs = @"
material 1 C30 concrete
section 1 B300x600 0.6 0.3
joint 1 0 0 3
joint 2 6 0 3
joint 3 6 7 3
joint 4 0 7 3
joint 5 12 0 3
joint 6 12 7 3
frame 1 2 3 1
frame 2 1 2 1
frame 3 2 5 1
frame 4 4 3 1
frame 5 3 6 1
shell 1 slab S1 1 2 3 4
shell 2 slab S2 2 5 6 3
select 1 2";

        public static List<Point3> Rect(double x0, double y0, double x1, double y1, double z = 3) => new List<Point3>
        {
            new Point3(x0, y0, z), new Point3(x1, y0, z), new Point3(x1, y1, z), new Point3(x0, y1, z)
        };

        public static AMSAPI Model(string text) => AMSAPI.FromLines(text.Split('\n'));

        public const string OneSlab = @"
material 1 C30 concrete
section 1 B300x600 0.6 0.3
joint 1 0 0 3
joint 2 10 0 3
joint 3 10 7 3
joint 4 0 7 3
frame 1 1 2 1
frame 2 2 3 1
frame 3 3 4 1
frame 4 4 1 1
shell 1 slab S1 1 2 3 4
select 1";

        public static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>Opens the window as the host docks it.</summary>
        public static RibForm Open(AMSAPI host, AddInSettings settings = null)
        {
            var form = new RibForm(host, settings);
            host.ShowDock(form);
            return form;
        }

        public static void Click(Control form, string name) => Find<Button>(form, name).PerformClick();

        public static string Status(Control form) => Find<Label>(form, "Status").Text;

        /// <summary>Selects one preview item as a click on it would.</summary>
        public static void Select(Control form, object kind, int index) =>
            Invoke(form.Controls.Find("Preview", true).Single(), "ReplaceSelect", kind, index);

        public static object Invoke(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>Raises one of the preview's events as a mouse or key action in it would.</summary>
        public static void Raise(Control form, string eventName, params object[] args)
        {
            var preview = form.Controls.Find("Preview", true).Single();
            var handler = (Delegate)preview.GetType().GetField(eventName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(preview);
            handler.DynamicInvoke(args);
        }
    }
}
