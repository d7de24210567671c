// Stand-in for the host program's API (numbers with units, text values and matrices); the host itself is not available.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SMath.Math.Symbolic;

namespace SMath.Math.Symbolic
{
    /// <summary>A unit as exponents over the base units m, kg, s, A, K; null means dimensionless.</summary>
    public sealed class MItem
    {
        /// <summary>
        /// This stub tracks only these five base units, so units such as mol or cd cannot be formed
        /// here, though SMath has them.
        /// </summary>
        static readonly string[] Names = { "m", "kg", "s", "A", "K" };
        readonly double[] exponents;
        MItem(double[] exponents) { this.exponents = exponents; }

        internal static MItem Of(params double[] exponents)
        {
            for (int i = 0; i < exponents.Length; i++)
            {
                double r = System.Math.Round(exponents[i]);
                if (System.Math.Abs(exponents[i] - r) < 1e-9) exponents[i] = r;
            }
            return exponents.All(e => e == 0) ? null : new MItem(exponents);
        }
        static double At(MItem u, int i) => u == null || i >= u.exponents.Length ? 0 : u.exponents[i];
        /// <summary>a·b^sign.</summary>
        internal static MItem Multiply(MItem a, MItem b, double sign) =>
            a == null && b == null ? null : Of(Names.Select((_, i) => At(a, i) + sign * At(b, i)).ToArray());
        internal static MItem Power(MItem a, double power) => a == null ? null : Of(a.exponents.Select(e => e * power).ToArray());
        internal static bool Same(MItem a, MItem b) => Names.Select((_, i) => At(a, i) == At(b, i)).All(x => x);

        /// <summary>Appends ·unit^e for each base unit, dividing for negative exponents.</summary>
        internal void AppendTerms(List<Term> terms)
        {
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < Names.Length; i++)
                {
                    double e = At(this, i);
                    if (pass == 0 ? e <= 0 : e >= 0) continue;
                    terms.Add(new Term("'" + Names[i], TermType.Operand, 0));
                    if (System.Math.Abs(e) != 1)
                    {
                        terms.Add(new Term(Numeric.TDouble.Format(System.Math.Abs(e)), TermType.Operand, 0));
                        terms.Add(new Term("^", TermType.Operator, 2));
                    }
                    terms.Add(new Term(pass == 0 ? "*" : "/", TermType.Operator, 2));
                }
        }

        public override string ToString()
        {
            Func<int, string> part = sign => string.Join("·", Names.Select((n, i) => At(this, i) * sign)
                .Select((e, i) => e <= 0 ? null : e == 1 ? Names[i] : Names[i] + "^" + Numeric.TDouble.Format(e)).Where(x => x != null));
            string up = part(1), down = part(-1);
            return (up.Length == 0 ? "1" : up) + (down.Length == 0 ? "" : "/" + (down.Contains("·") ? "(" + down + ")" : down));
        }
    }
}

namespace SMath.Math.Numeric
{
    public abstract class BaseEntry
    {
        public virtual MItem Units { get => null; set => throw new GeneralException("Only a number can carry units."); }
        public bool HasUnits => Units != null;
        public virtual bool IzZero => false;
        /// <summary>The value in base units.</summary>
        public virtual double ToDouble() => throw new GeneralException("A number is expected, not " + (this is TMatrix ? "a matrix." : "text."));
        public bool UnitCompatibleWith(BaseEntry other) =>
            this is TDouble a && !a.isText && other is TDouble b && !b.isText && MItem.Same(Units, other.Units);
        public Term[] ToTerms() { var terms = new List<Term>(); AppendTerms(terms); return terms.ToArray(); }
        internal virtual void AppendTerms(List<Term> terms) => throw new GeneralException("This value cannot be written as terms.");
    }

    /// <summary>Never produced by this stand-in; present for type tests.</summary>
    public sealed class TFraction : BaseEntry { TFraction() { } }

    /// <summary>A real number with an optional unit, or a text value kept with its quotes.</summary>
    public sealed class TDouble : BaseEntry
    {
        readonly double value;
        readonly string text;
        MItem units;
        public TDouble(double value) { this.value = value; }
        public TDouble(string text)
        {
            this.text = text != null && text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"'
                ? text : "\"" + TermsConverter.EncodeText(text ?? "") + "\"";
        }
        public bool isText => text != null;
        public string Text => text ?? Format(value);
        public override MItem Units { get => units; set { if (isText) base.Units = value; units = value; } }
        public override bool IzZero => !isText && value == 0;
        public override double ToDouble() => isText ? base.ToDouble() : value;

