/*
 * Nested helper types of the plugin that read a saved DAESolve trajectory record and answer
 * queries on it. DynamicsView splits the record into header, data, unit and dense tables and reads
 * series at a time, either by table interpolation through AtSeries or, when a Store is given,
 * through a DenseQuery. DenseQuery restores a serialized model for the segment that covers a time
 * and re-evaluates algebraic states, derivatives and residuals. DynamicsObservable turns a series
 * name or a worksheet function into a function of time with a fixed unit. DynamicsScenario re-runs
 * a DAESolve call with named parameters bound in a scoped Store, guarded by the shared solving
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AdvancedDae.Core;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin {
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, SMath.Controls.IPluginMenuExtender {
        /// <summary>
        /// Column 0 of Headers is the independent variable. Names ending in an apostrophe are
        /// stored derivatives and names starting with "F:" are residual rows; every other column
        /// counts as a state.
        /// </summary>
        private sealed class DynamicsView {
            private readonly DenseQuery query;
            internal readonly TMatrix Headers, Data, Units, Dense;
            internal readonly double[] Time, Knots, Events;
            internal readonly int[] StateColumns, ResidualColumns;

            /// <summary>
            /// Reads the trajectory table from the worksheet expression and builds the view with
            /// DenseQuery enabled.
            /// </summary>
            internal DynamicsView(Entry expression, Store store) : this(ReadTrajectory(expression, store), store) {}
            internal DynamicsView(TMatrix record, Store store = null) {
                TrajectoryTables(record, out Headers, out Data, out Units, out Dense);
                // Without a store no DenseQuery exists, so At answers only from the stored tables.
                if (store != null) query = new DenseQuery(record, Headers, Data, Units, Dense, store);
                Time = Enumerable.Range(0, Data.GetLength(0)).Select(i => Real(Data[i, 0].obj, "независимая переменная")).ToArray();
                // Knots come from the dense table when the record has one, otherwise from the node
                // rows in Data.
                TMatrix grid = Dense ?? Data;
                Knots = Enumerable.Range(0, grid.GetLength(0)).Select(i => Real(grid[i, 0].obj, "узел траектории")).ToArray();
                // Row 4 of the record holds the event table; the range starting at 1 skips its
                // first row, and column 1 gives each event time.
                TMatrix hits = (TMatrix)record[4, 0].obj;
                Events = Enumerable.Range(1, hits.GetLength(0) - 1).Select(i => Real(hits[i, 1].obj, "момент события")).ToArray();
                StateColumns = Enumerable.Range(1, Headers.GetLength(1) - 1).Where(i => !Name(i).EndsWith("'", StringComparison.Ordinal) && !Name(i).StartsWith("F:", StringComparison.Ordinal)).ToArray();
                ResidualColumns = Enumerable.Range(1, Headers.GetLength(1) - 1).Where(i => Name(i).StartsWith("F:", StringComparison.Ordinal)).ToArray();
            }
            internal string Name(int column) { return ReadText(Headers[0, column]); }
            internal MItem Unit(int column) { return WorksheetModel.UnitOf(Units[0, column].obj); }
            /// <summary>
            /// Start and End are the first and last rows of Data, not a computed minimum and
            /// maximum.
            /// </summary>
            internal double Start { get { return Time[0]; } }
            internal double End { get { return Time[Time.Length - 1]; } }
            /// <summary>
            /// The scan includes column 0, so the independent variable can also be found by name.
            /// </summary>
            internal int Find(string name) {
                for (int i = 0; i < Headers.GetLength(1); i++) if (Name(i) == name) return i;
                throw new ArgumentException("В траектории нет ряда «" + name + "». Список рядов показывает DAENames.");
            }
            /// <summary>
            /// Only plain values (derivative 0) go through DenseQuery; any derivative order is read
            /// from the tables by AtSeries.
            /// </summary>
            internal double At(int column, double t, int derivative = 0) {
                return Real((query == null || derivative != 0 ? AtSeries(Headers, Data, Units, Dense, column, t, derivative) : query.At(column, t)).obj, "величина вдоль траектории");
            }
            internal double ReadTime(Entry value, Store store) {
                BaseEntry quantity = WorksheetModel.ReadNumber(value, store, "граница или момент на траектории");
                // The quantity's unit must match the independent variable's; a bare zero without
                // units is accepted, so 0 works for a time measured in seconds.
                WorksheetModel.RequireSame(WorksheetModel.UnitOf(quantity), Unit(0), quantity.ToDouble() == 0 && !quantity.HasUnits, "независимая переменная траектории", "Ошибка размерности: ");
                double t = Real(quantity, "граница или момент на траектории");
                // Both bounds are inclusive and no extrapolation is done.
                if (t < Start || t > End) throw new ArgumentException("Момент вне интервала траектории.");
                return t;
            }

            /// <summary>
            /// First looks for a stored series named with one apostrophe per order, e.g. "x''" for
            /// order 2. Otherwise only order 1 is available, as a difference quotient between
            /// neighbouring knots.
            /// </summary>
            internal TNumber Derivative(int column, int order, double t) {
                string name = Name(column) + new string('\'', order);
                for (int i = 1; i < Headers.GetLength(1); i++) if (Name(i) == name) return WorksheetModel.Scalar(At(i, t), Unit(i));
                if (order != 1 || Knots.Length < 2) throw new ArgumentException("Для ряда «" + Name(column) + "» не сохранена производная запрошенного порядка.");
                TMatrix grid = Dense ?? Data;
                int upper = 0, count = Knots.Length;
                // Binary search leaves upper at the first knot strictly greater than t. With Knots
                // {0, 1, 2} and t = 1, upper is 2, so the quotient uses knots 1 and 2.
                while (upper < count) { int mid = upper + (count - upper) / 2; if (Knots[mid] <= t) upper = mid + 1; else count = mid; }
                int next = upper, previous = next - 1;
                // At or past the last knot, next steps back over repeated knot times so previous
                // is strictly earlier: Knots {0, 1, 2, 2} with t = 2 gives next = 2, previous = 1.
                if (next == Knots.Length) { next = Knots.Length - 1; while (next > 0 && Knots[next - 1] == Knots[next]) next--; previous = next - 1; }
                // Fails when t lies before the first knot (previous = -1) or when no two distinct
                // knot times bracket it.
                if (previous < 0 || !(Knots[next] > Knots[previous])) throw new ArgumentException("Производная алгебраического ряда не определена в единственном узле.");
                // The result unit comes from DynamicsQuotient of the series unit and the
                // independent variable's unit.
                return WorksheetModel.Scalar((Real(grid[next, column].obj, "значение ряда") - Real(grid[previous, column].obj, "значение ряда")) / (Knots[next] - Knots[previous]), DynamicsQuotient(Unit(column), Unit(0)));
            }
        }

        /// <summary>
        /// Value maps a time to a plain number, and Unit is the unit every value must carry.
        /// </summary>
        private sealed class DynamicsObservable {
            internal readonly Func<double, double> Value;
            internal readonly MItem Unit;
            internal DynamicsObservable(DynamicsView view, Entry expression, Store context) {
                Entry value = WorksheetModel.Unwrap(expression);
                // An unquoted operand is taken as a function name; anything else is evaluated and
                // must yield a series name.
                if (value.Type == TermType.Operand && value.Text != null && !value.Text.StartsWith("\"", StringComparison.Ordinal)) {
                    // The 3 matches the three arguments passed at each call below: time, state
                    // vector and derivative vector.
                    string function = DynamicsFunction(value, 3, context);
                    Func<double, BaseEntry> evaluateAtTime = t => {
                        int[] columns = view.StateColumns;
                        TNumber[,] values = new TNumber[columns.Length, 1], derivatives = new TNumber[columns.Length, 1];
                        // Derivatives come from Derivative, so they are stored series where
                        // present and difference quotients otherwise.
                        for (int i = 0; i < columns.Length; i++) { values[i, 0] = WorksheetModel.Scalar(view.At(columns[i], t), view.Unit(columns[i])); derivatives[i, 0] = view.Derivative(columns[i], 1, t); }
                        return DynamicsCall(function, context, new[] { WorksheetModel.Scalar(t, view.Unit(0)), Matrix(values), Matrix(derivatives) }).obj;
                    };
                    // Unit is fixed from the first of start, midpoint and end that gives a nonzero
                    // or unit-bearing result; Distinct removes repeats when Start equals End. If
                    // all three are unitless zeros, Unit stays null.
                    foreach (double t in new[] { view.Start, view.Start + (view.End - view.Start) / 2, view.End }.Distinct()) {
                        BaseEntry first = evaluateAtTime(t);
                        if (Real(first, "выражение траектории") != 0 || first.HasUnits) { Unit = WorksheetModel.UnitOf(first); break; }
                    }
                    // Each later evaluation must match that unit, except a bare unitless zero.
                    Value = t => { BaseEntry ev = evaluateAtTime(t); double y = Real(ev, "выражение траектории"); WorksheetModel.RequireSame(WorksheetModel.UnitOf(ev), Unit, y == 0 && !ev.HasUnits, "выражение траектории", "Ошибка размерности: "); return y; };
                } else {
                    string name = ReadText(WorksheetModel.Eval(expression, context));
                    if (name == null) throw new ArgumentException("Передайте имя ряда в кавычках или имя функции q(t,y,yp) без скобок.");
                    // An unknown name throws from Find, pointing the user to DAENames.
                    int column = view.Find(name);
                    Unit = view.Unit(column);
                    Value = t => view.At(column, t);
                }
            }
        }

        /// <summary>
        /// Holds the arguments of a DAESolve call and re-solves it with chosen values for the named
        /// parameters.
        /// </summary>
        private sealed class DynamicsScenario {
            private readonly Entry[] model;
            private readonly string[] names;
            private readonly Store context;
            internal DynamicsScenario(Entry expression, Entry parameters, Store context, int count) {
                Entry root = WorksheetModel.Unwrap(expression);
                // The expression itself must be a DAESolve call with 2 to 9 arguments.
                if (root.Type != TermType.Function || root.Text != "DAESolve" || root.ArgsCount < 2 || root.ArgsCount > 9) throw new ArgumentException("Первый аргумент — вызов DAESolve с параметрами модели в виде переменных.");
                model = root.Items; names = DynamicsVector(WorksheetModel.Eval(parameters, context), "имена параметров").Select(ReadText).ToArray();
                // Requires exactly count names, distinct under ordinal comparison, each accepted
                // by IsScenarioParameterName.
                if (names.Length != count || names.Distinct(StringComparer.Ordinal).Count() != count || names.Any(n => !IsScenarioParameterName(n))) throw new ArgumentException("Укажите отдельное имя переменной в кавычках для каждого параметра.");
                this.context = context;
                var unused = MissingScenarioParameters(model, names, context, "Превышен предел сложности зависимостей параметров DAESolve.");
                // Unused names are listed in the order the user gave them.
                if (unused.Count != 0) throw new ArgumentException("[SCENARIO_PARAMETER_UNUSED] В доступных выражениях модели нет параметров: " + string.Join(", ", names.Where(unused.Contains)) + ". Если SMath уже вычислил зависимое значение, запишите зависимость в DAESolve или передайте параметр явным аргументом функции.");
            }
            internal TMatrix Evaluate(TNumber[] parameters, Func<bool> cancel = null) {
                // The shared solving flag blocks starting a scenario while another solve from here
                // is running.
                if (solving) throw new ArgumentException("Вложенная серия расчётов DAESolve не поддерживается.");
                using (Store scoped = new Store(context)) {
                    // parameters[i] is bound to names[i] in a child store, so the caller's context
                    // is not changed. The flag is set after the loop, so a failing definition
                    // leaves it clear.
                    for (int i = 0; i < names.Length; i++) scoped.AddDefinition(names[i], ScenarioParameterEntry(parameters[i], WorksheetModel.UnitOf(parameters[i].obj))); solving = true;
                    // The finally clears the flag and copies the scoped region dependencies to the
                    // context even when solving fails.
                    try { return CheckTrajectory(AdvancedDaePlugin.Solve(model, scoped, cancel, null)); } finally { solving = false; context.RegionDependencies.AddRange(scoped.RegionDependencies); }
                }
            }
            /// <summary>
            /// Solves with one parameter value and samples the series at each measurement time:
            /// row j holds that time and the series value, in the trajectory's units.
            /// </summary>
            internal TMatrix Solve(TNumber parameter, string series, Action tick, BaseEntry[] times, out MItem unit) {
                // The cancel callback only reports progress through tick and never asks to stop;
                // passing context turns on dense queries.
                var view = new DynamicsView(Evaluate(new[] { parameter }, () => { tick(); return false; }), context);
                int column = view.Find(series); unit = view.Unit(column);
                var table = new TNumber[times.Length, 2];
                // Each measurement time is checked against the independent variable's unit (bare
                // zero allowed), and tick runs once per row.
                for (int j = 0; j < times.Length; j++) { tick(); WorksheetModel.RequireSame(WorksheetModel.UnitOf(times[j]), view.Unit(0), times[j].ToDouble() == 0 && !times[j].HasUnits, "время измерения"); table[j, 0] = WorksheetModel.Scalar(times[j].ToDouble(), view.Unit(0)); table[j, 1] = WorksheetModel.Scalar(view.At(column, times[j].ToDouble()), unit); }
                return new TMatrix(table);
            }
        }

        /// <summary>
        /// One mode of a hybrid model: its equations, its own worksheet model and options, and the
        /// transitions leaving it.
        /// </summary>
        private sealed class HybridMode {
            internal string Name;
            internal Entry Equations;
            internal WorksheetModel Worksheet;
            internal WorksheetOptions Options;
            internal readonly List<HybridTransition> Outgoing = new List<HybridTransition>();
        }

        /// <summary>
        /// A transition from a mode to Target, fired by Event; Resets maps an int key to a function
        /// of a double and two double arrays.
        /// </summary>
        private sealed class HybridTransition {
            internal HybridMode Target;
            internal EventFunction Event;
            internal Dictionary<int, Func<double, double[], double[], double>> Resets;
        }

        /// <summary>
        /// Answers values between nodes by restoring the saved model of the covering segment and
        /// evaluating it at that time.
        /// </summary>
        private sealed class DenseQuery {
            private readonly Store store;
            private readonly TMatrix names, data, units, dense, segments;
            /// <summary>
            /// The constructor rejects empty or repeated names, so each name maps to exactly one
            /// column.
            /// </summary>
            private readonly Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.Ordinal);
            private Model model;
            private SolverOptions options;
            private string[] states;
            private bool[] differential;
            /// <summary>
            /// -1 means no segment is loaded yet; NaN never equals any time, so the first Evaluate
            /// always runs.
            /// </summary>
            private int loadedSegment = -1;
            private double lastTime = double.NaN;
            private double[] pointValues, pointDerivatives, pointResiduals;
            internal DenseQuery(TMatrix record, TMatrix names, TMatrix data, TMatrix units, TMatrix dense, Store store) {
                this.names = names; this.data = data; this.units = units; this.dense = dense; this.store = store; segments = SavedModels(record);
                for (int i = 0; i < names.GetLength(1); i++) { string n = ReadText(names[0, i]); if (String.IsNullOrEmpty(n) || columns.ContainsKey(n)) throw new ArgumentException("Повреждены имена рядов DAESolve."); columns.Add(n, i); }
            }
            internal TNumber At(int column, double t) {
                // Column 0 and times stored in the dense table are plain table reads.
                if (column == 0 || IsStoredTime(dense, t)) return AtSeries(names, data, units, dense, column, t, 0);
                if (IsStoredTime(data, t)) return AtSeries(names, data, units, null, column, t, 0);
                // The negated comparison also rejects a NaN time.
                if (!(t >= Cell(data, 0, 0) && t <= Cell(data, data.GetLength(0) - 1, 0))) throw new ArgumentException("Координата вне интервала результата; экстраполяция не выполняется.");
                string name = ReadText(names[0, column]); bool residual = name.StartsWith("F:", StringComparison.Ordinal);
                // A state whose derivative is stored is interpolated from the tables rather than
                // re-evaluated.
                if (!residual && columns.ContainsKey(name + "'")) return AtSeries(names, data, units, dense, column, t, 0);
                // With no covering segment, residuals cannot be rebuilt and throw; other series
                // fall back to interpolation.
                if (!LoadSegment(t)) {
                    if (residual) throw new DaeSolveException("RESIDUAL_MODEL_UNAVAILABLE", t, "В старом результате сохранены только узловые невязки. Пересчитайте исходную модель или запросите узел таблицы.");
                    return AtSeries(names, data, units, dense, column, t, 0);
                }
                int state = Array.IndexOf(states, name); bool hasAlgebraic = differential.Any(flag => !flag);
                // Residual rows and algebraic states, the latter only when the model has some, are
                // taken from a fresh evaluation.
                if (residual || (hasAlgebraic && state >= 0 && !differential[state])) {
                    Evaluate(t);
                    if (!residual) return WithUnit(column, pointValues[state]);
                    int equation;
                    // Residual names are 1-based: "F:2" reads pointResiduals[1].
                    if (!Int32.TryParse(name.Substring(2), out equation) || equation < 1 || equation > pointResiduals.Length) throw new ArgumentException("Повреждены строки невязок DAESolve.");
                    return WithUnit(column, pointResiduals[equation - 1]);
                }
                if (hasAlgebraic && name.EndsWith("'", StringComparison.Ordinal)) {
                    state = Array.IndexOf(states, name.Substring(0, name.Length - 1));
                    // A differential state's derivative is re-evaluated only if its apostrophe
                    // name is not itself a state.
                    if (state >= 0 && differential[state] && !states.Contains(name)) { Evaluate(t); return WithUnit(column, pointDerivatives[state]); }
                }
                return AtSeries(names, data, units, dense, column, t, 0);
            }
            private TNumber WithUnit(int col, double value) { return WorksheetModel.Scalar(value, WorksheetModel.UnitOf(units[0, col].obj)); }
            private void Evaluate(double t) {
                // Repeated queries at the same time reuse the cached point; Restore resets
                // lastTime so a new segment is recomputed.
                if (t == lastTime) return;
                double[] y = new double[states.Length], yp = new double[states.Length];
                // Every state is interpolated, but yp is read only for differential states, so
                // algebraic entries stay 0.
                for (int i = 0; i < states.Length; i++) { int col; if (!columns.TryGetValue(states[i], out col)) throw new ArgumentException("В траектории отсутствует сохранённое состояние «" + states[i] + "»."); y[i] = AtSeries(names, data, units, dense, col, t, 0).obj.ToDouble(); if (differential[i]) { int deriv; if (!columns.TryGetValue(states[i] + "'", out deriv)) throw new ArgumentException("В траектории отсутствует сохранённая производная «" + states[i] + "»."); yp[i] = AtSeries(names, data, units, dense, deriv, t, 0).obj.ToDouble(); } }
                // With algebraic states, ProjectAlgebraic corrects the interpolated point;
                // otherwise it is used as is and residuals are sized by OriginalEquationCount.
                if (differential.Any(flag => !flag)) { InitialResult projected = Solver.ProjectAlgebraic(model, t, y, yp, options, default(CancellationToken)); pointValues = projected.Values; pointDerivatives = projected.Derivatives; pointResiduals = projected.Residuals; }
                else { pointValues = y; pointDerivatives = yp; pointResiduals = new double[model.OriginalEquationCount]; model.OriginalResidual(t, y, yp, pointResiduals); }
                if (Array.Exists(pointResiduals, value => !Expr.Finite(value))) throw new DaeSolveException("NONFINITE_RESIDUAL", t, "Невязка плотного вывода не является конечной.");
                // lastTime is set only after the finiteness check, so a failed evaluation is
                // retried on the next query.
                lastTime = t;
            }
            private bool LoadSegment(double t) {
                if (segments == null) return false;
                // Rows are scanned from the last one back with inclusive bounds in columns 0 and
                // 1, so at a shared boundary the later segment wins.
                for (int row = segments.GetLength(0) - 1; row >= 0; row--) if (t >= Cell(segments, row, 0) && t <= Cell(segments, row, 1)) { if (row != loadedSegment) Restore(row); return true; }
                return false;
            }
            private void Restore(int row) {
                // Bad Base64 (FormatException), a truncated stream (EndOfStreamException, an
                // IOException) and a refused size or count (InvalidDataException) are rethrown as
                // a corrupt dense-output model.
                try {
                    string text = ReadText(segments[row, 2]);
                    // Text longer than the cap is refused before Base64 decoding.
                    if (text == null || text.Length > 2796204) throw new InvalidDataException();
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(text), false))
                    using (BinaryReader reader = new BinaryReader(stream)) {
                        if (stream.Length > SavedModelBytes) throw new InvalidDataException();
                        // Layout: ascending flag, state count (1 to 128), state names, equation
                        // count (1 to 128), equations, three tolerances, then five scale arrays.
                        bool ascending = reader.ReadBoolean(); int count = reader.ReadInt32(); if (count < 1 || count > 128) throw new InvalidDataException();
                        string[] restoredStates = new string[count]; for (int i = 0; i < count; i++) restoredStates[i] = reader.ReadString(); count = reader.ReadInt32(); if (count < 1 || count > 128) throw new InvalidDataException(); Equation[] restoredEquations = new Equation[count];
                        // Cancellation is checked between equations; each restored equation sets
                        // its expression equal to zero.
                        for (int i = 0; i < count; i++) { if (store.Cancel || store.ActionAborted) throw new OperationCanceledException(); restoredEquations[i] = new Equation(ReadExpression(reader, 1), Expr.Number(0)); }
                        SolverOptions restoredOptions = new SolverOptions {
                            RelativeTolerance = reader.ReadDouble(), AbsoluteTolerance = reader.ReadDouble(), ConstraintTolerance = reader.ReadDouble(), AbsoluteTolerances = ReadScale(reader), DerivativeAbsoluteTolerances = ReadScale(reader), StateScales = ReadScale(reader), ResidualScales = ReadScale(reader), ConstraintScales = ReadScale(reader),
                            CancellationRequested = () => store.Cancel || store.ActionAborted
                        };
                        // Trailing bytes after the last field mark the data as corrupt.
                        if (stream.Position != stream.Length) throw new InvalidDataException();
                        // Fields are assigned only after every read and Model.Build succeed, so a
                        // failed restore keeps the previously loaded segment.
                        model = Model.Build(restoredEquations, restoredStates, ascending); options = restoredOptions; states = model.Names; differential = model.Differential; loadedSegment = row; lastTime = double.NaN;
                    }
                } catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ArgumentException || exception is FormatException) { throw new ArgumentException("Повреждена модель плотного вывода DAESolve.", exception); }
            }
        }

        /// <summary>
        /// Per-worksheet solver settings: a 30-second limit, DefaultResultLimit cells, index
        /// lowering, scaling and dense output on, automatic state and residual scales off.
        /// </summary>
        private sealed class WorksheetOptions {
            internal readonly SolverOptions Solver = new SolverOptions();
            internal double MaxSeconds = 30;
            internal int MaxResultCells = DefaultResultLimit;
            internal bool LowerIndex = true, AutoScale = true, DenseOutput = true;
            internal bool AutomaticStateScales, AutomaticResidualScales;
        }
    }
}
