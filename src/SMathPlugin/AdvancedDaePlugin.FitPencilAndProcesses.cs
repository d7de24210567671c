/*
 * Implements several worksheet functions. ParameterFit fits one scalar parameter between two
 * bounds by comparing a DynamicsScenario trajectory with a measurement matrix: it scans nine
 * evenly spaced points, rejects flat or multi-basin objectives, then refines with a golden-section
 * search. TryPencil and PencilReport compute and tabulate the local spectrum of a DAE
 * (DAESpectrum). TryProcess routes DDESolve calls to WorksheetDelay, which converts between
 * worksheet values with units and plain doubles around DelayProcesses.Solve; the other DDE calls
 * read parts of a stored record. The static solving flag is set for the length of DAESpectrum and
 * DDESolve and cleared in finally blocks, so a nested call raises an error. Fit failures are
 * ArgumentExceptions whose messages start with a bracketed code from FitError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin :
        IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender, IDisposable
    {
        /// <summary>
        /// Returns a three-row matrix: the best parameter with the bound unit, a key/value summary
        /// table, and the trajectory of the best evaluation. args[0] and args[1] build the
        /// scenario, args[2] names the series, args[3] holds the measurements, and args[4] and
        /// args[5] are the lower and upper bounds.
        /// </summary>
        static TNumber ParameterFit(Entry[] args, Store context)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Tick throws OperationCanceledException once 30 seconds have passed since the
            // stopwatch started. It runs in every loop, inside Objective and inside
            // scenario.Solve, so the whole fit is limited by wall-clock time and not by the number
            // of evaluations.
            Action Tick = delegate {
                if (watch.ElapsedMilliseconds > 30000L) throw new OperationCanceledException();
            };
            Tick();
            var scenario = new DynamicsScenario(args[0], args[1], context, 1);
            string series = ReadText(WorksheetModel.Eval(args[2], context));
            // Names that are empty, whitespace-only or start with "F:" are refused with FIT_SERIES
            // before any solving happens.
            if (string.IsNullOrWhiteSpace(series) || series.StartsWith("F:", StringComparison.Ordinal))
                throw FitError(context, "FIT_SERIES",
                    "Укажите имя ряда переменной или производной в кавычках. Список рядов показывает DAENames.",
                    "Use a quoted state or derivative series name. DAENames lists the available series.");

            string timeLabel = LocalText(context, "время измерения", "measurement time");
            string valueLabel = LocalText(context, "измеренное значение", "measured value");
            string boundsLabel = LocalText(context, "границы подбора", "fit bounds");
            BaseEntry minimumEntry = ReadFitNumber(args[4], boundsLabel, context);
            BaseEntry maximumEntry = ReadFitNumber(args[5], boundsLabel, context);
            double minimum = minimumEntry.ToDouble(), maximum = maximumEntry.ToDouble();
            double width = maximum - minimum;
            // The first test also rejects NaN. An eighth of the width must move each bound, so the
            // nine scan positions are distinct parameter values. Example: bounds 1e16 and 1e16+2
            // give width 2, and 1e16+0.25 rounds back to 1e16, so these bounds are rejected.
            if (!(width > 0.0) || !Expr.Finite(width)
                || !(minimum + width / 8.0 > minimum) || !(maximum - width / 8.0 < maximum))
                throw FitError(context, "FIT_BOUNDS",
                    "Задайте возрастающие конечные границы с различимыми промежуточными значениями.",
                    "Supply increasing finite bounds with representable values in between.");
            // The parameter unit comes from the maximum unless the maximum is a unitless zero, in
            // which case the minimum supplies it. Bounds 0 and 5 m give metres, and 2 kg and 0
            // give kilograms.
            var parameterUnit = IsUnspecifiedZero(maximumEntry)
                ? WorksheetModel.UnitOf(minimumEntry) : WorksheetModel.UnitOf(maximumEntry);
            // Both bounds must carry the chosen unit. A unitless zero passes because
            // IsUnspecifiedZero is given as the exemption flag.
            RequireFitUnit(minimumEntry, parameterUnit, boundsLabel, context);
            RequireFitUnit(maximumEntry, parameterUnit, boundsLabel, context);

            Entry measurements = WorksheetModel.Unwrap(args[3]);
            if (IsFitMatrixLiteral(measurements) && measurements.ArgsCount > 514)
                throw InvalidMeasurements(context);
            var observations = WorksheetModel.Eval(measurements, context).obj as TMatrix;
            // Exactly two columns (time and value) and 2 to 256 rows are accepted; any other
            // shape, or a result that is not a matrix, gives FIT_MEASUREMENTS.
            if (observations == null || observations.GetLength(1) != 2
                || observations.GetLength(0) < 2 || observations.GetLength(0) > 256)
                throw InvalidMeasurements(context);
            int count = observations.GetLength(0);
            var times = new double[count]; var observed = new double[count];
            var observedTimeEntries = new BaseEntry[count];
            var observedValueEntries = new BaseEntry[count];
            double amplitude = 0.0;
            // Pure literal matrices ignore the workbook display precision.
            bool exactMeasurementMatrix = IsFitMatrixLiteral(measurements) && measurements.ArgsCount == count * 2 + 2;
            for (int i = 0; i < count; i++) {
                Tick();
                // When the literal is used, a cell that evaluated to a unitless zero is read again
                // from literal item 2*row+column. Other cells keep their evaluated value.
                observedTimeEntries[i] = ReadFitCell(observations, exactMeasurementMatrix ? measurements : null, i, 0, timeLabel, context);
                observedValueEntries[i] = ReadFitCell(observations, exactMeasurementMatrix ? measurements : null, i, 1, valueLabel, context);
                times[i] = FitNumber(observedTimeEntries[i], timeLabel, context);
                observed[i] = FitNumber(observedValueEntries[i], valueLabel, context);
                // amplitude is the largest absolute measured value. It only feeds the flatness
                // tolerance computed after the scan.
                amplitude = Math.Max(amplitude, Math.Abs(observed[i]));
            }

            // Maps each clipped parameter value to its RMS so repeated positions are not solved
            // again. Its size is reported as Evaluations.
            var costs = new Dictionary<double, double>();
            double bestRms = double.PositiveInfinity, bestParameter = minimum;
            TMatrix bestTrajectory = null; MItem bestTimeUnit = null, bestValueUnit = null;
            // Objective maps a position in [0,1] linearly onto the bounds. For example, 0.5 with
            // bounds 2 and 6 gives 4. It clamps the result so rounding can never step outside the
            // bounds, and it updates the best-so-far fields as a side effect.
            Func<double, double> Objective = delegate(double position) {
                double clipped = Math.Min(maximum, Math.Max(minimum, minimum + width * position));
                double cached; if (costs.TryGetValue(clipped, out cached)) return cached;
                Tick();
                TNumber parameterValue = WorksheetModel.Scalar(clipped, parameterUnit);
                // The observed time entries are passed so the trajectory comes back at the
                // measurement times. The loops below assume its rows line up with the observations
                // one to one.
                SMath.Math.Symbolic.MItem unit; var trajectory = scenario.Solve(parameterValue, series, Tick,
                    observedTimeEntries, out unit);
                var trajectoryTimeUnit = WorksheetModel.UnitOf(trajectory[0, 0].obj);
                var trajectoryValueUnit = WorksheetModel.UnitOf(trajectory[0, 1].obj);
                double[] trajectoryTimes = new double[count]; double[] trajectoryValues = new double[count];
                for (int j = 0; j < count; j++) {
                    trajectoryTimes[j] = FitNumber(trajectory[j, 0].obj, timeLabel, context);
                    trajectoryValues[j] = FitNumber(trajectory[j, 1].obj, valueLabel, context);
                }
                double sum = 0.0;
                for (int i = 0; i < count; i++) {
                    Tick();
                    // With a unitless trajectory time the times must be equal exactly. Otherwise
                    // they may differ by 64·Expr.Epsilon·max(1,|t|), so at t = 100 the allowance
                    // is 6400·Expr.Epsilon.
                    if (trajectoryTimeUnit == null ? times[i] != trajectoryTimes[i]
                        : Math.Abs(times[i] - trajectoryTimes[i]) > 64.0 * Expr.Epsilon * Math.Max(1.0,
                            Math.Max(Math.Abs(times[i]), Math.Abs(trajectoryTimes[i]))))
                        throw FitError(context, "FIT_TIMES",
                            "Измерения не совпадают с точками выходного ряда. Используйте таблицу с output = sample.",
                            "The measurements do not match the output sample points. Use a table with output = sample.");
                    // Each measured value must carry the trajectory's value unit. A measured
                    // unitless zero is exempt.
                    WorksheetModel.RequireSame(trajectoryValueUnit, WorksheetModel.UnitOf(observedValueEntries[i]),
                        observedValueEntries[i].IzZero && !observedValueEntries[i].HasUnits,
                        valueLabel, LocalText(context, "Ошибка размерности: ", "Unit error: "));
                    double difference = trajectoryValues[i] - observed[i]; sum += difference * difference;
                }
                // The root mean square of the residuals. For example, differences 1 and −1 with
                // count 2 give sqrt(2/2) = 1.
                double error = Math.Sqrt(sum / count);
                costs[clipped] = error;
                // The strict comparison keeps the first-evaluated parameter when two errors are
                // equal.
                if (bestRms > error) { bestRms = error; bestParameter = clipped; bestTrajectory = trajectory;
                    bestTimeUnit = trajectoryTimeUnit; bestValueUnit = trajectoryValueUnit; }
                return error;
            };

            // Evaluates positions 0, 1/8, …, 1. firstSample becomes the index of the lowest cost,
            // and the earliest index wins ties.
            var scan = new double[9];
            int firstSample = 0;
            for (int i = 0; i <= 8; i++) {
                scan[i] = Objective(i / 8.0);
                if (scan[i] < scan[firstSample]) firstSample = i;
            }
            double maximumCost = 0.0;
            foreach (double cost in scan)
                maximumCost = Math.Max(maximumCost, cost);
            // Changes no larger than this are treated as flat. The tolerance scales with the
            // largest scanned cost and with the measurement amplitude, so noise-level wiggles are
            // not counted as minima.
            double tolerance = Math.Max(1e-10 * maximumCost, 1.5e-14 * amplitude);
            // Counts minima from the signs of significant steps. previous moves only after a
            // significant step, so small drifts add up against the last significant sample. A rise
            // that follows a fall, or that comes first, marks a minimum. Scan 5,3,1,2,4 gives one
            // minimum, and scan 3,1,3,1 gives two.
            int localMinima = 0, sign = 0; double previous = scan[0];
            for (int sample = 1; sample <= 8; ++sample) {
                double current = scan[sample];
                double delta = current - previous;
                if (Math.Abs(delta) <= tolerance) continue;
                int actual = Math.Sign(delta);
                if (actual > 0 && sign <= 0) ++localMinima;
                sign = actual; previous = current;
            }
            // A scan that ends falling counts the upper end as a minimum. A completely flat scan
            // leaves the count at zero and gives FIT_FLAT.
            if (sign < 0) ++localMinima;
            if (localMinima == 0)
                throw FitError(context, "FIT_FLAT",
                    "По этим измерениям параметр не различим: невязка практически постоянна в заданных границах.",
                    "The parameter is not distinguishable from these measurements: the objective is nearly flat within the bounds.");
            if (localMinima > 1)
                throw FitError(context, "FIT_MULTIPLE_BASINS",
                    "В пробных расчётах обнаружено несколько областей минимума. Уточните физически допустимые границы.",
                    "The scan detected multiple minimum regions. Narrow the bounds using the physical limits of the parameter.");
            // Widens a plateau around the best sample over neighbours within tolerance. If the
            // plateau covers three or more samples, the minimum is too poorly defined to refine.
            int lowerSample = firstSample, upperSample = firstSample;
            while (lowerSample > 0 && scan[lowerSample - 1] - scan[firstSample] <= tolerance)
                --lowerSample;
            while (upperSample < 8 && scan[upperSample + 1] - scan[firstSample] <= tolerance)
                ++upperSample;
            if (upperSample - lowerSample > 1)
                throw FitError(context, "FIT_FLAT",
                    "Измерения допускают практически одинаковую невязку на широком участке около минимума.",
                    "The measurements give nearly equal errors over a wide region near the minimum.");

            // Brackets the search one sample beyond the plateau on each side, clamped to [0,1].
            // firstSample 3 with no plateau gives [2/8, 4/8].
            double lower = Math.Max(0, lowerSample - 1) / 8.0, upper = Math.Min(8, upperSample + 1) / 8.0;
            // This is (√5−1)/2, the golden-section ratio. Each iteration reuses one interior point
            // and its cost, so only one new Objective call is needed per step.
            const double ratio = 0.6180339887498949;
            // For the bracket [0.25, 0.5], left is 0.5 − 0.618·0.25 ≈ 0.3455 and right is 0.25 +
            // 0.618·0.25 ≈ 0.4045.
            double left = upper - ratio * (upper - lower), right = lower + ratio * (upper - lower);
            double leftCost = Objective(left), rightCost = Objective(right);
            // Stops when the bracket width is 1e-6 of the bound range. The reported parameter is
            // the best of all evaluations, not the bracket midpoint.
            while (upper - lower > 1e-6) {
                // On a tie the upper part is dropped, so the search leans toward smaller parameter
                // values.
                if (leftCost <= rightCost) {
                    upper = right; right = left; rightCost = leftCost;
                    left = upper - ratio * (upper - lower); leftCost = Objective(left);
                } else {
                    lower = left; left = right; leftCost = rightCost;
                    right = lower + ratio * (upper - lower); rightCost = Objective(right);
                }
            }
            Tick();
            // A boundary status is reported only when the best clipped value equals a bound
            // exactly, which the end samples of the scan can produce.
            string status = bestParameter == minimum ? "lower_bound"
                : bestParameter == maximum ? "upper_bound" : "interior";
            // Row 1 is the fitted value, row 2 the summary table, and row 3 the best trajectory.
            // The unit rows hold 1 in each unit so the worksheet can display it.
            return Matrix(new TNumber[,] {
                { WorksheetModel.Scalar(bestParameter, parameterUnit) },
                { Matrix(new TNumber[,] {
                    { Text("Status"), Text(status) },
                    { Text("RMS"), WorksheetModel.Scalar(bestRms, bestValueUnit) },
                    { Text("Observations"), new TNumber(count) },
                    { Text("Evaluations"), new TNumber(costs.Count) },
                    { Text("ParameterUnit"), WorksheetModel.Scalar(1.0, parameterUnit) },
                    { Text("SeriesUnit"), WorksheetModel.Scalar(1.0, bestValueUnit) },
                    { Text("TimeUnit"), WorksheetModel.Scalar(1.0, bestTimeUnit) }
                }) },
                { bestTrajectory }
            });
        }

        /// <summary>
        /// Recognises an unevaluated matrix literal by its function text only; the item count is
        /// checked by the callers.
        /// </summary>
        static bool IsFitMatrixLiteral(Entry entry) {
            return entry.Type == TermType.Function && entry.Text == "mat";
        }

        /// <summary>
        /// Returns the evaluated cell unless a literal is supplied and the cell is a unitless zero.
        /// In that case the literal's item 2*row+column is parsed through ReadFitNumber.
        /// </summary>
        static BaseEntry ReadFitCell(TMatrix matrix, Entry literal, int row, int column,
            string label, Store context) {
            BaseEntry value = matrix[row, column].obj;
            if (literal != null && IsUnspecifiedZero(value))
                return ReadFitNumber(literal.Items[2 * row + column], label, context);
            return value;
        }

        /// <summary>
        /// Rewraps argument errors as FIT_NUMBER with the field label and keeps the original as the
        /// inner exception.
        /// </summary>
        static BaseEntry ReadFitNumber(Entry entry, string label, Store context) {
            try { return WorksheetModel.ReadNumber(entry, context, label); }
            catch (ArgumentException cause) { throw InvalidFitNumber(label, context, cause); }
        }

        /// <summary>
        /// Same rewrapping as ReadFitNumber, for the conversion to double done by Real.
        /// </summary>
        static double FitNumber(BaseEntry entry, string label, Store context) {
            try { return Real(entry, label); }
            catch (ArgumentException cause) { throw InvalidFitNumber(label, context, cause); }
        }

        static ArgumentException InvalidFitNumber(string label, Store context, Exception error) {
            return FitError(context, "FIT_NUMBER", "«" + label + "»: требуется конечное вещественное число.",
                "\"" + label + "\" must be a finite real number.", error);
        }

        /// <summary>
        /// True only for a TFraction, or a non-text TDouble, that is zero and has no units. Every
        /// other value type returns false.
        /// </summary>
        static bool IsUnspecifiedZero(BaseEntry value) {
            if (!(value is TFraction)) {
                var scalar = value as TDouble;
                if (scalar == null || scalar.isText) return false;
            }
            return !value.HasUnits && value.IzZero;
        }

        /// <summary>
        /// The unit check runs with a unitless zero exempt, and its error is rethrown as FIT_UNITS
        /// with the original as cause.
        /// </summary>
        static void RequireFitUnit(BaseEntry actual, MItem expected, string label, Store context) {
            try {
                WorksheetModel.RequireSame(WorksheetModel.UnitOf(actual), expected,
                    IsUnspecifiedZero(actual), label, "Ошибка размерности: ");
            } catch (ArgumentException cause) {
                throw FitError(context, "FIT_UNITS", "Несовместимые единицы измерения: " + label + ".",
                    "Incompatible units: " + label + ".", cause);
            }
        }

        static ArgumentException InvalidMeasurements(Store context) {
            return FitError(context, "FIT_MEASUREMENTS",
                "Нужна матрица из 2–256 строк и двух столбцов: время и измеренное значение.",
                "Use a matrix of 2–256 rows and two columns: measurement time and measured value.");
        }

        /// <summary>
        /// Builds a message in the form "[CODE] text", with the text chosen by LocalText from the
        /// Russian and English variants.
        /// </summary>
        static ArgumentException FitError(Store context, string code, string ru, string en, Exception cause = null) {
            return new ArgumentException("[" + code + "] " + LocalText(context, ru, en), cause);
        }

        /// <summary>
        /// Registers DAESpectrum three times, with the first 4, 5 and 6 argument names, so every
        /// accepted arity has a hint.
        /// </summary>
        static void AddPencilTerms(List<TermInfo> terms, SessionProfile profile) {
            string[] args = {
                LocalText(profile, "уравнения", "equations"),
                LocalText(profile, "начальные условия", "initial conditions"),
                LocalText(profile, "координата", "coordinate variable"),
                LocalText(profile, "точка", "evaluation point"),
                LocalText(profile, "единицы", "units"),
                LocalText(profile, "настройки", "options")
            };
            for (int count = 4; count <= args.Length; ++count)
                terms.Add(Term("DAESpectrum", LocalText(profile,
                    "Локальный спектр регулярной ДАУ и диагностика матричного пучка.",
                    "Local spectrum of a regular DAE and matrix pencil diagnostics."), args.Take(count).ToArray()));
        }

        /// <summary>
        /// Returns false for any call that is not DAESpectrum with 4 to 6 arguments, so other
        /// handlers can try it. The nesting check runs before solving is set, and the finally block
        /// clears the flag even when the analysis throws.
        /// </summary>
        static bool TryPencil(Entry call, Store context, out TNumber result)
        {
            result = null;
            if (call.Text != "DAESpectrum" || call.ArgsCount < 4 || call.ArgsCount > 6)
                return false;
            if (solving) throw new ArgumentException(LocalText(context,
                "Вложенный расчёт DAESpectrum внутри модели не поддерживается.",
                "DAESpectrum cannot run inside another model."));
            solving = true;
            try {
                Entry[] args = call.Items;
                var zero = new Entry("0");
                WorksheetOptions options;
                // InspectionModel receives eight entries: the first four arguments, the evaluation
                // point a second time, two zero entries, and the units argument or zero. The
                // options argument is passed only when six arguments are given.
                var model = InspectionModel(new[] { args[0], args[1], args[2], args[3],
                    args[3], zero, zero, args.Length >= 5 ? args[4] : zero }, args.Length == 6 ? args[5] : null,
                    context, out options);
                // The matrix-pencil theorem is stated for a regular index-<=1 DAE.  Do not sample an
                // unsolvable higher-index constrained manifold merely to report that fact.
                if (model.Model.EstimatedIndex > 1)
                    result = PencilReport(model, new PencilSpectrum(
                        PencilStatus.HigherIndex, double.NaN, 0, null, "undetermined"), context);
                else {
                    // Consistent values and derivatives at model.Start seed the spectrum.
                    // Cancellation for the spectrum step is checked through the solver options'
                    // CancellationRequested.
                    var initial = Solver.Initialize(model.Model, model.Start, model.Initial,
                        options.Solver, CancellationToken.None);
                    var spectrum = DynamicsAnalysis.Spectrum(model.Model, model.Start,
                        initial.Values, initial.Derivatives,
                        delegate { if (options.Solver.CancellationRequested()) throw new OperationCanceledException(); });
                    result = PencilReport(model, spectrum, context);
                }
                return true;
            } finally { solving = false; }
        }

        // The first table is the summary; in the second, finite roots follow a header row,
        // with the real part in column one and the imaginary part in column two.
        static TNumber PencilReport(WorksheetModel model, PencilSpectrum spectrum, Store context)
        {
            // Each known status gets a code and a localized message. Any status not listed falls
            // to "numerical_range".
            string status; string message;
            switch (spectrum.Status) {
            case PencilStatus.Computed:
                status = "computed"; message = LocalText(context,
                    "Вычислены конечные моды и кратность бесконечных мод.",
                    "Finite modes and the multiplicity of infinite modes were computed."); break;
            case PencilStatus.HigherIndex:
                status = "higher_index"; message = LocalText(context,
                    "Пучок исходной ДАУ высокого индекса этим методом не исследуется.",
                    "This method does not analyze the original pencil of a higher-index DAE."); break;
            case PencilStatus.RankUnresolved:
                status = "rank_unresolved"; message = LocalText(context,
                    "Смешанная выделяющая матрица вырождена или численно плохо обусловлена.",
                    "The mixed reduction matrix is singular or numerically ill-conditioned."); break;
            case PencilStatus.BlockTooLarge:
                status = "block_too_large"; message = LocalText(context,
                    "В конечной динамике найден неразложимый блок размером больше двух.",
                    "The finite dynamics contain an irreducible block larger than two."); break;
            default:
                status = "numerical_range"; message = LocalText(context,
                    "Коэффициенты или собственные значения вышли за числовой диапазон.",
                    "Coefficients or eigenvalues exceeded the numerical range."); break;
            }
            // The eigenvalue unit comes from QuotientUnit with no numerator unit and the axis
            // unit.
            var unit = WorksheetModel.QuotientUnit(null, model.AxisUnit);
            bool computed = spectrum.Status == PencilStatus.Computed;
            // Finite roots are listed only for a computed spectrum. Otherwise the count rows show
            // "n/a" and no finite rows are written.
            int finiteLength = computed ? spectrum.Finite.GetLength(0) : 0;
            var notApplicable = Text("n/a");
            var summary = new TNumber[11, 2];
            summary[0, 0] = Text("Status"); summary[0, 1] = Text(status);
            summary[1, 0] = Text("Regularity"); summary[1, 1] = Text(computed ? "regular" : "unverified");
            summary[2, 0] = Text("Stability"); summary[2, 1] = Text(spectrum.Stability);
            summary[3, 0] = Text("Scope"); summary[3, 1] = Text("frozen linearization");
            summary[4, 0] = Text("StructuralIndexEstimate"); summary[4, 1] = new TNumber(model.Model.EstimatedIndex);
            summary[5, 0] = Text("FiniteCount"); summary[5, 1] = computed ? new TNumber(finiteLength) : notApplicable;
            summary[6, 0] = Text("InfiniteCount"); summary[6, 1] = computed ? new TNumber(spectrum.InfiniteCount) : notApplicable;
            summary[7, 0] = Text("ScaledMixedRCond"); summary[7, 1] = Expr.Finite(spectrum.ReciprocalCondition)
                ? new TNumber(spectrum.ReciprocalCondition) : notApplicable;
            summary[8, 0] = Text("Coordinate"); summary[8, 1] = WorksheetModel.Scalar(model.Start, model.AxisUnit);
            summary[9, 0] = Text("EigenvalueUnit"); summary[9, 1] = WorksheetModel.Scalar(1.0, unit);
            summary[10, 0] = Text("Message"); summary[10, 1] = Text(message);
            // One header row plus one row per finite and per infinite mode. For example, 2 finite
            // and 1 infinite mode give a 4×3 table, and infinite rows have no numeric parts.
            var roots = new TNumber[1 + finiteLength + spectrum.InfiniteCount, 3];
            roots[0, 0] = Text("Kind"); roots[0, 1] = Text("Real"); roots[0, 2] = Text("Imaginary");
            for (int i = 0; i < finiteLength; ++i) {
                roots[1 + i, 0] = Text("finite");
                roots[1 + i, 1] = WorksheetModel.Scalar(spectrum.Finite[i, 0], unit);
                roots[1 + i, 2] = WorksheetModel.Scalar(spectrum.Finite[i, 1], unit);
            }
            for (int i = 1 + finiteLength; i < roots.GetLength(0); ++i) {
                roots[i, 0] = Text("infinite"); roots[i, 1] = notApplicable; roots[i, 2] = notApplicable;
            }
            return Matrix(new TNumber[,] { { Matrix(summary) }, { Matrix(roots) } });
        }

        /// <summary>
        /// Registers DDESolve for 6 to 9 arguments (four entries), then the four accessors that
        /// each take a DDESolve result.
        /// </summary>
        static void AddProcessTerms(List<TermInfo> terms)
        {
            string[] solveArguments = {
                "имя f(t,y,lag)", "имя предыстории h(t)", "задержки", "начало", "конец",
                "выходные интервалы", "относительный допуск", "абсолютные допуски",
                "имя терминального события g(t,y)"
            };
            for (int count = 6; count <= solveArguments.Length; ++count)
                terms.Add(Term("DDESolve", "Явная система с постоянными задержками. Метод шагов RK3(2).",
                    solveArguments.Take(count).ToArray()));
            terms.Add(Term("DDEData", "Таблица координаты и состояний с физическими единицами.",
                new[] { "решение DDESolve" }));
            terms.Add(Term("DDEAt", "Значение из кубического интерполянта.",
                new[] { "решение DDESolve", "координата" }));
            terms.Add(Term("DDEEvents", "Имя, координата и состояние в момент события.",
                new[] { "решение DDESolve" }));
            terms.Add(Term("DDEDiagnostics", "Статистика шагов, разрывов производных и остановки.",
                new[] { "решение DDESolve" }));
        }

        /// <summary>
        /// A DDESolve call with 6 to 9 arguments leaves the switch and is solved below. DDEData,
        /// DDEEvents and DDEDiagnostics return rows 2, 4 and 5 of the record's first column, and
        /// DDEAt evaluates the record at a coordinate. The accessors do not check the solving flag.
        /// </summary>
        static bool TryProcess(Entry call, Store context, out TNumber result)
        {
            result = null; var args = call.Items;
            switch (call.Text) {
            case "DDESolve":
                if (args.Length < 6 || args.Length > 9) return false; break;
            case "DDEData": case "DDEEvents": case "DDEDiagnostics":
                if (args.Length != 1) return false;
                TMatrix record = DelayRecord(args[0], context);
                result = record[call.Text == "DDEData" ? 2 : call.Text == "DDEEvents" ? 4 : 5, 0];
                return true;
            case "DDEAt":
                if (args.Length != 2) return false;
                result = DelayAt(DelayRecord(args[0], context), WorksheetModel.ReadNumber(args[1], context,
                    "координата DDEAt"));
                return true;
            default: return false;
            }
            // Nested solving is refused, and the finally block clears the flag even when the solve
            // throws.
            if (solving) throw new ArgumentException("Вложенный вызов DDESolve внутри модели не поддерживается.");
            solving = true;
            try { result = WorksheetDelay(args, context); } finally { solving = false; }
            return true;
        }

        /// <summary>
        /// The argument order follows AddProcessTerms: the right-hand side f(t,y,lag), the history
        /// h(t), the delays, the start and end, the output intervals, then the optional relative
        /// tolerance, absolute tolerances and terminal event g(t,y).
        /// </summary>
        static TNumber WorksheetDelay(Entry[] args, Store context)
        {
            string rhs = DynamicsFunction(args[0], 3, context);
            string history = DynamicsFunction(args[1], 1, context);
            BaseEntry startEntry = WorksheetModel.ReadNumber(args[3], context, "начало DDE");
            BaseEntry endEntry = WorksheetModel.ReadNumber(args[4], context, "конец DDE");
            // The axis unit comes from the end, or from the start when the end has none. Both ends
            // must match it, with a unitless zero exempt.
            MItem axis = WorksheetModel.UnitOf(endEntry) ?? WorksheetModel.UnitOf(startEntry);
            WorksheetModel.RequireSame(WorksheetModel.UnitOf(startEntry), axis,
                startEntry.IzZero && !startEntry.HasUnits, "начало DDE", "Ошибка размерности: ");
            WorksheetModel.RequireSame(WorksheetModel.UnitOf(endEntry), axis,
                endEntry.IzZero && !endEntry.HasUnits, "конец DDE", "Ошибка размерности: ");
            double start = startEntry.ToDouble(), end = endEntry.ToDouble();
            // The interval count is passed through Integer with the range 1 to 10000.
            int outputIntervals = Integer(OptionNumber(WorksheetModel.Eval(args[5], context), null,
                "выходные интервалы", false), 1, 10000);
            // Each delay is read as a number in the axis unit.
            double[] lags = DynamicsVector(WorksheetModel.Eval(args[2], context), "задержки")
                .Select(item => OptionNumber(item, axis, "задержка", false)).ToArray();
            // Without a seventh argument the relative tolerance is 1e-7.
            double relative = args.Length >= 7 ? OptionNumber(WorksheetModel.Eval(args[6], context), null,
                "относительный допуск", false) : 1.0e-7;
            TNumber[] absolute = args.Length >= 8
                ? DynamicsVector(WorksheetModel.Eval(args[7], context), "абсолютные допуски") : null;
            Action check = DynamicsCancellation(context);
            // The history at the start coordinate gives the initial state and fixes the state
            // count, which must be 1 to 16.
            TNumber[] initial = DynamicsVector(DynamicsCall(history, context, new[] { WorksheetModel.Scalar(start, axis) }),
                "предыстория");
            if (initial.Length < 1 || initial.Length > 16)
                throw new ArgumentException("Предыстория DDE должна задавать от 1 до 16 состояний.");
            MItem[] units = initial.Select(value => WorksheetModel.UnitOf(value.obj)).ToArray();
            if (absolute != null && absolute.Length != units.Length)
                throw new ArgumentException("Число абсолютных допусков должно совпадать с числом состояний DDE.");
            // A state whose initial value is a unitless zero takes its unit from the matching
            // absolute tolerance.
            if (absolute != null)
                for (int i = 0; i < units.Length; ++i)
                    if (units[i] == null && initial[i].obj.IzZero) units[i] = WorksheetModel.UnitOf(absolute[i].obj);
            // States whose unit is still unknown are probed with the history at start−lag and
            // start−lag/2 for each distinct lag; with start 0 and lag 2 these are −2 and −1. Once
            // a unit is found, later samples do not change it.
            if (units.Where((unit, index) => unit == null && initial[index].obj.IzZero).Any())
                foreach (double lag in lags.Distinct())
                    foreach (double point in new[] { start - lag, start - 0.5 * lag }) {
                        check(); if (!Expr.Finite(point))
                            throw new ArgumentException("Предыстория DDE вышла за диапазон координаты.");
                        TNumber[] sample = DynamicsVector(DynamicsCall(history, context,
                            new[] { WorksheetModel.Scalar(point, axis) }), "предыстория");
                        if (sample.Length != units.Length) throw new ArgumentException(
                            "Изменился размер предыстории DDE.");
                        for (int i = 0; i < units.Length; ++i)
                            if (units[i] == null && initial[i].obj.IzZero) units[i] = WorksheetModel.UnitOf(sample[i].obj);
                    }
            // From here all state vectors are plain doubles in the resolved units.
            double[] absoluteNumeric = absolute == null ? null
                : ProcessVector(absolute, units, "абсолютный допуск");
            double[] initialValues = ProcessVector(initial, units, "предыстория");
            // Derivative units are each state unit divided by the axis unit, and the right-hand
            // side output is read in them.
            MItem[] rateUnits = units.Select(unit => WorksheetModel.QuotientUnit(unit, axis)).ToArray();
            EventFunction[] events = null;
            if (args.Length == 9) {
                string eventName = DynamicsFunction(args[8], 2, context);
                MItem eventUnit = null; bool hasUnit = false;
                // The event unit is fixed by the first evaluation that is nonzero or carries
                // units. Until then eventUnit stays null, and all later values are converted with
                // the unit that was fixed.
                events = new[] { new EventFunction(eventName, delegate(double t, double[] y, double[] yp) {
                    TNumber result = DynamicsCall(eventName, context,
                        new[] { WorksheetModel.Scalar(t, axis), ProcessState(y, units) });
                    double value = Real(result.obj, "событие DDE");
                    if (!hasUnit) {
                        if (value != 0.0 || result.obj.HasUnits) {
                            eventUnit = WorksheetModel.UnitOf(result.obj);
                            hasUnit = true;
                        }
                    }
                    return OptionNumber(result, eventUnit, "событие DDE", true);
                }, true, 0) };
            }
            // The history delegate returns the cached initial values when t equals start and calls
            // the worksheet otherwise. The stop delegate only runs the cancellation check and
            // never asks to stop.
            var solution = DelayProcesses.Solve(delegate(double t, double[] y, double[,] lag) {
                return ProcessVector(DynamicsVector(DynamicsCall(rhs, context, new[] { WorksheetModel.Scalar(t, axis),
                    ProcessState(y, units), DelayLag(lag, units) }), "правая часть DDE"), rateUnits, "производная DDE");
            }, delegate(double t) { return t == start ? initialValues : ProcessVector(DynamicsVector(DynamicsCall(
                    history, context, new[] { WorksheetModel.Scalar(t, axis) }), "предыстория"), units, "предыстория DDE"); },
                lags, start, end, outputIntervals, relative, absoluteNumeric, events, delegate { check(); return false; },
                Math.Min(50000, 199999 / (2 * units.Length + 1) - 1));
            return EncodeDelay(solution, axis, units);
        }

        /// <summary>
        /// A single state with a single delay becomes a scalar. Otherwise row r carries units[r],
        /// so rows follow the state components.
        /// </summary>
        static TNumber DelayLag(double[,] lag, MItem[] units)
        {
            int rows = lag.GetLength(0), columns = lag.GetLength(1);
            if (rows == 1 && columns == 1) return WorksheetModel.Scalar(lag[0, 0], units[0]);
            var result = new TNumber[rows, columns];
            for (int row = 0; row < rows; ++row) for (int column = 0; column < columns; ++column)
                result[row, column] = WorksheetModel.Scalar(lag[row, column], units[row]);
            return Matrix(result);
        }

        /// <summary>
        /// One state becomes a scalar; more states become a column vector with each component in
        /// its own unit.
        /// </summary>
        static TNumber ProcessState(double[] values, MItem[] units)
        {
            if (units.Length == 1) return WorksheetModel.Scalar(values[0], units[0]);
            var result = new TNumber[units.Length, 1];
            for (int i = 0; i < units.Length; ++i) result[i, 0] = WorksheetModel.Scalar(values[i], units[i]);
            return Matrix(result);
        }

        /// <summary>
        /// The vector must match the state size. Each element is converted in its own unit, and
        /// errors are labelled with a 1-based index such as "[2]".
        /// </summary>
        static double[] ProcessVector(TNumber[] values, MItem[] units, string label)
        {
            if (values.Length != units.Length) throw new ArgumentException(label + ": размер вектора не совпадает с состоянием.");
            var result = new double[units.Length];
            for (int i = 0; i < units.Length; ++i)
                result[i] = OptionNumber(values[i], units[i], label + " [" + (i + 1).ToString() + "]", true);
            return result;
        }
    }
}
