/*
 * Builds numeric diagnostics and result tables for the DAE worksheet functions. These cover a
 * model check summary, the structural index, the reduced equations, the consistent initial state,
 * Jacobians with respect to states, derivatives or one named parameter, and monitors of residuals
 * and invariants along a solved trajectory. CheckModel chains model inspection, solver
 * initialization and a rank estimate built on Equilibrate, and it turns expected failures into
 * text rows rather than letting them escape. Results are gathered as TNumber rows and wrapped by
 * Matrix, with Rows turning row lists into rectangular arrays. TryMonitoring routes matching calls
 * to the constraint or invariant monitor, and the Add…Terms methods register localized help
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin
    {
        /// <summary>
        /// Returns a two-column key/value table that always ends with a Status row.
        /// ArgumentException from inspection yields an "invalid model or options" status, and
        /// DaeSolveException from initialization keeps the structural rows but reports a zero
        /// ConsistentInitialConditions flag and the exception code. Other exceptions propagate to
        /// the caller.
        /// </summary>
        static TNumber CheckModel(Entry[] modelArgs, Entry options, Store context)
        {
            List<TNumber[]> rows = new List<TNumber[]>();
            // Every row has exactly two cells, so Rows can size the table from the first row.
            Action<string, TNumber> add = (key, val) => rows.Add(new[] { Text(key), val });
            try
            {
                WorksheetModel w = InspectionModel(modelArgs, options, context, out WorksheetOptions cfg);
                add("OriginalEquations", new TNumber(w.Model.OriginalEquationCount));
                add("FirstOrderComponents", new TNumber(w.Model.Size));
                add("StructuralIndexEstimate", new TNumber(w.Model.EstimatedIndex));
                add("LoweredConstraintRow", new TNumber(w.Model.LoweredConstraintEquation));
                double[,] raw;
                try
                {
                    // Initialization runs without cancellation, so the Jacobian rows below are
                    // evaluated at the consistent state the solver returns.
                    InitialResult init = Solver.Initialize(w.Model, w.Start, w.Initial, cfg.Solver, System.Threading.CancellationToken.None);
                    int n = w.Model.Size;
                    raw = new double[n, n];
                    // Fills raw with the model's Jacobian at the start point, which is then ranked
                    // after equilibration, independently of the rank the solver itself reports on
                    // the next rows.
                    w.Model.InitialJacobian(w.Start, init.Values, init.Derivatives, raw);
                    add("LocalRankStructuralJacobian", new TNumber(EquilibratedRank(raw)));
                    add("LocalRankInitialJacobian", new TNumber(init.Diagnostics.InitialJacobianRank));
                    add("LocalRankPoint", Text("consistent initial state"));
                    add("MaxNormalizedResidual", new TNumber(init.Diagnostics.MaxNormalizedResidual));
                    add("ConsistentInitialConditions", new TNumber(1));
                    add("Status", Text("ok"));
                }
                catch (DaeSolveException ex)
                {
                    add("ConsistentInitialConditions", new TNumber(0));
                    add("Status", Text(ex.Code));
                    add("Message", Text(ex.Message));
                }
                // Runs after the inner try, so the ratio of the largest to the smallest state
                // scale is reported even when initialization failed.
                double[] scales = cfg.Solver.StateScales;
                if (scales != null) add("StateScaleRatio", FiniteRatio(scales.Max(), scales.Min()));
            }
            catch (ArgumentException ex)
            {
                add("Status", Text("invalid model or options"));
                add("Message", Text(ex.Message));
            }
            return Matrix(Rows(rows));
        }
        /// <summary>
        /// Returns the quotient as a number, or a text marker when it is infinite or NaN, for
        /// example when b is zero or a/b overflows, such as 1e300 divided by 1e-10.
        /// </summary>
        static TNumber FiniteRatio(double a, double b)
        {
            double r = a / b;
            return Expr.Finite(r) ? new TNumber(r) : Text("> double range");
        }
        /// <summary>
        /// Works on a copy and scales each row, then each column, by its largest absolute entry, so
        /// every finite nonzero entry ends up within [-1, 1]. For example, the row [2, -4] becomes
        /// [0.5, -1]. Rows or columns whose maximum is zero or non-finite are left unscaled.
        /// </summary>
        static double[,] Equilibrate(double[,] raw)
        {
            double[,] eq = (double[,])raw.Clone();
            int m = eq.GetLength(0), n = eq.GetLength(1);
            for (int i = 0; i < m; i++)
            {
                double mx = 0;
                for (int j = 0; j < n; j++) mx = Math.Max(mx, Math.Abs(eq[i, j]));
                if (mx > 0 && Expr.Finite(mx)) for (int j = 0; j < n; j++) eq[i, j] /= mx;
            }
            for (int j = 0; j < n; j++)
            {
                double mx = 0;
                for (int i = 0; i < m; i++) mx = Math.Max(mx, Math.Abs(eq[i, j]));
                if (mx > 0 && Expr.Finite(mx)) for (int i = 0; i < m; i++) eq[i, j] /= mx;
            }
            return eq;
        }
        /// <summary>
        /// Estimates numerical rank by Gaussian elimination with complete pivoting on the
        /// equilibrated matrix, counting pivots until the largest remaining entry falls to
        /// max(rows, cols)·1e-10 or is non-finite. For example, [[1,1],[1,1]] gives one pivot of 1,
        /// leaves a zero remainder, and returns 1.
        /// </summary>
        static int EquilibratedRank(double[,] values)
        {
            double[,] eq = Equilibrate(values);
            int rows = eq.GetLength(0), cols = eq.GetLength(1), rank = 0;
            for (int p = 0; p < Math.Min(rows, cols); p++)
            {
                int bi = p, bj = p;
                double best = 0;
                // Searches the whole trailing submatrix for the largest magnitude, which becomes
                // the pivot at (p, p) after the swaps below.
                for (int i = p; i < rows; i++) for (int j = p; j < cols; j++) if (Math.Abs(eq[i, j]) > best) { best = Math.Abs(eq[i, j]); bi = i; bj = j; }
                if (best <= Math.Max(rows, cols) * 1e-10 || !Expr.Finite(best)) break;
                for (int j = p; j < cols; j++) { double t = eq[p, j]; eq[p, j] = eq[bi, j]; eq[bi, j] = t; }
                // Column swaps touch only rows from p down, because rows above p are already
                // finished and never read again.
                for (int i = p; i < rows; i++) { double t = eq[i, p]; eq[i, p] = eq[i, bj]; eq[i, bj] = t; }
                // Only entries to the right of column p are updated. Column p below the pivot is
                // not zeroed, but it is never read again because the next search starts at p + 1.
                for (int i = p + 1; i < rows; i++) { double f = eq[i, p] / eq[p, p]; for (int j = p + 1; j < cols; j++) eq[i, j] -= f * eq[p, j]; }
                rank++;
            }
            return rank;
        }
        /// <summary>
        /// Copies a list of rows into a rectangular array whose width is taken from the first row.
        /// The list must therefore be non-empty, and every row must be at least that wide.
        /// </summary>
        static TNumber[,] Rows(IList<TNumber[]> rows)
        {
            TNumber[,] result = new TNumber[rows.Count, rows[0].Length];
            for (int r = 0; r < rows.Count; r++) for (int c = 0; c < result.GetLength(1); c++) result[r, c] = rows[r][c];
            return result;
        }
        /// <summary>
        /// Four-row key/value table of the structural index estimate, the method description, the
        /// lowered constraint row and the number of constraint differentiations.
        /// </summary>
        static TNumber IndexTable(WorksheetModel model)
        {
            TNumber[,] data = new TNumber[,]
            {
                { Text("StructuralEstimate"), new TNumber(model.Model.EstimatedIndex) },
                { Text("Method"), Text("matching of highest derivatives/algebraic unknowns, with restricted holonomic reduction") },
                { Text("LoweredConstraintRow"), new TNumber(model.Model.LoweredConstraintEquation) },
                { Text("ConstraintDifferentiations"), new TNumber(model.Model.ConstraintDifferentiationCount) }
            };
            return Matrix(data);
        }
        /// <summary>
        /// Table with a header row, one row per integration residual and one row per initial
        /// constraint. Each row gives its kind, the rendered expression and its unit as a
        /// unit-carrying 1.
        /// </summary>
        static TNumber ReducedEquations(WorksheetModel model, string time)
        {
            Expr[] residuals = model.Model.IntegrationEquations;
            Expr[] initial = model.Model.InitialConstraintEquations;
            List<TNumber[]> rows = new List<TNumber[]>();
            rows.Add(new[] { Text("Kind"), Text("Residual in canonical coordinates"), Text("Unit") });
            // LoweredConstraintEquation is compared with the 1-based position, so a value of 0 or
            // any out-of-range value marks no row as "differentiated".
            for (int i = 0; i < residuals.Length; i++)
                rows.Add(new[] { Text(i + 1 == model.Model.LoweredConstraintEquation ? "differentiated" : "original"), Text(DisplayExpr(residuals[i], time)), WorksheetModel.Scalar(1, model.ResidualUnits[i]) });
            for (int i = 0; i < initial.Length; i++)
                rows.Add(new[] { Text("initial constraint"), Text(DisplayExpr(initial[i], time)), WorksheetModel.Scalar(1, model.InitialConstraintUnits[i]) });
            return Matrix(Rows(rows));
        }
        /// <summary>
        /// Renders an expression tree recursively as text in terms of the time name t. Numbers use
        /// 15 significant digits in invariant culture, and variables are shown as their label
        /// applied to t.
        /// </summary>
        static string DisplayExpr(Expr e, string t)
        {
            switch (e.Type)
            {
                case Expr.Kind.Number: return e.Value.ToString("G15", CultureInfo.InvariantCulture);
                case Expr.Kind.Time: return t;
                case Expr.Kind.Variable: return WorksheetModel.Label(e.Name, e.Order) + "(" + t + ")";
                case Expr.Kind.Unary: return e.Name + "(" + DisplayExpr(e.Left, t) + ")";
                default:
                    {
                        string l = DisplayExpr(e.Left, t), r = DisplayExpr(e.Right, t);
                        // One-character names are drawn as parenthesized infix operators, for
                        // example "(a + b)". Longer names become two-argument calls such as
                        // "name(a, b)".
                        return e.Name.Length == 1 ? "(" + l + " " + e.Name + " " + r + ")" : e.Name + "(" + l + ", " + r + ")";
                    }
            }
        }
        /// <summary>
        /// Encodes the initial state as a tagged column of four cells: the tag text, a state table,
        /// a residual column and the diagnostics text. The state table has a header row plus one
        /// row per component, and the Differential column is 1 or 0.
        /// </summary>
        static TNumber EncodeInitial(WorksheetModel w, InitialResult initial)
        {
            int n = w.Model.Size;
            TNumber[,] rows = new TNumber[n + 1, 4];
            rows[0, 0] = Text("State"); rows[0, 1] = Text("Y"); rows[0, 2] = Text("Y'"); rows[0, 3] = Text("Differential");
            string[] names = w.Model.Names;
            bool[] diff = w.Model.Differential;
            for (int i = 0; i < n; i++)
            {
                rows[i + 1, 0] = Text(names[i]);
                rows[i + 1, 1] = WorksheetModel.Scalar(initial.Values[i], w.StateUnits[i]);
                // Derivatives are shown only for differential components, with unit state unit
                // divided by axis unit. Algebraic components get "n/a".
                rows[i + 1, 2] = diff[i] ? WorksheetModel.Scalar(initial.Derivatives[i], WorksheetModel.QuotientUnit(w.StateUnits[i], w.AxisUnit)) : Text("n/a");
                rows[i + 1, 3] = new TNumber(diff[i] ? 1 : 0);
            }
            // The residual column is sized by EquationUnits, and each initial residual gets the
            // unit of its own equation.
            TNumber[,] residual = new TNumber[w.EquationUnits.Length, 1];
            for (int i = 0; i < residual.GetLength(0); i++) residual[i, 0] = WorksheetModel.Scalar(initial.Residuals[i], w.EquationUnits[i]);
            return Matrix(new TNumber[,] { { Text("AdvancedDAE/Initial/1") }, { Matrix(rows) }, { Matrix(residual) }, { Text(initial.Diagnostics.ToString()) } });
        }
        /// <summary>
        /// Evaluates one Jacobian block at the consistent initial point, with weights ay on ∂F/∂y
        /// and ap on ∂F/∂y'. "y" gives ∂F/∂y, "yp" gives ∂F/∂y', and "combined" gives ∂F/∂y +
        /// cj·∂F/∂y'. Every entry is multiplied by sign.
        /// </summary>
        static TNumber JacobianMatrix(WorksheetModel w, InitialResult initial, string mode, bool normalized, double cj, SolverOptions options, double sign = 1.0)
        {
            int n = w.Model.Size;
            double[,] raw = new double[n, n];
            double ay, ap; bool yp = mode == "yp";
            switch (mode)
            {
                case "y": ay = 1; ap = 0; break;
                case "yp": ay = 0; ap = 1; break;
                case "combined": ay = 1; ap = cj; break;
                default: throw new ArgumentException("Поддерживаются y, yp, combined, p и варианты с суффиксом -normalized.");
            }
            w.Model.JacobianBlock(w.Start, initial.Values, initial.Derivatives, ay, ap, raw, false);
            TNumber[,] result = new TNumber[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    double v = sign * raw[i, j];
                    // Any non-finite entry aborts the whole matrix rather than returning a partial
                    // one.
                    if (!Expr.Finite(v)) throw new ArgumentException("Якобиан не определён в выбранной точке.");
                    // Only the pure y' block uses state unit divided by axis unit for columns.
                    // "combined" uses the state unit.
                    MItem unit = yp ? WorksheetModel.QuotientUnit(w.StateUnits[j], w.AxisUnit) : w.StateUnits[j];
                    // Normalized entries are unitless: v·stateScale[j]/residualScale[i], with a
                    // missing scale array treated as 1. For example, v = 4 with state scale 2 and
                    // residual scale 8 gives 1. Otherwise the entry carries residual unit divided
                    // by column unit.
                    result[i, j] = normalized ? new TNumber(v * (options.StateScales?[j] ?? 1.0) / (options.ResidualScales?[i] ?? 1.0)) : WorksheetModel.Scalar(v, WorksheetModel.QuotientUnit(w.ResidualUnits[i], unit));
                }
            return Matrix(result);
        }
        /// <summary>
        /// Approximates ∂F/∂p by a central difference for one named scalar worksheet parameter. The
        /// consistent y and y' are held fixed while the model is rebuilt with p shifted up and
        /// down.
        /// </summary>
        static TNumber ParameterJacobian(Entry[] modelArgs, WorksheetModel w, InitialResult initial, Store context, Entry argument)
        {
            Entry argumentEntry = WorksheetModel.Unwrap(argument);
            if (argumentEntry.Type != TermType.Operand || string.IsNullOrWhiteSpace(argumentEntry.Text)) throw new ArgumentException("Передайте имя скалярного параметра, заданного выше на листе.");
            string parameter = argumentEntry.Text;
            // A quoted argument is evaluated and its text used as the parameter name, and a plain
            // operand is used as written.
            if (parameter.StartsWith("\"", StringComparison.Ordinal)) parameter = ReadText(WorksheetModel.Eval(argumentEntry, context));
            SMath.Math.Numeric.BaseEntry parameterValue = WorksheetModel.ReadNumber(new Entry(parameter), context, "параметр " + parameter);
            MItem parameterUnit = WorksheetModel.UnitOf(parameterValue);
            double t = w.Start;
            // Each call defines the parameter in a child Store, rebuilds the model at the start
            // time and returns its residual. A changed component list or lowered constraint row is
            // rejected, since the two residual vectors would no longer line up.
            double[] evaluate(double shift)
            {
                using (Store ctx = new Store(context))
                {
                    ctx.AddDefinition(parameter, ToEntry(WorksheetModel.Scalar(shift, parameterUnit)));
                    WorksheetModel shifted = new WorksheetModel(ctx, modelArgs, modelArgs[2], t, w.AxisUnit, true);
                    if (!shifted.Model.Names.SequenceEqual(w.Model.Names) || shifted.Model.LoweredConstraintEquation != w.Model.LoweredConstraintEquation) throw new ArgumentException("Изменение параметра меняет структуру системы.");
                    double[] r = new double[w.Model.Size];
                    shifted.Model.Residual(t, initial.Values, initial.Derivatives, r);
                    // Dependencies recorded while rebuilding are copied into the outer context
                    // before the child store is disposed.
                    context.RegionDependencies.AddRange(ctx.RegionDependencies);
                    return r;
                }
            }
            double p0 = parameterValue.ToDouble();
            // The step is relative to |p0| and falls back to an absolute step when p0 is zero. For
            // example, p0 = 2 gives a step of about 1.211e-5, and the residual is evaluated at 2 ±
            // step.
            double step = 6.055454452393343e-06 * (p0 == 0 ? 1.0 : Math.Abs(p0));
            double[] up = evaluate(p0 + step), down = evaluate(p0 - step);
            TNumber[,] result = new TNumber[w.Model.Size, 1];
            for (int i = 0; i < up.Length; i++)
            {
                // Symmetric difference (F(p+h) − F(p−h)) / 2h, carried in residual unit divided by
                // parameter unit.
                double d = (up[i] - down[i]) / (2 * step);
                if (!Expr.Finite(d)) throw new ArgumentException("Производная по параметру вне числового диапазона.");
                result[i, 0] = WorksheetModel.Scalar(d, WorksheetModel.QuotientUnit(w.ResidualUnits[i], parameterUnit));
            }
            return Matrix(result);
        }

        /// <summary>
        /// Registers help entries in the profile's language. DAEInvariant is added twice, for its
        /// three-argument and four-argument forms.
        /// </summary>
        static void AddMonitoringTerms(List<TermInfo> terms, SessionProfile profile)
        {
            string T(string ru, string en) => LocalText(profile, ru, en);
            string solution = T("решение", "solution");
            terms.Add(Term("DAEConstraints", T("Контролирует невязки исходных уравнений по сохранённым узлам.", "Monitors original residuals at stored trajectory nodes."), new[] { solution, T("допуски по уравнениям", "row tolerances") }));
            string invariantDescription = T("Проверяет заданную сохраняемую величину на выходной сетке.", "Checks a specified conserved quantity at output nodes.");
            string value = T("ряд или функция", "series or function");
            string tolerance = T("абсолютный допуск", "absolute tolerance");
            terms.Add(Term("DAEInvariant", invariantDescription, new[] { solution, value, tolerance }));
            terms.Add(Term("DAEInvariant", invariantDescription, new[] { solution, value, tolerance, T("опорное значение", "reference value") }));
        }

        /// <summary>
        /// Handles only DAEConstraints with exactly two arguments and DAEInvariant with three or
        /// four. Any other call returns false with result left null. The trajectory is read before
        /// either monitor runs.
        /// </summary>
        static bool TryMonitoring(Entry call, Store context, out TNumber result)
        {
            result = null;
            bool constraints = call.Text == "DAEConstraints";
            if ((constraints && call.ArgsCount != 2) ||
                (!constraints && (call.Text != "DAEInvariant" || call.ArgsCount < 3 || call.ArgsCount > 4))) return false;
            TMatrix trajectory = ReadTrajectory(call.Items[0], context);
            result = constraints
                ? MonitorConstraints(trajectory, call.Items[1], context)
                : MonitorInvariant(trajectory, call.Items, context);
            return true;
        }
        /// <summary>
        /// Produces a header row plus one row per residual column, giving the maximum absolute
        /// residual, where it occurs, its ratio to the tolerance and the trapezoidal integral of
        /// |residual| over the time column.
        /// </summary>
        static TNumber MonitorConstraints(TMatrix trajectory, Entry tolerances, Store context)
        {
            TMatrix names, values, units, dense;
            TrajectoryTables(trajectory, out names, out values, out units, out dense);
            // Column 0 is skipped. Residual columns are those whose header starts with "F:", and a
            // null header counts as empty.
            int[] constraintRows = Enumerable.Range(1, names.GetLength(1) - 1).Where(i => (ReadText(names[0, i]) ?? "").StartsWith("F:", StringComparison.Ordinal)).ToArray();
            string toleranceName = LocalText(context, "допуски по уравнениям", "row tolerances");
            TNumber[] limits = DynamicsVector(WorksheetModel.Eval(tolerances, context), toleranceName);
            // Exactly one tolerance per residual column is required, and a trajectory with no
            // residual columns is rejected.
            if (constraintRows.Length == 0 || limits.Length != constraintRows.Length)
                throw new ArgumentException(LocalText(context, "Укажите положительный допуск для каждой строки невязки.", "Supply a positive tolerance for every residual row."));
            // The dense table is preferred when the trajectory carries one, and the values table
            // is the fallback.
            TMatrix samples = dense ?? values;
            int nodes = samples.GetLength(0);
            MItem timeUnit = WorksheetModel.UnitOf(units[0, 0].obj);
            TNumber[,] table = new TNumber[constraintRows.Length + 1, 8];
            string[] header = { "Residual", "Unit", "Tolerance", "MaxAbsolute", "At", "MaxOverTolerance", "IntegratedAbsolute", "Status" };
            for (int i = 0; i < header.Length; i++) table[0, i] = Text(header[i]);
            Action cancellation = DynamicsCancellation(context);
            for (int index = 0; index < constraintRows.Length; index++)
            {
                int row = constraintRows[index];
                string label = ReadText(names[0, row]);
                MItem residualUnit = WorksheetModel.UnitOf(units[0, row].obj);
                double tolerance = MonitorValue(limits[index].obj, residualUnit, false, context, label);
                if (!(tolerance > 0)) throw MonitorLimit(context);
                // Maximum, time and integral start from the first node, so a single-node
                // trajectory reports that node with an integral of 0.
                double previousTime = Cell(samples, 0, 0), maxTime = previousTime, previousValue = Math.Abs(Cell(samples, 0, row)), max = previousValue, integrated = 0;
                for (int node = 1; node < nodes; node++)
                {
                    // Cancellation is polled on nodes 1, 257, 513 and so on, once every 256 nodes.
                    if ((node & 255) == 1) cancellation();
                    double nodeTime = Cell(samples, node, 0), value = Math.Abs(Cell(samples, node, row));
                    // Time must be non-decreasing. Repeated times are accepted and add nothing to
                    // the integral.
                    if (nodeTime < previousTime) throw new ArgumentException(LocalText(context, "Координаты траектории расположены не по порядку.", "The trajectory coordinates are out of order."));
                    // Trapezoid rule. For example, |r| values of 1 and 3 over a time step of 2 add
                    // 4.
                    integrated += (0.5 * previousValue + 0.5 * value) * (nodeTime - previousTime);
                    if (value > max) { max = value; maxTime = nodeTime; }
                    previousValue = value; previousTime = nodeTime;
                }
                if (!Expr.Finite(integrated) || !Expr.Finite(max / tolerance)) throw MonitorRange(context);
                table[index + 1, 0] = Text(label); table[index + 1, 1] = units[0, row]; table[index + 1, 2] = limits[index];
                table[index + 1, 3] = WorksheetModel.Scalar(max, residualUnit); table[index + 1, 4] = WorksheetModel.Scalar(maxTime, timeUnit);
                table[index + 1, 5] = new TNumber(max / tolerance); table[index + 1, 6] = WorksheetModel.Scalar(integrated, WorksheetModel.ProductUnit(residualUnit, timeUnit));
                // Only the sampled nodes are compared, and a maximum equal to the tolerance counts
                // as within the limit.
                table[index + 1, 7] = Text(max > tolerance ? "exceeded" : "within_sampled_limit");
            }
            return Matrix(table);
        }
        /// <summary>
        /// Compares an observable with a reference on the distinct time values. Without a fourth
        /// argument the reference is the observable at the start. The result is a two-cell column
        /// of a metadata table and a time/value/difference series.
        /// </summary>
        static TNumber MonitorInvariant(TMatrix trajectory, Entry[] args, Store context)
        {
            DynamicsView values = new DynamicsView(trajectory, context);
            DynamicsObservable target = new DynamicsObservable(values, args[1], context);
            double tolerance = MonitorValue(WorksheetModel.ReadNumber(args[2], context, LocalText(context, "допуск", "tolerance")), target.Unit, false, context, "tolerance");
            if (!(tolerance > 0)) throw MonitorLimit(context);
            double reference = args.Length == 3 ? target.Value(values.Start) : MonitorValue(WorksheetModel.ReadNumber(args[3], context, LocalText(context, "опорное значение", "reference")), target.Unit, true, context, "reference");
            double max = 0, scaled = 0, max_time = values.Start;
            // Distinct keeps the first occurrence of each time in its original order, and more
            // than 100000 points are refused.
            double[] grid = values.Time.Distinct().ToArray();
            if (grid.Length > 100000) throw new ArgumentException(LocalText(context, "Слишком много точек для контроля.", "Too many monitoring points."));
            TNumber[,] series = new TNumber[grid.Length, 3];
            MItem axisUnit = values.Unit(0);
            Action cancellation = DynamicsCancellation(context);
            for (int i = 0; i < grid.Length; i++)
            {
                cancellation();
                double t = grid[i], observed = target.Value(t), difference = observed - reference;
                if (!Expr.Finite(difference)) throw MonitorRange(context);
                double d = Math.Abs(difference);
                // Keeps the sum of squares relative to the running maximum, so large differences
                // are never squared directly. For example, differences 1 then 2 give scaled = 1,
                // then 1 + 1·(1/2)² = 1.25 with max 2. RMS is then 2·√(1.25/2) ≈ 1.581, which
                // equals √((1 + 4)/2).
                if (d > max) { scaled = 1 + scaled * (max / d) * (max / d); max = d; max_time = t; }
                else if (max > 0) scaled += (d / max) * (d / max);
                series[i, 0] = WorksheetModel.Scalar(t, axisUnit); series[i, 1] = WorksheetModel.Scalar(observed, target.Unit); series[i, 2] = WorksheetModel.Scalar(difference, target.Unit);
            }
            TNumber[,] metadata = new TNumber[,]
            {
                { Text("Status"), Text(max > tolerance ? "exceeded" : "within_sampled_limit") },
                { Text("Reference"), WorksheetModel.Scalar(reference, target.Unit) },
                { Text("Tolerance"), WorksheetModel.Scalar(tolerance, target.Unit) },
                { Text("MaxAbsolute"), WorksheetModel.Scalar(max, target.Unit) },
                { Text("At"), WorksheetModel.Scalar(max_time, axisUnit) },
                { Text("RMS"), WorksheetModel.Scalar(max * Math.Sqrt(Math.Min(1.0, scaled / grid.Length)), target.Unit) },
                { Text("Samples"), new TNumber(grid.Length) },
                { Text("Unit"), WorksheetModel.Scalar(1, target.Unit) },
                { Text("AxisUnit"), WorksheetModel.Scalar(1, axisUnit) }
            };
            return Matrix(new TNumber[,] { { Matrix(metadata) }, { Matrix(series) } });
        }
        /// <summary>
        /// Reads a real value and checks its unit against the expected one. The flag passed on is
        /// true only when zero is allowed, the value is zero and it has no units. Tolerances pass
        /// false, and an explicit reference passes true.
        /// </summary>
        static double MonitorValue(SMath.Math.Numeric.BaseEntry number, MItem unit, bool allowZero, Store context, string name)
        {
            double value = Real(number, name);
            WorksheetModel.RequireSame(WorksheetModel.UnitOf(number), unit, allowZero && value == 0 && !number.HasUnits, name, LocalText(context, "Ошибка размерности: ", "Dimensional mismatch: "));
            return value;
        }
        /// <summary>
        /// Localized error factories shared by both monitors, for non-positive tolerances and
        /// non-finite results.
        /// </summary>
        static ArgumentException MonitorLimit(Store context) => new ArgumentException(LocalText(context, "Допуск контроля должен быть положительным.", "The monitoring tolerance must be positive."));
        static ArgumentException MonitorRange(Store context) => new ArgumentException(LocalText(context, "Результат контроля вышел за числовой диапазон.", "A monitoring result is outside the representable range."));

        /// <summary>
        /// Registers one Russian-only DAEFit help entry with six argument labels.
        /// </summary>
        static void AddParameterFitTerms(List<TermInfo> terms)
        {
            terms.Add(Term("DAEFit", "Подбор одного параметра DAE по измерениям траектории.", new[] { "решение DAE", "параметр", "ряд", "измерения", "нижняя граница", "верхняя граница" }));
        }
    }
}
