using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AdvancedDae.SMathPlugin;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace AdvancedDae.Tests
{
    /// <summary>The menu item "Advanced DAE…" as the example host's --window calls it: the workspace window, its buttons and its CSV export.</summary>
    public class WorkspaceTests
    {
        /// <summary>Opens the window with a region holding the formula selected; its controls are read by their rows in the window's layout.</summary>
        static TableLayoutPanel Open(AdvancedDaePlugin plugin, Worksheet w, string formula)
        {
            plugin.GetMenuItem(w.Profile)[0].Action(new MenuButtonArgs { SessionProfile = w.Profile, CurrentRegion = new RegionEvaluable { Terms = TermsConverter.ToTerms(formula) } });
            return (TableLayoutPanel)Application.OpenForms[0].Controls[0];
        }

        static Button ButtonOf(TableLayoutPanel root, string text) => root.GetControlFromPosition(0, 4).Controls.OfType<Button>().Single(b => b.Text == text);

        /// <summary>Presses the button with the given parameter lines and pumps the message loop until the run has ended; returns the status line.</summary>
        static string Press(TableLayoutPanel root, string button, string parameters)
        {
            root.GetControlFromPosition(0, 3).Text = parameters;
            Button solve = ButtonOf(root, "Solve");
            ButtonOf(root, button).PerformClick();
            var deadline = DateTime.Now.AddMinutes(1);
            do Application.DoEvents(); while (!solve.Enabled && DateTime.Now < deadline);
            return root.GetControlFromPosition(0, 9).Text;
        }

        [Fact]
        public void MenuItemWindowSolvesTheSelectedRegionAndExportsTheTrajectory()
        {
            using var w = new Worksheet();
            using var plugin = new AdvancedDaePlugin();
            TableLayoutPanel root = Open(plugin, w, "DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)");
            Assert.Equal("Done", Press(root, "Solve", ""));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            // The save dialog is modal; a timer fills in the file name in Mono's dialog and presses Save once it is open.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != root.Parent);
                    if (dialog == null) return;
                    timer.Stop();
                    dialog.Controls.OfType<ComboBox>().First(box => box.Text.Length == 0).Text = path;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                };
                timer.Start();
                ButtonOf(root, "CSV").PerformClick();
            }
            string[] last = File.ReadLines(path).Last().Split(',');
            File.Delete(path);
            Assert.Equal(4, double.Parse(last[0], CultureInfo.InvariantCulture));
            Assert.Equal(3 + Math.Exp(-4), double.Parse(last[1], CultureInfo.InvariantCulture), 1e-4);
        }

        [Fact]
        public void MalformedParameterLineOrFormulaIsRejected()
        {
            using var w = new Worksheet();
            using var plugin = new AdvancedDaePlugin();
            TableLayoutPanel root = Open(plugin, w, "DAESolve(sys(x'(t)+k*x(t)≡t,x(0)≡0,2,1),4)");
            Assert.Equal("Expected a parameter definition such as k:=2.", Press(root, "Solve", "k 2"));
            root.GetControlFromPosition(0, 1).Text = "sin(1)";
            Assert.Equal("Expected DAESolve(…).", Press(root, "Check", ""));
        }
    }
}
