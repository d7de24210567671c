/*
 * Implements the plugin's verification functions: it propagates a parameter covariance through
 * sensitivity tables, compares two solver runs of one DAESolve call, localizes function hints, and
 * packs and unpacks option matrices. Uncertainty reads the means and a covariance matrix and
 * checks their units. It then takes sensitivities from SensitivityTable and turns them into
 * per-point output standard deviations and covariances. VerifyTrajectory solves one prepared model
 * twice, first with the validated settings and then with tightened tolerances or another backend,
 * and passes both solutions to VerificationReport, which walks their shared coordinates and builds
 * a nested report with VerificationEvents. LocalText picks Russian or English text from the
 * session language, and MakeOptions writes the tagged two-column matrix that OptionMap reads back.
 */
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMenuExtender
    {
        /// <summary>
        /// Argument layout: args[0] and args[1] define the scenario, args[2] holds the parameter
        /// means, args[3] the covariance, and the optional args[4] the relative sensitivity steps.
        /// The result has one row per output point: the coordinate, one standard deviation per
        /// output, then a nested output covariance matrix.
        /// </summary>
        private static SMath.Math.Numeric.TNumber Uncertainty(Entry[] args, Store context)
        {
            var means = DynamicsNumbers(args[2], context, "параметры и их средние значения");
            int parameterCount = means.Length;
            // The parameter count sets the covariance size and the number of sensitivity column
            // blocks, so it is capped before any matrix work starts.
            if (parameterCount > 16)
                throw new ArgumentException("Допускается до 16 параметров неопределённости.");
            var scenario = new DynamicsScenario(args[0], args[1], context, parameterCount);
            var covariance = WorksheetModel.Eval(args[3], context);
            var matrix = covariance.obj as TMatrix;
            // With exactly one parameter a bare scalar variance is accepted and wrapped as a 1×1
            // matrix. With more parameters a non-matrix value falls through to the size error
            // below.
            if (matrix == null && parameterCount == 1)
                matrix = new TMatrix(new TNumber[,] { { covariance } });
            if (matrix == null || matrix.GetLength(0) != parameterCount || matrix.GetLength(1) != parameterCount)
                throw new ArgumentException("Размер ковариационной матрицы должен совпадать с числом параметров.");
            var parameterUnits = new MItem[parameterCount];
            for (int i = 0; i < parameterCount; i++)
            {
                BaseEntry mean = means[i].obj;
                parameterUnits[i] = WorksheetModel.UnitOf(mean);
                // A unitless zero mean takes its unit from the variance on the diagonal. For a
                // variance in m^2, sqrt(1 m^2) gives m, and the mean is replaced by 0 m, so a
                // plain 0 can stand for a dimensioned parameter.
                if (parameterUnits[i] == null && Real(mean, "параметр") == 0D && matrix[i, i].obj.HasUnits)
                {
                    var variance = WorksheetModel.Scalar(1D, WorksheetModel.UnitOf(matrix[i, i].obj));
                    parameterUnits[i] = WorksheetModel.UnitOf(variance.Power(new TNumber(0.5)).obj);
                    means[i] = WorksheetModel.Scalar(0D, parameterUnits[i]);
                }
            }
            var covarianceValues = new double[parameterCount, parameterCount];
            for (int row = 0; row < parameterCount; row++)
                for (int column = 0; column < parameterCount; column++)
                {
                    BaseEntry value = matrix[row, column].obj;
                    double number = Real(value, "элемент ковариации");
                    // Each entry must carry the product of its row and column parameter units, for
                    // example m·s for parameters in m and s. The flag passed here is true only for
                    // a bare unitless zero, which marks an uncorrelated pair.
                    WorksheetModel.RequireSame(WorksheetModel.UnitOf(value), DynamicsProduct(parameterUnits[row], parameterUnits[column]),
                        number == 0D && !value.HasUnits, "ковариация параметров " + (row + 1) + ", " + (column + 1), "Ошибка размерности: ");
                    covarianceValues[row, column] = number;
                }
            // The numeric covariance is factored once here, and every output point below reuses
            // the factor with its own sensitivities.
            double[,] factor = DynamicsAnalysis.CovarianceFactor(covarianceValues);
            var relativeSteps = args.Length == 5 ? DynamicsNumbers(args[4], context, "шаги чувствительности") : null;
            MItem[] outputUnits;
            // The table puts the coordinate in column 0 and then one block of outputCount columns
            // per parameter. Output o's sensitivity to parameter p sits at column p*outputCount +
            // o + 1; with 2 outputs, parameter 1 and output 0 give column 3.
            var points = SensitivityTable(scenario, means, relativeSteps, false, context, out outputUnits);
            int pointCount = points.GetLength(0);
            int outputCount = outputUnits.Length;
            // Each point produces outputCount^2 covariance cells, outputCount deviations and one
            // coordinate. With 3 outputs that is 13 cells per point, so at most 7692 points fit
            // under 100000. The long casts keep the product from overflowing int.
            if ((long)pointCount * (((long)outputCount * outputCount) + outputCount + 1) > 100000)
                throw new ArgumentException("Таблица неопределённости слишком велика. Уменьшите число выходных точек.");
            // The unit products depend only on the outputs, so they are built once rather than for
            // every point.
            var outputProducts = new MItem[outputCount, outputCount];
            for (int row = 0; row < outputCount; row++)
                for (int column = 0; column < outputCount; column++)
                    outputProducts[row, column] = DynamicsProduct(outputUnits[row], outputUnits[column]);
            var result = new TNumber[pointCount, outputCount + 2];
            var sensitivities = new double[outputCount, parameterCount];
            var checkCancellation = DynamicsCancellation(context);
            for (int pointIndex = 0; pointIndex < pointCount; pointIndex++)
            {
                // Cancellation is checked once per output point, before that point's propagation.
                checkCancellation();
                for (int output = 0; output < outputCount; output++)
                    for (int parameter = 0; parameter < parameterCount; parameter++)
                        sensitivities[output, parameter] = Real(points[pointIndex, parameter * outputCount + output + 1].obj, "чувствительность");
                double[,] uncertainty = DynamicsAnalysis.PropagateCovariance(sensitivities, factor);
                var ratios = new TNumber[outputCount, outputCount];
                result[pointIndex, 0] = points[pointIndex, 0];
                for (int output = 0; output < outputCount; output++)
                {
                    // The standard deviation is the square root of the diagonal variance and
                    // carries the output's own unit. The off-diagonal entries keep the product
                    // units and go into the nested matrix in the last column.
                    result[pointIndex, output + 1] = WorksheetModel.Scalar(Math.Sqrt(uncertainty[output, output]), outputUnits[output]);
                    for (int other = 0; other < outputCount; other++)
                        ratios[output, other] = WorksheetModel.Scalar(uncertainty[output, other], outputProducts[output, other]);
                }
                result[pointIndex, outputCount + 1] = Matrix(ratios);
            }
            return Matrix(result);
        }

        /// <summary>
        /// Registers three hint entries named DAEVerify, with one, two and three arguments. Only
        /// the three-argument entry goes through the language choice; the other two always use
        /// Russian text.
        /// </summary>
        private static void AddVerificationTerms(List<TermInfo> terms, SMath.Manager.SessionProfile profile)
        {
            string L(string ru, string en) => LocalText(profile, ru, en);
            terms.Add(Term("DAEVerify", "Сравнивает два расчёта модели на общей выходной сетке при разных допусках.", new[] { "вызов DAESolve" }));
            terms.Add(Term("DAEVerify", "Сравнивает два расчёта модели на общей выходной сетке при разных допусках.", new[] { "вызов DAESolve", "делитель допусков" }));
            terms.Add(Term("DAEVerify", L("Сравнивает два численных метода на общей выходной сетке.", "Compares two numerical methods at shared output points."), new[] { L("вызов DAESolve", "DAESolve call"), L("делитель допусков", "tolerance divisor"), L("метод сравнения", "comparison method") }));
        }

        /// <summary>
        /// Runs the DAESolve call in args[0] twice and reports how far the runs differ. With two or
        /// fewer arguments the second run divides the tolerances by the divisor (default 10). With
        /// three arguments it also switches to the backend named in args[2].
        /// </summary>
        private static TNumber VerifyTrajectory(Entry[] args, Store context)
        {
            Func<string, string, string> say = (ru, en) => LocalText(context, ru, en);
            var watch = Stopwatch.StartNew();
            var call = WorksheetModel.Unwrap(args[0]);
            // The call is checked by name and argument count only. Its arguments are parsed later
            // by PrepareSolve.
            if (call.Type != TermType.Function || call.Text != "DAESolve" || call.ArgsCount < 2 || call.ArgsCount > 9)
                throw new ArgumentException(say("DAEVerify ожидает вызов DAESolve первым аргументом.", "DAEVerify expects a DAESolve call as its first argument."));
            bool compareMethods = args.Length == 3;
            double divisor = 10D;
            if (args.Length >= 2)
            {
                string divisorError = compareMethods
                    ? say("Делитель допусков должен быть конечным безразмерным числом не меньше 1.", "The tolerance divisor must be a finite dimensionless number at least 1.")
                    : say("Делитель допусков должен быть конечным безразмерным числом больше 1.", "The tolerance divisor must be a finite dimensionless number greater than 1.");
                BaseEntry number;
                try { number = WorksheetModel.ReadNumber(args[1], context, say("делитель допусков", "tolerance divisor")); }
                catch (ArgumentException exception) { throw new ArgumentException(divisorError, exception); }
                divisor = number.ToDouble();
                // Comparing methods allows a divisor of exactly 1, which keeps the tolerances and
                // changes only the backend. A tolerance-only check needs a divisor above 1,
                // otherwise both runs would be identical. Any unit on the divisor is rejected.
                if (WorksheetModel.UnitOf(number) != null || divisor < 1D || (!compareMethods && divisor == 1D))
                    throw new ArgumentException(divisorError);
            }
            SolverBackend comparisonBackend = SolverBackend.Auto;
            if (compareMethods)
            {
                string method = ReadText(WorksheetModel.Eval(args[2], context));
                if (string.IsNullOrWhiteSpace(method))
                    throw new ArgumentException(say("Укажите метод в кавычках.", "Specify the comparison method in quotes."));
                comparisonBackend = ReadBackend(method);
            }
            MItem outputAxis; WorksheetOptions configuration;
            var worksheet = PrepareSolve(call.Items, context, out var start, out var end, out outputAxis, out configuration);
            var options = configuration.Solver;
            bool timeExpired = false;
            // timeExpired is sticky: once MaxSeconds has passed, the solver's own polling and
            // every later checkCancellation both see cancellation. The catch below relies on this
            // flag to tell a time limit apart from other cancellations.
            Func<bool> cancellationRequested = () =>
            {
                if (watch.Elapsed.TotalSeconds > configuration.MaxSeconds)
                    timeExpired = true;
                return timeExpired;
            };
            options.CancellationRequested = cancellationRequested;
            Action checkCancellation = () =>
            {
                if (cancellationRequested())
                    throw new OperationCanceledException();
            };
            Func<double, double> tighten = value => value / divisor;
            // The ru and en texts are never used in the body. Each run checks the clock before and
            // after the solve, so a run that ends past the limit still cancels.
            Func<string, string, Solution> run = (ru, en) =>
            {
                checkCancellation();
                Solution solution = Solver.Solve(worksheet.Model, start, end, worksheet.Initial, options);
                checkCancellation();
                return solution;
            };
            try
            {
                checkCancellation();
                // The backend is validated and fixed before the baseline, so the baseline report
                // shows the method actually used rather than Auto.
                options.Backend = Solver.ValidateIntegration(worksheet.Model, start, end, worksheet.Initial, options);
                double baselineRelativeTolerance = options.RelativeTolerance;
                // Every tolerance is divided by the same divisor. For example, a relative
                // tolerance of 1e-6 with divisor 10 becomes 1e-7.
                double tightenedRelativeTolerance = tighten(options.RelativeTolerance);
                double tightenedAbsoluteTolerance = tighten(options.AbsoluteTolerance);
                double tightenedConstraintTolerance = tighten(options.ConstraintTolerance);
                double[] tightenedAbsoluteTolerances = options.AbsoluteTolerances?.Select(tighten).ToArray();
                double[] tightenedDerivativeTolerances = options.DerivativeAbsoluteTolerances?.Select(tighten).ToArray();
                // When there are no per-state absolute tolerances, the scalar tolerance is
                // multiplied by each state scale. The negated comparison also rejects NaN, and it
                // catches a product that underflows to zero, before any solve is started.
                if (tightenedAbsoluteTolerances == null && options.StateScales != null &&
                    options.StateScales.Any(scale => !(scale * tightenedAbsoluteTolerance > 0D)))
                {
                    throw new ArgumentException(say("Абсолютный допуск после масштабирования вышел за числовой диапазон.", "A scaled absolute tolerance is outside the representable range."));
                }
                // The baseline has to run before options is changed below, because both runs share
                // the same options object.
                var baseline = run("Исходный расчёт.", "Baseline run.");
                options.RelativeTolerance = tightenedRelativeTolerance;
                options.AbsoluteTolerance = tightenedAbsoluteTolerance;
                options.ConstraintTolerance = tightenedConstraintTolerance;
                options.AbsoluteTolerances = tightenedAbsoluteTolerances;
                options.DerivativeAbsoluteTolerances = tightenedDerivativeTolerances;
                // In comparison mode the second run uses both the tightened tolerances and the
                // chosen backend.
                if (compareMethods) options.Backend = comparisonBackend;
                Solution tighter = compareMethods ? run("Сравниваемый расчёт.", "Comparison run.") : run("Расчёт с меньшими допусками.", "Run with tighter tolerances.");
                return VerificationReport(worksheet, configuration, outputAxis, baseline, tighter, divisor, baselineRelativeTolerance, compareMethods, say, checkCancellation);
            }
            catch (OperationCanceledException) when (timeExpired)
            {
                throw new ArgumentException(say("[TIME_LIMIT] Сравнение остановлено по достижении MaximumTime.", "[TIME_LIMIT] The comparison reached MaximumTime."));
            }
        }

        /// <summary>
        /// Returns a three-row nested matrix: diagnostics, the per-output worst differences, and
        /// the paired event table. Outputs are compared only at coordinates that occur exactly in
        /// both runs.
        /// </summary>
        private static TNumber VerificationReport(WorksheetModel worksheet, WorksheetOptions configuration, MItem axis,
            Solution baseline, Solution tighter, double divisor, double baselineRelativeTolerance, bool compareMethods, Func<string, string, string> say, Action checkCancellation)
        {
            int maximumEvents = Math.Max(baseline.Events.Length, tighter.Events.Length);
            // This mirrors the report size. It counts 16 diagnostic rows (21 when comparing
            // methods) of 2 cells, 3 nested cells, and 6 columns for each header and body row. For
            // example, comparing methods with 2 outputs and 3 events gives 42 + 3 + 18 + 24 = 87
            // cells.
            long verificationCells = (compareMethods ? 21L : 16L) * 2 + 3 + (1L + worksheet.Outputs.Count) * 6 + (1L + maximumEvents) * 6;
            if (verificationCells > configuration.MaxResultCells)
                throw new ArgumentException(say("Отчёт DAEVerify превышает MaxResultCells.", "The DAEVerify report exceeds MaxResultCells."));
            checkCancellation();
            // Each evaluator maps a coordinate, a state vector and its derivatives to one output
            // series value, so outputs defined through derivatives are compared as well.
            var evaluators = worksheet.Outputs.Select(new VerificationScope { say = say, axis = axis, worksheet = worksheet }.CompileVariable).ToArray();
            double[] worst = new double[evaluators.Length];
            double[] worstBaseline = new double[evaluators.Length], worstTighter = new double[evaluators.Length], worstTime = new double[evaluators.Length];
            int sharedPoints = 0, originalIndex = 0, tighterIndex = 0;
            double firstShared = 0D, lastShared = 0D;
            // A merge walk over both coordinate arrays: the index with the smaller coordinate
            // advances, and only exact equality counts as a shared point. This relies on both
            // arrays being sorted in ascending order.
            while (originalIndex < baseline.Times.Length && tighterIndex < tighter.Times.Length)
            {
                // The mask checks cancellation about once every 256 steps, keeping the cost low in
                // long walks.
                if (((originalIndex + tighterIndex) & 255) == 0) checkCancellation();
                double originalTime = baseline.Times[originalIndex], tighterTime = tighter.Times[tighterIndex];
                if (originalTime < tighterTime) originalIndex++;
                else if (originalTime > tighterTime) tighterIndex++;
                else
                {
                    for (int output = 0; output < evaluators.Length; output++)
                    {
                        double originalValue = evaluators[output](originalTime, baseline.Values[originalIndex], baseline.Derivatives[originalIndex]);
                        double tighterValue = evaluators[output](originalTime, tighter.Values[tighterIndex], tighter.Derivatives[tighterIndex]);
                        double difference = Math.Abs(originalValue - tighterValue);
                        // At the first shared point every output starts its maximum, even with a
                        // zero difference. This ensures the stored coordinate and values always
                        // come from a real point.
                        if (sharedPoints == 0 || difference > worst[output])
                        {
                            worst[output] = difference; worstBaseline[output] = originalValue; worstTighter[output] = tighterValue; worstTime[output] = originalTime;
                        }
                    }
                    if (sharedPoints == 0) firstShared = originalTime;
                    lastShared = originalTime;
                    sharedPoints++;
                    originalIndex++;
                    tighterIndex++;
                }
            }
            // Without a shared coordinate there is no worst difference to report, so the report
            // stops here instead of showing zeros.
            if (sharedPoints == 0)
                throw new ArgumentException(say("У расчётов нет общих выходных точек.", "The two runs have no shared output points."));

            var outputRows = new TNumber[1 + evaluators.Length, 6];
            outputRows[0, 0] = Text(say("Ряд", "Series")); outputRows[0, 1] = Text(say("Единица", "Unit"));
            outputRows[0, 2] = Text(say("Наибольшая |разность|", "Largest |difference|")); outputRows[0, 3] = Text(say("Координата", "Coordinate"));
            outputRows[0, 4] = Text(say("Исходное значение", "Baseline value")); outputRows[0, 5] = Text(compareMethods ? say("Значение второго расчёта", "Comparison value") : say("Значение при меньших допусках", "Value with tighter tolerances"));
            for (int output = 0; output < evaluators.Length; output++)
            {
                var description = worksheet.Outputs[output];
                outputRows[output + 1, 0] = Text(WorksheetModel.Label(description.Item1, description.Item2));
                // The unit column shows 1 in the output's unit, which is the way this report
                // prints a unit on its own.
                outputRows[output + 1, 1] = WorksheetModel.Scalar(1D, description.Item3);
                outputRows[output + 1, 2] = WorksheetModel.Scalar(worst[output], description.Item3);
                outputRows[output + 1, 3] = WorksheetModel.Scalar(worstTime[output], axis);
                outputRows[output + 1, 4] = WorksheetModel.Scalar(worstBaseline[output], description.Item3);
                outputRows[output + 1, 5] = WorksheetModel.Scalar(worstTighter[output], description.Item3);
            }

            // Events are paired only when both runs have the same count. The loop then compares
            // them in order and stops at the first pair that differs in index, terminal flag or
            // name; event coordinates are not compared.
            bool eventMismatch = baseline.Events.Length != tighter.Events.Length;
            for (int index = 0; !eventMismatch && index < maximumEvents; index++)
            {
                if ((index & 255) == 0) checkCancellation();
                eventMismatch = !SameVerificationEvent(baseline.Events[index], tighter.Events[index]);
            }
            var eventRows = VerificationEvents(baseline, tighter, axis, maximumEvents, eventMismatch, compareMethods, say, checkCancellation);
            // The status checks are in priority order: event_mismatch wins, and initial_only means
            // only one coordinate was shared.
            string status = eventMismatch ? "event_mismatch" : sharedPoints == 1 ? "initial_only" : "compared";
            string interpretation = eventMismatch
                ? say("Последовательности событий различаются. Смотрите обе последовательности по отдельности.", "Event sequences differ. Read the two event sequences separately.")
                : sharedPoints == 1
                    ? say("Совпадает только начальная точка. Сравнение траекторий требует общих точек после старта.", "Only the initial point is shared. Comparing trajectories requires shared points after the start.")
                    : compareMethods
                        ? say("Разности оценивают согласие расчётов на общей сетке.", "Differences measure agreement between runs at shared output points.")
                        : say("Разности на общей сетке показывают чувствительность к допускам.", "Differences at shared output points measure sensitivity to the tolerances.");
            // This array has the 16 rows counted in the size check; the comparison block below
            // adds the other 5.
            var diagnostic = new TNumber[,] {
                { Text(say("Статус сравнения", "Comparison status")), Text(status) },
                { Text(say("Интерпретация", "Interpretation")), Text(interpretation) },
                { Text(say("Метод", "Method")), Text(baseline.Diagnostics.Backend) },
                { Text(say("Делитель допусков", "Tolerance divisor")), new TNumber(divisor) },
                { Text(say("Общие точки", "Shared output points")), new TNumber(sharedPoints) },
                { Text(say("Первая общая координата", "First shared coordinate")), WorksheetModel.Scalar(firstShared, axis) },
                { Text(say("Последняя общая координата", "Last shared coordinate")), WorksheetModel.Scalar(lastShared, axis) },
                { Text(say("Конец исходного расчёта", "Baseline endpoint")), WorksheetModel.Scalar(baseline.Times[baseline.Times.Length - 1], axis) },
                { Text(compareMethods ? say("Конец второго расчёта", "Comparison endpoint") : say("Конец при меньших допусках", "Endpoint with tighter tolerances")), WorksheetModel.Scalar(tighter.Times[tighter.Times.Length - 1], axis) },
                { Text(say("События исходного расчёта", "Baseline event count")), new TNumber(baseline.Events.Length) },
                { Text(compareMethods ? say("События второго расчёта", "Comparison event count") : say("События при меньших допусках", "Event count with tighter tolerances")), new TNumber(tighter.Events.Length) },
                { Text(say("Принятые шаги исходного расчёта", "Accepted baseline steps")), new TNumber(baseline.Diagnostics.AcceptedSteps) },
                { Text(compareMethods ? say("Принятые шаги второго расчёта", "Accepted comparison steps") : say("Принятые шаги при меньших допусках", "Accepted steps with tighter tolerances")), new TNumber(tighter.Diagnostics.AcceptedSteps) },
                { Text(say("Исходный относительный допуск", "Baseline relative tolerance")), new TNumber(baselineRelativeTolerance) },
                { Text(compareMethods ? say("Относительный допуск второго расчёта", "Comparison relative tolerance") : say("Уменьшенный относительный допуск", "Tightened relative tolerance")), new TNumber(configuration.Solver.RelativeTolerance) },
                { Text(say("Единица координаты", "Coordinate unit")), WorksheetModel.Scalar(1D, axis) }
            };
            var report = Matrix(diagnostic);
            if (compareMethods)
            {
                var difference = new TNumber[,] {
                    { Text(say("Метод сравнения", "Comparison method")), Text(tighter.Diagnostics.Backend) },
                    { Text(say("Нормированная невязка исходного расчёта", "Baseline normalized residual")), new TNumber(baseline.Diagnostics.MaxNormalizedResidual) },
                    { Text(say("Нормированная невязка второго расчёта", "Comparison normalized residual")), new TNumber(tighter.Diagnostics.MaxNormalizedResidual) },
                    { Text(say("Нормированное нарушение связи исходного расчёта", "Baseline normalized constraint")), new TNumber(baseline.Diagnostics.MaxNormalizedConstraint) },
                    { Text(say("Нормированное нарушение связи второго расчёта", "Comparison normalized constraint")), new TNumber(tighter.Diagnostics.MaxNormalizedConstraint) }
                };
                // In comparison mode the extra residual and constraint rows are stacked under the
                // diagnostics.
                report = JoinRows((TMatrix)report.obj, new TMatrix(difference), null, 0, null);
            }
            checkCancellation();
            return Matrix(new TNumber[,] { { report }, { Matrix(outputRows) }, { Matrix(eventRows) } });
        }

        /// <summary>
        /// Two events match on event index, terminal flag and exact, case-sensitive name. Their
        /// coordinates may differ; that difference is reported separately.
        /// </summary>
        private static bool SameVerificationEvent(EventHit baseline, EventHit tighter) =>
            baseline.EventIndex == tighter.EventIndex && baseline.Terminal == tighter.Terminal &&
            string.Equals(baseline.Name, tighter.Name, StringComparison.Ordinal);

        /// <summary>
        /// Builds one row per event position, up to count. The shorter sequence is padded with
        /// blank cells.
        /// </summary>
        private static TNumber[,] VerificationEvents(Solution baseline, Solution tighter, MItem axis, int count,
            bool eventMismatch, bool compareMethods, Func<string, string, string> say, Action checkCancellation)
        {
            TNumber EventName(EventHit hit) => hit == null ? Text(string.Empty) : Text(hit.Name);
            TNumber EventTime(EventHit hit) => hit == null ? Text(string.Empty) : WorksheetModel.Scalar(hit.Time, axis);
            var result = new TNumber[1 + count, 6];
            result[0, 0] = Text(say("Исходное событие", "Baseline event"));
            result[0, 1] = Text(say("Исходная координата", "Baseline coordinate"));
            result[0, 2] = Text(compareMethods ? say("Событие второго расчёта", "Comparison event") : say("Событие при меньших допусках", "Event with tighter tolerances"));
            result[0, 3] = Text(compareMethods ? say("Координата второго расчёта", "Comparison coordinate") : say("Координата при меньших допусках", "Coordinate with tighter tolerances"));
            result[0, 4] = Text(say("|Разность координат|", "|Coordinate difference|"));
            result[0, 5] = Text(say("Сопоставление", "Pairing"));
            for (int index = 0; index < count; index++)
            {
                if ((index & 255) == 0) checkCancellation();
                var originalEvent = index < baseline.Events.Length ? baseline.Events[index] : null;
                var tighterEvent = index < tighter.Events.Length ? tighter.Events[index] : null;
                result[index + 1, 0] = EventName(originalEvent);
                result[index + 1, 1] = EventTime(originalEvent);
                result[index + 1, 2] = EventName(tighterEvent);
                result[index + 1, 3] = EventTime(tighterEvent);
                // When no mismatch was found both runs have the same event count, so both events
                // exist here and their coordinate difference can be taken.
                result[index + 1, 4] = eventMismatch ? Text(string.Empty)
                    : WorksheetModel.Scalar(Math.Abs(originalEvent.Time - tighterEvent.Time), axis);
                result[index + 1, 5] = eventMismatch ? Text(say("Раздельно", "Unpaired")) : Text(say("По порядку", "By sequence"));
            }
            return result;
        }

        /// <summary>
        /// A missing context or profile selects English.
        /// </summary>
        private static string LocalText(SMath.Math.Store context, string ru, string en) =>
            LocalText(context?.SessionProfile, ru, en);

        /// <summary>
        /// Russian is chosen only when the language abbreviation is RUS, ignoring case; any other
        /// or missing language gives English.
        /// </summary>
        private static string LocalText(SMath.Manager.SessionProfile profile, string ru, string en) =>
            string.Equals(profile?.CurrentLanguage?.Abbr, "RUS", StringComparison.OrdinalIgnoreCase) ? ru : en;

        /// <summary>
        /// Rewrites the list in place and returns it as an array. Under Russian, only terms whose
        /// section differs from WorksheetHintSection are rebuilt. Under English, every term is
        /// rebuilt with translated argument labels and, where the table has one, a translated
        /// description; otherwise the original description is kept.
        /// </summary>
        private static TermInfo[] LocalizeWorksheetHints(List<TermInfo> terms, LanguageInfo language)
        {
            bool russian = string.Equals(language?.Abbr, "RUS", StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < terms.Count; i++)
            {
                var term = terms[i];
                var section = WorksheetHintSection(term.Text);
                if (russian && section == term.Section) continue;
                var arguments = russian ? term.Arguments
                    : term.Arguments.Select(argument => new ArgumentInfo(TranslateWorksheetArgument(argument.Text), argument.IsUndefinedArgumentSupported) { Section = argument.Section }).ToArray();
                string translated;
                string description = russian || !EnglishWorksheetDescriptions.TryGetValue(term.Description, out translated)
                    ? term.Description : translated;
                terms[i] = new TermInfo(term.Text, term.Type, description, section, term.Visible, arguments);
            }
            return terms.ToArray();
        }

        /// <summary>
        /// The listed names are placed in the IndependentVariable section; every other name gets
        /// Unknown.
        /// </summary>
        private static FunctionSections WorksheetHintSection(string name)
        {
            switch (name)
            {
                case "DAETime": case "DAEData": case "DDEData": case "DAEVar": case "DAEXY":
                case "DAENames": case "DAEEvents": case "DDEEvents": case "DAEJacobian":
                case "DAELinearize": case "DAEStructure":
                    return FunctionSections.IndependentVariable;
                default:
                    return FunctionSections.Unknown;
            }
        }

        /// <summary>
        /// Numbered and prefixed labels are translated by prefix, so "имя 2" becomes "name 2" and
        /// "набор A" becomes "set A". Other labels are looked up in the table and stay unchanged if
        /// they are not found.
        /// </summary>
        private static string TranslateWorksheetArgument(string label)
        {
            // The digit check keeps plain "имя ..." labels without a number out of the name rule,
            // so they fall through to the later rules and the table lookup.
            if (label.StartsWith("имя ", StringComparison.Ordinal) && label.Length > 4 && char.IsDigit(label[4]))
                return "name " + label.Substring(4);
            if (label.StartsWith("значение ", StringComparison.Ordinal))
                return "value " + label.Substring(9);
            if (label.StartsWith("набор ", StringComparison.Ordinal))
                return "set " + label.Substring(6);
            string translated;
            return EnglishWorksheetArguments.TryGetValue(label, out translated) ? translated : label;
        }

        /// <summary>
        /// Returns an empty map for a missing argument or a literal 0, and null when the value is
        /// not a tagged options matrix, which lets callers tell these cases apart. Names are
        /// matched ignoring case.
        /// </summary>
        private static IReadOnlyDictionary<string, TNumber> OptionMap(Entry raw, Store context)
        {
            var result = new Dictionary<string, TNumber>(StringComparer.OrdinalIgnoreCase);
            if (raw == null || WorksheetModel.Unwrap(raw).Text == "0") return result;
            var value = WorksheetModel.Eval(raw, context).obj as TMatrix;
            if (value == null || value.GetLength(1) != 2 || value.GetLength(0) < 2 ||
                ReadText(value[0, 0]) != "AdvancedDAE/Options/1")
                return null;
            for (int row = 1; row < value.GetLength(0); row++)
            {
                string name = ReadText(value[row, 0]);
                // Because of the case-insensitive comparer, names that differ only in case count
                // as duplicates and are rejected.
                if (string.IsNullOrWhiteSpace(name) || result.ContainsKey(name))
                    throw new ArgumentException("Параметр DAEOptions пустой или указан дважды.");
                result.Add(name, value[row, 1]);
            }
            return result;
        }

        /// <summary>
        /// Writes the header tag and 1 in row 0, then one name/value row for each argument pair.
        /// This is the layout OptionMap accepts.
        /// </summary>
        private static TNumber MakeOptions(Entry[] args, Store context)
        {
            var result = new TNumber[1 + args.Length / 2, 2];
            result[0, 0] = Text("AdvancedDAE/Options/1");
            result[0, 1] = new TNumber(1);
            for (int i = 0; i < args.Length; i += 2)
            {
                result[i / 2 + 1, 0] = WorksheetModel.Eval(args[i], context);
                result[i / 2 + 1, 1] = WorksheetModel.Eval(args[i + 1], context);
            }
            return Matrix(result);
        }
    }
}
