/*
 * Turns a block of worksheet equations and initial conditions into a solvable model. It finds the
 * unknowns, works out each unknown's unit, builds residual equations, and fills the initial values
 * and guesses. Construction runs everything in order: the blocks are read, the unknown names are
 * collected, units come from initial values and explicit declarations, and any unit still open is
 * solved from the equations' dimensional balance before the residuals are parsed a second time.
 * The name set, units, cached parameters and node counter are shared by all later Parse calls, so
 * Event and CompileHybridReset see the finished model. A unit is held as an SMath MItem, and null
 * means dimensionless.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdvancedDae.Core;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin
{
    /// <summary>
    /// All work happens in the constructor. Event and CompileHybridReset are meant to be called
    /// afterwards, once Model exists.
    /// </summary>
    internal sealed class WorksheetModel
    {
        /// <summary>
        /// A dimension is Known multiplied by each pending unknown's unit raised to the matching
        /// exponent in Coefficients.
        /// </summary>
        sealed class Dimension
        {
            internal readonly MItem Known;
            /// <summary>
            /// Null means no pending unknown is involved. Otherwise there is one exponent per entry
            /// of pendingDimensions, in column order.
            /// </summary>
            internal readonly double[] Coefficients;
            internal Dimension(MItem known, double[] coefficients = null)
            { Known = known; Coefficients = coefficients; }
        }

        /// <summary>
        /// A linear constraint on unit exponents: the product of the pending units raised to
        /// Coefficients must equal Value.
        /// </summary>
        sealed class DimensionEquation
        {
            internal readonly double[] Coefficients;
            internal MItem Value;
            internal readonly string Context;

            /// <summary>
            /// A residual dimension K·Πu^c that must be dimensionless gives Πu^c = K⁻¹. The array
            /// is taken without copying, and CompleteDimensions rewrites it in place.
            /// </summary>
            internal DimensionEquation(Dimension dimension, string context)
            {
                Coefficients = dimension.Coefficients;
                Value = Power(dimension.Known, -1);
                Context = context;
            }
        }

        sealed class Formula
        {
            internal readonly Expr Expression;
            internal readonly Dimension Dim;
            /// <summary>
            /// True for a unitless literal zero with no pending terms. Such a zero takes on
            /// whatever dimension it is matched against, so x(t) = 0 type-checks for any unit of x.
            /// </summary>
            internal bool PolymorphicZero
            {
                get
                {
                    double value;
                    return Dim.Known == null && Dim.Coefficients == null &&
                        Expression.TryGetConstant(out value) && value == 0.0;
                }
            }

            internal Formula(Expr expression, MItem unit) : this(expression, new Dimension(unit)) { }
            internal Formula(Expr expression, Dimension dimension)
            {
                Expression = expression; Dim = dimension;
            }
        }

        /// <summary>
        /// Maps each unknown whose unit is still open to its coefficient column. It is non-null
        /// only between InferDimensions and CompleteDimensions, and while it is set StateDimension
        /// returns symbolic dimensions.
        /// </summary>
        Dictionary<string, int> pendingDimensions;
        /// <summary>
        /// Constraints gathered by Match during the dimension pass, solved by CompleteDimensions.
        /// </summary>
        readonly List<DimensionEquation> dimensionEquations = new List<DimensionEquation>();
        readonly Store store;
        /// <summary>
        /// The set mirrors names for fast lookup. Names keeps discovery order, which Model.Build
        /// receives.
        /// </summary>
        readonly HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> names = new List<string>();
        /// <summary>
        /// Unit of each unknown's order-0 value, either declared, taken from an initial value, or
        /// solved.
        /// </summary>
        readonly Dictionary<string, MItem> units = new Dictionary<string, MItem>(StringComparer.Ordinal);
        /// <summary>
        /// Worksheet constants are evaluated once and cached by name, so repeated uses inside both
        /// parse passes do not recompute them.
        /// </summary>
        readonly Dictionary<string, BaseEntry> parameters = new Dictionary<string, BaseEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of the form name/arity for worksheet functions being expanded right now. A key that
        /// is already present means the function is recursive.
        /// </summary>
        readonly HashSet<string> expanding = new HashSet<string>(StringComparer.Ordinal);
        readonly string clock;
        readonly MItem timeUnit;
        /// <summary>
        /// Node budget shared by every Parse call. It is reset after the dimension pass so the
        /// residual pass gets its own 32000 nodes.
        /// </summary>
        int parseNodes;

        /// <summary>
        /// Fewer than five arguments means equations and initial conditions share args[0].
        /// Otherwise args[0] and args[1] hold them separately. A units block is read from args[7]
        /// only when at least eight arguments are given.
        /// </summary>
        internal WorksheetModel(Store store, Entry[] args, Entry timeVariable, double start, MItem timeUnit, bool lowerIndex = true)
        {
            this.store = store;
            Start = start;
            this.timeUnit = timeUnit;

            // The time name must be a plain identifier. A number, string or unit literal is
            // rejected.
            Entry clockEntry = Unwrap(timeVariable);
            if (!Bare(clockEntry) || IsLiteral(clockEntry.Text))
                throw new ArgumentException("Укажите имя времени, например t. В короткой записи DAESolve(блок, конец) время уже называется t.");
            clock = clockEntry.Text;

            Entry[] initialBlock, equations;
            if (args.Length < 5) SplitCombined(args[0], out equations, out initialBlock);
            else
            {
                equations = Block(args[0], "уравнения", false);
                initialBlock = Block(args[1], "начальные условия", true);
            }
            Entry[] unitBlock = args.Length >= 8 ? Block(args[7], "единицы", true) : new Entry[0];
            // Names on the left of initial conditions are added first, so they take the earliest
            // positions in names.
            foreach (Entry item in initialBlock)
            {
                Entry[] pair = Pair(item, true);
                string state; int order;
                if (!TryReference(pair[0], false, out state, out order))
                    throw new ArgumentException("В начальном условии укажите x(t₀) или x'(t₀): " + item);
                Add(state);
            }
            // Each declaration has the form x(t) ≡ unit. Its order must be 0 and each name may be
            // declared only once.
            foreach (Entry item in unitBlock)
            {
                Entry[] pair = Pair(item, false);
                string state; int order;
                if (!TryReference(pair[0], true, out state, out order) || order != 0)
                    throw new ArgumentException("В объявлении единицы укажите x(t) ≡ единица: " + item);
                if (units.ContainsKey(state)) throw new ArgumentException("Повторное объявление единицы для " + state + ".");
                BaseEntry scale = ReadNumber(pair[1], store, "единица " + state);
                // Zero and negative scales are rejected. The value must still be read, though, so
                // that only its unit is kept.
                if (!(scale.ToDouble() > 0.0))
                    throw new ArgumentException("Единица для " + state + " должна иметь положительный масштаб.");
                units.Add(state, UnitOf(scale));
                Add(state);
            }

            // The derivative-only pass runs first, so every name with a derivative gets its place
            // in names before the purely algebraic unknowns.
            foreach (Entry item in equations) Discover(item, true, 0);
            foreach (Entry item in equations) Discover(item, false, 0);
            InferDimensions(initialBlock);

            // When some unit is still open, every equation is parsed once only to collect
            // dimension constraints. Errors are prefixed with the 1-based equation number.
            if (pendingDimensions != null)
            {
                for (int i = 0; i < equations.Length; i++)
                    try { Match(Parse(Pair(equations[i], false)[0], null, 0),
                            Parse(Pair(equations[i], false)[1], null, 0),
                            "размерности сторон уравнения " + (i + 1)); }
                    catch (ArgumentException ex) { throw new ArgumentException("Уравнение " + (i + 1) + ": " + ex.Message, ex); }
                CompleteDimensions();
                parseNodes = 0;
            }
            // Second pass: the unit of every state is now fixed, so parsing yields both the
            // residual expression and the unit of each equation, which becomes EquationUnits[i].
            Core.Equation[] residuals = new Core.Equation[equations.Length];
            EquationUnits = new MItem[equations.Length];
            for (int i = 0; i < residuals.Length; i++)
                try
                {
                    Entry[] pair = Pair(equations[i], false);
                    Formula left = Parse(pair[0], null, 0), right = Parse(pair[1], null, 0);
                    EquationUnits[i] = Match(left, right,
                        "левая и правая части имеют разные размерности").Known;
                    residuals[i] = new Core.Equation(left.Expression, right.Expression);
                }
                catch (ArgumentException ex) { throw new ArgumentException("Уравнение " + (i + 1) + ": " + ex.Message, ex); }
            Model = Core.Model.Build(residuals, names, lowerIndex);
            BuildUnitTables();
            Initial = new InitialConditions(Model.Size);
            foreach (Entry item in initialBlock)
            {
                Entry[] pair = Pair(item, true);
                Entry reference = Unwrap(pair[0]);
                string state; int order;
                TryReference(reference, false, out state, out order);
                BaseEntry when = ReadNumber(reference.Items[0], store, "время начального условия " + state);
                // The time inside x(…) must carry the axis unit. A bare unitless 0 is accepted for
                // any unit.
                RequireSame(UnitOf(when), timeUnit, when.ToDouble() == 0.0 && !when.HasUnits, "время начального условия " + state);
                // The relative tolerance allows a few units of rounding. With start = 10, a time
                // of 10.000000000000002 passes, but 10.001 fails.
                if (Math.Abs(when.ToDouble() - start) > 1.8e-15 * Math.Max(Math.Abs(start), Math.Abs(when.ToDouble())))
                    throw new ArgumentException("Начальное условие " + Label(state, order) + " должно быть задано в начале интервала (" +
                        clock + " = " + start.ToString("G17", CultureInfo.InvariantCulture) +
                        "). Проверьте время в скобках слева от знака равенства.");
                int index = Model.StateIndex(state, order);
                // The highest derivative of a name has no state slot of its own. Its value goes
                // into Derivatives or DerivativeGuesses at the slot of order−1. For example, x''
                // of a second-order x is stored at x' 's index.
                bool storedAsLowerSlot = index < 0 && order > 0 && order == Model.Order(state);
                if (storedAsLowerSlot) index = Model.StateIndex(state, order - 1);
                if (index < 0) throw new ArgumentException("В модели нет переменной или производной: " + Label(state, order) + ".");
                BaseEntry v = ReadNumber(pair[1], store, "начальное значение " + Label(state, order));
                RequireSame(UnitOf(v), StateUnit(state, order), v.ToDouble() == 0.0 && !v.HasUnits,
                    "начальное значение " + Label(state, order));
                // A DAEGuess item fills the guess arrays, and an equality fills the fixed values.
                bool guess = Unwrap(item).Text == "DAEGuess";
                double?[] field = storedAsLowerSlot
                    ? (guess ? Initial.DerivativeGuesses : Initial.Derivatives)
                    : (guess ? Initial.Guesses : Initial.Values);
                // Each slot may be set only once, whether as a value or as a guess.
                if (field[index].HasValue)
                    throw new ArgumentException("Повторное начальное условие или приближение: " + Label(state, order) + ".");
                field[index] = v.ToDouble();
            }
            // One output row per name for each order from 0 up to and including the name's model
            // order. The highest derivative is listed even though it has no state slot.
            Outputs = new List<Tuple<string, int, MItem>>();
            foreach (string name in names)
                for (int order = 0; order <= Model.Order(name); order++)
                    Outputs.Add(Tuple.Create(name, order, StateUnit(name, order)));
            if (Outputs.Count > 128) throw new ArgumentException("В выводе допускается не более 128 рядов переменных и производных.");
        }

        /// <summary>
        /// Splits one mixed block into equations and initial conditions. Every row is first checked
        /// to be an equality or a DAEGuess, and errors report the 1-based row.
        /// </summary>
        void SplitCombined(Entry block, out Entry[] equations, out Entry[] initial)
        {
            Entry[] items = Block(block, "уравнения и начальные условия", false);
            var equationList = new List<Entry>();
            var initialList = new List<Entry>();
            for (int i = 0; i < items.Length; i++)
                try { Pair(items[i], true); }
                catch (ArgumentException ex) { throw new ArgumentException("Строка " + (i + 1) + ": " + ex.Message, ex); }
            // Derivative names must be known before classification, because a known name on a
            // left-hand reference marks the row as an initial condition.
            foreach (Entry item in items) Discover(item, true, 0);
            foreach (Entry item in items)
            {
                Entry left = Unwrap(Pair(item, true)[0]);
                string state; int order;
                // A row is an initial condition when it is a DAEGuess, or when its left side is a
                // single reference x(a) whose argument does not mention time and that is a
                // derivative, a known unknown, or a name with no worksheet definition. Example:
                // x(0)=1 is initial, but y(t)=2·t is an equation because its argument mentions t.
                if (Unwrap(item).Text == "DAEGuess" ||
                    (TryReference(left, false, out state, out order) &&
                     !RefersToTime(left.Items[0], 0) &&
                     (order > 0 || known.Contains(state) || !TryDefinition(left, out _))))
                    initialList.Add(item);
                else equationList.Add(item);
            }
            if (equationList.Count == 0)
                throw new ArgumentException("В скобке есть начальные условия, но нет уравнений. Добавьте уравнение, например x'(t) + x(t) = t.");
            equations = equationList.ToArray();
            initial = initialList.ToArray();
        }

        /// <summary>
        /// True if the clock name appears anywhere inside the expression. Recursion depth is capped
        /// at 128.
        /// </summary>
        bool RefersToTime(Entry raw, int depth)
        {
            if (depth > 128) throw new ArgumentException("Выражение слишком глубоко вложено.");
            Entry e = Unwrap(raw);
            return IsClock(e) || (e.Items != null && e.Items.Any(child => RefersToTime(child, depth + 1)));
        }

        /// <summary>
        /// The expression is parsed against the finished model, so its dimension is checked and
        /// then dropped.
        /// </summary>
        internal Expr Event(Entry e) { return Parse(e, null, 0).Expression; }

        /// <summary>
        /// Compiles the right side of x(t) = expr as a reset for a differential state, and returns
        /// the state slot through slot. Messages are in Russian only when the session language is
        /// RUS.
        /// </summary>
        internal Func<double, double[], double[], double> CompileHybridReset(Entry raw, out int slot)
        {
            Entry[] pair = Pair(raw, false);
            bool russian = string.Equals(store.SessionProfile?.CurrentLanguage?.Abbr, "RUS", StringComparison.OrdinalIgnoreCase);
            string state; int order;
            // Slot is assigned inside the condition. The final check rejects algebraic states, so
            // only differential slots can be reset.
            if (!TryReference(pair[0], true, out state, out order) ||
                (slot = Model.StateIndex(state, order)) < 0 || !Model.Differential[slot])
                throw new ArgumentException(russian
                    ? "Слева в сбросе укажите дифференциальное состояние, например x(t)."
                    : "Use a differential state such as x(t) on the left of a reset.");
            Formula value = Parse(pair[1], null, 0);
            Formula target = new Formula(Expr.Var(state, order), StateDimension(state, order));
            // The new value must have the target state's unit. A unitless zero is accepted for any
            // unit.
            RequireSame(value.Dim.Known, target.Dim.Known, value.PolymorphicZero,
                russian ? "размерность сброса " + Label(state, order) : "reset dimensions for " + Label(state, order),
                russian ? "Ошибка размерности: " : "Dimensional mismatch: ");
            return Model.Compile(value.Expression);
        }

        internal MItem AxisUnit { get { return timeUnit; } }
        internal MItem SecondsUnit
        {
            // Evaluates the seconds unit literal through the worksheet store, so the result is in
            // that store's unit system.
            get { return UnitOf(ReadNumber(new Entry("'s"), store, "секунда")); }
        }
        internal static string Label(string name, int order) { return name + new string('\'', order); }

        /// <summary>
        /// Rejects the time name, the names time and diff, and every operator name. Duplicate names
        /// are silently kept once, and at most 64 unknowns are allowed.
        /// </summary>
        void Add(string name)
        {
            if (name == clock || name == "time" || UnaryOps.Contains(name) || BinaryOps.Contains(name) || name == "diff")
                throw new ArgumentException("Имя " + name + " зарезервировано; выберите другое имя переменной.");
            if (known.Add(name)) names.Add(name);
            if (names.Count > 64) throw new ArgumentException("Допускается не более 64 неизвестных.");
        }
        /// <summary>
        /// Collects unknown names from an expression. With onlyDerivatives, only derivative
        /// references are added. Otherwise an order-0 reference x(t) is added unless the name is
        /// already known or is a worksheet function. The arguments of a reference are not searched.
        /// </summary>
        void Discover(Entry raw, bool onlyDerivatives, int depth)
        {
            Entry e = Unwrap(raw);
            if (depth > 128) throw new ArgumentException("Выражение слишком глубоко вложено.");
            string name; int order;
            if (TryDiff(e, out name, out order) || TryReference(e, true, out name, out order))
            {
                Definition d;
                if (order > 0 || (!onlyDerivatives && !known.Contains(name) && !TryDefinition(e, out d))) Add(name);
            }
            else if (e.Items != null) foreach (Entry child in e.Items) Discover(child, onlyDerivatives, depth + 1);
        }

        /// <summary>
        /// True only for a live, non-terminator worksheet definition that has a result expression.
        /// </summary>
        bool TryDefinition(Entry e, out Definition d)
        {
            return store.Contains(e, out d) && d != null && !d.IsDeleted && !d.IsTerminator && d.Result != null;
        }

        /// <summary>
        /// Recognises diff(x(t),t) and diff(x(t),t,n). Any other use of diff throws instead of
        /// returning false.
        /// </summary>
        bool TryDiff(Entry e, out string name, out int order)
        {
            name = null; order = -1;
            if (e.Type != TermType.Function || e.Text != "diff") return false;
            int innerOrder;
            if ((e.ArgsCount != 2 && e.ArgsCount != 3) || !IsClock(Unwrap(e.Items[1])) || !TryReference(e.Items[0], true, out name, out innerOrder))
                throw new ArgumentException("Поддерживается diff(x(t),t) или diff(x(t),t,n), где x — неизвестная.");
            // Orders add together. For example, diff(x'(t),t,2) gives 1 + 2 = 3, and n must be an
            // integer from 1 to 16.
            order = innerOrder + (e.ArgsCount == 2 ? 1 : ReadInt(e.Items[2], store, "порядок производной", 1, 16));
            return true;
        }
        /// <summary>
        /// Matches a one-argument call such as x(t) or x'(t0). With mustUseClock, the argument must
        /// be the time name itself.
        /// </summary>
        bool TryReference(Entry raw, bool mustUseClock, out string name, out int order)
        {
            Entry e = Unwrap(raw);
            name = null; order = -1;
            if (e.Type != TermType.Function || e.ArgsCount != 1 || (mustUseClock && !IsClock(Unwrap(e.Items[0])))) return false;
            // Unicode primes are turned into apostrophes, and the order is the number of trailing
            // apostrophes. For example, x″ becomes x'' with name x and order 2.
            string spelling = e.Text.Replace('′', '\'').Replace("″", "''").Replace("‴", "'''");
            name = spelling.TrimEnd('\'');
            order = spelling.Length - name.Length;
            // At order 0, unary operator names, log and names starting with DAE are function
            // calls, not unknowns.
            if (name.Length == 0 || (order == 0 && (UnaryOps.Contains(name) || name == "log" || name.StartsWith("DAE", StringComparison.Ordinal)))) return false;
            return true;
        }
        bool IsClock(Entry e) { return Bare(e) && e.Text == clock; }
        static bool Bare(Entry e) { return e.Type == TermType.Operand && e.ArgsCount == 0; }
        /// <summary>
        /// Numbers, strings and apostrophe-prefixed unit literals such as the seconds entry used by
        /// SecondsUnit.
        /// </summary>
        static bool IsLiteral(string s)
        {
            double unused;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out unused)
                || s.StartsWith("\"", StringComparison.Ordinal) || s.StartsWith("'", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the Core expression and its dimension in one walk. A non-null bound holds the
        /// parameters of a worksheet function body being expanded.
        /// </summary>
        Formula Parse(Entry raw, Dictionary<string, Formula> bound, int depth)
        {
            // The node count is cumulative across calls, not per expression.
            if (++parseNodes > 32000 || depth > 128) throw new ArgumentException("Превышен предел сложности формул.");
            if (store.Cancel || store.ActionAborted) throw new InterruptCalculationException();
            Entry e = Unwrap(raw);
            if (Bare(e))
            {
                // A function parameter shadows every other meaning of the name.
                Formula local; if (bound != null && bound.TryGetValue(e.Text, out local)) return local;
                if (IsClock(e)) return new Formula(Expr.Time(), timeUnit);
                // Only outside function bodies does a bare unknown name mean its value. Inside a
                // body, the name falls through to a worksheet lookup.
                if (bound == null && known.Contains(e.Text) && !e.Text.StartsWith("'", StringComparison.Ordinal))
                    return new Formula(Expr.Var(e.Text, 0), StateDimension(e.Text, 0));
                // Any other bare name is a worksheet constant and must evaluate to a finite real
                // number.
                BaseEntry constant; if (!parameters.TryGetValue(e.Text, out constant)) { constant = ReadNumber(e, store, "параметр " + e.Text); parameters.Add(e.Text, constant); }
                return new Formula(Expr.Number(constant.ToDouble()), UnitOf(constant));
            }
            string reference; int order;
            // A diff(...) form always resolves, but x(t) resolves to an unknown only outside
            // function bodies and only for known names.
            if (TryDiff(e, out reference, out order) || (bound == null && TryReference(e, true, out reference, out order) && known.Contains(reference)))
                return new Formula(Expr.Var(reference, order), StateDimension(reference, order));
            // Worksheet glyphs for minus, multiply and divide are mapped to ASCII operators.
            string op = e.Text.Replace('−', '-').Replace('·', '*').Replace('×', '*').Replace('÷', '/');
            if (op == "√") op = "sqrt";
            // With a single argument, log means log10. With two, it stays the binary log.
            if (op == "log" && e.ArgsCount == 1) op = "log10";
            if (op == "&" || op == "|") throw new ArgumentException("Условия и разрывы внутри невязки не поддерживаются.");
            if (e.ArgsCount == 1 && (UnaryOps.Contains(op) || op == "-" || op == "+" || op == "log10"))
            {
                Formula arg = Parse(e.Items[0], bound, depth + 1);
                Dimension result = new Dimension(null);
                switch (op)
                {
                    case "sqrt": result = Raise(arg.Dim, 0.5); break;
                    case "-": case "+": case "abs": result = arg.Dim; break;
                    // The result of sign is dimensionless whatever its argument.
                    case "sign": break;
                    default: Match(arg.Dim, new Dimension(null), "аргумент функции " + op); break;
                }
                return new Formula(Expr.Unary(op, arg.Expression), result);
            }
            if (e.ArgsCount == 2 && BinaryOps.Contains(op))
            {
                Formula left = Parse(e.Items[0], bound, depth + 1), right = Parse(e.Items[1], bound, depth + 1);
                Dimension result = new Dimension(null);
                switch (op)
                {
                    case "+": case "-": case "min": case "max":
                        result = Match(left, right, "несогласованные размерности в операции " + op);
                        break;
                    // Multiplying adds exponents, for example m·(1/s) gives m/s.
                    case "*": result = Combine(left.Dim, right.Dim, false); break;
                    case "/": result = Combine(left.Dim, right.Dim, true); break;
                    case "^":
                        Match(right.Dim, new Dimension(null), "показатель степени");
                        double power;
                        // A constant exponent scales every exponent, so (m²)^0.5 gives m. A
                        // variable exponent needs a dimensionless base.
                        if (right.Expression.TryGetConstant(out power)) result = Raise(left.Dim, power);
                        else
                        {
                            Match(left.Dim, new Dimension(null),
                                "основание степени с переменным показателем");
                        }
                        break;
                    // Both arguments must agree, and the angle it returns stays dimensionless.
                    case "atan2": Match(left, right, "несогласованные размерности в atan2"); break;
                    case "log":
                        Match(left.Dim, new Dimension(null), "аргумент log");
                        Match(right.Dim, new Dimension(null), "основание log");
                        break;
                }
                return new Formula(Expr.Binary(op, left.Expression, right.Expression), result);
            }
            // User function defined earlier on the worksheet; disambiguate overloads by arity.
            Definition d;
            if (e.Type == TermType.Function && TryDefinition(e, out d) && !d.IsProgram &&
                d.Variables != null && d.Variables.Length == e.ArgsCount)
            {
                // Arguments are parsed in the caller's scope before the body is expanded with them
                // bound.
                var local = new Dictionary<string, Formula>(StringComparer.Ordinal);
                for (int i = 0; i < e.ArgsCount; i++)
                {
                    local.Add(d.Variables[i].Text, Parse(e.Items[i], bound, depth + 1)); // arguments use surrounding scope.
                }
                // The key includes the arity, so overloads with different argument counts can be
                // nested.
                string key = e.Text + "/" + e.ArgsCount;
                if (!expanding.Add(key)) throw new ArgumentException("Рекурсивная функция листа не поддерживается: " + e.Text + ".");
                try { return Parse(d.Result, local, depth + 1); }
                finally { expanding.Remove(key); }
            }
            throw new ArgumentException("Неподдерживаемое выражение «" + e.Text + "»; проверьте имя функции, аргумент t и определения выше на листе.");
        }

        /// <summary>
        /// The unit of the order-th derivative. For example, x in m with time in s and order 2
        /// gives m/s². A null time unit leaves the state's own unit.
        /// </summary>
        MItem StateUnit(string name, int order)
        {
            MItem unit; units.TryGetValue(name, out unit);
            if (order == 0 || timeUnit == null) return unit;
            return UnitOf((Scalar(1.0, unit) / Scalar(1.0, Power(timeUnit, order))).obj);
        }

        internal Core.Model Model { get; private set; }
        internal double Start { get; private set; }
        internal AdvancedDae.Core.InitialConditions Initial { get; private set; }
        internal MItem[] EquationUnits { get; private set; }
        internal MItem[] StateUnits { get; private set; }
        internal MItem[] ResidualUnits { get; private set; }
        internal MItem[] InitialConstraintUnits { get; private set; }
        internal List<Tuple<string, int, MItem>> Outputs { get; private set; }

        /// <summary>
        /// Known parts are multiplied or divided as SMath units. A missing coefficient array counts
        /// as all zeros, and when both arrays are present they have the same length.
        /// </summary>
        static Dimension Combine(Dimension a, Dimension b, bool divide)
        {
            MItem known = UnitOf((divide ? Scalar(1.0, a.Known) / Scalar(1.0, b.Known) :
                Scalar(1.0, a.Known) * Scalar(1.0, b.Known)).obj);
            if (a.Coefficients == null && b.Coefficients == null) return new Dimension(known);
            int length = (a.Coefficients ?? b.Coefficients).Length;
            double[] coefficients = new double[length];
            for (int i = 0; i < length; i++)
                coefficients[i] = (a.Coefficients == null ? 0.0 : a.Coefficients[i]) +
                    (divide ? -1.0 : 1.0) * (b.Coefficients == null ? 0.0 : b.Coefficients[i]);
            return new Dimension(known, coefficients);
        }
        /// <summary>
        /// Raises both the known unit and every pending exponent to power.
        /// </summary>
        static Dimension Raise(Dimension value, double power)
        {
            return new Dimension(Power(value.Known, power),
                value.Coefficients == null ? null : value.Coefficients.Select(x => x * power).ToArray());
        }
        /// <summary>
        /// A pending unknown at column k gives exponent 1 at k, and its known part is 1/time^order.
        /// For example, y' of pending y gives y·s⁻¹.
        /// </summary>
        Dimension StateDimension(string name, int order)
        {
            int index;
            if (pendingDimensions == null || !pendingDimensions.TryGetValue(name, out index))
                return new Dimension(StateUnit(name, order));
            double[] coefficients = new double[pendingDimensions.Count];
            coefficients[index] = 1.0;
            return new Dimension(Power(timeUnit, -order), coefficients);
        }
        /// <summary>
        /// A polymorphic zero on either side takes the other side's dimension, and that dimension
        /// is returned.
        /// </summary>
        Dimension Match(Formula a, Formula b, string detail)
        {
            if (a.PolymorphicZero) return b.Dim;
            if (!b.PolymorphicZero) Match(a.Dim, b.Dim, detail);
            return a.Dim;
        }
        /// <summary>
        /// Purely known dimensions are compared at once. Otherwise actual/expected must be
        /// dimensionless, which becomes a new DimensionEquation unless all exponents cancel.
        /// </summary>
        void Match(Dimension actual, Dimension expected, string detail)
        {
            if (actual.Coefficients == null && expected.Coefficients == null)
            {
                RequireSame(actual.Known, expected.Known, false, detail);
                return;
            }
            // Example: x' in m/s matched against k·y with k in 1/s and y pending gives residual m
            // with coefficients [-1]. CompleteDimensions then solves this as y = m.
            Dimension residual = Combine(actual, expected, true);
            if (residual.Coefficients.All(c => Math.Abs(c) < 1e-12))
                RequireSame(residual.Known, null, false, detail);
            else dimensionEquations.Add(new DimensionEquation(residual, detail));
        }

        /// <summary>
        /// Derives each state's unit as value unit × time^order. For example, x'(0) = 2 m/s with
        /// time in s gives m, and this must agree with any declared unit.
        /// </summary>
        void InferDimensions(Entry[] initial)
        {
            // Only explicit initial values can determine a scalar state's dimension.
            foreach (Entry item in initial)
            {
                Entry[] pair = Pair(item, true);
                string name; int order;
                TryReference(pair[0], false, out name, out order);
                MItem u = UnitOf(ReadNumber(pair[1], store, "начальное значение " + Label(name, order)));
                // A unitless initial value says nothing about the state's unit here.
                if (u == null) continue;
                MItem stateUnit = UnitOf((Scalar(1.0, u) * Scalar(1.0, Power(timeUnit, order))).obj);
                MItem existing;
                if (units.TryGetValue(name, out existing))
                    RequireSame(stateUnit, existing, false, "начальное значение " + Label(name, order));
                else units.Add(name, stateUnit);
            }
            // Columns are numbered in names order among the names still without a unit. An empty
            // map becomes null, so the dimension pass is skipped.
            pendingDimensions = names.Where(x => !units.ContainsKey(x))
                .Select((name, i) => new { name, i }).ToDictionary(x => x.name, x => x.i, StringComparer.Ordinal);
            if (pendingDimensions.Count == 0) pendingDimensions = null;
        }

        /// <summary>
        /// Gauss–Jordan elimination on the exponent rows, with partial pivoting. The same
        /// operations are applied multiplicatively to each row's unit value.
        /// </summary>
        void CompleteDimensions()
        {
            if (pendingDimensions == null) return;
            List<DimensionEquation> rows = dimensionEquations;
            int pivotRows = 0;
            foreach (KeyValuePair<string, int> pivot in pendingDimensions.OrderBy(kv => kv.Value))
            {
                int column = pivot.Value, best = -1;
                // Picks the remaining row with the largest coefficient in this column. A column
                // with no usable row is left unsolved.
                for (int i = pivotRows; i < rows.Count; i++)
                    if (Math.Abs(rows[i].Coefficients[column]) > 1e-11 &&
                        (best < 0 || Math.Abs(rows[i].Coefficients[column]) > Math.Abs(rows[best].Coefficients[column])))
                        best = i;
                if (best < 0) continue;
                DimensionEquation selected = rows[best]; rows[best] = rows[pivotRows]; rows[pivotRows] = selected;
                double exponent = selected.Coefficients[column];
                for (int i = 0; i < selected.Coefficients.Length; i++) selected.Coefficients[i] /= exponent;
                // The row is normalised so the pivot exponent is 1. For example, y⁻¹ = m⁻¹ becomes
                // y = m.
                selected.Value = Power(selected.Value, 1.0 / exponent);
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i == pivotRows) continue;
                    DimensionEquation row = rows[i];
                    double factor = row.Coefficients[column];
                    if (Math.Abs(factor) <= 1e-11) continue;
                    for (int j = 0; j < row.Coefficients.Length; j++)
                        row.Coefficients[j] -= factor * selected.Coefficients[j];
                    // Subtracting factor × pivot row from the exponents matches dividing the value
                    // by the pivot value^factor.
                    row.Value = UnitOf((Scalar(1.0, row.Value) / Scalar(1.0, Power(selected.Value, factor))).obj);
                }
                pivotRows++;
            }
            foreach (DimensionEquation row in rows)
            {
                // A row with every exponent at zero must have a dimensionless value, or the
                // equations conflict. Otherwise its first remaining column receives the row's
                // value.
                int first = Array.FindIndex(row.Coefficients, c => Math.Abs(c) > 1e-10);
                if (first < 0) RequireSame(row.Value, null, false, row.Context);
                else
                {
                    string name = pendingDimensions.Single(kv => kv.Value == first).Key;
                    units[name] = row.Value;
                }
            }
            pendingDimensions = null; dimensionEquations.Clear();
        }

        /// <summary>
        /// Needs Model and EquationUnits. Fills the state units, the residual units and the units
        /// of the differentiated constraint.
        /// </summary>
        void BuildUnitTables()
        {
            StateUnits = new MItem[Model.Size];
            foreach (string name in names)
                for (int order = 0; order < Math.Max(1, Model.Order(name)); order++)
                    StateUnits[Model.StateIndex(name, order)] = StateUnit(name, order);
            ResidualUnits = new MItem[Model.Size];
            Array.Copy(EquationUnits, ResidualUnits, EquationUnits.Length);
            // LoweredConstraintEquation is 1-based, so 0 gives −1 and no constraint handling.
            int constraint = Model.LoweredConstraintEquation - 1;
            InitialConstraintUnits = new MItem[Model.ConstraintDifferentiationCount];
            if (constraint >= 0)
            {
                for (int k = 0; k < InitialConstraintUnits.Length; k++)
                    InitialConstraintUnits[k] = QuotientUnit(EquationUnits[constraint], Power(timeUnit, k));
                // The k-th derivative of the constraint has unit / time^k, and the residual that
                // replaces it is differentiated ConstraintDifferentiationCount times.
                ResidualUnits[constraint] = QuotientUnit(EquationUnits[constraint],
                    Power(timeUnit, InitialConstraintUnits.Length));
            }
            // Rows after the equations take, in names order, the unit of each derivative order
            // from 1 up to one below the name's order.
            int row = EquationUnits.Length;
            foreach (string name in names)
                for (int order = 1; order < Model.Order(name); order++)
                    ResidualUnits[row++] = StateUnit(name, order);
        }

        internal static MItem QuotientUnit(MItem a, MItem b)
        {
            return UnitOf((Scalar(1.0, a) / Scalar(1.0, b)).obj);
        }
        internal static MItem ProductUnit(MItem a, MItem b)
        {
            return UnitOf((Scalar(1.0, a) * Scalar(1.0, b)).obj);
        }

        /// <summary>
        /// Recovers the unit of an expression that evaluated to a unitless zero, such as 0·'m. It
        /// follows worksheet definitions and arithmetic, and gives up after 16 levels by returning
        /// null.
        /// </summary>
        static MItem ZeroUnit(Entry raw, Store context, int depth)
        {
            Entry e = Unwrap(raw);
            if (e == null || depth >= 16) return null;
            Definition definition;
            if (e.Type == TermType.Operand && e.ArgsCount == 0 && !IsLiteral(e.Text) &&
                context.Contains(e, out definition) && definition != null && !definition.IsDeleted &&
                !definition.IsTerminator && !definition.IsProgram && definition.Result != null)
                return ZeroUnit(definition.Result, context, depth + 1);
            if (e.Type != TermType.Operator) return null;
            string op = e.Text.Replace('−', '-').Replace('·', '*').Replace('×', '*').Replace('÷', '/');
            if (e.ArgsCount == 1 && (op == "+" || op == "-")) return ZeroUnit(e.Items[0], context, depth + 1);
            if (e.ArgsCount != 2 || (op != "*" && op != "/" && op != "^" && op != "+" && op != "-")) return null;
            // An operand with a unit gives that unit. A unitless zero operand is searched again,
            // so in 0·'m the left gives null and the product gives m.
            Func<Entry, MItem> factor = term =>
            {
                BaseEntry value = Eval(term, context).obj;
                MItem unit = UnitOf(value);
                if (unit == null && value.IzZero) unit = ZeroUnit(term, context, depth + 1);
                return unit;
            };
            MItem left = factor(e.Items[0]);
            // For a power, the exponent is evaluated as a number and the base's unit is raised to
            // it.
            if (op == "^") return Power(left, Eval(e.Items[1], context).obj.ToDouble());
            MItem right = factor(e.Items[1]);
            // For a sum or difference, the first known unit wins.
            if (op == "+" || op == "-") return left ?? right;
            return op == "*" ? ProductUnit(left, right) : QuotientUnit(left, right);
        }

        /// <summary>
        /// Strips any number of single-item brackets.
        /// </summary>
        internal static Entry Unwrap(Entry e)
        {
            for (; e != null && e.Type == TermType.Bracket && e.ArgsCount == 1; e = e.Items[0]) { }
            return e;
        }
        /// <summary>
        /// A bare 0 means an empty block where allowed. A sys or mat column keeps its row count and
        /// column count as its last two items. For example, sys(a,b,2,1) gives a and b. Any other
        /// expression is a one-item block.
        /// </summary>
        internal static Entry[] Block(Entry raw, string purpose, bool allowZero)
        {
            Entry e = Unwrap(raw);
            if (allowZero && Bare(e) && e.Text == "0") return new Entry[0];
            if (e.Type == TermType.Function && (e.Text == "sys" || e.Text == "mat") && e.ArgsCount >= 3)
            {
                Entry[] items = e.Items;
                int rows, columns;
                if (!int.TryParse(items[items.Length - 2].Text, out rows) ||
                    !int.TryParse(items[items.Length - 1].Text, out columns) || rows <= 0 || columns != 1 ||
                    rows != items.Length - 2 || rows > 128)
                    throw new ArgumentException("Блок «" + purpose + "» должен быть столбцом sys из 1–128 выражений.");
                return items.Take(rows).ToArray();
            }
            return new[] { e };
        }
        /// <summary>
        /// Returns the left and right sides of an = or ≡ equality, or the two arguments of DAEGuess
        /// when guess is true.
        /// </summary>
        static Entry[] Pair(Entry raw, bool guess)
        {
            Entry e = Unwrap(raw);
            if (e.ArgsCount == 2 && ((e.Type == TermType.Operator && (e.Text == "≡" || e.Text == "=")) ||
                (guess && e.Type == TermType.Function && e.Text == "DAEGuess"))) return e.Items;
            throw new ArgumentException("Ожидается математическое равенство с логическим знаком = (на листе Ctrl+=).");
        }

        /// <summary>
        /// Evaluates numerically with units on and optimisation off, and restores the store's
        /// settings even when evaluation throws.
        /// </summary>
        internal static TNumber Eval(Entry e, Store context)
        {
            bool oldUnits = context.IgnoreUnits; OptimizationType optimization = context.Optimization;
            try { context.IgnoreUnits = false; context.Optimization = OptimizationType.None; return Computation.NumericCalculation(e, context); }
            finally { context.Optimization = optimization; context.IgnoreUnits = oldUnits; }
        }
        /// <summary>
        /// Every failure except cancellation becomes an ArgumentException naming the purpose.
        /// </summary>
        internal static BaseEntry ReadNumber(Entry e, Store context, string purpose)
        {
            try
            {
                BaseEntry n = Eval(e, context).obj;
                // Accepts only a fraction or a non-text double, and rejects matrices, strings and
                // symbols.
                if (!(n is TFraction) && !((n is TDouble) && !((TDouble)n).isText)) throw new InvalidOperationException();
                if (!Core.Expr.Finite(n.ToDouble())) throw new ArithmeticException();
                // A unitless zero gets its unit rebuilt from the expression's form where possible.
                if (n.IzZero && !n.HasUnits)
                {
                    MItem zeroUnit = ZeroUnit(e, context, 0);
                    if (zeroUnit != null) { var zero = new TDouble(0.0); zero.Units = zeroUnit; return zero; }
                }
                return n;
            }
            catch (InterruptCalculationException) { throw; }
            catch (Exception exception) { throw new ArgumentException("«" + purpose + "»: требуется заданное конечное вещественное число. " + Info(exception, context), exception); }
        }
        /// <summary>
        /// Gives the worksheet's own message for SMath errors. The internal reject signals from
        /// ReadNumber add no detail.
        /// </summary>
        internal static string Info(Exception e, Store context)
        {
            GeneralException g = e as GeneralException;
            return g != null ? g.GetErrorText(context.SessionProfile) : (e is InvalidOperationException || e is ArithmeticException ? "" : e.Message);
        }
        internal static double ReadDimensionless(Entry e, Store context, string purpose)
        {
            BaseEntry n = ReadNumber(e, context, purpose); RequireSame(UnitOf(n), null, false, purpose);
            return n.ToDouble();
        }
        /// <summary>
        /// For example, 2.5 or 17 are rejected when the range is 1 to 16.
        /// </summary>
        internal static int ReadInt(Entry e, Store context, string purpose, int low, int high)
        {
            double value = ReadDimensionless(e, context, purpose);
            if (value < low || value > high || value != Math.Truncate(value)) throw new ArgumentException("«" + purpose + "»: требуется целое число от " + low + " до " + high + ".");
            return (int)value;
        }
        internal static TNumber Scalar(double value, MItem unit) { TDouble n = new TDouble(value); if (unit != null) n.Units = unit; return n; }
        internal static MItem UnitOf(BaseEntry n) { return n.HasUnits ? n.Units : null; }
        /// <summary>
        /// A null unit or a zero power gives null, meaning dimensionless.
        /// </summary>
        static MItem Power(MItem unit, double power)
        {
            return unit == null || power == 0.0 ? null : UnitOf(Scalar(1.0, unit).Power(new TNumber(power)).obj);
        }
        /// <summary>
        /// Two units count as the same when their quotient has no units. Null against non-null
        /// always mismatches unless zero allows it.
        /// </summary>
        internal static void RequireSame(MItem actual, MItem expected, bool zero, string purpose,
            string errorPrefix = "Ошибка размерности: ")
        {
            if (zero || (actual == null && expected == null)) return;
            if (actual == null || expected == null || (Scalar(1.0, actual) / Scalar(1.0, expected)).obj.HasUnits)
                throw new ArgumentException(errorPrefix + purpose + ".");
        }

        /// <summary>
        /// These names are reserved as unknowns and accepted by Parse as one-argument functions.
        /// </summary>
        static readonly string[] UnaryOps =
        {
            "sin", "cos", "tan", "asin", "acos", "atan", "arcsin", "arccos", "arctan",
            "sinh", "cosh", "tanh", "exp", "ln", "lg", "log10", "sqrt", "abs", "sign"
        };
        static readonly string[] BinaryOps = { "+", "-", "*", "/", "^", "min", "max", "atan2", "log" };
    }
}
