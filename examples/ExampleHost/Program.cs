// Example host: loads the plug-in into the host API stand-in and runs a worksheet file line by line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

/// <summary>
/// Runs in modes that can be combined: --terms prints first, --window then takes over and returns
/// without running any worksheet, and only otherwise is the worksheet file evaluated.
/// </summary>
static class Program
{
    /// <summary>
    /// Windows Forms runs the --window message loop on this thread and expects it to be a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        string file = null, language = "ENG", window = null; bool terms = false;
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                // A trailing --lang with no value fails this guard and falls to the default case,
                // where its leading -- leads to the usage text.
                case "--lang" when i + 1 < args.Length: language = args[++i].ToUpperInvariant(); break;
                case "--terms": terms = true; break;
                // With no value, or when the next argument is another option, the seed is the
                // empty string. That opens a window without a region, which is still different
                // from null, meaning no window.
                case "--window": window = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : ""; break;
                default:
                    if (args[i].StartsWith("--") || file != null) return Usage();
                    file = args[i];
                    break;
            }
        if (file == null && !terms && window == null) return Usage();
        // UTF-8 without a byte-order mark keeps the dashes, ×, ∞ and … printed below intact, even
        // in redirected output.
        Console.OutputEncoding = new UTF8Encoding(false);
        var profile = new SessionProfile { CurrentLanguage = new LanguageInfo { Abbr = language } };
        var plugin = new AdvancedDae.SMathPlugin.AdvancedDaePlugin();
        // Computation.Call offers function calls it does not know to the plug-ins in this list, so
        // worksheet lines reach the plug-in only through this registration.
        PluginHost.Plugins.Add(plugin);
        plugin.Initialize();
        // --terms: the host's function list, each function with its arguments and description in the chosen language.
        if (terms)
            foreach (TermInfo term in plugin.GetTermsHandled(profile))
                Console.WriteLine(term.Text + "(" + string.Join(", ", term.Arguments.Select(a => a.Text)) + ") — " + term.Description);
        // --window: the host's menu item "Advanced DAE…", with no region selected or with a region holding the given
        // DAESolve line (or a file's first such line), then the message loop until the window closes.
        if (window != null)
        {
            // A path that exists yields its first line containing DAESolve(, or null if there is
            // none; any other argument, including the empty seed, is taken as the line itself.
            string seed = File.Exists(window) ? File.ReadLines(window).FirstOrDefault(x => x.Contains("DAESolve(")) : window;
            if (seed != null && seed.Contains(":=")) seed = seed.Substring(seed.IndexOf(":=", StringComparison.Ordinal) + 2);
            plugin.GetMenuItem(profile)[0].Action(new MenuButtonArgs { SessionProfile = profile, CurrentRegion = string.IsNullOrWhiteSpace(seed) ? null : new RegionEvaluable { Terms = TermsConverter.ToTerms(seed) } });
            // The menu action must have opened a form by now, or OpenForms[0] throws; Run then
            // blocks until that form closes.
            System.Windows.Forms.Application.Run(System.Windows.Forms.Application.OpenForms[0]);
            plugin.Dispose(); return 0;
        }
        if (file == null) { plugin.Dispose(); return 0; }
        // One store serves every line, so names and functions defined on one line are visible to
        // all later lines; lines are trimmed, and blank lines or lines starting with # are
        // skipped.
        using (Store store = new EvaluationContext(profile).CreateStore())
            foreach (string line in File.ReadAllLines(file).Select(x => x.Trim()).Where(x => x.Length > 0 && x[0] != '#'))
            {
                Console.WriteLine("> " + line);
                // A failing line only prints its error and the run goes on; the exit code stays 0
                // either way.
                try { Run(line, store); }
                catch (GeneralException e) { Console.WriteLine("error: " + e.GetErrorText(profile)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        plugin.Dispose();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: ExampleHost [--lang RUS|ENG] [--terms] [--window [DAESolve-line|worksheet.txt]] [worksheet.txt]  (--terms lists the functions)");
        return 2;
    }

    /// <summary>name:=expr stores the value, f(a,b):=expr a function; anything else is evaluated and printed.</summary>
    static void Run(string line, Store store)
    {
        int split = line.IndexOf(":=", StringComparison.Ordinal);
        if (split < 0) { Print(Computation.NumericCalculation(Parse(line), store).obj); return; }
        Entry head = Parse(line.Substring(0, split)), body = Parse(line.Substring(split + 2));
        // For f(a,b):=a*b the body is stored unevaluated with its parameter names and evaluated at
        // each call. For x:=2*3 the value 6 is computed now and stored as terms.
        if (head.Type == TermType.Function && head.Items.All(x => x.Type == TermType.Operand))
            store.AddDefinition(head.Text, body, head.Items);
        else if (head.Type == TermType.Operand)
            store.AddDefinition(head.Text, Entry.Create(Computation.NumericCalculation(body, store).obj.ToTerms()));
        else throw new ArgumentException("Only a name or f(a,b,…) may stand left of :=.");
    }

    static Entry Parse(string text) => Entry.Create(TermsConverter.ToTerms(text));

    static void Print(BaseEntry value)
    {
        // Text values keep their quotes and escapes, so both are removed here: the text "a\nb",
        // holding a backslash and n, prints a and b on two lines.
        if (value is TDouble text && text.isText) { Console.WriteLine(TermsConverter.DecodeText(text.Text.Substring(1, text.Text.Length - 2))); return; }
        if (!(value is TMatrix m)) { Console.WriteLine(Cell(value)); return; }
        Console.WriteLine(m);
        for (int i = 0; i < m.GetLength(0); i++)
            Console.WriteLine("  " + string.Join("  ", Enumerable.Range(0, m.GetLength(1)).Select(j => Cell(m[i, j].obj))));
    }

    static string Cell(BaseEntry value)
    {
        if (value is TMatrix) return value.ToString();
        // Text longer than 48 characters is cut to its first 44, opening quote included, then
        // followed by …" and its full length, such as (60 chars).
        if (value is TDouble text && text.isText) return text.Text.Length > 48 ? text.Text.Substring(0, 44) + "…\" (" + text.Text.Length + " chars)" : text.Text;
        string number = value.ToDouble().ToString("G5", CultureInfo.InvariantCulture);
        return value.HasUnits ? number + " " + value.Units : number;
    }
}
