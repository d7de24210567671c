using System;
using System.Globalization;
using AdvancedDae.SMathPlugin;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

namespace AdvancedDae.Tests
{
    /// <summary>Runs worksheet lines through the host stand-in, with the plug-in loaded as the example host loads it.</summary>
    sealed class Worksheet : IDisposable
    {
        static readonly object gate = new object();
        static AdvancedDaePlugin plugin;
        readonly Store store;
        internal readonly SessionProfile Profile;

        internal Worksheet(string language = "ENG")
        {
            lock (gate)
                if (plugin == null) { plugin = new AdvancedDaePlugin(); plugin.Initialize(); PluginHost.Plugins.Add(plugin); }
            Profile = new SessionProfile { CurrentLanguage = new LanguageInfo { Abbr = language } };
            store = new EvaluationContext(Profile).CreateStore();
        }

        static Entry Parse(string text) => Entry.Create(TermsConverter.ToTerms(text));

        /// <summary>name:=expr stores the value, f(a,b):=expr a function (null is returned); anything else is evaluated.</summary>
        internal BaseEntry Eval(string line)
        {
            int split = line.IndexOf(":=", StringComparison.Ordinal);
            if (split < 0) return Computation.NumericCalculation(Parse(line), store).obj;
            Entry head = Parse(line.Substring(0, split)), body = Parse(line.Substring(split + 2));
            if (head.Type == TermType.Function) store.AddDefinition(head.Text, body, head.Items);
            else store.AddDefinition(head.Text, Entry.Create(Computation.NumericCalculation(body, store).obj.ToTerms()));
            return null;
        }

        internal double Number(string line) => Eval(line).ToDouble();
        internal TMatrix Matrix(string line) => Assert.IsType<TMatrix>(Eval(line));
        internal static string Text(TNumber cell) => ((TDouble)cell.obj).Text.Trim('"');

        /// <summary>The error text the host shows for a line that must fail.</summary>
        internal string Error(string line) => Assert.ThrowsAny<GeneralException>(() => Eval(line)).GetErrorText(Profile);

        /// <summary>The value cell of a label/value table, found by its label.</summary>
        internal static TNumber Row(TMatrix table, string label)
        {
            for (int i = 0; i < table.GetLength(0); i++) if (Text(table[i, 0]) == label) return table[i, 1];
            throw new Xunit.Sdk.XunitException("no row " + label);
        }

        public void Dispose() => store.Dispose();
    }
}
