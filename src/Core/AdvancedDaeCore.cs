/*
 * Turns a list of equations into an index-reduced differential-algebraic model, evaluates it and
 * its Jacobians for a solver, and holds the option, event and result types the solver exchanges
 * with callers. Model.Build checks the system's size and structure with a bipartite matching of
 * rows to unknowns and, when that fails, may differentiate one position constraint until the
 * matching succeeds. The private constructor then lays out the state vector and compiles every row
 * set into BoundExpr trees. The residual, Jacobian and explicit-right-hand-side methods all read
 * those compiled rows, so a model is fixed once built. Solution interpolates stored knots and
 * sends algebraic components back through the solver's projection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace AdvancedDae.Core {
    /// <summary>
    /// Each variable of derivative order k gets k consecutive state components (one if k is 0), and
    /// the residual is square over those components.
    /// </summary>
    public sealed class Model {
        /// <summary>
        /// Position is the variable's column in the structural matching, Order is the highest
        /// derivative order seen in any equation, and Offset is the index of its first state
        /// component, filled in by the constructor.
        /// </summary>
        sealed class Variable { internal int Position, Order, Offset; }
        readonly Dictionary<string, Variable> variables;
        readonly string[] names;
        /// <summary>
        /// True for components of variables with order above zero; only these columns ever receive
        /// a derivative seed.
        /// </summary>
        readonly bool[] differential;
        /// <summary>
        /// One-based numbers of original equations that use no highest derivative.
        /// </summary>
        readonly int[] algebraicRows;
        /// <summary>
        /// Reduced equations first, then one chain row per extra derivative level, giving exactly
        /// Size rows.
        /// </summary>
        readonly BoundExpr[] residual;
        readonly BoundExpr[] originalResidual;
        readonly BoundExpr[] initialConstraints;
        readonly BoundExpr[] algebraicResidual;
        readonly Expr[] integrationRows;
        readonly Expr[] initialConstraintExpressions;
        readonly Expr[] originalExpressions;
        readonly string[] originalVariableOrder;
        /// <summary>
        /// For each row, writes the directional derivative along vector, with cj scaling the
        /// derivative part, into result; it stops and returns false at the first non-finite value
        /// or derivative, leaving later entries untouched.
        /// </summary>
        internal bool TryIdaJacobianVector(double t, double[] y, double[] yp, double cj,
            double[] vector, double[] result) {
            for (int index = 0; index < residual.Length; index++) {
                double derivative;
                if (!Expr.Finite(residual[index].EvalDirection(t, y, yp, cj, vector,
                    out derivative, 0.0)) || !Expr.Finite(derivative))
                    return false;
                result[index] = derivative;
            }
            return true;
        }
        /// <summary>
        /// Builds a direction equal to yp on differential components and zero on algebraic ones,
        /// then evaluates it with cj 0 and a trailing argument of 1.0 where TryIdaJacobianVector
        /// passes 0.0.
        /// </summary>
        internal bool TryIdaInitialTimeDerivative(double t, double[] y, double[] yp,
            double[] result) {
            double[] derivativeSeed = new double[Size];
            for (int index = 0; index < Size; index++)
                if (differential[index]) derivativeSeed[index] = yp[index];
            for (int row = 0; row < residual.Length; row++) {
                double derivative;
                if (!Expr.Finite(residual[row].EvalDirection(t, y, yp, 0.0,
                        derivativeSeed, out derivative, 1.0)) || !Expr.Finite(derivative))
                    return false;
                result[row] = derivative;
            }
            return true;
        }
        /// <summary>
        /// Fills banded column storage with dF/dy + cj·dF/dy' for entries within upperBand above
        /// and lowerBand below the diagonal; entries outside the band are never evaluated.
        /// </summary>
        internal bool TryIdaBandJacobian(double t, double[] y, double[] yp, double cj,
            int upperBand, int lowerBand, double[] result) {
            int width = upperBand + lowerBand + 1;
            for (int stateColumn = 0; stateColumn < Size; stateColumn++) {
                int firstRow = Math.Max(0, stateColumn - upperBand);
                int lastRow = Math.Min(Size - 1, stateColumn + lowerBand);
                // Algebraic columns get no derivative seed, since their bound expressions never
                // read the derivative vector.
                double derivativeSeed = differential[stateColumn] ? cj : 0.0;
                for (int row = firstRow; row <= lastRow; row++) {
                    double value;
                    if (!Expr.Finite(residual[row].Eval(t, y, yp, stateColumn, 1.0,
                        derivativeSeed, out value)) || !Expr.Finite(value)) return false;
                    // Column-major band layout with width upper+lower+1: for upper 1, lower 1,
                    // column 2 row 1 lands at 2·3+1−2+1 = 6, and the diagonal of any column sits
                    // at column·width+upperBand.
                    result[stateColumn * width + row - stateColumn + upperBand] = value;
                }
            }
            return true;
        }
        public int Size { get { return names.Length; } }
        public int OriginalEquationCount { get { return originalResidual.Length; } }
        public string[] Names { get { return (string[])names.Clone(); } }
        public bool[] Differential { get { return (bool[])differential.Clone(); } }
        public int[] AlgebraicEquationRows { get { return (int[])algebraicRows.Clone(); } }
        public int LoweredConstraintEquation { get; private set; }
        public int ConstraintDifferentiationCount { get; private set; }
        public Expr[] IntegrationEquations { get { return (Expr[])integrationRows.Clone(); } }
        public Expr[] InitialConstraintEquations { get { return (Expr[])initialConstraintExpressions.Clone(); } }
        internal Expr[] OriginalExpressions { get { return (Expr[])originalExpressions.Clone(); } }
        internal string[] OriginalVariableOrder { get { return (string[])originalVariableOrder.Clone(); } }
        public int EstimatedIndex { get; private set; }

        /// <summary>
        /// Needs every name in orderedNames to be a key of variables; it writes each Variable's
        /// Offset, so the constructor must finish before any binding or state lookup.
        /// </summary>
        Model(Dictionary<string, Variable> variables, IList<string> orderedNames, Expr[] original, Expr[] reduced, IList<Expr> constraints, int reducedRow, int estimatedIndex) {
            this.variables = variables;
            originalExpressions = (Expr[])original.Clone();
            originalVariableOrder = orderedNames.ToArray();
            // Zero when no constraint was lowered, because Build passes −1 in that case.
            LoweredConstraintEquation = reducedRow + 1;
            ConstraintDifferentiationCount = constraints.Count;
            EstimatedIndex = estimatedIndex;
            var displayNames = new List<string>();
            var flags = new List<bool>();
            foreach (string name in orderedNames) {
                var item = variables[name];
                item.Offset = displayNames.Count;
                // A variable x of order 2 yields components "x" and "x'", both flagged
                // differential; an order-0 variable yields one algebraic component.
                for (int i = 0; i < Math.Max(1, item.Order); i++) {
                    displayNames.Add(name + new string('\'', i));
                    flags.Add(item.Order > 0);
                }
            }
            names = displayNames.ToArray();
            // Rejects layouts where an expanded name equals another variable's name, which would
            // make name-based lookups in Solution ambiguous.
            if (new HashSet<string>(names, StringComparer.Ordinal).Count != names.Length)
                throw new ArgumentException("Имена переменных совпадают после раскрытия производных.");
            differential = flags.ToArray();
            var algebraic = new List<int>();
            for (int row = 0; row < original.Length; row++) {
                bool dependsOnPrime = false;
                // A row is algebraic only if no variable appears at its highest order; lower
                // derivatives of differential variables do not count.
                Visit(original[row], (name, order) => {
                    if (order > 0 && order == variables[name].Order) dependsOnPrime = true;
                });
                if (!dependsOnPrime) algebraic.Add(row + 1);
            }
            algebraicRows = algebraic.ToArray();
            integrationRows = (Expr[])reduced.Clone();
            initialConstraintExpressions = constraints.ToArray();
            originalResidual = original.Select(CompileBound).ToArray();
            // Row numbers are one-based, hence the −1 when picking from originalResidual.
            algebraicResidual = algebraicRows.Select(row => originalResidual[row - 1]).ToArray();
            initialConstraints = initialConstraintExpressions.Select(CompileBound).ToArray();
            // For x of order 3 at Offset 4, this adds rows for s = 4 and 5, each tying the flagged
            // reference to component s to the unflagged component s+1.
            var rows = new List<BoundExpr>(reduced.Select(CompileBound));
            foreach (string name in orderedNames) {
                var item = variables[name];
                for (int derivative = 0; derivative < item.Order - 1; derivative++) {
                    int s = item.Offset + derivative;
                    rows.Add(BoundExpr.Binary("-", BoundExpr.State(s, true), BoundExpr.State(s + 1, false)));
                }
            }
            residual = rows.ToArray();
        }

        /// <summary>
        /// Parses and validates the system, and when lowerIndex is set may replace one holonomic
        /// constraint by its derivative; all failures are ArgumentExceptions with messages in
        /// Russian.
        /// </summary>
        public static Model Build(IEnumerable<Equation> equations, IEnumerable<string> variables = null, bool lowerIndex = false) {
            if (equations == null) throw new ArgumentNullException("equations");
            // Taking 129 is enough to tell an over-long sequence from one of exactly 128 without
            // enumerating all of it.
            var eq = equations.Take(129).ToArray();
            if (eq.Length == 0 || eq.Length > 128)
                throw new ArgumentException("Допустимо от 1 до 128 уравнений.");
            var residualExpressions = new Expr[eq.Length];
            for (int i = 0; i < eq.Length; i++) {
                if (eq[i] == null) throw new ArgumentException("Пустое уравнение " + (i + 1) + ".");
                // Each equation becomes a residual Left − Right, which is zero when the equation
                // holds.
                residualExpressions[i] = Expr.Binary("-", eq[i].Left, eq[i].Right);
            }
            var ordered = new List<string>();
            var refs = new Dictionary<string, Variable>(StringComparer.Ordinal);
            bool explicitList = variables != null;
            if (explicitList) {
                foreach (string raw in variables.Take(129)) {
                    // Called only for its effect on the name; the result is discarded.
                    Expr.Var(raw, 0);
                    if (refs.ContainsKey(raw)) throw new ArgumentException("Неизвестная указана дважды: " + raw + ".");
                    refs.Add(raw, new Variable { Position = ordered.Count });
                    ordered.Add(raw);
                }
                if (ordered.Count > 128) throw new ArgumentException("Допустимо не более 128 неизвестных.");
            }
            // Without an explicit list, unknowns are numbered in the order first met in the
            // equations; with one, any name outside it is an error.
            for (int row = 0; row < residualExpressions.Length; row++) {
                int displayRow = row + 1;
                Visit(residualExpressions[row], (name, order) => {
                    Variable v;
                    if (!refs.TryGetValue(name, out v)) {
                        if (explicitList) throw new ArgumentException("Уравнение " + displayRow + ": неизвестная не объявлена: " + name + ".");
                        if (ordered.Count >= 128) throw new ArgumentException("Допустимо не более 128 неизвестных.");
                        v = new Variable { Position = ordered.Count };
                        refs.Add(name, v);
                        ordered.Add(name);
                    }
                    // Order ends as the highest derivative order found over all rows.
                    v.Order = Math.Max(v.Order, order);
                });
            }
            // The system must be square: fewer unknowns than equations is reported as
            // overdetermined, more as underdetermined.
            if (refs.Count != eq.Length) throw new ArgumentException((refs.Count < eq.Length ? "Система переопределена" : "Система недоопределена") + ": уравнений " + eq.Length + ", неизвестных " + refs.Count + ".");
            // Bounds the expanded state size, for example 128 unknowns of order 2 give exactly 256
            // components.
            if (ordered.Sum(name => Math.Max(1, refs[name].Order)) > 256)
                throw new ArgumentException("После раскрытия производных допустимо не более 256 компонент состояния.");
            var reduced = (Expr[])residualExpressions.Clone();
            var constraints = new List<Expr>();
            int reducedRow = -1;
            int algebraicUnknowns = refs.Values.Count(v => v.Order == 0);
            // Index 0 for a pure ODE, 1 when any algebraic unknown exists; raised later only when
            // a constraint is lowered.
            int estimatedIndex = algebraicUnknowns != 0 ? 1 : 0;
            int unmatched;
            // The matching fails when some row cannot be paired with a distinct unknown at its
            // highest order, which is the structural sign of higher index.
            if (!PerfectMatch(reduced, refs, out unmatched)) {
                var candidates = new List<int>();
                var candidateDepth = new List<int>();
                // A candidate row mentions only undifferentiated variables whose orders are all 1
                // or all 2, so a row with any derivative or any algebraic unknown is excluded.
                for (int row = 0; row < residualExpressions.Length; row++) {
                    int stateOrder = 0;
                    bool pureNonlinear = true;
                    Visit(residualExpressions[row], (name, order) => {
                        int depth = refs[name].Order;
                        if (order != 0 || depth < 1 || depth > 2 ||
                            (stateOrder != 0 && depth != stateOrder)) pureNonlinear = false;
                        if (stateOrder == 0) stateOrder = depth;
                    });
                    if (pureNonlinear && stateOrder > 0) {
                        candidates.Add(row); candidateDepth.Add(stateOrder);
                    }
                }
                // Lowering is attempted only for exactly one algebraic unknown and exactly one
                // candidate constraint.
                if (algebraicUnknowns != 1 || candidates.Count != 1)
                    throw StructuralFailure(unmatched,
                        "Возможен высокий дифференциальный индекс. Автоматическое понижение " +
                        "применимо к одному гладкому голономному ограничению с одним множителем.");
                reducedRow = candidates[0];
                int order = candidateDepth[0];
                // For x and y of order 2 and a constraint in x and y alone, the estimate is 3.
                estimatedIndex = order + 1;
                if (!lowerIndex) throw StructuralFailure(reducedRow,
                    "Ограничение похоже на голономное (предполагаемый индекс " + estimatedIndex +
                    "). Включите понижение индекса или предоставьте систему индекса 1.");
                Expr constraint = residualExpressions[reducedRow];
                // With order 2 the list receives g and g', and the row is replaced by g'';
                // constraints always holds order entries.
                for (int derivative = 0; derivative < order; derivative++) {
                    constraints.Add(constraint);
                    try { constraint = constraint.Differentiate(); }
                    catch (ArgumentException ex) { throw StructuralFailure(reducedRow, ex.Message); }
                }
                reduced[reducedRow] = constraint;
                // The differentiated system must match again, otherwise the multiplier is still
                // not determined by any row.
                if (!PerfectMatch(reduced, refs, out unmatched))
                    throw StructuralFailure(unmatched,
                        "Дифференцирование ограничения " + (reducedRow + 1) +
                        " не дало структурно регулярной задачи; проверьте связь множителя с движением.");
            }
            return new Model(refs, ordered, residualExpressions, reduced, constraints, reducedRow, estimatedIndex);
        }

        static ArgumentException StructuralFailure(int row, string detail) {
            return new ArgumentException("Структурно вырожденная система: уравнению " +
                (row + 1) + " не удалось сопоставить старшую производную или алгебраическую неизвестную. " + detail);
        }

        /// <summary>
        /// Pre-order walk reporting every variable occurrence with its derivative order; other
        /// nodes are only descended through Left and Right.
        /// </summary>
        static void Visit(Expr expr, Action<string, int> consume) {
            if (expr.Type == Expr.Kind.Variable) consume(expr.Name, expr.Order);
            if (expr.Left != null) Visit(expr.Left, consume);
            if (expr.Right != null) Visit(expr.Right, consume);
        }
        /// <summary>
        /// Augmenting-path bipartite matching of rows to unknowns; unmatched gets the first row
        /// that cannot be placed, or −1 on success.
        /// </summary>
        static bool PerfectMatch(Expr[] rows, Dictionary<string, Variable> vars, out int unmatched) {
            var edges = new int[rows.Length][];
            for (int row = 0; row < rows.Length; row++) {
                var used = new bool[vars.Count];
                // An edge exists only where a row uses a variable at its highest order; for
                // algebraic unknowns any occurrence counts, since their order is 0.
                Visit(rows[row], (name, order) => { var v = vars[name]; if (order == v.Order) used[v.Position] = true; });
                edges[row] = Enumerable.Range(0, vars.Count).Where(j => used[j]).ToArray();
            }
            var assigned = Enumerable.Repeat(-1, vars.Count).ToArray();
            for (int row = 0; row < rows.Length; row++) {
                // A fresh visited array per row lets each search revisit columns examined while
                // placing earlier rows.
                if (!Augment(row, edges, assigned, new bool[vars.Count])) { unmatched = row; return false; }
            }
            unmatched = -1; return true;
        }
        /// <summary>
        /// Tries each free column, or reassigns the column's current row elsewhere recursively;
        /// visited stops a column from being tried twice in one search.
        /// </summary>
        static bool Augment(int row, int[][] edges, int[] assigned, bool[] visited) {
            foreach (int column in edges[row]) {
                if (visited[column]) continue;
                visited[column] = true;
                if (assigned[column] < 0 || Augment(assigned[column], edges, assigned, visited)) { assigned[column] = row; return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns −1 for null or unknown names, distinct from a valid order 0.
        /// </summary>
        public int Order(string name) { Variable v; return name != null && variables.TryGetValue(name, out v) ? v.Order : -1; }
        /// <summary>
        /// For x of order 2 at Offset 3, derivative order 0 gives 3, order 1 gives 4, and order 2
        /// or a negative order gives −1.
        /// </summary>
        public int StateIndex(string name, int derivativeOrder = 0) { Variable v; return derivativeOrder < 0 || name == null || !variables.TryGetValue(name, out v) || derivativeOrder >= Math.Max(1, v.Order) ? -1 : v.Offset + derivativeOrder; }

        /// <summary>
        /// Throws when an expression uses a derivative order above the model's order for that
        /// variable.
        /// </summary>
        BoundExpr CompileBound(Expr expr) {
            return BoundExpr.Bind(expr, (name, order) => {
                Variable v;
                if (!variables.TryGetValue(name, out v) || order > v.Order)
                    throw new ArgumentException("Неизвестная или порядок производной отсутствует в модели: " + name + new string('\'', order) + ".");
                bool highest = order > 0 && order == v.Order;
                // For x of order 2 at Offset 3: x binds to 3, x' to 4, and x'' to 4 with the
                // highest flag.
                return BoundExpr.State(v.Offset + order - (highest ? 1 : 0), highest);
            });
        }

        /// <summary>
        /// Succeeds only for models with no algebraic unknowns and index 0, where each integration
        /// row can be solved for exactly one highest derivative.
        /// </summary>
        internal bool TryGetExplicitRhs(out Action<double, double[], double[]> evaluate) {
            evaluate = null;
            if (EstimatedIndex != 0 || variables.Values.Any(v => v.Order == 0)) return false;
            var assignments = new BoundExpr[Size];
            // Lower derivative components copy the next component, so their rates need no
            // equation.
            int[] source = Enumerable.Repeat(-1, Size).ToArray();
            foreach (var item in variables.Values)
                for (int derivative = 0; derivative + 1 < item.Order; derivative++)
                    source[item.Offset + derivative] = item.Offset + derivative + 1;
            foreach (Expr row in integrationRows) {
                // Accepts a − b with the highest derivative on either side (the left is tried
                // first), a unary minus around it, or the bare derivative with remainder 0; x'' −
                // f and f − x'' both give x'' = f.
                Expr highest = row, remainder = Expr.Number(0);
                if (row.Type == Expr.Kind.Binary && row.Name == "-") {
                    if (IsHighestDerivative(row.Left)) { highest = row.Left; remainder = row.Right; }
                    else { highest = row.Right; remainder = row.Left; }
                }
                else if (row.Type == Expr.Kind.Unary && row.Name == "-") { highest = row.Left; }
                if (!IsHighestDerivative(highest)) return false;
                bool implicitRhs = false;
                // A remainder that also uses a highest derivative would make the row implicit.
                Visit(remainder, (name, order) => { if (order == variables[name].Order) implicitRhs = true; });
                if (implicitRhs) return false;
                Variable variable = variables[highest.Name];
                int target = variable.Offset + variable.Order - 1;
                // Two rows solving for the same derivative cannot be turned into an explicit form.
                if (assignments[target] != null) return false;
                assignments[target] = CompileBound(remainder);
            }
            // Every component must receive its rate either from the chain copy or from exactly one
            // row.
            for (int state = 0; state < Size; state++) if (source[state] < 0 && assignments[state] == null) return false;
            evaluate = (t, y, yp) => {
                // The remainders contain no highest derivatives, so the values already in yp are
                // not used to compute the new ones.
                for (int i = 0; i < Size; i++) yp[i] = source[i] >= 0 ? y[source[i]] : assignments[i].Eval(t, y, yp);
            };
            return true;
        }
        bool IsHighestDerivative(Expr expression) {
            return expression.Type == Expr.Kind.Variable && expression.Order > 0 && expression.Order == variables[expression.Name].Order;
        }
        /// <summary>
        /// The expression is bound once, and each call of the returned function checks that y and
        /// yp have length Size.
        /// </summary>
        public Func<double, double[], double[], double> Compile(Expr expr) {
            if (expr == null) throw new ArgumentNullException("expr");
            var bound = CompileBound(expr);
            return (t, y, yp) => { CheckState(y, yp); return bound.Eval(t, y, yp); };
        }
        /// <summary>
        /// Binds the expression again on every call.
        /// </summary>
        public double Evaluate(Expr expr, double t, double[] y, double[] yp) { return Compile(expr)(t, y, yp); }
        void CheckState(double[] y, double[] yp) { if (y == null || yp == null || y.Length != Size || yp.Length != Size) throw new ArgumentException("Неверная длина Y или Y' для модели."); }
        /// <summary>
        /// r may be longer than the row count, and only the first rows.Length entries are written;
        /// it must not be the same array as y or yp.
        /// </summary>
        void EvaluateRows(BoundExpr[] rows, double t, double[] y, double[] yp, double[] r) { CheckState(y, yp); if (r == null || r.Length < rows.Length) throw new ArgumentException("Вектор невязок недостаточной длины."); if (object.ReferenceEquals(r, y) || object.ReferenceEquals(r, yp)) throw new ArgumentException("Векторы невязок и состояния должны быть раздельными."); for (int i = 0; i < rows.Length; i++) r[i] = rows[i].Eval(t, y, yp); }
        public void Residual(double t, double[] y, double[] yp, double[] r) { EvaluateRows(residual, t, y, yp, r); }
        public void OriginalResidual(double t, double[] y, double[] yp, double[] r) { EvaluateRows(originalResidual, t, y, yp, r); }
        /// <summary>
        /// Returns an empty array when no constraint was lowered.
        /// </summary>
        public double[] InitialConstraintResidual(double t, double[] y, double[] yp) { var result = initialConstraints.Length == 0 ? Array.Empty<double>() : new double[initialConstraints.Length]; EvaluateRows(initialConstraints, t, y, yp, result); return result; }
        /// <summary>
        /// Fills the constraint rows' derivatives with respect to y and y' separately, using unit
        /// seeds in turn.
        /// </summary>
        internal void InitialConstraintJacobian(double t, double[] y, double[] yp,
            double[,] fy, double[,] fyp) {
            SeededJacobian(initialConstraints, t, y, yp, 1.0, 0.0, false, fy);
            SeededJacobian(initialConstraints, t, y, yp, 0.0, 1.0, false, fyp);
        }
        /// <summary>
        /// Only the original rows without highest derivatives, against every state component.
        /// </summary>
        internal void OriginalAlgebraicJacobian(double t, double[] y, double[] yp, double[,] fy) {
            SeededJacobian(algebraicResidual, t, y, yp, 1.0, 0.0, false, fy);
        }
        public void Jacobian(double t, double[] y, double[] yp, double cj, double[,] result) { Jacobian(t, y, yp, cj, false, result); }
        /// <summary>
        /// Each residual row marks its own row of the Size×Size boolean matrix through
        /// CollectStateColumns.
        /// </summary>
        public bool[,] JacobianStructure() {
            var result = new bool[Size, Size];
            for (int row = 0; row < Size; row++) residual[row].CollectStateColumns(result, row);
            return result;
        }
        /// <summary>
        /// With initial set, differential columns hold dF/dy' and algebraic columns dF/dy, because
        /// the y seed is zeroed on differential columns.
        /// </summary>
        public void InitialJacobian(double t, double[] y, double[] yp, double[,] result) {
            Jacobian(t, y, yp, 1.0, true, result);
        }
        public void JacobianParts(double t, double[] y, double[] yp, double[,] fy, double[,] fyp) {
            JacobianBlock(t, y, yp, 1.0, 0.0, fy);
            JacobianBlock(t, y, yp, 0.0, 1.0, fyp);
        }
        /// <summary>
        /// With original set, the result needs OriginalEquationCount rows instead of Size.
        /// </summary>
        public void JacobianBlock(double t, double[] y, double[] yp, double seedY, double seedYp,
            double[,] result, bool original = false) {
            SeededJacobian(original ? originalResidual : residual, t, y, yp, seedY, seedYp, false, result);
        }
        void Jacobian(double t, double[] y, double[] yp, double cj, bool initial, double[,] result) {
            SeededJacobian(residual, t, y, yp, 1.0, cj, initial, result);
        }
        /// <summary>
        /// Each entry is seedY·dF/dy + seedYp·dF/dy' for one column, with finite differences only
        /// where the forward derivative is not finite but the row value is.
        /// </summary>
        void SeededJacobian(BoundExpr[] rows, double t, double[] y, double[] yp, double seedY,
            double seedYp, bool initial, double[,] result) {
            CheckState(y, yp);
            if (result == null || result.GetLength(0) != rows.Length || result.GetLength(1) != Size) throw new ArgumentException("Неверный размер матрицы якобиана.");
            double[] yPerturb = null, ypPerturb = null;
            for (int stateColumn = 0; stateColumn < Size; stateColumn++) {
                // Initial mode drops the y direction of differential components, leaving their y'
                // direction.
                double ySeed = initial && differential[stateColumn] ? 0.0 : seedY;
                double ypSeed = differential[stateColumn] ? seedYp : 0.0;
                for (int row = 0; row < rows.Length; row++) {
                    double value = rows[row].Eval(t, y, yp, stateColumn, ySeed, ypSeed, out double derivative);
                    if (!Expr.Finite(derivative) && Expr.Finite(value)) {
                        // The perturbed copies are made once and reused for every column and row.
                        if (yPerturb == null) { yPerturb = (double[])y.Clone(); ypPerturb = (double[])yp.Clone(); }
                        // With y 2, ySeed 1 and ypSeed 0, stateScale is 2 and directionScale 1, so
                        // h is the fixed factor times 2; small states fall back to a step near the
                        // factor itself.
                        double stateScale = Math.Max(ySeed != 0.0 ? Math.Abs(y[stateColumn] / ySeed) : 0.0,
                            ypSeed != 0.0 ? Math.Abs(yp[stateColumn] / ypSeed) : 0.0);
                        double directionScale = Math.Max(Math.Abs(ySeed), Math.Abs(ypSeed));
                        // Both seeds are zero on algebraic columns when seedY is 0, and such
                        // columns are set to zero without evaluation.
                        if (directionScale == 0.0) { result[row, stateColumn] = 0.0; continue; }
                        double h = 6.055454452393343e-06 * Math.Max(stateScale, 1.0 / Math.Max(1.0, directionScale));
                        yPerturb[stateColumn] = y[stateColumn] + h * ySeed; ypPerturb[stateColumn] = yp[stateColumn] + h * ypSeed;
                        double plus = rows[row].Eval(t, yPerturb, ypPerturb);
                        yPerturb[stateColumn] = y[stateColumn] - h * ySeed; ypPerturb[stateColumn] = yp[stateColumn] - h * ypSeed;
                        double minus = rows[row].Eval(t, yPerturb, ypPerturb);
                        // Restoring the column keeps later columns from seeing this perturbation.
                        yPerturb[stateColumn] = y[stateColumn]; ypPerturb[stateColumn] = yp[stateColumn];
                        // Central difference when both sides are finite, one-sided otherwise; if
                        // neither side is finite the derivative stays non-finite.
                        if (Expr.Finite(plus) && Expr.Finite(minus)) derivative = (plus - minus) / (2.0 * h);
                        else if (Expr.Finite(plus)) derivative = (plus - value) / h;
                        else if (Expr.Finite(minus)) derivative = (value - minus) / h;
                    }
                    // A non-finite row value marks the whole entry as NaN regardless of the
                    // derivative.
                    result[row, stateColumn] = Expr.Finite(value) ? derivative : double.NaN;
                }
            }
        }
    }
    /// <summary>
    /// Read-only record of a matrix-pencil analysis; Stability defaults to "undetermined" and
    /// ReciprocalCondition to NaN.
    /// </summary>
    internal sealed class PencilSpectrum {
        internal readonly PencilStatus Status;
        internal readonly string Stability;
        internal readonly double ReciprocalCondition;
        internal readonly int InfiniteCount;
        internal readonly double[,] Finite;
        internal PencilSpectrum(PencilStatus status, double reciprocalCondition = double.NaN,
            int infiniteCount = 0, double[,] finite = null,
            string stability = "undetermined") {
            Status = status; ReciprocalCondition = reciprocalCondition;
            InfiniteCount = infiniteCount; Finite = finite; Stability = stability;
        }
    }
    /// <summary>
    /// Four arrays of the given length whose entries all start as null.
    /// </summary>
    public sealed class InitialConditions {
        public readonly double?[] Values, Derivatives, Guesses, DerivativeGuesses;
        public InitialConditions(int size) {
            if (size < 1) throw new ArgumentOutOfRangeException("size");
            Values = new double?[size]; Derivatives = new double?[size];
            Guesses = new double?[size]; DerivativeGuesses = new double?[size];
        }
    }
    /// <summary>
    /// Direction must be −1, 0 or 1; the second constructor compiles an expression against a model
    /// so the function checks state lengths on each call.
    /// </summary>
    public sealed class EventFunction {
        public readonly string Name; public readonly Func<double, double[], double[], double> Evaluate;
        public readonly bool Terminal; public readonly int Direction;
        public EventFunction(string name, Func<double, double[], double[], double> evaluate, bool terminal = false, int direction = 0) {
            if (name == null || evaluate == null || direction < -1 || direction > 1) throw new ArgumentException("Некорректное определение события.");
            Name = name; Evaluate = evaluate; Terminal = terminal; Direction = direction;
        }
        public EventFunction(string name, Model model, Expr expression, bool terminal = false, int direction = 0) : this(name, model.Compile(expression), terminal, direction) { }
    }
    /// <summary>
    /// Copies values and derivatives so later changes to the solver's arrays do not reach the
    /// record.
    /// </summary>
    public sealed class EventHit {
        public readonly string Name; public readonly int EventIndex; public readonly double Time;
        public readonly double[] Values, Derivatives; public readonly bool Terminal;
        internal EventHit(string name, int index, double time, double[] values, double[] derivatives, bool terminal) {
            Name = name; EventIndex = index; Time = time; Values = (double[])values.Clone(); Derivatives = (double[])derivatives.Clone(); Terminal = terminal;
        }
    }
    /// <summary>
    /// Mutable settings with defaults; the solver that reads them is not in this file.
    /// </summary>
    public sealed class SolverOptions {
        public double RelativeTolerance = 1e-7, AbsoluteTolerance = 1e-9;
        public double[] AbsoluteTolerances, DerivativeAbsoluteTolerances, StateScales, ResidualScales, ConstraintScales;
        public int OutputIntervals = 100, MaximumSteps = 100000;
        public double InitialStep = 0, MinimumStep = 0, MaximumStep = double.PositiveInfinity, ConstraintTolerance = 1e-5;
        public EventFunction[] Events = new EventFunction[0];
        public Func<bool> CancellationRequested;
        public SolverBackend Backend;
        public int IdaMaximumOrder = 5;
        public IdaLinearSolver IdaLinearSolver;
    }
    public sealed class InitialResult {
        public readonly double Time; public readonly double[] Values, Derivatives, Residuals;
        public readonly SolverDiagnostics Diagnostics;
        internal InitialResult(double time, double[] values, double[] derivatives, double[] residuals, SolverDiagnostics diagnostics) {
            Time = time; Values = values; Derivatives = derivatives; Residuals = residuals; Diagnostics = diagnostics;
        }
    }
    /// <summary>
    /// Output-time samples plus the dense knots used for interpolation; the dense properties return
    /// the stored arrays directly, not copies.
    /// </summary>
    public sealed class Solution {
        public readonly string[] Names; public readonly bool[] Differential;
        public readonly double[] Times; public readonly double[][] Values, Derivatives, Residuals;
        public readonly SolverDiagnostics Diagnostics;
        public readonly EventHit[] Events;
        readonly double[] knots; readonly double[][] knotValues, knotDerivatives;
        public double[] DenseTimes { get { return knots; } }
        public double[][] DenseValues { get { return knotValues; } }
        public double[][] DenseDerivatives { get { return knotDerivatives; } }
        readonly Model model;
        readonly SolverOptions projectionOptions;
        internal Solution(Model model, List<double> times, List<double[]> values, List<double[]> derivatives, List<double[]> residuals, List<EventHit> events, SolverDiagnostics diagnostics, List<double> knotTimes, List<double[]> knotY, List<double[]> knotYP, SolverOptions options) {
            this.model = model;
            Names = model.Names; Differential = model.Differential;
            // A copy of the options is kept only when some component is algebraic, the only case
            // where At projects.
            projectionOptions = Array.IndexOf(Differential, false) < 0
                ? null : Solver.CopyProjectionOptions(options);
            Times = times.ToArray(); Values = values.ToArray(); Derivatives = derivatives.ToArray();
            Residuals = residuals.ToArray(); Diagnostics = diagnostics; Events = events.ToArray();
            knots = knotTimes.ToArray(); knotValues = knotY.ToArray(); knotDerivatives = knotYP.ToArray();
        }
        public double At(string state, double t) {
            int index = Array.IndexOf(Names, state);
            if (index < 0) throw new ArgumentException("Неизвестная переменная результата: " + state);
            return At(index, t);
        }
        /// <summary>
        /// Exact knot times return the knot, exact output times return the stored output, and any
        /// other time in range interpolates between the bracketing knots.
        /// </summary>
        public double At(int state, double t) {
            if (state < 0 || state >= Names.Length) throw new ArgumentOutOfRangeException("state");
            if (double.IsNaN(t) || t < knots[0] || t > knots[knots.Length - 1]) throw new ArgumentOutOfRangeException("t", "Время вне интервала результата.");
            int index = Array.BinarySearch(knots, t);
            if (index >= 0) return knotValues[index][state];
            int output = Array.BinarySearch(Times, t);
            if (output >= 0) return Values[output][state];
            // Since t lies inside the range and matches no knot, the complement index is at least
            // 1, so left is a valid knot.
            index = ~index;
            int left = index - 1;
            double width = knots[index] - knots[left], fraction = (t - knots[left]) / width;
            double leftValue = knotValues[left][state], rightValue = knotValues[index][state];
            // Algebraic components are not interpolated directly: differential components use
            // Hermite values and rates, algebraic ones a linear guess, and the whole state is then
            // projected.
            if (!Differential[state]) {
                var y = new double[Names.Length]; var yp = new double[Names.Length];
                for (int component = 0; component < y.Length; component++) {
                    double leftComponent = knotValues[left][component];
                    double rightComponent = knotValues[index][component];
                    if (Differential[component]) {
                        double leftDerivative = knotDerivatives[left][component];
                        double rightDerivative = knotDerivatives[index][component];
                        y[component] = Hermite(leftComponent, rightComponent, leftDerivative, rightDerivative, width, fraction);
                        yp[component] = HermiteRate(leftComponent, rightComponent, leftDerivative, rightDerivative, width, fraction);
                    }
                    else y[component] = leftComponent + fraction *
                            (rightComponent - leftComponent);
                }
                // The projection is asked for the full state at t, and only the requested
                // component is returned.
                return Solver.ProjectAlgebraic(model, t, y, yp, projectionOptions, default(CancellationToken)).Values[state];
            }
            double leftRate = knotDerivatives[left][state], rightRate = knotDerivatives[index][state];
            return Hermite(leftValue, rightValue, leftRate, rightRate, width, fraction);
        }
        /// <summary>
        /// Cubic Hermite in fraction s of the interval, matching a at s 0 and b at s 1; with a 0, b
        /// 1, zero slopes and width 1, s 0.5 gives 0.5.
        /// </summary>
        internal static double Hermite(double a, double b, double da, double db, double width, double fraction) {
            double chord = b - a, remaining = 1.0 - fraction;
            return a + fraction * (chord + remaining * (remaining * (width * da - chord) + fraction * (chord - width * db)));
        }
        /// <summary>
        /// Time derivative of Hermite, equal to da at s 0 and db at s 1; the same example at s 0.5
        /// gives 1.5.
        /// </summary>
        internal static double HermiteRate(double a, double b, double da, double db, double width, double fraction) {
            double remaining = 1.0 - fraction;
            return 6.0 * fraction * remaining * ((b - a) / width) + remaining * (1.0 - 3.0 * fraction) * da + fraction * (3.0 * fraction - 2.0) * db;
        }
    }
    /// <summary>
    /// The message appends the time in round-trip G17 form and, when equation is nonzero, the
    /// equation number, for example "msg (t=0.5, уравнение 3)."
    /// </summary>
    public sealed class DaeSolveException : InvalidOperationException {
        public readonly string Code; public readonly double Time; public readonly int Equation;
        public DaeSolveException(string code, double time, string message, int equation = 0) : base(string.Format(CultureInfo.InvariantCulture, "{0} (t={1:G17}{2}).", message, time, equation == 0 ? "" : ", уравнение " + equation)) {
            Code = code; Time = time; Equation = equation;
        }
    }
}
