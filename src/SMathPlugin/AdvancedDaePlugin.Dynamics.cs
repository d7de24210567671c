/*
 * Evaluates the worksheet's trajectory-analysis functions after they are matched by name and
 * argument count. Most of them turn their first argument into a DynamicsView over a stored
 * trajectory, wrap the remaining arguments as observables or time bounds, and hand the numerics to
 * DynamicsAnalysis. They then rebuild unit-carrying matrices through WorksheetModel.Scalar. The
 * steady-state path instead prepares a WorksheetModel pinned at one value of the independent
 * variable and solves it with zero derivatives. The sweep path evaluates a DynamicsScenario once
 * per parameter combination. Each analysis creates its own cancellation callback, so the time
 * limit applies per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using AdvancedDae.Core;

namespace AdvancedDae.SMathPlugin
{
    // Integration, extrema, residuals, derivatives, energy and stationarity are calculated here from the independent time grid.
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMenuExtender
    {
        /// <summary>
        /// Returns false when the name is not handled here or the argument count is outside the
        /// accepted range, so nothing is evaluated and the caller can try other handlers. Returning
        /// true always comes with a result, and exceptions from the analyses propagate.
        /// </summary>
        private static bool TryDynamics(Entry call, Store context, out TNumber result)
        {
            result = null;
            var items = call.Items;
            switch (call.Text)
            {
                case "DAESteadyState": if (items.Length < 4 || items.Length > 6) return false; result = Stationary(items, context); return true;
                case "DAESweep": if (items.Length < 3 || items.Length > 10) return false; result = Sweep(items, context); return true;
                case "DAESensitivity": if (items.Length < 3 || items.Length > 5) return false; result = Sensitivity(items, context); return true;
                case "DAEUncertainty": if (items.Length < 4 || items.Length > 5) return false; result = Uncertainty(items, context); return true;
                // Trajectory functions always build the view from items[0] but receive the whole
                // item array, so their own arguments start at index 1.
                case "DAEIntegral": if (items.Length < 2 || items.Length > 4) return false; result = Integrate(new DynamicsView(items[0], context), items, context); return true;
                case "DAEResidual": if (items.Length < 1 || items.Length > 3) return false; result = ResidualValues(new DynamicsView(items[0], context), items, context); return true;
                case "DAEDerivative": if (items.Length < 2 || items.Length > 4) return false; result = DerivativeValues(new DynamicsView(items[0], context), items, context); return true;
                case "DAEEnergy": if (items.Length < 3 || items.Length > 5) return false; result = Energy(new DynamicsView(items[0], context), items, context); return true;
                case "DAEMin": case "DAEMax": case "DAEExtrema":
                    // Extrema accept either just the trajectory and an observable, or both time
                    // bounds as well. Three arguments are rejected because a single bound has no
                    // meaning.
                    if (items.Length != 2 && items.Length != 4) return false;
                    result = ExtremaValues(call.Text, new DynamicsView(items[0], context), items, context); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Accepts only a bare name, not a call. It probes the store with a call of that name on
        /// arity zero arguments, for example f(0,0) when arity is 2. The name is returned only if a
        /// function definition matches that shape, and any other input throws.
        /// </summary>
        private static string DynamicsFunction(Entry raw, int arity, Store context)
        {
            Entry e = WorksheetModel.Unwrap(raw);
            if (e.Type == TermType.Operand && !string.IsNullOrEmpty(e.Text))
            {
                var probe = new Entry(e.Text, TermType.Function, Enumerable.Range(0, arity).Select(_ => new Entry("0")).ToArray());
                Definition def;
                if (context.Contains(probe, out def) && def.IsFunction) return e.Text;
            }
            throw new ArgumentException("Сначала определите функцию от " + arity + " аргумент(ов) и передайте её имя без скобок.");
        }

        /// <summary>
        /// Converts each numeric argument back into an entry and evaluates the resulting call in
        /// the same store, so worksheet definitions and units apply.
        /// </summary>
        private static TNumber DynamicsCall(string function, Store context, TNumber[] arguments)
        {
            return WorksheetModel.Eval(new Entry(function, TermType.Function,
                arguments.Select(ToEntry).ToArray()), context);
        }

        /// <summary>
        /// The returned action is meant to be invoked repeatedly inside long loops. It throws
        /// OperationCanceledException on user cancel or abort, and an argument error once 60
        /// seconds have passed since this factory ran.
        /// </summary>
        private static Action DynamicsCancellation(Store context)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            return () => { if (context.Cancel || context.ActionAborted) throw new OperationCanceledException(); if (watch.Elapsed.TotalSeconds > 60.0) throw new ArgumentException("Достигнут предел 60 секунд анализа траектории."); };
        }

        /// <summary>
        /// Multiplies unit-carrying ones and keeps only the resulting unit, for example volts times
        /// seconds gives a volt-second unit for an integral.
        /// </summary>
        private static MItem DynamicsProduct(MItem lhs, MItem rhs)
        { return WorksheetModel.UnitOf((WorksheetModel.Scalar(1, lhs) * WorksheetModel.Scalar(1, rhs)).obj); }
        private static MItem DynamicsQuotient(MItem lhs, MItem rhs)
        { return WorksheetModel.UnitOf((WorksheetModel.Scalar(1, lhs) / WorksheetModel.Scalar(1, rhs)).obj); }

        /// <summary>
        /// Packs values into an n×1 matrix. With scalar set and exactly one value, the bare value
        /// is returned instead of a 1×1 matrix.
        /// </summary>
        private static TNumber DynamicsColumn(IEnumerable<TNumber> entries, bool scalar = false)
        {
            var values = entries.ToArray();
            if (scalar && values.Length == 1) return values[0];
            var data = new TNumber[values.Length, 1];
            for (int i = 0; i < values.Length; i++) data[i, 0] = values[i];
            return Matrix(data);
        }

        /// <summary>
        /// With two arguments this integrates over the whole span. A third argument must evaluate
        /// to the text "cumulative", and four arguments give explicit lower and upper time bounds.
        /// </summary>
        private static TNumber Integrate(DynamicsView view, Entry[] args, Store context)
        {
            bool cumulative = args.Length == 3;
            if (cumulative && ReadText(WorksheetModel.Eval(args[2], context)) != "cumulative")
                throw new ArgumentException("Третий аргумент — режим «cumulative» или нижняя граница вместе с верхней.");
            double start = args.Length == 4 ? view.ReadTime(args[2], context) : view.Start;
            double end = args.Length == 4 ? view.ReadTime(args[3], context) : view.End;
            var observables = WorksheetModel.Block(args[1], "интегрируемые ряды или функции", false).Select(e => new DynamicsObservable(view, e, context)).ToArray();
            // Observables come from a block, so several series or functions can be integrated in
            // one call.
            if (observables.Length > 16) throw new ArgumentException("Допускается до 16 интегрируемых величин.");
            // Grid knots and event times are merged, deduplicated and sorted so every integration
            // segment can break at discontinuities.
            var knots = view.Knots.Concat(view.Events).Distinct().OrderBy(t => t).ToArray();
            var check = DynamicsCancellation(context);
            // Each integral's unit is the observable's unit times the unit of the time column.
            var units = observables.Select(q => DynamicsProduct(q.Unit, view.Unit(0))).ToArray();
            // Without cumulative mode there is one value per observable, and a single observable
            // yields a plain scalar.
            if (!cumulative) return DynamicsColumn(observables.Select((q, i) => WorksheetModel.Scalar(DynamicsAnalysis.Integral(q.Value, start, end, knots, 1e-8, check), units[i])), true);
            // Cumulative mode returns a table with time in column 0 and running totals after it.
            // Each row adds the integral over the previous grid interval, so row 0 is zero. A
            // constant 3 on times 0, 1, 2 gives 0, 3, 6.
            var rows = new TNumber[view.Time.Length, observables.Length + 1]; var totals = new double[observables.Length];
            for (int row = 0; row < view.Time.Length; row++)
            {
                double time = view.Time[row]; rows[row, 0] = WorksheetModel.Scalar(time, view.Unit(0));
                for (int i = 0; i < observables.Length; i++)
                {
                    if (row > 0) totals[i] += DynamicsAnalysis.Integral(observables[i].Value, view.Time[row - 1], time, knots, 1e-8, check);
                    rows[row, i + 1] = WorksheetModel.Scalar(totals[i], units[i]);
                }
            }
            return Matrix(rows);
        }

        private static TNumber ExtremaValues(string operation, DynamicsView view, Entry[] args, Store context)
        {
            // The observable is evaluated through the view, and its Unit is reattached to the
            // reported values.
            var observable = new DynamicsObservable(view, args[1], context);
            double start = args.Length == 4 ? view.ReadTime(args[2], context) : view.Start;
            double end = args.Length == 4 ? view.ReadTime(args[3], context) : view.End;
            var extrema = DynamicsAnalysis.Extrema(observable.Value, start, end, view.Knots, view.Events, DynamicsCancellation(context));
            if (operation != "DAEExtrema")
            {
                // Sorting by sign times value picks the smallest value for DAEMin (sign 1) and the
                // largest for DAEMax (sign −1), returning a 1×2 row of time and value.
                double sign = operation == "DAEMin" ? 1 : -1;
                var extremum = extrema.OrderBy(x => sign * x.Value).First();
                return Matrix(new[,] { { WorksheetModel.Scalar(extremum.Time, view.Unit(0)), WorksheetModel.Scalar(extremum.Value, observable.Unit) } });
            }
            // DAEExtrema lists every extremum found, as rows of time, value and the kind text
            // supplied by the analysis.
            var data = new TNumber[extrema.Length, 3];
            for (int i = 0; i < extrema.Length; i++)
            { data[i, 0] = WorksheetModel.Scalar(extrema[i].Time, view.Unit(0)); data[i, 1] = WorksheetModel.Scalar(extrema[i].Value, observable.Unit); data[i, 2] = Text(extrema[i].Kind); }
            return Matrix(data);
        }

        private static TNumber DerivativeValues(DynamicsView view, Entry[] args, Store context)
        {
            // The variable name must be quoted text; any other value makes ReadText yield null,
            // which is rejected.
            string name = ReadText(WorksheetModel.Eval(args[1], context));
            if (name == null) throw new ArgumentException("Имя переменной должно быть в кавычках.");
            int index = view.Find(name);
            // Index 0 is the time column and residual columns are not state series, so neither may
            // be differentiated.
            if (index == 0 || view.ResidualColumns.Contains(index)) throw new ArgumentException("Укажите ряд зависимой переменной или её сохранённой производной.");
            int order = 1; if (args.Length >= 3)
            { var n = WorksheetModel.ReadNumber(args[2], context, "порядок производной"); WorksheetModel.RequireSame(WorksheetModel.UnitOf(n), null, false, "порядок производной", "Ошибка размерности: "); order = Integer(Real(n, "порядок производной"), 1, 16); }
            // A fourth argument asks for a single derivative at that time. Otherwise a two-column
            // table of time and derivative is built over every grid point.
            if (args.Length == 4) return view.Derivative(index, order, view.ReadTime(args[3], context));
            var rows = new TNumber[view.Time.Length, 2];
            for (int i = 0; i < view.Time.Length; i++) { rows[i, 0] = WorksheetModel.Scalar(view.Time[i], view.Unit(0)); rows[i, 1] = view.Derivative(index, order, view.Time[i]); }
            return Matrix(rows);
        }

        private static TNumber ResidualValues(DynamicsView view, Entry[] args, Store context)
        {
            // Only trajectories that stored residual columns can be queried.
            var residuals = view.ResidualColumns; if (residuals.Length == 0) throw new ArgumentException("Результат не содержит невязок.");
            double? at = null; TNumber scaleRecord = null;
            // With one extra argument, a matrix is taken as the scale vector and anything else as
            // a time. With two extra arguments the order is time, then scales.
            if (args.Length == 2) { var x = WorksheetModel.Eval(args[1], context); if (x.obj is TMatrix) scaleRecord = x; else at = view.ReadTime(args[1], context); }
            if (args.Length == 3) { at = view.ReadTime(args[1], context); scaleRecord = WorksheetModel.Eval(args[2], context); }
            // Scales default to 1. Once scales are supplied the output is normalized and therefore
            // dimensionless.
            double[] scales = Enumerable.Repeat(1.0, residuals.Length).ToArray(); bool normalized = scaleRecord != null;
            if (normalized)
            {
                var values = DynamicsVector(scaleRecord, "масштабы невязок"); if (values.Length != residuals.Length) throw new ArgumentException("Вектор масштабов должен содержать по одному элементу на уравнение.");
                // Each scale must carry its equation's unit and be strictly positive, so every
                // quotient is dimensionless. A residual of 0.02 N with scale 0.1 N reports 0.2.
                for (int i = 0; i < values.Length; i++) { WorksheetModel.RequireSame(WorksheetModel.UnitOf(values[i].obj), view.Unit(residuals[i]), false, "масштаб невязки " + (i + 1), "Ошибка размерности: "); scales[i] = Real(values[i].obj, "масштаб невязки"); if (scales[i] <= 0) throw new ArgumentException("Масштаб каждой невязки должен быть положительным."); }
            }
            // Without normalization each residual keeps its own column unit.
            Func<int, double, TNumber> residual = (i, t) => WorksheetModel.Scalar(view.At(residuals[i], t, 0) / scales[i], normalized ? null : view.Unit(residuals[i]));
            // At a single time the result is one column with one entry per equation. Otherwise the
            // table adds a leading time column.
            if (at.HasValue) return DynamicsColumn(Enumerable.Range(0, residuals.Length).Select(i => residual(i, at.Value)));
            var rows = new TNumber[view.Time.Length, residuals.Length + 1];
            for (int row = 0; row < view.Time.Length; row++) { rows[row, 0] = WorksheetModel.Scalar(view.Time[row], view.Unit(0)); for (int i = 0; i < residuals.Length; i++) rows[row, i + 1] = residual(i, view.Time[row]); }
            return Matrix(rows);
        }

        private static TNumber Energy(DynamicsView view, Entry[] args, Store context)
        {
            // Two to four observables follow the trajectory. Their slots are read as two energy
            // parts, an input and a dissipation, and any missing slots stay 0.
            var observables = args.Skip(1).Select(e => new DynamicsObservable(view, e, context)).ToArray();
            var unit = observables.Select(e => e.Unit).FirstOrDefault(u => u != null);
            // The first unit found must be compatible with joules, and every other unit-bearing
            // component must match it.
            if (unit != null) { var reference = WorksheetModel.ReadNumber(new Entry("'J"), context, "единица энергии"); WorksheetModel.RequireSame(unit, WorksheetModel.UnitOf(reference), false, "единица энергии", "Ошибка размерности: "); }
            for (int i = 0; i < observables.Length; i++) if (observables[i].Unit != null) WorksheetModel.RequireSame(observables[i].Unit, unit, false, "единица энергии", "Ошибка размерности: ");
            var rows = new TNumber[view.Time.Length, 7]; double first = 0, firstInput = 0, firstDissipation = 0; var check = DynamicsCancellation(context);
            for (int row = 0; row < view.Time.Length; row++)
            {
                check();
                double t = view.Time[row]; var values = new double[4];
                // When the energy has a unit, a dimensionless component is allowed only while its
                // value is zero.
                for (int i = 0; i < observables.Length; i++) { values[i] = observables[i].Value(t); if (unit != null && observables[i].Unit == null && values[i] != 0) throw new ArgumentException("Ненулевая безразмерная компонента несовместима с физической энергией."); }
                double total = values[0] + values[1];
                // Row 0 fixes the reference values that every later row is compared against.
                if (row == 0) { first = total; firstInput = values[2]; firstDissipation = values[3]; }
                // The balance is the change in stored energy, minus the change in input, plus the
                // change in dissipation, and zero means the books close. A total falling from 10
                // to 7 with 3 dissipated gives 7−10−0+3=0.
                double accounting = total - first - (values[2] - firstInput) + values[3] - firstDissipation;
                // The seven columns are time, both parts, their total, input, dissipation and the
                // balance.
                rows[row, 0] = WorksheetModel.Scalar(t, view.Unit(0)); rows[row, 1] = WorksheetModel.Scalar(values[0], unit); rows[row, 2] = WorksheetModel.Scalar(values[1], unit);
                rows[row, 3] = WorksheetModel.Scalar(total, unit); rows[row, 4] = WorksheetModel.Scalar(values[2], unit); rows[row, 5] = WorksheetModel.Scalar(values[3], unit); rows[row, 6] = WorksheetModel.Scalar(accounting, unit);
            }
            return Matrix(rows);
        }

        private static TNumber Stationary(Entry[] args, Store context)
        {
            double tolerance; var model = PrepareStationary(args, context, out tolerance);
            // The solver starts from the prepared guesses and reports the state, the original and
            // normalized residuals, the iteration count and a stability label.
            var point = DynamicsAnalysis.SteadyState(model.Model, model.Start, StationaryGuesses(model), tolerance, 50, DynamicsCancellation(context));
            var residual = DynamicsColumn(point.OriginalResidual.Select((x, i) => WorksheetModel.Scalar(x, model.EquationUnits[i])));
            // The result is a column holding the axis value, a state table, a residual column with
            // equation units, the normalized residual, the iteration count and the stability text.
            return DynamicsColumn(new[] { WorksheetModel.Scalar(model.Start, model.AxisUnit), StationaryStates(model, point.State), residual, new TNumber(point.NormalizedResidual), new TNumber(point.Iterations), Text(point.Stability) });
        }

        private static WorksheetModel PrepareStationary(Entry[] args, Store context, out double tolerance)
        {
            // The fixed independent value keeps its unit, which the model receives as the axis
            // unit.
            var inputValue = WorksheetModel.ReadNumber(args[3], context, "фиксированное значение независимой переменной");
            var inputUnit = WorksheetModel.UnitOf(inputValue);
            double input = Real(inputValue, "фиксированное значение независимой переменной");
            Entry zero = new Entry("0");
            // The trajectory model constructor is reused with the fixed value in both bound slots
            // and zero in the slots a steady state does not use. The optional fifth argument is
            // forwarded or replaced by zero.
            var modelArgs = new[] { args[0], args[1], args[2], args[3], args[3], zero, zero, args.Length >= 5 ? args[4] : zero };
            var model = new WorksheetModel(context, modelArgs, args[2], input, inputUnit, true); tolerance = 1e-9;
            // Tolerance defaults to 1e-9. A sixth argument overrides it but must be dimensionless.
            if (args.Length == 6) { var tol = WorksheetModel.ReadNumber(args[5], context, "допуск"); WorksheetModel.RequireSame(WorksheetModel.UnitOf(tol), null, false, "допуск", "Ошибка размерности: "); tolerance = Real(tol, "допуск"); }
            // Any nonzero fixed derivative contradicts a steady state and is rejected instead of
            // being ignored.
            if (model.Initial.Derivatives.Any(v => v.HasValue && v.Value != 0)) throw new ArgumentException("В стационарной задаче производные равны нулю. Уберите ненулевое фиксированное значение производной.");
            return model;
        }

        /// <summary>
        /// Each state starts from its explicit guess, otherwise from its initial value, otherwise
        /// from 0.
        /// </summary>
        private static double[] StationaryGuesses(WorksheetModel model)
        { return model.Initial.Guesses.Select((guess, i) => guess ?? model.Initial.Values[i].GetValueOrDefault()).ToArray(); }

        /// <summary>
        /// Rows are placed by solver state index. Only requested outputs that map to a state are
        /// filled, and other rows stay unset.
        /// </summary>
        private static TNumber StationaryStates(WorksheetModel model, double[] state)
        {
            var result = new TNumber[state.Length, 2];
            foreach (var requested in model.Outputs)
            {
                int index = model.Model.StateIndex(requested.Item1, requested.Item2);
                if (index >= 0) { result[index, 0] = Text(WorksheetModel.Label(requested.Item1, requested.Item2)); result[index, 1] = WorksheetModel.Scalar(state[index], requested.Item3); }
            }
            return Matrix(result);
        }

        private static TNumber[] DynamicsVector(TNumber value, string purpose)
        {
            // A non-matrix value becomes a one-element vector.
            var matrix = value.obj as TMatrix; if (matrix == null) return new[] { value };
            int rows = matrix.GetLength(0), columns = matrix.GetLength(1);
            // Only a row or a column is accepted, so a 2×2 matrix fails while a 1×n or n×1 matrix
            // passes.
            if ((rows != 1 && columns != 1) || rows < 1 || columns < 1) throw new ArgumentException("«" + purpose + "»: требуется непустой вектор или скаляр.");
            return Enumerable.Range(0, System.Math.Max(rows, columns)).Select(i => rows == 1 ? matrix[0, i] : matrix[i, 0]).ToArray();
        }

        private static TNumber Sweep(Entry[] args, Store context)
        {
            // Every argument after the scenario pair is one parameter set, giving between one and
            // eight parameters.
            int parameterCount = args.Length - 2;
            var scenario = new DynamicsScenario(args[0], args[1], context, parameterCount);
            var ranges = args.Skip(2).Select((e, i) => DynamicsVector(WorksheetModel.Eval(e, context), "набор параметра " + (i + 1))).ToArray();
            // The product of set sizes is checked in long arithmetic before multiplying, so it
            // cannot overflow. Sets of 10, 10 and 3 reach 300 and fail at the third set.
            int total = 1; foreach (var range in ranges) { if ((long)total * range.Length > 256) throw new ArgumentException("В одном запуске DAESweep допустимо до 256 комбинаций параметров."); total *= range.Length;
                var unit = range.Select(x => WorksheetModel.UnitOf(x.obj)).FirstOrDefault(u => u != null);
                // All values of a set must share the first unit found. The exemption flag passed
                // to the unit check is true only for a unitless zero.
                foreach (var value in range) { double raw = Real(value.obj, "значение параметра"); WorksheetModel.RequireSame(WorksheetModel.UnitOf(value.obj), unit, raw == 0 && !value.obj.HasUnits, "набор параметра", "Ошибка размерности: "); } }
            var check = DynamicsCancellation(context);
            // Each row holds the parameter values, a status text and either the trajectory or an
            // error message.
            var results = new TNumber[total, parameterCount + 2]; long storedBudget = 0; bool storedBudgetExhausted = false;
            for (int row = 0; row < total; row++)
            {
                check();
                var values = new TNumber[parameterCount]; int remainder = row;
                // The row number is decoded in mixed radix, with the last parameter varying
                // fastest. With set sizes 2 and 3, row 4 takes the second element of each set.
                for (int i = parameterCount - 1; i >= 0; i--) { values[i] = ranges[i][remainder % ranges[i].Length]; results[row, i] = values[i]; remainder /= ranges[i].Length; }
                // After the budget is exhausted, the remaining combinations are marked as errors
                // without being evaluated.
                if (storedBudgetExhausted)
                {
                    SetSweepError(results, row, parameterCount, "[RESULT_LIMIT] Превышен суммарный бюджет результатов DAESweep."); continue;
                }
                try
                {
                    var trajectory = scenario.Evaluate(values, null);
                    // The row that pushes the total past the budget is counted, then stored as an
                    // error instead of its trajectory.
                    storedBudget += StoredCellCount(trajectory);
                    if (storedBudget > 500000)
                    {
                        storedBudgetExhausted = true;
                        SetSweepError(results, row, parameterCount, "[RESULT_LIMIT] Превышен суммарный бюджет результатов DAESweep."); continue;
                    }
                    results[row, parameterCount] = Text("ok"); results[row, parameterCount + 1] = trajectory;
                }
                catch (InterruptCalculationException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch (GeneralException ex) { SetSweepError(results, row, parameterCount, ex.GetErrorText(context.SessionProfile)); }
                catch (ArgumentException ex) { SetSweepError(results, row, parameterCount, ex.Message); }
                catch (DaeSolveException ex) { SetSweepError(results, row, parameterCount, ex.Message); }
            }
            return Matrix(results);
        }

        private static long StoredCellCount(TMatrix record)
        {
            // A returned trajectory counts its own cells, every nested matrix
            // and the stored text of its saved models.
            long count = record.Length();
            // Row 0 is skipped, and nested matrices are looked for only in column 0 of the later
            // rows.
            for (int row = 1; row < record.GetLength(0); row++)
                if (record[row, 0].obj is TMatrix nested) count += nested.Length();
            var savedModels = SavedModels(record);
            if (savedModels != null)
                for (int row = 0; row < savedModels.GetLength(0); row++)
                    count += (ReadText(savedModels[row, 2]).Length + 7L) / 8L;
            return count;
        }

        /// <summary>
        /// The error text occupies the payload column where a trajectory would otherwise go.
        /// </summary>
        private static void SetSweepError(TNumber[,] results, int row, int count, string error)
        { results[row, count] = Text("error"); results[row, count + 1] = Text(error); }

        private static Entry ScenarioParameterEntry(TNumber value, MItem unit)
        {
            // A zero that must carry a unit is built as an explicit product of 0 and a unit-one
            // value, so the entry keeps that unit. Every other value is converted directly.
            if (!value.obj.IzZero || unit == null) return ToEntry(value);
            return new Entry("*", TermType.Operator, new[] { new Entry("0"), ToEntry(WorksheetModel.Scalar(1, unit)) });
        }

        private static bool IsScenarioParameterName(string name)
        {
            // A name must start with a letter or underscore and may then contain letters, digits,
            // underscores and dots, so k_1.a passes and 1k fails.
            return !string.IsNullOrEmpty(name)
                && (char.IsLetter(name[0]) || name[0] == '_')
                && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.');
        }
    }
}
