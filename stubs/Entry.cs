// Stand-in for the host program's API (expression trees, postfix terms and the worksheet parser); the host itself is not available.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SMath.Math
{
    public enum TermType { Operand, Operator, Function, Bracket }

    /// <summary>A postfix token.</summary>
    public sealed class Term
    {
        internal Term(string text, TermType type, int argsCount) { Text = text; Type = type; ArgsCount = argsCount; }
        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }
        public override string ToString() => Text;
    }

    public sealed class Entry
    {
        static readonly Entry[] None = new Entry[0];
        public Entry(string text) : this(text, TermType.Operand) { }
        public Entry(string text, TermType type, params Entry[] items) { Text = text; Type = type; Items = items ?? None; }
        public string Text { get; }
        public TermType Type { get; }
        public Entry[] Items { get; }
        public int ArgsCount => Items.Length;

        public static Entry Create(Term[] terms)
        {
            var stack = new List<Entry>();
            foreach (Term t in terms)
            {
                int n = t.Type == TermType.Operand ? 0 : t.ArgsCount;
                if (stack.Count < n) throw new GeneralException("Malformed terms: '" + t.Text + "' lacks arguments.");
                var items = stack.GetRange(stack.Count - n, n).ToArray();
                stack.RemoveRange(stack.Count - n, n);
                stack.Add(new Entry(t.Text, t.Type, items));
            }
            if (stack.Count != 1) throw new GeneralException("Malformed terms: " + stack.Count + " expressions instead of one.");
            return stack[0];
        }

        internal Term[] ToTerms() { var list = new List<Term>(); AppendTerms(list); return list.ToArray(); }
        void AppendTerms(List<Term> list)
        {
            foreach (Entry item in Items) item.AppendTerms(list);
            list.Add(new Term(Text, Type, Items.Length));
        }

        public override string ToString() { var b = new StringBuilder(); Write(b); return b.ToString(); }
        static int Precedence(Entry e) =>
            e.Type != TermType.Operator ? 9 : e.ArgsCount == 1 ? 3 : e.Text == "^" ? 4 : e.Text == "≡" || e.Text == "=" ? 0 :
            e.Text == "+" || e.Text == "-" || e.Text == "−" ? 1 : 2;
        void Write(StringBuilder b)
        {
            if (Type == TermType.Operand) { b.Append(Text); return; }
            if (Type != TermType.Operator || Items.Length == 0 || Items.Length > 2)
            {
                b.Append(Type == TermType.Bracket ? "" : Text).Append('(');
                for (int i = 0; i < Items.Length; i++) { if (i > 0) b.Append(','); Items[i].Write(b); }
                b.Append(')');
                return;
            }
            int p = Precedence(this);
            if (Items.Length == 1) { b.Append(Text); Child(b, Items[0], Precedence(Items[0]) < p); return; }
            bool power = Text == "^";
            Child(b, Items[0], Precedence(Items[0]) < p || (power && Precedence(Items[0]) == p));
            b.Append(Text);
            Child(b, Items[1], Precedence(Items[1]) < p || (!power && Precedence(Items[1]) == p));
        }
        static void Child(StringBuilder b, Entry e, bool parenthesize)
        {
            if (parenthesize) b.Append('(');
            e.Write(b);
            if (parenthesize) b.Append(')');
        }
    }

    public static class TermsConverter
    {
        /// <summary>
        /// This stub's Parser reads only a small grammar; SMath's own converter also reads further
        /// operators, such as comparisons, that this one rejects.
        /// </summary>
        public static Term[] ToTerms(string text) => new Parser(text).Parse().ToTerms();
        public static string ToString(Term[] terms) => Entry.Create(terms).ToString();

        public static string EncodeText(string s)
        {
            var b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '"': b.Append("\\\""); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    default: b.Append(c); break;
                }
            return b.ToString();
        }

        public static string DecodeText(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) { c = s[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
                b.Append(c);
            }
            return b.ToString();
        }
    }

    /// <summary>Recursive descent: ≡ = lowest, then + −, then * /, then unary signs, then right-associative ^.</summary>
    sealed class Parser
    {
        const string Primes = "'′″‴";
        readonly string s;
        int p;
        internal Parser(string text) { s = text ?? ""; }

        internal Entry Parse()
        {
            Entry e = Binary(0);
            if (More()) throw Fail("unexpected '" + s[p] + "'");
            return e;
        }
        bool More() { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; return p < s.Length; }
        bool At(char c) => More() && s[p] == c;
        GeneralException Fail(string what) => new GeneralException("Syntax error at position " + (p + 1) + ": " + what + ".");
        static int Level(char c) =>
            c == '≡' || c == '=' ? 0 : c == '+' || c == '-' || c == '−' ? 1 : c == '*' || c == '/' || c == '·' || c == '×' || c == '÷' ? 2 : -1;

        Entry Binary(int level)
        {
            if (level > 2) return Unary();
            Entry left = Binary(level + 1);
            while (More() && Level(s[p]) == level)
            {
                string op = s[p++].ToString();
                left = new Entry(op, TermType.Operator, left, Binary(level + 1));
            }
            return left;
        }

        Entry Unary()
        {
            if (At('-') || At('−') || At('+')) return new Entry(s[p++].ToString(), TermType.Operator, Unary());
            if (At('√')) { p++; return new Entry("√", TermType.Function, Unary()); }
            Entry b = Primary();
            if (At('^')) { p++; return new Entry("^", TermType.Operator, b, Unary()); }
            return b;
        }

        static bool NameChar(char c) => char.IsLetterOrDigit(c) || char.IsNumber(c) || c == '_';

        Entry Primary()
        {
            if (!More()) throw Fail("unexpected end");
            int start = p;
            char c = s[p];
            if (c == '(')
            {
                p++;
                Entry inner = Binary(0);
                if (!At(')')) throw Fail("')' expected");
                p++;
                return new Entry("(", TermType.Bracket, inner);
            }
            if (c == '"')
            {
                for (p++; p < s.Length && s[p] != '"'; p += s[p] == '\\' ? 2 : 1) { }
                if (p >= s.Length) { p = start; throw Fail("unterminated text"); }
                return new Entry(s.Substring(start, ++p - start));
            }
            if (c == '∞') { p++; return new Entry("∞"); }
            if (char.IsDigit(c) || c == '.')
            {
                while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.')) p++;
                if (p < s.Length && (s[p] == 'e' || s[p] == 'E'))
                {
                    int q = p + 1;
                    if (q < s.Length && (s[q] == '+' || s[q] == '-')) q++;
                    if (q < s.Length && char.IsDigit(s[q])) for (p = q; p < s.Length && char.IsDigit(s[p]); p++) { }
                }
                string number = s.Substring(start, p - start);
                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) { p = start; throw Fail("bad number '" + number + "'"); }
                return new Entry(number);
            }
            if (c == '\'' || NameChar(c))
            {
                for (p++; p < s.Length && NameChar(s[p]); p++) { }
                if (c == '\'') { if (p == start + 1) throw Fail("unit name expected"); return new Entry(s.Substring(start, p - start)); }
                while (p < s.Length && Primes.IndexOf(s[p]) >= 0) p++;
                string name = s.Substring(start, p - start);
                if (!At('(')) return new Entry(name);
                p++;
                var args = new List<Entry>();
                if (At(')')) { p++; return new Entry(name, TermType.Function); }
                do args.Add(Binary(0)); while (At(',') && ++p > 0);
                if (!At(')')) throw Fail("')' or ',' expected");
                p++;
                return new Entry(name, TermType.Function, args.ToArray());
            }
            throw Fail("unexpected '" + c + "'");
        }
    }
}
