/*
 * Computes finite-difference sensitivities of simulated trajectories to scenario parameters, and
 * builds equilibrium maps by repeating a steady-state solve over a list of parameter values.
 * Sensitivity parses its arguments and passes them to SensitivityTable, which runs the scenario at
 * nominal, perturbed and, when needed, half-perturbed parameter vectors and samples every run at
 * the nominal time points. Equilibria first uses MissingScenarioParameters to confirm that the
 * named parameter reaches the equations. It then binds each value in a child Store, prepares and
 * solves the stationary problem seeded from the previous row, and checks that the Jacobian is
 * regular. The static solving flag is raised around each row's solve, and TryEquilibria rejects
 * calls made while it is set; after the first failing row, every later row is marked skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using AdvancedDae.Core;

namespace AdvancedDae.SMathPlugin {
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMenuExtender {
        /// <summary>
        /// Walks each model entry depth-first and removes a selected name once it appears as a bare
        /// variable reference. It also follows references and function calls into their worksheet
        /// definitions, and returns the names it never reached. Work is bounded: depth above 128 or
        /// more than 32000 visited nodes throws complexityError. The walk stops early once nothing
        /// is left missing.
        /// </summary>
        private static HashSet<string> MissingScenarioParameters(
            IEnumerable<Entry> model, string[] names, Store context,
            string complexityError) {
            var selected = new HashSet<string>(names, StringComparer.Ordinal);
            var missing = new HashSet<string>(selected, StringComparer.Ordinal);
            var visited = new HashSet<Definition>();
            int nodes = 0;
            // The delegate is assigned null first so that the anonymous method can call itself
            // through the variable.
            Action<Entry, HashSet<string>, int> visit =
                null;
            visit = delegate(Entry entry, HashSet<string> formalArguments, int depth) {
                if (entry == null || missing.Count == 0) return;
                if (context.Cancel || context.ActionAborted)
                    throw new OperationCanceledException();
                if (depth > 128 || ++nodes > 32000)
                    throw new ArgumentException(complexityError);
                // A reference is an operand with no arguments, i.e. a plain name rather than a
                // call or a literal expression.
                bool reference = entry.Type == TermType.Operand && entry.ArgsCount == 0;
                if (reference) {
                    // Inside a followed function definition, a name bound as one of its formal
                    // arguments is a local variable, not the scenario parameter, so it neither
                    // counts nor gets followed.
                    if (formalArguments != null && formalArguments.Contains(entry.Text))
                        return;
                    if (selected.Contains(entry.Text)) {
                        missing.Remove(entry.Text);
                        return;
                    }
                }
                // Arguments are scanned before the entry's own definition, so parameters passed
                // explicitly in a call are found without expanding the function body.
                if (entry.ArgsCount > 0)
                    foreach (Entry item in entry.Items) visit(item, formalArguments, depth + 1);
                Definition definition;
                // visited.Add returns false for a definition already expanded, so each definition
                // body is walked once; this also ends cycles between definitions that refer to
                // each other.
                if (missing.Count != 0 && (reference || entry.Type == TermType.Function)
                    && context.Contains(entry, out definition) && definition != null &&
                    !definition.IsDeleted && !definition.IsTerminator &&
                    definition.Result != null && visited.Add(definition)) {
                    // The formal set replaces the caller's set rather than extending it: inside a
                    // body, only that definition's own variables shadow names.
                    var formal = definition.Variables == null
                        ? null
                        : new HashSet<string>(definition.Variables.Select(v => v.Text),
                            StringComparer.Ordinal);
                    visit(definition.Result, formal, depth + 1);
                }
            };
            foreach (Entry entry in model) visit(entry, null, 0);
            return missing;
        }

        /// <summary>
        /// args[0] and args[1] build the scenario and args[2] gives the parameters. A fourth
        /// argument is the mode when it is text and there are exactly four arguments; otherwise it
        /// is read as the step vector. A fifth argument is always the mode. For example, (model,
        /// init, p, "normalized") uses default steps, while (model, init, p, h, "physical") uses
        /// explicit steps.
        /// </summary>
        private static TNumber Sensitivity(Entry[] args, Store context) {
            TNumber[] parameters = DynamicsNumbers(args[2], context, "параметры чувствительности");
            int n = parameters.Length;
            // The limit bounds the work, since each parameter costs at least two extra scenario
            // evaluations.
            if (n > 16) throw new ArgumentException("Допускается до 16 параметров чувствительности.");
            DynamicsScenario scenario = new DynamicsScenario(args[0], args[1], context, n);
            TNumber[] steps = null;
            string mode = "physical";
            if (args.Length >= 4) {
                TNumber fourth = WorksheetModel.Eval(args[3], context);
                string text = ReadText(fourth);
                if (text != null && args.Length == 4) mode = text;
                else steps = DynamicsVector(fourth, "шаги чувствительности");
            }
            if (args.Length == 5) mode = ReadText(WorksheetModel.Eval(args[4], context));
            bool normalized = mode == "normalized";
            if (!normalized && mode != "physical")
                throw new ArgumentException("Режим: «physical» или «normalized».");
            // The state units produced by the table are not needed here and are discarded.
            return Matrix(SensitivityTable(scenario, parameters, steps, normalized, context, out _));
        }

        /// <summary>
        /// Returns a single-element array for a scalar, or the evaluated vector for a matrix. When
        /// the expression is itself a mat or sys literal with two items beyond the element count,
        /// each of the first N items is read again on its own through ReadNumber instead of taken
        /// from the evaluated matrix.
        /// </summary>
        private static TNumber[] DynamicsNumbers(
            Entry expression, Store context, string purpose) {
            Entry unwrapped = WorksheetModel.Unwrap(expression);
            TNumber value = WorksheetModel.Eval(unwrapped, context);
            if (!(value.obj is TMatrix))
                return new[] { NumberForDynamics(WorksheetModel.ReadNumber(
                    unwrapped, context, purpose)) };
            TNumber[] preserved = DynamicsVector(value, purpose);
            if (unwrapped.Type == TermType.Function &&
                (unwrapped.Text == "mat" || unwrapped.Text == "sys") &&
                unwrapped.ArgsCount == preserved.Length + 2)
                return unwrapped.Items.Take(preserved.Length).Select(item =>
                    NumberForDynamics(WorksheetModel.ReadNumber(item, context, purpose))).ToArray();
            return preserved;
        }

        /// <summary>
        /// Rebuilds the value as a plain scalar from its double value and its unit.
        /// </summary>
        private static TNumber NumberForDynamics(BaseEntry value) {
            return WorksheetModel.Scalar(value.ToDouble(), WorksheetModel.UnitOf(value));
        }

        /// <summary>
        /// Produces one row per nominal time point. Column 0 holds time and column 1 + pi*n +
        /// column holds d(state)/d(parameter). For example, with p = 2 and n = 3 the table has 7
        /// columns, and parameter 1, state 2 lands in column 6. stateUnits returns the nominal
        /// state units in column order.
        /// </summary>
        private static TNumber[,] SensitivityTable(
            DynamicsScenario scenario, TNumber[] parameters, TNumber[] steps, bool normalized,
            Store context, out MItem[] stateUnits) {
            int p = parameters.Length;
            if (steps != null && steps.Length != p)
                throw new ArgumentException("Укажите по одному шагу на каждый параметр.");
            // A unitless zero parameter adopts its step's unit so that the perturbed values carry
            // a dimension; this writes into the caller's parameters array.
            if (steps != null)
                for (int i = 0; i < p; i++) {
                    BaseEntry value = parameters[i].obj;
                    BaseEntry step = steps[i].obj;
                    if (Real(value, "параметр") == 0 && !value.HasUnits && step.HasUnits)
                        parameters[i] = WorksheetModel.Scalar(0, WorksheetModel.UnitOf(step));
                }
            Action check = DynamicsCancellation(context);
            var nominal = new DynamicsView(scenario.Evaluate(parameters, null), null);
            int n = nominal.StateColumns.Length;
            stateUnits = nominal.StateColumns.Select(nominal.Unit).ToArray();
            // The cell count is computed in long so that the 100000-cell limit cannot be bypassed
            // by int overflow.
            if (n < 1 || (long)nominal.Time.Length * (p * n + 1) > 100000)
                throw new ArgumentException("Таблица чувствительности слишком велика или модель не содержит переменных.");
            var result = new TNumber[nominal.Time.Length, p * n + 1];
            for (int row = 0; row < nominal.Time.Length; row++)
                result[row, 0] = WorksheetModel.Scalar(nominal.Time[row], nominal.Unit(0));
            for (int pi = 0; pi < p; pi++) {
                check();
                TNumber center = parameters[pi];
                MItem parameterUnit = WorksheetModel.UnitOf(center.obj);
                double m = Real(center.obj, "параметр");
                // The default step is 1e-4 relative with a floor of 1e-7, and 1e-4 absolute at
                // zero. For example, m = 250 gives h = 0.025, while m = 1e-5 gives 1e-9, which is
                // raised to 1e-7.
                double h = m == 0 ? 1e-4 : Math.Max(1e-7, Math.Abs(m) * 1e-4);
                if (steps != null) {
                    MItem stepUnit = WorksheetModel.UnitOf(steps[pi].obj);
                    // A zero parameter without units takes the step's unit; any other parameter
                    // must already match the step's dimension.
                    if (m == 0 && parameterUnit == null) parameterUnit = stepUnit;
                    WorksheetModel.RequireSame(stepUnit, parameterUnit, false, "шаг параметра", "Ошибка размерности: ");
                    h = Real(steps[pi].obj, "шаг параметра");
                }
                double high = m + h, low = m - h;
                // The negated comparisons also reject a NaN step, and high > low rejects a step so
                // small that m + h and m - h round to the same double.
                if (!(h > 0) || !(high > low) || !Expr.Finite(high - low))
                    throw new ArgumentException("Шаг параметра должен быть положительным, конечным и различимым в double.");
                // Probes are cloned so that parameters keeps its nominal values while one entry at
                // a time is perturbed.
                var probes = (TNumber[])parameters.Clone();
                probes[pi] = WorksheetModel.Scalar(high, parameterUnit);
                var positive = new DynamicsView(scenario.Evaluate(probes, null), null);
                probes[pi] = WorksheetModel.Scalar(low, parameterUnit);
                var negative = new DynamicsView(scenario.Evaluate(probes, null), null);
                WorksheetModel.RequireSame(positive.Unit(0), nominal.Unit(0), false, "независимая переменная чувствительности", "Ошибка размерности: ");
                WorksheetModel.RequireSame(negative.Unit(0), nominal.Unit(0), false, "независимая переменная чувствительности", "Ошибка размерности: ");
                // Every perturbed run is sampled at every nominal time, so a run that a terminal
                // event ends earlier, or that starts later, cannot supply those samples.
                if (positive.Start > nominal.Start || negative.Start > nominal.Start ||
                    positive.End < nominal.End || negative.End < nominal.End)
                    throw new ArgumentException("Возмущённые траектории не покрывают исходный интервал. Проверьте терминальные события.");
                // The half-step runs are built lazily, at most once per parameter, and only if
                // some row of some state needs refinement.
                DynamicsView halfHigh = null, halfLow = null;
                double fineHigh = m + 0.5 * h, fineLow = m - 0.5 * h;
                for (int column = 0; column < n; column++) {
                    int state = nominal.StateColumns[column];
                    // State columns are looked up by name in each perturbed run rather than reused
                    // by the nominal column index.
                    int positiveColumn = positive.Find(nominal.Name(state));
                    int negativeColumn = negative.Find(nominal.Name(state));
                    WorksheetModel.RequireSame(positive.Unit(positiveColumn), nominal.Unit(state), false, "состояние чувствительности", "Ошибка размерности: ");
                    WorksheetModel.RequireSame(negative.Unit(negativeColumn), nominal.Unit(state), false, "состояние чувствительности", "Ошибка размерности: ");
                    // Physical sensitivity has unit state/parameter; normalized sensitivity is
                    // dimensionless.
                    MItem sensitivityUnit = normalized ? null : DynamicsQuotient(nominal.Unit(state), parameterUnit);
                    for (int row = 0; row < nominal.Time.Length; row++) {
                        double time = nominal.Time[row];
                        double nominalValue = nominal.At(state, time, 0);
                        double plus = positive.At(positiveColumn, time, 0);
                        double minus = negative.At(negativeColumn, time, 0);
                        // The forward and backward quotients should agree for a smooth dependence;
                        // a large gap between them points to a kink or an event that shifts with
                        // the parameter.
                        double oneSidedHigh = (plus - nominalValue) / (high - m);
                        double oneSidedLow = (nominalValue - minus) / (m - low);
                        double oneSidedError = Math.Abs(oneSidedHigh - oneSidedLow);
                        // Estimates the cancellation error of the differences: about 1e-11 of the
                        // largest magnitude, amplified by dividing by the step.
                        double roundingError = 1e-11 * Math.Max(Math.Abs(nominalValue),
                            Math.Max(Math.Abs(plus), Math.Abs(minus))) / h;
                        double value = (plus - minus) / (high - low);
                        // Refinement is triggered when the one-sided estimates differ by more than
                        // both the rounding estimate and 15% of the larger one. For example, 2.0
                        // and 1.5 differ by 0.5 > 0.3. The fineHigh/fineLow test skips refinement
                        // when half the step no longer moves m in double.
                        if (oneSidedError > Math.Max(roundingError,
                                0.15 * Math.Max(Math.Abs(oneSidedLow), Math.Abs(oneSidedHigh))) &&
                            fineHigh > m && fineLow < m) {
                            if (halfHigh == null) {
                                check();
                                probes[pi] = WorksheetModel.Scalar(fineHigh, parameterUnit);
                                halfHigh = new DynamicsView(scenario.Evaluate(probes, null), null);
                                probes[pi] = WorksheetModel.Scalar(fineLow, parameterUnit);
                                halfLow = new DynamicsView(scenario.Evaluate(probes, null), null);
                            }
                            if (time < halfHigh.Start || time > halfHigh.End ||
                                time < halfLow.Start || time > halfLow.End)
                                throw new ArgumentException("Уточнённые траектории не покрывают интервал чувствительности.");
                            // The half-step runs are looked up by state name at the same nominal
                            // time, just like the full-step runs.
                            double halfHighValue = halfHigh.At(halfHigh.Find(nominal.Name(state)), time, 0);
                            double halfLowValue = halfLow.At(
                                halfLow.Find(nominal.Name(state)), time, 0);
                            double halfStepError = Math.Abs(
                                (halfHighValue - nominalValue) / (fineHigh - m) -
                                (nominalValue - halfLowValue) / (m - fineLow));
                            // Halving the step must shrink the disagreement by more than a
                            // quarter. For example, a full-step gap of 0.5 with a half-step gap of
                            // 0.4 (at least 0.375) throws, while a half-step gap of 0.2 is
                            // accepted, as long as the gap also exceeds twice the rounding
                            // estimate.
                            if (halfStepError >= 0.75 * oneSidedError && halfStepError > 2 * roundingError)
                                throw new DaeSolveException("SENSITIVITY_UNRESOLVED", time,
                                    "Односторонние оценки чувствительности расходятся. " +
                                    "Проверьте излом, шаг параметра и допуски", 0);
                            // An accepted refinement replaces the full-step central difference
                            // with the half-step central difference.
                            value = (halfHighValue - halfLowValue) / (fineHigh - fineLow);
                        }
                        if (normalized) {
                            if (nominalValue == 0)
                                throw new ArgumentException("Нормированная чувствительность неопределена при нулевом состоянии.");
                            // The normalized value is the relative sensitivity (m / x)·dx/dm. For
                            // example, dx/dm = 3 with m = 2 and x = 4 gives 1.5.
                            value *= m / nominalValue;
                        }
                        if (!Expr.Finite(value))
                            throw new ArgumentException("Чувствительность вышла за диапазон double.");
                        result[row, 1 + pi * n + column] = WorksheetModel.Scalar(value, sensitivityUnit);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Registers DAEEquilibria with its three argument descriptions, in Russian or English
        /// according to the session profile.
        /// </summary>
        private static void AddEquilibriumTerms(List<TermInfo> terms, SessionProfile profile) {
            terms.Add(Term("DAEEquilibria",
                LocalText(profile, "Карта стационарных состояний и их локальной устойчивости по значениям одного параметра.",
                    "Tracks equilibria and their local stability across values of one parameter."),
                LocalText(profile, "вызов DAESteadyState", "DAESteadyState call"),
                LocalText(profile, "имя параметра", "parameter name"),
                LocalText(profile, "значения параметра", "parameter values")));
        }

        /// <summary>
        /// Returns false without evaluating anything unless the call is DAEEquilibria with exactly
        /// three arguments. A set solving flag means the call is being evaluated while another
        /// model is being solved, and it is rejected.
        /// </summary>
        private static bool TryEquilibria(Entry call, Store context, out TNumber result) {
            result = null;
            if (call.Text != "DAEEquilibria" || call.ArgsCount != 3) return false;
            if (solving)
                throw new ArgumentException(LocalText(context,
                    "Вложенный расчёт DAEEquilibria внутри модели не поддерживается.",
                    "DAEEquilibria cannot run inside another model."));
            result = Equilibria(call.Items, context);
            return true;
        }

        /// <summary>
        /// Returns a matrix with one row per parameter value and six columns: parameter, status,
        /// stability, normalized residual, states, and diagnostic. The first row that fails stops
        /// continuation, and every later row is marked skipped.
        /// </summary>
        private static TNumber Equilibria(Entry[] args, Store context) {
            Stopwatch watch = Stopwatch.StartNew();
            Entry callExpression = WorksheetModel.Unwrap(args[0]);
            // The DAESteadyState call is not evaluated as a whole; its argument entries are
            // reused, so it must be a literal call with 4 to 6 arguments.
            if (callExpression.Type != TermType.Function ||
                callExpression.Text != "DAESteadyState" ||
                callExpression.ArgsCount < 4 || callExpression.ArgsCount > 6)
                throw new ArgumentException(LocalText(context,
                    "Передайте вызов DAESteadyState первым аргументом.",
                    "Pass a DAESteadyState call as the first argument."));
            Entry[] call = callExpression.Items;
            string name = ReadText(WorksheetModel.Eval(args[1], context));
            // call[2] of the steady-state call is treated as the time variable, and the parameter
            // may not share its name.
            if (!IsScenarioParameterName(name) ||
                name == WorksheetModel.Unwrap(call[2]).Text)
                throw new ArgumentException(LocalText(context,
                    "Укажите имя параметра в кавычках, отличное от имени времени.",
                    "Give a quoted parameter name other than the time variable."));
            // Only the equations argument call[0] is searched for the parameter, including through
            // the definitions it refers to.
            if (MissingScenarioParameters(new[] { call[0] }, new[] { name }, context,
                    LocalText(context,
                        "Превышен предел сложности зависимостей уравнений.",
                        "Equation dependencies are too complex.")).Count != 0)
                throw new ArgumentException("[SCENARIO_PARAMETER_UNUSED] " + LocalText(context,
                    "Параметр " + name + " не виден в уравнениях. Укажите зависимость " +
                    "в уравнении или в аргументах функции.",
                    "Parameter " + name + " is not visible in the equations. " +
                    "Show the dependency in an equation or function argument."));
            MItem unit;
            BaseEntry[] values = EquilibriumParameters(args[2], name, context, out unit);
            var results = new TNumber[values.Length, 6];
            // guess carries the previous solved state into the next row's Newton start. names,
            // stateUnits, axisUnit and fixedTime are captured on the first successful row and then
            // serve as the reference for every later row.
            double[] guess = null;
            string[] names = null;
            MItem[] stateUnits = null;
            MItem axisUnit = null;
            double fixedTime = 0;
            bool stopped = false;
            // A single check is shared by the Newton solve and the Jacobian test. Its 60-second
            // limit covers the whole map from the moment the stopwatch started, not each row
            // separately.
            Action check = delegate {
                if (context.Cancel || context.ActionAborted)
                    throw new OperationCanceledException();
                if (watch.Elapsed.TotalSeconds > 60)
                    throw new DaeSolveException("DAE_EQUILIBRIA_TIMEOUT", fixedTime,
                        LocalText(context,
                            "Достигнут предел 60 секунд на расчёт карты.",
                            "The 60-second time limit for the equilibrium map was reached."), 0);
            };
            for (int row = 0; row < values.Length; row++) {
                if (context.Cancel || context.ActionAborted)
                    throw new OperationCanceledException();
                var parameter = new TNumber { obj = values[row] };
                results[row, 0] = parameter;
                // Once a row has failed, later rows get no solve at all, since continuation
                // depends on the last good state.
                if (stopped) {
                    SetEquilibriumFailure(results, row, "skipped",
                        LocalText(context,
                            "Расчёт остановлен после предыдущей ошибки.",
                            "Continuation stopped at the previous error."));
                    continue;
                }
                try {
                    check();
                    // A child store per row keeps the parameter binding out of the worksheet
                    // context and discards it when the row ends.
                    using (Store store = new Store(context)) {
                        store.AddDefinition(name,
                            ScenarioParameterEntry(parameter, unit));
                        // The finally block clears the flag and copies the row's region
                        // dependencies to the caller's context even when the row throws.
                        solving = true;
                        try {
                            double tolerance;
                            var prepared = PrepareStationary(call, store, out tolerance);
                            // If the parameter were also an unknown, binding it as a constant
                            // would conflict with the solve.
                            if (prepared.Model.StateIndex(name, 0) >= 0)
                                throw new ArgumentException(LocalText(context,
                                    "Параметр совпадает с неизвестной модели.",
                                    "The parameter name matches a model unknown."));
                            if (guess == null) {
                                names = prepared.Model.Names;
                                stateUnits = prepared.StateUnits;
                                axisUnit = prepared.AxisUnit;
                                fixedTime = prepared.Start;
                            } else {
                                // Continuation is only meaningful while every row has the same
                                // unknowns in the same order, the same fixed time, and compatible
                                // units.
                                if (prepared.Start != fixedTime ||
                                    !prepared.Model.Names.SequenceEqual(names))
                                    throw new ArgumentException(LocalText(context,
                                        "При изменении параметра изменились неизвестные или фиксированный момент времени.",
                                        "Varying the parameter changed the model unknowns or fixed evaluation time."));
                                RequireEquilibriumUnits(prepared.AxisUnit, axisUnit, context);
                                for (int i = 0; i < stateUnits.Length; i++)
                                    RequireEquilibriumUnits(
                                        prepared.StateUnits[i], stateUnits[i], context);
                            }
                            // The first successful row starts from StationaryGuesses; every later
                            // row starts from the previous equilibrium.
                            var point = DynamicsAnalysis.SteadyState(
                                prepared.Model, fixedTime,
                                guess ?? StationaryGuesses(prepared), tolerance,
                                50, check);
                            RequireRegularEquilibrium(prepared.Model, fixedTime, point.State,
                                context, check);
                            // guess advances only after the regularity test passes, so a singular
                            // point never seeds the next row.
                            results[row, 1] = Text("ok");
                            results[row, 2] = Text(point.Stability);
                            results[row, 3] = new TNumber(point.NormalizedResidual);
                            results[row, 4] = StationaryStates(prepared, point.State);
                            results[row, 5] = Text("");
                            guess = point.State;
                        } finally {
                            solving = false;
                            context.RegionDependencies.AddRange(store.RegionDependencies);
                        }
                    }
                } catch (InterruptCalculationException) {
                    throw;
                } catch (OperationCanceledException) {
                    throw;
                } catch (DaeSolveException error) {
                    stopped = true;
                    SetEquilibriumFailure(results, row, "error",
                        "[" + error.Code + "] " + EquilibriumError(error, context));
                } catch (GeneralException error) {
                    stopped = true;
                    SetEquilibriumFailure(results, row, "error",
                        error.GetErrorText(context.SessionProfile));
                } catch (ArgumentException error) {
                    stopped = true;
                    SetEquilibriumFailure(results, row, "error", error.Message);
                }
            }
            return Matrix(results);
        }

        /// <summary>
        /// Accepts a scalar or a nonempty row or column vector of up to 256 values. unit comes from
        /// the first unitful value, or from the parameter's existing worksheet definition when that
        /// value is nonzero or has units. Every value that is nonzero or has units must match that
        /// unit.
        /// </summary>
        private static BaseEntry[] EquilibriumParameters(
            Entry input, string name, Store context, out MItem unit) {
            TNumber evaluated = WorksheetModel.Eval(input, context);
            string purpose = LocalText(context, "значения параметра", "parameter values");
            BaseEntry[] values;
            var matrix = evaluated.obj as TMatrix;
            if (matrix != null) {
                int rows = matrix.GetLength(0), columns = matrix.GetLength(1);
                if (rows < 1 || columns < 1 || (rows != 1 && columns != 1))
                    throw new ArgumentException(LocalText(context,
                        "Значения параметра должны быть скаляром или непустым вектором.",
                        "Parameter values must be given as a scalar or a nonempty vector."));
                if (Math.Max(rows, columns) > 256)
                    throw new ArgumentException(LocalText(context,
                        "За один расчёт допустимо до 256 значений параметра.",
                        "Each run accepts up to 256 parameter values."));
                TNumber[] preserved = DynamicsVector(evaluated, purpose);
                Entry[] literal = EquilibriumVectorLiteral(input, preserved.Length, context);
                values = new BaseEntry[preserved.Length];
                for (int i = 0; i < preserved.Length; i++) {
                    BaseEntry source = preserved[i].obj;
                    // When the input traces back to a mat or sys literal, a unitless zero in the
                    // evaluated vector is replaced by reading the matching literal item directly.
                    values[i] = literal != null && source.IzZero && !source.HasUnits
                        ? WorksheetModel.ReadNumber(literal[i], context, purpose)
                        : source;
                }
            } else values = new[] { WorksheetModel.ReadNumber(input, context, purpose) };
            // unit stays null when no value carries a unit.
            unit = values.Select(WorksheetModel.UnitOf).FirstOrDefault(u => u != null);
            var dependency = new Entry(name);
            Definition definition;
            if (context.Contains(dependency, out definition) && definition != null &&
                !definition.IsDeleted && !definition.IsTerminator &&
                definition.Result != null) {
                BaseEntry current = WorksheetModel.ReadNumber(dependency, context, name);
                // An existing definition that is a unitless zero does not override the unit taken
                // from the values.
                if (current.HasUnits || !current.IzZero)
                    unit = WorksheetModel.UnitOf(current);
            }
            foreach (BaseEntry value in values) {
                double real;
                try { real = Real(value, purpose); }
                catch (ArgumentException error) {
                    throw new ArgumentException(LocalText(context,
                        "Все значения параметра должны быть конечными вещественными числами.",
                        "All parameter values must be finite real numbers."), error);
                }
                // Unitless zeros are exempt from the unit check, so for example a vector with 0
                // and 2 m passes with unit m.
                if (real != 0 || value.HasUnits)
                    RequireEquilibriumUnits(WorksheetModel.UnitOf(value), unit, context);
            }
            return values;
        }

        /// <summary>
        /// Follows a chain of plain variable definitions, up to 16 hops, to find a mat or sys
        /// literal with count + 2 items, and returns its items. Calls, program definitions, other
        /// expressions and longer chains yield null.
        /// </summary>
        private static Entry[] EquilibriumVectorLiteral(
            Entry input, int count, Store context) {
            Entry current = WorksheetModel.Unwrap(input);
            for (int step = 0; step < 16; step++) {
                if (current.Type == TermType.Function &&
                    (current.Text == "mat" || current.Text == "sys") &&
                    current.ArgsCount == count + 2)
                    return current.Items;
                Definition definition;
                if (current.Type != TermType.Operand || current.ArgsCount != 0 ||
                    !context.Contains(current, out definition) || definition == null ||
                    definition.IsDeleted || definition.IsTerminator || definition.IsProgram ||
                    definition.Result == null)
                    return null;
                current = WorksheetModel.Unwrap(definition.Result);
            }
            return null;
        }

        /// <summary>
        /// Rewraps any dimension mismatch with the DAE_EQUILIBRIA_UNITS code and a map-specific
        /// message, keeping the original error as the inner exception.
        /// </summary>
        private static void RequireEquilibriumUnits(
            MItem actual, MItem expected, Store context) {
            try {
                WorksheetModel.RequireSame(actual, expected, false, "DAEEquilibria", "Ошибка размерности: ");
            } catch (ArgumentException error) {
                throw new ArgumentException("[DAE_EQUILIBRIA_UNITS] " + LocalText(context,
                    "Размерности параметра или величин модели несовместимы между точками карты.",
                    "Parameter or model dimensions are incompatible across the equilibrium map."), error);
            }
        }

        /// <summary>
        /// Evaluates the Jacobian at the solved state with a zero derivative vector, and requires
        /// every entry to be finite and the matrix to have full rank by EquilibratedRank. Either
        /// failure throws a coded DaeSolveException at the given time.
        /// </summary>
        private static void RequireRegularEquilibrium(
            Model model, double time, double[] state, Store context, Action check) {
            check();
            var jacobian = new double[model.Size, model.Size];
            model.Jacobian(time, state, new double[model.Size], 0, jacobian);
            foreach (double value in jacobian)
                if (!Expr.Finite(value))
                    throw new DaeSolveException("DAE_STEADY_JACOBIAN", time,
                        LocalText(context,
                            "Неконечный элемент стационарного якобиана.",
                            "The stationary Jacobian contains a nonfinite value."), 0);
            if (EquilibratedRank(jacobian) != model.Size)
                throw new DaeSolveException("DAE_STEADY_SINGULAR", time,
                    LocalText(context,
                        "Вырожденный стационарный якобиан.",
                        "The stationary Jacobian is singular."), 0);
        }

        /// <summary>
        /// Column 0 is left as set by the caller; status goes in column 1, columns 2 to 4 become
        /// "n/a", and the message goes in column 5.
        /// </summary>
        private static void SetEquilibriumFailure(
            TNumber[,] results, int row, string status, string diagnostic) {
            results[row, 1] = Text(status);
            for (int column = 2; column <= 4; column++)
                results[row, column] = Text("n/a");
            results[row, 5] = Text(diagnostic);
        }

        /// <summary>
        /// Known steady-state codes get a localized message; any other code falls back to the
        /// exception's own message. The caller adds the bracketed code prefix.
        /// </summary>
        private static string EquilibriumError(DaeSolveException error, Store context) {
            switch (error.Code) {
            case "DAE_STEADY_JACOBIAN": return LocalText(context,
                "Неконечный элемент стационарного якобиана.",
                "The stationary Jacobian contains a nonfinite value.");
            case "DAE_STEADY_SINGULAR": return LocalText(context,
                "Вырожденный стационарный якобиан.", "The stationary Jacobian is singular.");
            case "DAE_STEADY_CONSTRAINT": return LocalText(context,
                "Исходные уравнения или ограничения не выполнены.",
                "The original equations or constraints are not satisfied.");
            case "DAE_STEADY_CONVERGENCE": return LocalText(context,
                "Метод Ньютона не сошёлся.", "Newton's method failed to converge.");
            default: return error.Message;
            }
        }

        /// <summary>
        /// Registers DAEHybrid three times, with the first 7, 8 and 9 argument names, and
        /// DAETransition three times, with 4, 5 and 6 argument names. The descriptions are fixed
        /// Russian text and do not depend on the session profile.
        /// </summary>
        private static void AddHybridTerms(List<TermInfo> terms) {
            string[] parameters = { "режимы", "начальные условия", "время", "t₀", "t₁",
                "начальный режим", "переходы", "настройки", "единицы" };
            for (int count = 7; count <= parameters.Length; count++)
                terms.Add(Term("DAEHybrid",
                    "Интегрирует ДАУ с автоматическим переключением режимов по событиям.",
                    parameters.Take(count).ToArray()));
            terms.Add(Term("DAEMode",
                "Именованный набор уравнений для DAEHybrid.", "имя", "уравнения"));
            string[] transitionParameters = { "исходный режим", "целевой режим",
                "выражение", "направление", "сбросы", "имя" };
            for (int count = 4; count <= transitionParameters.Length; count++)
                terms.Add(Term("DAETransition",
                    "Переход DAEHybrid через ноль с необязательным сбросом состояний.",
                    transitionParameters.Take(count).ToArray()));
        }
    }
}
