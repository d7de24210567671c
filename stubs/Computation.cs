// Stand-in for the host program's API (the numeric evaluator); the host itself is not available.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Math
{
    public static class Computation
    {
        [ThreadStatic] static int depth;

        /// <summary>
        /// This stub knows only these units, each stored as a scale to base units plus a unit, so
        /// 'km is 1000 m; SMath itself defines many more units.
        /// </summary>
        static readonly Dictionary<string, (double Scale, MItem Unit)> Units = new Dictionary<string, (double, MItem)>
        {
            ["m"] = (1, MItem.Of(1, 0, 0, 0, 0)), ["km"] = (1e3, MItem.Of(1, 0, 0, 0, 0)), ["cm"] = (0.01, MItem.Of(1, 0, 0, 0, 0)),
            ["mm"] = (1e-3, MItem.Of(1, 0, 0, 0, 0)), ["kg"] = (1, MItem.Of(0, 1, 0, 0, 0)), ["g"] = (1e-3, MItem.Of(0, 1, 0, 0, 0)),
            ["s"] = (1, MItem.Of(0, 0, 1, 0, 0)), ["min"] = (60, MItem.Of(0, 0, 1, 0, 0)), ["h"] = (3600, MItem.Of(0, 0, 1, 0, 0)),
            ["A"] = (1, MItem.Of(0, 0, 0, 1, 0)), ["K"] = (1, MItem.Of(0, 0, 0, 0, 1)), ["N"] = (1, MItem.Of(1, 1, -2, 0, 0)),
            ["J"] = (1, MItem.Of(2, 1, -2, 0, 0)), ["W"] = (1, MItem.Of(2, 1, -3, 0, 0)), ["Pa"] = (1, MItem.Of(-1, 1, -2, 0, 0)),
            ["Hz"] = (1, MItem.Of(0, 0, -1, 0, 0)), ["V"] = (1, MItem.Of(2, 1, -3, -1, 0)), ["C"] = (1, MItem.Of(0, 0, 1, 1, 0)),
        };

        static readonly Dictionary<string, Func<double, double>> Plain = new Dictionary<string, Func<double, double>>
        {
            ["sin"] = System.Math.Sin, ["cos"] = System.Math.Cos, ["tan"] = System.Math.Tan, ["asin"] = System.Math.Asin,
            ["acos"] = System.Math.Acos, ["atan"] = System.Math.Atan, ["sinh"] = System.Math.Sinh, ["cosh"] = System.Math.Cosh,
            ["tanh"] = System.Math.Tanh, ["exp"] = System.Math.Exp, ["ln"] = System.Math.Log, ["log10"] = System.Math.Log10,
        };

        /// <summary>Evaluates an expression tree in a scope; unknown calls go to the loaded plug-ins.</summary>
        public static TNumber NumericCalculation(Entry e, Store context) => new TNumber(Evaluate(e, context));

        static BaseEntry Evaluate(Entry e, Store s)
        {
            if (e == null) throw new GeneralException("An expression is missing.");
            s.ProcessAbort();
            switch (e.Type)
            {
                case TermType.Operand: return Operand(e, s);
                case TermType.Operator: return Operator(e, s);
                case TermType.Bracket when e.ArgsCount == 1: return Evaluate(e.Items[0], s);
                case TermType.Function: return Call(e, s);
            }
            throw new GeneralException("Cannot evaluate '" + e.Text + "'.");
        }

        static BaseEntry Operand(Entry e, Store s)
        {
            string t = e.Text ?? "";
            if (t.StartsWith("\"")) return new TDouble(t);
            if (t.StartsWith("'"))
            {
                if (!Units.TryGetValue(t.Substring(1), out var u)) throw new GeneralException("Unknown unit " + t + ".");
                return Arithmetic.Make(u.Scale, s.IgnoreUnits ? null : u.Unit);
            }
            if (t.Length > 0 && (char.IsDigit(t[0]) || t[0] == '.' || t[0] == '-' || t[0] == '+') &&
                double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return new TDouble(v);
            if (s.Contains(e, out Definition d)) return Use(d, t, s);
            if (t == "NaN") return new TDouble(double.NaN);
            if (t == "∞") return new TDouble(double.PositiveInfinity);
            throw new GeneralException("'" + t + "' is not defined.");
        }

        static BaseEntry Use(Definition d, string name, Store s)
        {
            if (!s.RegionDependencies.Contains(name)) s.RegionDependencies.Add(name);
            return d.Value ?? Evaluate(d.Result, s);
        }

        static BaseEntry Operator(Entry e, Store s)
        {
            string op = e.Text.Replace('−', '-').Replace('·', '*').Replace('×', '*').Replace('÷', '/');
            if (e.ArgsCount == 1 && (op == "-" || op == "+"))
            {
                BaseEntry a = Evaluate(e.Items[0], s);
                return op == "-" ? Arithmetic.Negate(a) : a;
            }
            if (e.ArgsCount == 2)
            {
                BaseEntry a = Evaluate(e.Items[0], s), b = Evaluate(e.Items[1], s);
                switch (op)
                {
                    case "+": return Arithmetic.Add(a, b, 1);
                    case "-": return Arithmetic.Add(a, b, -1);
                    case "*": return Arithmetic.Multiply(a, b);
                    case "/": return Arithmetic.Divide(a, b);
                    case "^": return Arithmetic.Power(a, b);
                }
            }
            throw new GeneralException("Unknown operator " + e.Text + " with " + e.ArgsCount + " operand(s).");
        }

        static BaseEntry Call(Entry e, Store s)
        {
            string name = e.Text;
            int n = e.ArgsCount;
            if ((name == "mat" || name == "sys") && n >= 2) return Matrix(e, s);
            if (s.Contains(e, out Definition d) && d.IsFunction)
            {
                BaseEntry[] values = e.Items.Select(x => Evaluate(x, s)).ToArray();
                if (depth >= 200) throw new GeneralException("Function calls are nested too deeply (" + name + ").");
                depth++;
                try
                {
                    using (var scope = new Store(s))
                    {
                        for (int i = 0; i < n; i++) scope.Bind(d.Variables[i].Text, values[i]);
                        BaseEntry result = Use(d, name, scope);
                        s.RegionDependencies.AddRange(scope.RegionDependencies.Where(x => !s.RegionDependencies.Contains(x)));
                        return result;
                    }
                }
                finally { depth--; }
            }
            // Only the functions in Plain and Known are built into this stub, far fewer than SMath
            // provides; other names go to the plug-ins or fail.
            if (Known(name, n)) return Builtin(name, e.Items.Select(x => Evaluate(x, s)).ToArray());
            foreach (var plugin in PluginHost.Plugins.OfType<IPluginLowLevelEvaluationFast>().ToArray())
                if (plugin.TryEvaluateExpression(e, s, out Entry result)) return Evaluate(result, s);
            throw new GeneralException("Unknown function " + name + " with " + n + " argument(s).");
        }

        static BaseEntry Matrix(Entry e, Store s)
        {
            int n = e.ArgsCount, rows = Count(e.Items[n - 2], s), columns = Count(e.Items[n - 1], s);
            if ((long)rows * columns != n - 2) throw new GeneralException(e.Text + ": " + (n - 2) + " cells do not fill " + rows + "×" + columns + ".");
            var cells = new TNumber[rows, columns];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++) cells[i, j] = Evaluate(e.Items[i * columns + j], s);
            return new TMatrix(cells);
        }

        static int Count(Entry e, Store s)
        {
            double v = Arithmetic.Plain(Evaluate(e, s), "size").ToDouble();
            if (!(v >= 0 && v <= int.MaxValue && v == System.Math.Floor(v))) throw new GeneralException("A whole number is expected, not " + v + ".");
            return (int)v;
        }

        static bool Known(string name, int n)
        {
            if (Plain.ContainsKey(name)) return n == 1;
            switch (name)
            {
                case "sqrt": case "√": case "abs": case "sign": return n == 1;
                case "log": return n == 1 || n == 2;
                case "min": case "max": return n >= 2;
                case "atan2": return n == 2;
                case "el": return n == 2 || n == 3;
                default: return false;
            }
        }

        static BaseEntry Builtin(string name, BaseEntry[] a)
        {
            if (Plain.TryGetValue(name, out var f)) return new TDouble(f(Arithmetic.Plain(a[0], "argument of " + name).ToDouble()));
            switch (name)
            {
                case "sqrt": case "√": return Arithmetic.Power(a[0], new TDouble(0.5));
                case "abs": return Arithmetic.Make(System.Math.Abs(Arithmetic.Number(a[0]).ToDouble()), a[0].Units);
                case "sign":
                    double x = Arithmetic.Number(a[0]).ToDouble();
                    return new TDouble(x > 0 ? 1 : x < 0 ? -1 : x == 0 ? 0 : double.NaN);
                case "log":
                    double v = Arithmetic.Plain(a[0], "argument of log").ToDouble();
                    return new TDouble(a.Length == 1 ? System.Math.Log10(v) : System.Math.Log(v, Arithmetic.Plain(a[1], "base of log").ToDouble()));
                case "min": case "max":
                    BaseEntry best = Arithmetic.Number(a[0]);
                    foreach (BaseEntry c in a.Skip(1))
                    {
                        Arithmetic.Match(best, Arithmetic.Number(c), name);
                        double p = best.ToDouble(), q = c.ToDouble();
                        if (double.IsNaN(q) || (name == "min" ? q < p : q > p)) best = c;
                    }
                    return best;
                case "atan2":
                    Arithmetic.Match(Arithmetic.Number(a[0]), Arithmetic.Number(a[1]), "atan2");
                    return new TDouble(System.Math.Atan2(a[0].ToDouble(), a[1].ToDouble()));
                default: return Element(a);
            }
        }

        /// <summary>el(v,i) for a row or column vector, el(M,i,j) for a matrix; indices start at 1.</summary>
        static BaseEntry Element(BaseEntry[] a)
        {
            if (!(a[0] is TMatrix m)) throw new GeneralException("el expects a matrix first.");
            int rows = m.GetLength(0), columns = m.GetLength(1);
            int i = Index(a[1]), j = a.Length == 3 ? Index(a[2]) : 1;
            if (a.Length == 2 && rows == 1) { j = i; i = 1; }
            else if (a.Length == 2 && columns != 1) throw new GeneralException("el(v,i) needs a vector; use el(M,i,j).");
            if (i > rows || j > columns) throw new GeneralException("el: index out of range for a " + rows + "×" + columns + " matrix.");
            return m[i - 1, j - 1].obj;
        }

        static int Index(BaseEntry e)
        {
            double v = Arithmetic.Plain(e, "index").ToDouble();
            if (!(v >= 1 && v <= int.MaxValue && v == System.Math.Floor(v))) throw new GeneralException("An index from 1 up is expected, not " + v + ".");
            return (int)v;
        }
    }
}