        internal static string Format(double v)
        {
            string r = v.ToString("R", CultureInfo.InvariantCulture);
            return double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out double back) && back.Equals(v)
                ? r : v.ToString("G17", CultureInfo.InvariantCulture);
        }
        internal override void AppendTerms(List<Term> terms)
        {
            if (isText) { terms.Add(new Term(text, TermType.Operand, 0)); return; }
            double magnitude = System.Math.Abs(value);
            terms.Add(new Term(double.IsNaN(value) ? "NaN" : double.IsInfinity(value) ? "∞" : Format(magnitude), TermType.Operand, 0));
            if (value < 0 || (value == 0 && 1 / value < 0)) terms.Add(new Term("-", TermType.Operator, 1));
            units?.AppendTerms(terms);
        }
        public override string ToString() => isText ? text : units == null ? Format(value) : Format(value) + " " + units;
    }

    public sealed class TMatrix : BaseEntry
    {
        readonly TNumber[,] cells;
        public TMatrix(TNumber[,] cells) { this.cells = (TNumber[,])cells.Clone(); }
        public TNumber this[int row, int column] => cells[row, column];
        public int GetLength(int dimension) => cells.GetLength(dimension);
        public int Length() => cells.Length;
        /// <summary>Cells row by row, then the row and column counts, then mat.</summary>
        internal override void AppendTerms(List<Term> terms)
        {
            foreach (TNumber cell in cells)
                if (cell?.obj != null) cell.obj.AppendTerms(terms);
                else throw new GeneralException("A matrix cell is empty.");
            terms.Add(new Term(GetLength(0).ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term(GetLength(1).ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term("mat", TermType.Function, cells.Length + 2));
        }
        public override string ToString() => "[" + GetLength(0) + "×" + GetLength(1) + "]";
    }

    public class TNumber
    {
        public BaseEntry obj;
        public TNumber() { }
        public TNumber(double value) { obj = new TDouble(value); }
        public TNumber(BaseEntry value) { obj = value; }
        public static implicit operator TNumber(BaseEntry value) => new TNumber(value);
        public static TNumber operator *(TNumber a, TNumber b) => Arithmetic.Multiply(a.obj, b.obj);
        public static TNumber operator /(TNumber a, TNumber b) => Arithmetic.Divide(a.obj, b.obj);
        public TNumber Power(TNumber power) => Arithmetic.Power(obj, power.obj);
        public override string ToString() => obj?.ToString() ?? "";
    }

    /// <summary>Unit-aware arithmetic shared by TNumber and the evaluator.</summary>
    static class Arithmetic
    {
        internal static TDouble Number(BaseEntry e) => e is TDouble d && !d.isText ? d
            : throw new GeneralException("A number is expected, not " + (e is TMatrix ? "a matrix." : "text."));
        internal static TDouble Make(double value, MItem units) => new TDouble(value) { Units = units };
        internal static string Dimension(BaseEntry e) => e.Units?.ToString() ?? "dimensionless";
        internal static TDouble Plain(BaseEntry e, string purpose)
        {
            TDouble d = Number(e);
            if (d.HasUnits) throw new GeneralException("The " + purpose + " must be dimensionless, not " + d.Units + ".");
            return d;
        }
        internal static BaseEntry Map(TMatrix m, Func<BaseEntry, BaseEntry> f)
        {
            var cells = new TNumber[m.GetLength(0), m.GetLength(1)];
            for (int i = 0; i < cells.GetLength(0); i++)
                for (int j = 0; j < cells.GetLength(1); j++) cells[i, j] = f(m[i, j].obj);
            return new TMatrix(cells);
        }
        internal static void Match(BaseEntry a, BaseEntry b, string operation)
        {
            if (!MItem.Same(a.Units, b.Units))
                throw new GeneralException("Units do not match in " + operation + ": " + Dimension(a) + " and " + Dimension(b) + ".");
        }

        internal static BaseEntry Add(BaseEntry a, BaseEntry b, double sign)
        {
            if (a is TMatrix x && b is TMatrix y)
            {
                if (x.GetLength(0) != y.GetLength(0) || x.GetLength(1) != y.GetLength(1)) throw new GeneralException("Matrix sizes differ.");
                var cells = new TNumber[x.GetLength(0), x.GetLength(1)];
                for (int i = 0; i < cells.GetLength(0); i++)
                    for (int j = 0; j < cells.GetLength(1); j++) cells[i, j] = Add(x[i, j].obj, y[i, j].obj, sign);
                return new TMatrix(cells);
            }
            TDouble p = Number(a), q = Number(b);
            Match(p, q, sign > 0 ? "addition" : "subtraction");
            return Make(p.ToDouble() + sign * q.ToDouble(), p.Units);
        }
        internal static BaseEntry Multiply(BaseEntry a, BaseEntry b)
        {
            if (a is TMatrix x)
            {
                if (!(b is TMatrix y)) return Map(x, c => Multiply(c, b));
                if (x.GetLength(1) != y.GetLength(0)) throw new GeneralException("Matrix sizes do not fit for a product.");
                var cells = new TNumber[x.GetLength(0), y.GetLength(1)];
                for (int i = 0; i < cells.GetLength(0); i++)
                    for (int j = 0; j < cells.GetLength(1); j++)
                    {
                        BaseEntry sum = new TDouble(0.0);
                        for (int k = 0; k < x.GetLength(1); k++)
                        {
                            BaseEntry term = Multiply(x[i, k].obj, y[k, j].obj);
                            sum = k == 0 ? term : Add(sum, term, 1);
                        }
                        cells[i, j] = sum;
                    }
                return new TMatrix(cells);
            }
            if (b is TMatrix z) return Map(z, c => Multiply(a, c));
            TDouble p = Number(a), q = Number(b);
            return Make(p.ToDouble() * q.ToDouble(), MItem.Multiply(p.Units, q.Units, 1));
        }
        internal static BaseEntry Divide(BaseEntry a, BaseEntry b)
        {
            if (a is TMatrix x) return Map(x, c => Divide(c, b));
            TDouble p = Number(a), q = Number(b);
            return Make(p.ToDouble() / q.ToDouble(), MItem.Multiply(p.Units, q.Units, -1));
        }
        internal static BaseEntry Power(BaseEntry a, BaseEntry b)
        {
            TDouble p = Number(a);
            double e = Plain(b, "exponent").ToDouble();
            return Make(System.Math.Pow(p.ToDouble(), e), MItem.Power(p.Units, e));
        }
        internal static BaseEntry Negate(BaseEntry a) => a is TMatrix x ? Map(x, Negate) : Make(-Number(a).ToDouble(), a.Units);
    }
}
