using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows.Forms;
using AdvancedDae.Core;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using SMath.Controls;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender
    {
        /// <summary>
        /// Runs a hybrid simulation. It parses the DAEMode blocks in args[0] and prepares one
        /// worksheet per mode. It reads the DAETransition rules in args[6]. It then integrates from
        /// the mode named in args[5], one segment at a time. Each segment ends either at the end
        /// time or on a single transition event. The encoded segments are joined into one
        /// trajectory. The loop ends when a segment finishes without stopping on an event.
        /// </summary>
        private static TNumber SolveHybrid(Entry[] args, Store context)
        {
            // The stopwatch starts before any parsing, so the elapsed time handed to the run scope
            // and encoder includes setup of every mode.
            Stopwatch watch = Stopwatch.StartNew();
            // Mode names are compared ordinally, so names that differ only in case count as
            // distinct modes.
            var modes = new Dictionary<string, HybridMode>(StringComparer.Ordinal);
            Entry[] rawModes = WorksheetModel.Block(args[0], LocalText(context, "режимы", "modes"), false);
            // The mode count is checked before any mode is parsed or prepared.
            if (rawModes.Length > 16) throw new ArgumentException(LocalText(context, "Допускается до 16 режимов.", "At most 16 modes are allowed."));
            foreach (Entry raw in rawModes)
            {
                Entry mode = WorksheetModel.Unwrap(raw);
                // Each entry must unwrap to exactly DAEMode with two arguments, a name and an
                // equation block.
                if (mode.Type != TermType.Function || mode.Text != "DAEMode" || mode.ArgsCount != 2)
                    throw new ArgumentException(LocalText(context, "Запишите каждый режим как DAEMode(имя, уравнения).", "Write each mode as DAEMode(name, equations)."));
                string name = HybridName(mode.Items[0], context);
                // A repeated name is rejected here rather than silently replacing the earlier mode
                // in the dictionary.
                if (modes.ContainsKey(name)) throw new ArgumentException(LocalText(context, "Повторяющийся режим ", "Duplicate mode ") + name);
                modes.Add(name, new HybridMode { Name = name, Equations = mode.Items[1] });
            }
            string initialModeName = HybridName(args[5], context);
            HybridMode initialMode;
            if (!modes.TryGetValue(initialModeName, out initialMode)) throw new ArgumentException(LocalText(context, "Неизвестный начальный режим ", "Unknown initial mode ") + initialModeName);
            Entry zero = new Entry("0");
            // The argument vector has the layout PrepareSolve expects: slot 0 holds the equations
            // and slots 1 to 4 come from args[1..4]. Slot 5 is args[7] or 0, slot 6 is always 0,
            // and slot 7 is args[8] or 0. The same array is reused for every mode, with only slot
            // 0 swapped.
            Entry[] shared = new Entry[] { initialMode.Equations, args[1], args[2], args[3], args[4], args.Length >= 8 ? args[7] : zero, zero, args.Length >= 9 ? args[8] : zero };
            double startTime, endTime;
            MItem timeUnit;
            WorksheetOptions firstOptions;
            // Only the initial mode's preparation supplies start time, end time, time unit and the
            // options used for joining results. Later calls discard these outputs.
            initialMode.Worksheet = PrepareSolve(shared, context, out startTime, out endTime, out timeUnit, out firstOptions);
            initialMode.Options = firstOptions;
            double time = startTime;
            var run = new HybridRunScope { context = context, watch = watch, firstOptions = firstOptions, time = time, args = args };
            // Before the other modes are prepared, slot 1 is replaced by zero. Slot 7 becomes a
            // block built by run.UnitDefinition from the initial worksheet's outputs whose second
            // tuple item is 0. Every later mode is therefore prepared from these values, not from
            // the caller's originals.
            shared[1] = zero;
            shared[7] = BlockOf(initialMode.Worksheet.Outputs.Where(output => output.Item2 == 0).Select(run.UnitDefinition).ToList());
            foreach (HybridMode mode in modes.Values)
            {
                // The stop check runs once per mode, because preparing many modes can be slow
                // before integration starts.
                run.ThrowIfStopped();
                if (mode == initialMode) continue;
                shared[0] = mode.Equations;
                WorksheetOptions modeOptions;
                mode.Worksheet = PrepareSolve(shared, context, out _, out _, out _, out modeOptions);
                mode.Options = modeOptions;
                // Each mode is compared only with the initial mode. Because equality of layout
                // carries over, any two modes end up with matching layouts.
                CheckHybridLayout(initialMode.Worksheet, mode.Worksheet, context);
            }
            // The cancellation callback is installed only after all modes exist, so every mode's
            // solver shares the same run scope.
            foreach (HybridMode mode in modes.Values) mode.Options.Solver.CancellationRequested = run.CheckAndContinue;
            // Transitions are read after all worksheets are prepared, because reset expressions
            // and event functions compile against the source mode's worksheet.
            ReadHybridTransitions(args[6], modes, context, run.ThrowIfStopped);
            // The event array keeps the order of Outgoing, so hit.EventIndex below maps straight
            // back to the transition that fired.
            foreach (HybridMode mode in modes.Values) mode.Options.Solver.Events = mode.Outgoing.Select(transition => transition.Event).ToArray();

            HybridMode activeMode = initialMode;
            InitialConditions initial = initialMode.Worksheet.Initial;
            TMatrix trajectory = null;
            // The switches counter equals the number of transitions already taken. It is passed to
            // HybridResult and checked against the limit.
            for (int switches = 0;; ++switches)
            {
                run.ThrowIfStopped();
                WorksheetModel activeWorksheet = activeMode.Worksheet;
                WorksheetOptions activeOptions = activeMode.Options;
                // After a switch the state and residual scales are recomputed for the new mode's
                // initial values. Only the automatic ones are cleared, so user-supplied scales
                // survive.
                if (switches > 0 && (activeOptions.AutomaticStateScales || activeOptions.AutomaticResidualScales))
                {
                    if (activeOptions.AutomaticStateScales) activeOptions.Solver.StateScales = null;
                    if (activeOptions.AutomaticResidualScales) activeOptions.Solver.ResidualScales = null;
                    SetAutomaticScales(activeWorksheet, activeOptions.Solver, endTime - startTime, time, initial);
                }
                Solution segment;
                // A transition that lands exactly on the end time leaves no interval to integrate.
                // The code only computes consistent initial values and wraps them as a one-point
                // Solution, so the trajectory still records the post-switch state.
                if (switches > 0 && time == endTime)
                {
                    InitialResult initialResult = Solver.Initialize(activeWorksheet.Model, time, initial, activeOptions.Solver, CancellationToken.None);
                    segment = new Solution(activeWorksheet.Model, new List<double> { time }, new List<double[]> { initialResult.Values }, new List<double[]> { initialResult.Derivatives }, new List<double[]> { initialResult.Residuals }, new List<EventHit>(), initialResult.Diagnostics, new List<double> { time }, new List<double[]> { initialResult.Values }, new List<double[]> { initialResult.Derivatives }, activeOptions.Solver);
                }
                else segment = Solver.Solve(activeWorksheet.Model, time, endTime, initial, activeOptions.Solver);
                TMatrix encodedSegment = CheckTrajectory(Encode(activeWorksheet, segment, timeUnit, activeOptions, run.ElapsedSeconds, run.ThrowIfStopped));
                // The first segment becomes the trajectory as-is. Each later segment is appended
                // under the first mode's MaxResultCells limit.
                trajectory = trajectory is null ? encodedSegment : CheckTrajectory(JoinTrajectories(trajectory, encodedSegment, firstOptions.MaxResultCells, run.ThrowIfStopped, context));
                // A segment that ends without an event means the end time was reached, which is
                // the only normal exit of the loop.
                if (!segment.Diagnostics.StoppedOnEvent) return HybridResult(trajectory, switches, activeMode.Name, context);
                // Two transitions firing at the same instant leave the target mode undefined, so
                // the run fails with the time of the last sample.
                if (segment.Events.Length != 1) throw new DaeSolveException("HYBRID_AMBIGUOUS", segment.Times[segment.Times.Length - 1], LocalText(context, "Одновременно сработали несколько переходов", "Multiple transitions fired at the same time"), 0);
                EventHit hit = segment.Events[0];
                // Because && binds tighter than ||, the run fails in two cases: when the next
                // switch would exceed HybridTransitionLimit, or when a second or later switch
                // happens at the same time as the previous one. This prevents endless zero-length
                // mode chattering.
                if (switches + 1 > HybridTransitionLimit || switches > 0 && hit.Time == time) throw new DaeSolveException("HYBRID_SWITCH_LIMIT", hit.Time, LocalText(context, "Достигнут предел переходов или повторилось переключение без продвижения по времени", "Transition limit reached or consecutive switches occurred without advancing time"), 0);
                var transition = activeMode.Outgoing[hit.EventIndex];
                // The next initial conditions are built from the event state of the mode being
                // left, mapped onto the target mode's indices.
                initial = HybridInitial(activeMode.Worksheet, transition, hit, context);
                // run.time is kept in step with the local time so the run scope sees where the
                // current segment starts.
                run.time = time = hit.Time;
                activeMode = transition.Target;
            }
        }
        /// <summary>
        /// Evaluates the entry and reads it as text. A null result, whitespace only, or more than
        /// 80 characters is rejected with the same message.
        /// </summary>
        private static string HybridName(Entry raw, Store context)
        {
            string value = ReadText(WorksheetModel.Eval(raw, context));
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80) throw new ArgumentException(LocalText(context, "Укажите имя режима или перехода в кавычках, до 80 символов.", "Enter a quoted mode or transition name with at most 80 characters."));
            return value;
        }
        /// <summary>
        /// Makes sure two modes have interchangeable state vectors. It compares output count, model
        /// size, per-variable order, whether each output is a state, the differential flag of each
        /// state, the equation count and the unit of every residual row.
        /// </summary>
        private static void CheckHybridLayout(WorksheetModel first, WorksheetModel other, Store context)
        {
            string message = LocalText(context, "Режимы должны иметь одинаковые переменные, порядки производных и типы состояний.", "Modes must share variable names, derivative orders and state types.");
            if (first.Outputs.Count != other.Outputs.Count || first.Model.Size != other.Model.Size) throw new ArgumentException(message);
            foreach (Tuple<string, int, MItem> output in first.Outputs)
            {
                // Output names come from the first model, so each name is looked up in both models
                // for its order.
                if (first.Model.Order(output.Item1) != other.Model.Order(output.Item1)) throw new ArgumentException(message);
                int left = first.Model.StateIndex(output.Item1, output.Item2), right = other.Model.StateIndex(output.Item1, output.Item2);
                // An output must be a state in both models or in neither. When it is a state in
                // both, both must be differential or both algebraic.
                if ((left < 0) != (right < 0) || left >= 0 && first.Model.Differential[left] != other.Model.Differential[right]) throw new ArgumentException(message);
            }
            string what = LocalText(context, "размерность строки невязки между режимами", "residual row dimensions across modes");
            if (first.EquationUnits.Length != other.EquationUnits.Length) throw new ArgumentException(LocalText(context, "В режимах должно быть одинаковое число уравнений.", "Modes must have the same number of equations."));
            // Residual rows are compared by position. Row k of one mode must have the same unit as
            // row k of the initial mode.
            for (int index = 0; index < first.EquationUnits.Length; index++) WorksheetModel.RequireSame(other.EquationUnits[index], first.EquationUnits[index], false, what, "Ошибка размерности: ");
        }
        /// <summary>
        /// Parses each DAETransition and appends it to its source mode's Outgoing list. The check
        /// callback lets a stop request interrupt a long rule list.
        /// </summary>
        private static void ReadHybridTransitions(Entry raw, Dictionary<string, HybridMode> modes, Store context, Action check)
        {
            Entry[] rules = WorksheetModel.Block(raw, LocalText(context, "переходы", "transitions"), true);
            if (rules.Length > HybridTransitionLimit) throw new ArgumentException(LocalText(context, "Допускается до 64 правил перехода.", "At most 64 transition rules are allowed."));
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Entry ruleRaw in rules)
            {
                check();
                Entry rule = WorksheetModel.Unwrap(ruleRaw);
                // The accepted argument order is source, target, event expression and direction,
                // then optionally a reset block and a name, giving four to six arguments.
                if (rule.Type != TermType.Function || rule.Text != "DAETransition" || rule.ArgsCount < 4 || rule.ArgsCount > 6) throw new ArgumentException(LocalText(context, "Запишите переход через DAETransition.", "Write transitions using DAETransition."));
                string source = HybridName(rule.Items[0], context), target = HybridName(rule.Items[1], context);
                HybridMode sourceMode, targetMode;
                if (!modes.TryGetValue(source, out sourceMode) || !modes.TryGetValue(target, out targetMode)) throw new ArgumentException(LocalText(context, "Неизвестный режим в переходе ", "Unknown mode in transition ") + source + " → " + target);
                // An unnamed rule is named "source → target". Two unnamed rules between the same
                // pair of modes therefore collide and are rejected on the next line.
                string name = rule.ArgsCount == 6 ? HybridName(rule.Items[5], context) : source + " → " + target;
                if (!names.Add(name)) throw new ArgumentException(LocalText(context, "Укажите уникальные имена переходов.", "Use unique transition names."));
                // The direction is read as an integer bounded by -1 and 1 and passed on to the
                // EventFunction.
                int direction = WorksheetModel.ReadInt(rule.Items[3], context, LocalText(context, "направление", "direction"), -1, 1);
                var resets = new Dictionary<int, Func<double, double[], double[], double>>();
                if (rule.ArgsCount >= 5)
                {
                    Entry[] rawResets = WorksheetModel.Block(rule.Items[4], LocalText(context, "сбросы", "resets"), true);
                    foreach (Entry resetRaw in rawResets)
                    {
                        int index;
                        // Each reset is compiled against the source worksheet, which reports the
                        // state index it assigns. That index is the key later used in
                        // HybridInitial.
                        Func<double, double[], double[], double> reset = sourceMode.Worksheet.CompileHybridReset(resetRaw, out index);
                        // Within one rule a state index may be reset only once.
                        if (resets.ContainsKey(index)) throw new ArgumentException(LocalText(context, "Состояние сбрасывается дважды в одном переходе.", "A state is reset twice in one transition."));
                        resets.Add(index, reset);
                    }
                }
                // The order in which rules are appended fixes the event index the solver reports
                // for this source mode.
                sourceMode.Outgoing.Add(new HybridTransition { Target = targetMode, Resets = resets, Event = new EventFunction(name, sourceMode.Worksheet.Model, sourceMode.Worksheet.Event(rule.Items[2]), true, direction) });
            }
        }
        /// <summary>
        /// Builds the target mode's starting point from an event hit. Only outputs that are states
        /// in the source model are carried over.
        /// </summary>
        private static InitialConditions HybridInitial(WorksheetModel source, HybridTransition transition, EventHit hit, Store context)
        {
            Model target = transition.Target.Worksheet.Model;
            var next = new InitialConditions(target.Size);
            foreach (Tuple<string, int, MItem> output in source.Outputs)
            {
                int sourceIndex = source.Model.StateIndex(output.Item1, output.Item2);
                if (sourceIndex < 0) continue;
                int targetIndex = target.StateIndex(output.Item1, output.Item2);
                // targetIndex is valid here because the layout check required state presence to
                // match. For an algebraic target state the source value is passed only as a guess,
                // which initialization may change.
                if (!target.Differential[targetIndex]) next.Guesses[targetIndex] = hit.Values[sourceIndex];
                else
                {
                    double value;
                    Func<double, double[], double[], double> reset;
                    // A differential state takes its reset value if this transition resets its
                    // source index. Otherwise it keeps the value it had at the hit. The reset
                    // receives the hit time, all values and all derivatives.
                    value = transition.Resets.TryGetValue(sourceIndex, out reset) ? reset(hit.Time, hit.Values, hit.Derivatives) : hit.Values[sourceIndex];
                    // A NaN or infinite reset result stops the run, naming the variable by its
                    // label.
                    if (!Expr.Finite(value)) throw new DaeSolveException("HYBRID_RESET", hit.Time, LocalText(context, "Сброс вернул неконечное значение для ", "Reset returned a non-finite value for ") + WorksheetModel.Label(output.Item1, output.Item2), 0);
                    next.Values[targetIndex] = value;
                    // The pre-switch derivative is kept only as a guess for the target's
                    // derivatives.
                    next.DerivativeGuesses[targetIndex] = hit.Derivatives[sourceIndex];
                }
            }
            return next;
        }
        /// <summary>
        /// Repackages the joined trajectory as an eight-row column. It rebuilds the diagnostics in
        /// row 7 with two extra rows, Transitions and FinalMode, and replaces row 3 with a summary
        /// label. Example: five diagnostic rows become seven, and the label reads "Transitions: 2.
        /// Final mode: b.".
        /// </summary>
        private static TNumber HybridResult(TMatrix trajectory, int switches, string mode, Store context)
        {
            TMatrix rows = (TMatrix)PublicDiagnostics(trajectory[7, 0]).obj;
            int count = rows.GetLength(0);
            var extended = new TNumber[count + 2, 2];
            for (int row = 0; row < count; row++) { extended[row, 0] = rows[row, 0]; extended[row, 1] = rows[row, 1]; }
            extended[count, 0] = Text("Transitions"); extended[count, 1] = new TNumber(switches);
            extended[count + 1, 0] = Text("FinalMode"); extended[count + 1, 1] = Text(mode);
            TNumber extendedDiagnostics = Matrix(extended);
            // Saved models attached to the trajectory are reattached to the rebuilt diagnostics,
            // because building a new matrix would otherwise drop them.
            TMatrix saved = SavedModels(trajectory);
            if (!(saved is null)) extendedDiagnostics = WithSavedModels(extendedDiagnostics, saved);
            string label = LocalText(context, "Переходов: ", "Transitions: ") + switches + LocalText(context, ". Конечный режим: ", ". Final mode: ") + mode + ".";
            return Matrix(new TNumber[,] { { trajectory[0, 0] }, { trajectory[1, 0] }, { trajectory[2, 0] }, { Text(label) }, { trajectory[4, 0] }, { trajectory[5, 0] }, { trajectory[6, 0] }, { extendedDiagnostics } });
        }

        /// <summary>
        /// Registers one DAEMassSolve overload for each prefix of 7, 8 and 9 parameters, and
        /// DAEStructure overloads with 4 and 5 parameters.
        /// </summary>
        private static void AddMassAndStructureTerms(List<TermInfo> terms)
        {
            string[] parameters = { "M", "f", "переменные", "начальные условия", "координата", "начало", "конец", "настройки", "единицы" };
            for (int count = 7; count <= parameters.Length; count++)
                terms.Add(Term("DAEMassSolve", "Решение M·y′=f с постоянной матрицей масс.", parameters.Take(count).ToArray()));
            string[] structure = { "уравнения", "начальные условия", "координата", "начало", "единицы" };
            for (int count = 4; count <= structure.Length; count++)
                terms.Add(Term("DAEStructure", "Матрица инцидентности, вычислительные блоки и структурный ранг.", structure.Take(count).ToArray()));
        }
        /// <summary>
        /// Turns M·y′=f into ordinary worksheet equations and hands them to Solve. The arguments
        /// are M, f, the variables, the initial conditions, the axis, start, end, and optional
        /// settings and units.
        /// </summary>
        private static TNumber MassSolve(Entry[] args, Store context)
        {
            Entry[] states = WorksheetModel.Block(args[2], "переменные матрицы масс", false);
            Entry[] right = WorksheetModel.Block(args[1], "правая часть матрицы масс", false);
            TMatrix massMatrix = WorksheetModel.Eval(args[0], context).obj as TMatrix;
            Entry axis = WorksheetModel.Unwrap(args[4]);
            int size = states.Length;
            // M must be square with size equal to the number of variables, and f must have that
            // many rows.
            if (massMatrix == null || massMatrix.GetLength(0) != size || massMatrix.GetLength(1) != size || right.Length != size)
                throw new ArgumentException("Для M·y′=f нужны квадратная матрица M, столбец переменных и столбец f той же размерности.");
            Entry[] derivatives = new Entry[size];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < size; index++)
            {
                Entry state = WorksheetModel.Unwrap(states[index]);
                // Each variable must be a one-argument function of the same axis symbol, must not
                // already end in a prime, and must appear only once.
                if (state.Type != TermType.Function || state.ArgsCount != 1 || WorksheetModel.Unwrap(state.Items[0]).Text != axis.Text || state.Text.EndsWith("'", StringComparison.Ordinal) || !seen.Add(state.Text)) throw new ArgumentException("Задайте переменные один раз в виде x(t), z(t) и с общей координатой.");
                // The derivative entry is formed by appending a prime to the function name and
                // applying it to the shared axis.
                derivatives[index] = new Entry(state.Text + "'", TermType.Function, new[] { axis });
            }
            var equations = new List<Entry>();
            for (int row = 0; row < size; row++)
            {
                Entry lhs = null;
                for (int column = 0; column < size; column++)
                {
                    TNumber weight = massMatrix[row, column];
                    // Zero weights are skipped. Row [2, 0, -1] for x, y, z becomes 2·x′(t) +
                    // (-1)·z′(t) ≡ f₁.
                    if (Real(weight.obj, "элемент матрицы масс") == 0) continue;
                    Entry product = new Entry("*", TermType.Operator, ToEntry(weight), derivatives[column]);
                    lhs = lhs == null ? product : new Entry("+", TermType.Operator, lhs, product);
                }
                // A row of all zeros produces 0 ≡ f, which makes that row purely algebraic.
                equations.Add(new Entry("≡", TermType.Operator, lhs ?? new Entry("0"), right[row]));
            }
            // The arguments are rebuilt in Solve's layout: equations, initial conditions, axis,
            // start, end, settings or 0, a fixed 0, and units or 0.
            Entry[] solverArgs = { BlockOf(equations), args[3], args[4], args[5], args[6], args.Length >= 8 ? args[7] : new Entry("0"), new Entry("0"), args.Length >= 9 ? args[8] : new Entry("0") };
            return Solve(solverArgs, context, null, null);
        }
        private static TNumber WorksheetStructure(Entry[] args, Store context)
        {
            // The analysis point must be numeric. Its value and unit set the worksheet's axis
            // position.
            BaseEntry axisInput = WorksheetModel.ReadNumber(args[3], context, "координата структурного анализа");
            Entry zero = new Entry("0");
            // args[3] fills both the start and end slots because structure is examined at one
            // point only.
            Entry[] shared = { args[0], args[1], args[2], args[3], args[3], zero, zero, args.Length == 5 ? args[4] : zero };
            WorksheetModel worksheet = new WorksheetModel(context, shared, args[2], axisInput.ToDouble(), WorksheetModel.UnitOf(axisInput), true);
            return DescribeStructure(worksheet);
        }
        /// <summary>
        /// Returns three items: an incidence table, a block table giving each state's matched
        /// equation and block, and the structural rank.
        /// </summary>
        private static TNumber DescribeStructure(WorksheetModel worksheet)
        {
            Model model = worksheet.Model;
            string[] names = model.Names;
            bool[,] graph = model.JacobianStructure();
            int n = model.Size;
            var incidenceTable = new TNumber[n + 1, n + 1];
            // Row 0 holds the state names and column 0 holds 1-based equation numbers, so the
            // table is (n+1)×(n+1).
            incidenceTable[0, 0] = Text("F / y,y′");
            for (int c = 0; c < n; ++c) incidenceTable[0, c + 1] = Text(names[c]);
            for (int r = 0; r < n; ++r)
            {
                incidenceTable[r + 1, 0] = new TNumber(r + 1);
                for (int c = 0; c < n; ++c) incidenceTable[r + 1, c + 1] = new TNumber(graph[r, c] ? 1 : 0);
            }

            // assigned[column] holds the equation row matched to that state column, or -1 when
            // unmatched.
            int[] assigned = Enumerable.Repeat(-1, n).ToArray();
            // Looks for an augmenting path from one equation row. It takes a free column the row
            // depends on, or re-matches the column's current owner elsewhere. seen stops a column
            // being tried twice within one search.
            bool Match(int row, bool[] seen)
            {
                for (int column = 0; column < n; ++column)
                {
                    if (!graph[row, column] || seen[column]) continue;
                    seen[column] = true;
                    if (assigned[column] < 0 || Match(assigned[column], seen)) { assigned[column] = row; return true; }
                }
                return false;
            }
            int rank = 0;
            // Each row gets a fresh seen array. The number of successful searches is the size of a
            // maximum matching, reported as the structural rank.
            for (int r = 0; r < n; ++r) if (Match(r, new bool[n])) ++rank;

            // Tarjan's block-triangular decomposition on the assigned pattern.
            int[] number = Enumerable.Repeat(-1, n).ToArray(), low = new int[n], block = new int[n];
            // inStack marks columns still on the stack, so back edges only update low within the
            // component still being built.
            bool[] inStack = new bool[n];
            var stack = new Stack<int>();
            int index = 0, blockCount = 0;
            // Walks an edge from a column to every column that its matched equation references,
            // and numbers columns in visit order. When low equals number the column is the root of
            // a strongly connected component, and its members are popped and given the next block
            // number.
            void Visit(int column)
            {
                number[column] = low[column] = index++;
                stack.Push(column); inStack[column] = true;
                for (int neighbour = 0; neighbour < n; ++neighbour)
                {
                    if (assigned[column] < 0 || !graph[assigned[column], neighbour]) continue;
                    if (number[neighbour] < 0) { Visit(neighbour); low[column] = Math.Min(low[column], low[neighbour]); }
                    else if (inStack[neighbour]) low[column] = Math.Min(low[column], number[neighbour]);
                }
                if (low[column] != number[column]) return;
                ++blockCount;
                int member;
                do
                {
                    member = stack.Pop(); inStack[member] = false; block[member] = blockCount;
                }
                while (member != column);
            }
            // Blocks are computed only for a perfect matching. Otherwise every block stays 0, and
            // unmatched states show 0 as their equation after the +1 below.
            if (rank == n) for (int c = 0; c < n; ++c) if (number[c] < 0) Visit(c);

            var blockTable = new TNumber[n + 1, 3];
            blockTable[0, 0] = Text("State"); blockTable[0, 1] = Text("Matched equation"); blockTable[0, 2] = Text("Block");
            for (int column = 0; column < n; ++column)
            {
                blockTable[column + 1, 0] = Text(names[column]);
                // The matched equation is shown 1-based so it lines up with the incidence table's
                // row numbers.
                blockTable[column + 1, 1] = new TNumber(assigned[column] + 1);
                blockTable[column + 1, 2] = new TNumber(block[column]);
            }
            return Matrix(new TNumber[,] { { Matrix(incidenceTable) }, { Matrix(blockTable) }, { new TNumber(rank) } });
        }

        /// <summary>
        /// Registers DAEInit, DAECheck, DAEIndex, DAEReduce and DAELinearize with 4 to 6 parameters
        /// each, and DAEJacobian with 5 to 8 parameters.
        /// </summary>
        private static void AddInspectionTerms(List<TermInfo> terms)
        {
            string[] names = { "DAEInit", "DAECheck", "DAEIndex", "DAEReduce", "DAELinearize" };
            string[] meanings =
            {
                "Согласует начальное состояние без интегрирования.",
                "Проверяет структуру, размерности, локальный ранг и начальные условия.",
                "Оценка структурного индекса и информация о преобразовании.",
                "Показывает систему после поддерживаемого понижения индекса.",
                "Локальная неявная линеаризация E δy′ = A δy."
            };
            string[] parameters = { "уравнения", "начальные условия", "координата", "точка", "единицы", "настройки" };
            for (int index = 0; index < names.Length; index++)
                for (int count = 4; count <= parameters.Length; count++)
                    terms.Add(Term(names[index], meanings[index], parameters.Take(count).ToArray()));
            string[] jacobian = { "уравнения", "начальные условия", "координата", "точка", "вид матрицы", "единицы", "настройки", "cj или имя параметра" };
            for (int count = 5; count <= jacobian.Length; count++)
                terms.Add(Term("DAEJacobian", "Якобиан системы по состоянию, производной или параметру.", jacobian.Take(count).ToArray()));
        }
        /// <summary>
        /// Returns false for names or argument counts it does not handle, so the caller can try
        /// other handlers. Otherwise it evaluates the call and returns true.
        /// </summary>
        private static bool TryInspection(Entry call, Store context, out TNumber result)
        {
            result = null;
            switch (call.Text)
            {
                case "DAEInit": if (call.ArgsCount < 4 || call.ArgsCount > 6) return false; break;
                case "DAECheck": if (call.ArgsCount < 4 || call.ArgsCount > 6) return false; break;
                case "DAEIndex": if (call.ArgsCount < 4 || call.ArgsCount > 6) return false; break;
                case "DAEReduce": if (call.ArgsCount < 4 || call.ArgsCount > 6) return false; break;
                case "DAELinearize": if (call.ArgsCount < 4 || call.ArgsCount > 6) return false; break;
                case "DAEJacobian": if (call.ArgsCount < 5 || call.ArgsCount > 8) return false; break;
                default: return false;
            }
            bool isJacobian = call.Text == "DAEJacobian";
            Entry[] args = call.Items;
            // DAEJacobian takes the matrix kind at position 4, which moves units to 5 and options
            // to 6. The other functions have units at 4 and options at 5.
            int unitsIndex = isJacobian ? 5 : 4;
            Entry units = args.Length > unitsIndex ? args[unitsIndex] : new Entry("0");
            Entry options = args.Length > unitsIndex + 1 ? args[unitsIndex + 1] : null;
            // The inspection point args[3] fills both start and end, as in the structure analysis.
            Entry[] modelArgs = { args[0], args[1], args[2], args[3], args[3], new Entry("0"), new Entry("0"), units };
            // DAECheck runs before InspectionModel and initialization, so it receives the raw
            // arguments and options.
            if (call.Text == "DAECheck") { result = CheckModel(modelArgs, options, context); return true; }
            WorksheetOptions config;
            WorksheetModel worksheet = InspectionModel(modelArgs, options, context, out config);
            if (call.Text == "DAEIndex") { result = IndexTable(worksheet); return true; }
            if (call.Text == "DAEReduce") { result = ReducedEquations(worksheet, args[2].Text); return true; }
            // DAEInit, DAELinearize and DAEJacobian all work from the same consistent initial
            // point.
            InitialResult initial = Solver.Initialize(worksheet.Model, worksheet.Start, worksheet.Initial, config.Solver, CancellationToken.None);
            if (call.Text == "DAEInit") { result = EncodeInitial(worksheet, initial); return true; }
            if (call.Text == "DAELinearize")
            {
                // The last argument is 1.0 for E and -1.0 for A. Both matrices are built at the
                // initialized point without normalization.
                TNumber derivativeJacobian = JacobianMatrix(worksheet, initial, "yp", false, 0.0, config.Solver, 1.0);
                TNumber stateJacobian = JacobianMatrix(worksheet, initial, "y", false, 0.0, config.Solver, -1.0);
                result = Matrix(new TNumber[,] { { Text("E"), derivativeJacobian }, { Text("A"), stateJacobian } });
                return true;
            }
            // The kind must evaluate to text. It is lowercased, so "YP" and "yp" are the same
            // kind.
            string jacobianKind = ReadText(WorksheetModel.Eval(args[4], context))?.ToLowerInvariant();
            if (jacobianKind == null) throw new ArgumentException("Вид якобиана укажите в кавычках: y, yp, combined или p.");
            // A "-normalized" suffix is stripped and recorded. For example "yp-normalized" becomes
            // kind "yp" with normalised set to true.
            bool normalised = jacobianKind.EndsWith("-normalized", StringComparison.Ordinal);
            if (normalised) jacobianKind = jacobianKind.Substring(0, jacobianKind.Length - "-normalized".Length);
            if (jacobianKind == "p")
            {
                // The parameter Jacobian needs the parameter name as the eighth argument and does
                // not allow the normalized suffix.
                if (args.Length != 8 || normalised) throw new ArgumentException("Для p передайте восьмым аргументом имя параметра листа.");
                result = ParameterJacobian(modelArgs, worksheet, initial, context, args[7]);
                return true;
            }
            double cj = 1.0;
            // For other kinds an eighth argument is allowed only with combined. It is read as cj
            // in the inverse of the axis unit; without it cj is 1.0.
            if (args.Length == 8)
            {
                if (jacobianKind != "combined") throw new ArgumentException("Последний аргумент cj применим только к combined.");
                MItem inverseAxisUnit = WorksheetModel.QuotientUnit(null, worksheet.AxisUnit);
                cj = OptionNumber(WorksheetModel.Eval(args[7], context), inverseAxisUnit, "коэффициент cj", true);
            }
            result = JacobianMatrix(worksheet, initial, jacobianKind, normalised, cj, config.Solver, 1.0);
            return true;
        }
        /// <summary>
        /// Builds the worksheet at the inspection point using the index-reduction choice from the
        /// options. It then parses the full options and installs a cancellation callback. That
        /// callback fires on worksheet cancel, aborted action, or once MaxSeconds have passed since
        /// this method finished parsing options.
        /// </summary>
        private static WorksheetModel InspectionModel(Entry[] modelArgs, Entry options, Store context, out WorksheetOptions config)
        {
            BaseEntry axisInput = WorksheetModel.ReadNumber(modelArgs[3], context, "координата анализа");
            IReadOnlyDictionary<string, TNumber> values = OptionMap(options, context);
            WorksheetModel model = new WorksheetModel(context, modelArgs, modelArgs[2], axisInput.ToDouble(), WorksheetModel.UnitOf(axisInput), ReadIndexReduction(values));
            config = ParseOptions(options, values, context, model, null, 1.0);
            double seconds = config.MaxSeconds;
            Stopwatch watch = Stopwatch.StartNew();
            config.Solver.CancellationRequested = () => context.Cancel || context.ActionAborted || watch.Elapsed.TotalSeconds > seconds;
            return model;
        }
    }
}
