using System.Linq;
using System.Windows.Forms;
using AMSPRO;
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

        public static AMSAPI Model(string text) => AMSAPI.FromLines(text.Split('\n'));

        public static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();
    }
}
