/*
 * Supplies the plugin's option parsing and text helpers. Two lookup tables map the Russian
 * worksheet descriptions and argument labels to English. ParseOptions turns either a legacy
 * numeric vector or a named DAEOptions dictionary into WorksheetOptions, checking each value's
 * units against the model's axis, state, residual or constraint units. When auto-scaling applies,
 * it calls SetAutomaticScales, which derives state scales from the initial point and residual
 * scales from the residual and Jacobian there. A worksheet exception type and the workspace form's
 * fields complete the file.
 */
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender
    {
        /// <summary>
        /// Holds the plugin assembly's version; the null-forgiving operator asserts that
        /// GetName().Version is non-null.
        /// </summary>
        static readonly Version CheckpointProducer = typeof(AdvancedDaePlugin).Assembly.GetName().Version!;
        /// <summary>
        /// Keys are the exact Russian description strings, and ordinal comparison makes lookups
        /// exact and case-sensitive, so a key must match its text character for character.
        /// </summary>
        static readonly Dictionary<string, string> EnglishWorksheetDescriptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Интегрирует ДАУ с автоматическим переключением режимов по событиям."] = "Integrates DAEs with event-driven mode switching.",
            ["Именованный набор уравнений для DAEHybrid."] = "Defines a named equation set for DAEHybrid.",
            ["Переход DAEHybrid через ноль с необязательным сбросом состояний."] = "Defines a zero-crossing transition for DAEHybrid with optional state resets.",
            ["Сравнивает два расчёта модели на общей выходной сетке при разных допусках."] = "Compares two runs of the model at shared output points with different tolerances.",
            ["Подбор одного параметра DAE по измерениям траектории."] = "Fits one DAE parameter to trajectory measurements.",
            ["Решает уравнения из одной скобки от t = 0 до указанного момента."] = "Solves equations in a single block from t = 0 to the specified endpoint.",
            ["Одна скобка с уравнениями и начальными условиями; начало = 0."] = "Equations and initial conditions in a single block. The start time is 0.",
            ["Одна скобка с уравнениями и начальными условиями."] = "Equations and initial conditions in a single block.",
            ["Решает неявные ОДУ и ДАУ из математического блока sys."] = "Solves implicit ODEs and DAEs in a sys block.",
            ["Начальное приближение внутри блока начальных условий DAESolve."] = "Sets a starting guess in the DAESolve initial conditions.",
            ["Столбец времени."] = "Returns the time column.",
            ["Столбец значений, если в задаче одна неизвестная."] = "Returns the values column for a model with one unknown.",
            ["Столбец переменной, производной или невязки по имени."] = "Returns the named variable, derivative, or residual column.",
            ["Данные для графика, если в задаче одна неизвестная."] = "Returns plot data for a model with one unknown.",
            ["Два столбца: время и выбранный ряд."] = "Returns two columns containing time and the selected series.",
            ["Названия столбцов DAEData."] = "Returns the DAEData column names.",
            ["Матрица времени, переменных, производных и невязок."] = "Returns a matrix of times, variables, derivatives, and residuals.",
            ["Значение в нужный момент, если в задаче одна неизвестная."] = "Returns the value at the selected time for a model with one unknown.",
            ["Интерполяция по внутренним шагам, с Эрмитом для дифференциальных состояний."] = "Interpolates between internal steps using Hermite interpolation for differential states.",
            ["Метод, шаги, невязки и стартовые приближения."] = "Reports the method, steps, residuals, and starting guesses.",
            ["Таблица обнаруженных событий."] = "Returns a table of detected events.",
            ["Структурированные показатели расчёта."] = "Returns a table of solver statistics.",
            ["Именованные параметры решателя."] = "Sets named solver options.",
            ["Описание события внутри блока DAESolve."] = "Defines an event inside a DAESolve block.",
            ["Именованное событие внутри блока DAESolve."] = "Defines a named event inside a DAESolve block.",
            ["Согласует начальное состояние без интегрирования."] = "Computes a consistent initial state without integrating.",
            ["Проверяет структуру, размерности, локальный ранг и начальные условия."] = "Checks structure, dimensions, local rank, and initial conditions.",
            ["Оценка структурного индекса и информация о преобразовании."] = "Reports the structural index estimate and transformation details.",
            ["Показывает систему после поддерживаемого понижения индекса."] = "Shows the equations after supported index reduction.",
            ["Локальная неявная линеаризация E δy′ = A δy."] = "Computes the local implicit linearization E δy′ = A δy.",
            ["Якобиан системы по состоянию, производной или параметру."] = "Returns the system Jacobian with respect to the state, derivative, or parameter.",
            ["Продолжает траекторию с повторным согласованием начальных условий."] = "Continues a trajectory and recomputes consistent initial conditions.",
            ["Краевая задача для неявной системы методом множественной пристрелки."] = "Solves an implicit boundary value problem by multiple shooting.",
            ["Интеграл по траектории."] = "Integrates along the trajectory.",
            ["Накопительный интеграл по выходным моментам. Режим «cumulative»."] = "Returns the running integral at output times in cumulative mode.",
            ["Интеграл по части траектории."] = "Integrates over a specified part of the trajectory.",
            ["Невязки исходных уравнений. Передайте масштабы для нормирования."] = "Returns original equation residuals. Supply scales to normalize them.",
            ["Производная переменной из интерполянта или сохранённого ряда."] = "Returns a variable derivative from interpolation or the saved series.",
            ["Кинетическая, потенциальная, полная энергия и баланс с работой и диссипацией."] = "Reports kinetic, potential, and total energy and the balance with work and dissipation.",
            ["Численный поиск экстремумов на траектории."] = "Finds extrema along the trajectory numerically.",
            ["Численный поиск экстремумов на части траектории."] = "Finds extrema on a specified part of the trajectory numerically.",
            ["Стационарное состояние F(t*,y,0)=0 при фиксированном t*."] = "Computes a steady state F(t*,y,0)=0 at fixed t*.",
            ["Чувствительность траектории центральными разностями повторных расчётов."] = "Estimates trajectory sensitivities from repeated solves using central differences.",
            ["Линейное распространение ковариации параметров вдоль траектории."] = "Propagates parameter covariance along the trajectory by linearization.",
            ["Расчёт модели по декартову произведению наборов параметров."] = "Solves the model across the Cartesian product of parameter sets.",
            ["Явная система с постоянными задержками. Метод шагов RK3(2)."] = "Solves an explicit system with constant delays using the RK3(2) method of steps.",
            ["Таблица координаты и состояний с физическими единицами."] = "Returns a table of coordinates and states with physical units.",
            ["Значение из кубического интерполянта."] = "Returns a value from cubic interpolation.",
            ["Имя, координата и состояние в момент события."] = "Reports the name, coordinate, and state at each event.",
            ["Статистика шагов, разрывов производных и остановки."] = "Reports steps, derivative discontinuities, and termination.",
            ["Решение M·y′=f с постоянной матрицей масс."] = "Solves M·y′=f with a constant mass matrix.",
            ["Матрица инцидентности, вычислительные блоки и структурный ранг."] = "Returns the incidence matrix, computation blocks, and structural rank."
        };
        /// <summary>
        /// Maps Russian argument labels to English with the same exact ordinal matching; several
        /// Russian labels map to the same English text, such as both time labels to "time".
        /// </summary>
        static readonly Dictionary<string, string> EnglishWorksheetArguments = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["режимы"] = "modes", ["начальный режим"] = "initial mode", ["переходы"] = "transitions", ["исходный режим"] = "source mode", ["целевой режим"] = "target mode", ["сбросы"] = "resets",
            ["делитель допусков"] = "tolerance divisor", ["решение DAE"] = "DAE solution", ["параметр"] = "parameter", ["ряд"] = "series", ["измерения"] = "measurements",
            ["уравнения и начальные условия"] = "equations and initial conditions", ["конец"] = "end", ["имя времени"] = "time variable", ["начало"] = "start", ["уравнения"] = "equations",
            ["начальные условия"] = "initial conditions", ["время"] = "time", ["параметры точности"] = "solver options", ["события"] = "events", ["единицы переменных"] = "variable units",
            ["метод"] = "method", ["переменная при t₀"] = "variable at t₀", ["приближение"] = "guess", ["решение"] = "solution", ["имя ряда"] = "series name", ["выражение"] = "expression",
            ["направление"] = "direction", ["остановка"] = "stop at event", ["имя"] = "name", ["координата"] = "coordinate", ["точка"] = "point", ["единицы"] = "units", ["настройки"] = "options",
            ["вид матрицы"] = "matrix type", ["cj или имя параметра"] = "cj or parameter name", ["новый конец"] = "new endpoint", ["приближения"] = "guesses", ["имя B(ya,yb)"] = "name of B(ya,yb)",
            ["число участков"] = "number of segments", ["решение DAESolve"] = "DAESolve solution", ["имя ряда или функции q(t,y,yp)"] = "series name or name of q(t,y,yp)", ["режим"] = "mode",
            ["нижняя граница"] = "lower bound", ["верхняя граница"] = "upper bound", ["момент или вектор масштабов"] = "time or vector of scales", ["вектор масштабов"] = "vector of scales",
            ["имя переменной"] = "variable name", ["порядок"] = "order", ["момент"] = "time", ["кинетическая энергия"] = "kinetic energy", ["потенциальная энергия"] = "potential energy",
            ["накопленная работа"] = "cumulative work", ["накопленная диссипация"] = "cumulative dissipation", ["система"] = "system", ["имя независимой переменной"] = "independent variable name",
            ["фиксированный момент"] = "fixed time", ["допуск"] = "tolerance", ["вызов DAESolve"] = "DAESolve call", ["имена параметров"] = "parameter names", ["значения"] = "values", ["шаги"] = "perturbations",
            ["ковариация"] = "covariance", ["имя f(t,y,lag)"] = "name of f(t,y,lag)", ["имя предыстории h(t)"] = "history function name h(t)", ["задержки"] = "delays", ["выходные интервалы"] = "output intervals",
            ["относительный допуск"] = "relative tolerance", ["абсолютные допуски"] = "absolute tolerances", ["имя терминального события g(t,y)"] = "terminal event name g(t,y)",
            ["решение DDESolve"] = "DDESolve solution", ["переменные"] = "variables"
        };

        /// <summary>
        /// The say delegate receives both variants and chooses which string to return; the choice
        /// is then wrapped as a worksheet text value.
        /// </summary>
        static TNumber LocalizedText(string ru, string en, Func<string, string, string> say) => Text(say(ru, en));

        /// <summary>
        /// A null hit gives empty text. Otherwise the event index is shown one-based, so a terminal
        /// hit named "g" with EventIndex 0 becomes "g [1] (terminal)" when say returns the English
        /// variant.
        /// </summary>
        static TNumber EventLabel(EventHit hit, Func<string, string, string> say) => hit == null ? Text("") :
            Text($"{hit.Name} [{hit.EventIndex + 1}]{(hit.Terminal ? say(" (остановка)", " (terminal)") : "")}");

        /// <summary>
        /// A null hit gives empty text rather than a number; otherwise the time is returned as a
        /// scalar carrying the axis unit.
        /// </summary>
        static TNumber EventTime(EventHit hit, MItem? axis) => hit == null ? Text("") : WorksheetModel.Scalar(hit.Time, axis);

        /// <summary>
        /// With options null, raw is evaluated as the legacy vector. With options present, each
        /// named entry is applied in turn. The method argument is then applied last, and
        /// auto-scaling is considered at the end.
        /// </summary>
        static WorksheetOptions ParseOptions(Entry raw, IReadOnlyDictionary<string, TNumber> options,
            Store context, WorksheetModel model, string? method, double axisSpan)
        {
            // s aliases o.Solver, so every assignment to s changes the options that are returned.
            var o = new WorksheetOptions(); var s = o.Solver;
            var axisUnit = model.AxisUnit;
            if (options == null)
            {
                // The legacy form must evaluate to a single row or single column of 3 to 5
                // numbers; anything else throws with a hint that shows the expected layout.
                if (WorksheetModel.Eval(raw, context).obj is not TMatrix v || (v.GetLength(0) != 1 && v.GetLength(1) != 1)
                    || v.Length() < 3 || v.Length() > 5) throw new ArgumentException("Передайте DAEOptions или прежний вектор [rtol, atol, n, (hmax), (maxSteps)].");
                // Indexes along whichever dimension has length greater than one, so row and column
                // vectors are read identically.
                Func<int, TNumber> at = i => v.GetLength(0) == 1 ? v[0, i] : v[i, 0];
                s.RelativeTolerance = OptionNumber(at(0), null, "rtol");
                s.AbsoluteTolerance = OptionNumber(at(1), null, "atol");
                // The interval count goes through Integer with bounds 1 and 30000, the same bounds
                // as the named OutputIntervals option.
                s.OutputIntervals = Integer(OptionNumber(at(2), null, "n"), 1, 30000);
                // hmax is the only legacy entry checked against the axis unit; rtol, atol, n and
                // maxSteps must be dimensionless.
                if (v.Length() >= 4) s.MaximumStep = OptionNumber(at(3), axisUnit, "hmax");
                if (v.Length() == 5) s.MaximumSteps = Integer(OptionNumber(at(4), null, "maxSteps"), 1, 2000000);
                // Disabling AutoScale here makes the condition below false for the legacy form, so
                // no automatic scales are computed.
                o.AutoScale = false;
            }
            else foreach (var item in options) switch (item.Key.ToLowerInvariant())
            {
                case "method": s.Backend = ReadBackend(ReadText(item.Value)); break;
                case "relativetolerance": s.RelativeTolerance = OptionNumber(item.Value, null, item.Key); break;
                // A matrix gives per-state tolerances. A scalar with units is treated as a
                // one-element vector only when the model has one unknown. Any other value is taken
                // as a single dimensionless tolerance.
                case "absolutetolerance":
                    if (item.Value.obj is TMatrix) s.AbsoluteTolerances = VectorOption(item.Value, model.StateUnits, item.Key);
                    else if (WorksheetModel.UnitOf(item.Value.obj) != null && model.Model.Size == 1) s.AbsoluteTolerances = VectorOption(item.Value, model.StateUnits, item.Key);
                    else s.AbsoluteTolerance = OptionNumber(item.Value, null, item.Key);
                    break;
                // Each expected unit is the state unit divided by the axis unit, because these
                // tolerances apply to derivatives with respect to the axis.
                case "derivativeabsolutetolerance":
                    s.DerivativeAbsoluteTolerances = VectorOption(item.Value,
                        model.StateUnits.Select(u => WorksheetModel.QuotientUnit(u, axisUnit)).ToArray(), item.Key); break;
                case "variablescaling": s.StateScales = VectorOption(item.Value, model.StateUnits, item.Key); break;
                case "residualscaling": s.ResidualScales = VectorOption(item.Value, model.ResidualUnits, item.Key); break;
                case "constraintscaling": s.ConstraintScales = VectorOption(item.Value, model.InitialConstraintUnits, item.Key); break;
                case "outputintervals": s.OutputIntervals = Integer(OptionNumber(item.Value, null, item.Key), 1, 30000); break;
                case "maximumsteps": s.MaximumSteps = Integer(OptionNumber(item.Value, null, item.Key), 1, 2000000); break;
                case "initialstep": s.InitialStep = OptionNumber(item.Value, axisUnit, item.Key, true); break;
                case "minimumstep": s.MinimumStep = OptionNumber(item.Value, axisUnit, item.Key, true); break;
                case "maximumstep": s.MaximumStep = OptionNumber(item.Value, axisUnit, item.Key); break;
                case "constrainttolerance": s.ConstraintTolerance = OptionNumber(item.Value, null, item.Key); break;
                // The seconds unit is found by evaluating the unit expression in the current
                // context. A unitless value is accepted as a plain number of seconds; a value with
                // units must match seconds.
                case "maximumtime":
                    var secondsUnit = WorksheetModel.UnitOf(WorksheetModel.ReadNumber(new Entry("'s"), context, "секунда"));
                    o.MaxSeconds = OptionNumber(item.Value, WorksheetModel.UnitOf(item.Value.obj) == null ? null : secondsUnit, item.Key);
                    // The negated comparison rejects NaN as well as zero and negative limits.
                    if (!(o.MaxSeconds > 0)) throw new ArgumentException("MaximumTime должен быть положительным."); break;
                // The result-cell limit is passed to Integer with bounds 100 and 500000.
                case "maxresultcells": o.MaxResultCells = Integer(OptionNumber(item.Value, null, item.Key), 100, 500000); break;
                // Flags are read as dimensionless integers in 0..1; see ReadFlag.
                case "indexreduction": o.LowerIndex = ReadFlag(item.Value, item.Key); break;
                case "autoscale": o.AutoScale = ReadFlag(item.Value, item.Key); break;
                case "denseoutput": o.DenseOutput = ReadFlag(item.Value, item.Key); break;
                case "linearsolver": s.IdaLinearSolver = ReadLinearSolver(ReadText(item.Value)); break;
                case "bdforder": s.IdaMaximumOrder = Integer(OptionNumber(item.Value, null, item.Key), 1, 5); break;
                default: throw new ArgumentException("Неизвестный параметр DAEOptions: " + item.Key);
            }
            // An explicit method argument overrides any "method" entry from the dictionary,
            // because it is applied after the loop.
            if (method != null) s.Backend = ReadBackend(method);
            // Auto-scaling runs only when AutoScale is on and units are involved (axis, state or
            // residual) or the AutoScale key was given explicitly, so a unitless model uses
            // automatic scales only on request.
            if (o.AutoScale && (axisUnit != null || model.StateUnits.Any(u => u != null)
                || model.ResidualUnits.Any(u => u != null) || options?.ContainsKey("AutoScale") == true))
            {
                // Records which scales will be filled automatically: state scales only if the user
                // gave none, and residual scales only if none were given and the span is positive,
                // matching the early return in SetAutomaticScales.
                o.AutomaticStateScales = s.StateScales == null; o.AutomaticResidualScales = s.ResidualScales is null && axisSpan > 0;
                SetAutomaticScales(model, s, axisSpan, model.Start, model.Initial);
            }
            return o;
        }

        /// <summary>
        /// State scales are |y| at the initial point. For each residual row, the scale is the
        /// largest of |F_r|, |∂F_r/∂y_c|·stateScale_c and |∂F_r/∂y'_c|·derivativeScale_c. Example:
        /// y=2, y'=0.1, span 10, F=0.5, ∂F/∂y=3, ∂F/∂y'=1 gives state scale 2, derivative scale
        /// max(0.1, 0.2)=0.2, terms 6 and 0.2, and residual scale 6.
        /// </summary>
        static void SetAutomaticScales(WorksheetModel model, SolverOptions options, double span, double time, InitialConditions initial)
        {
            // Unknown initial values fall back to their guesses, then to 0; see Guess.
            double[] y = Guess(initial.Values, initial.Guesses), yp = Guess(initial.Derivatives, initial.DerivativeGuesses);
            if (options.StateScales == null)
                options.StateScales = y.Select(v => v == 0.0 ? 1.0 : Math.Max(1e-150, Math.Abs(v))).ToArray();
            // Existing residual scales are kept. A span that is not positive (including NaN)
            // prevents the state-over-span derivative estimate, so residual scales are then left
            // unset.
            if (options.ResidualScales != null || !(span > 0)) return;
            int n = model.Model.Size;
            var partialState = new double[n, n]; var partialDerivative = new double[n, n]; var residual = new double[n];
            // The residual and both Jacobian parts are evaluated once at the start time and
            // initial point; these calls fill the preallocated n-by-n arrays.
            model.Model.Residual(time, y, yp, residual); model.Model.JacobianParts(time, y, yp, partialState, partialDerivative);
            options.ResidualScales = new double[n];
            for (int r = 0; r < n; r++)
            {
                // A non-finite residual contributes nothing, so a NaN or infinite residual cannot
                // become the scale.
                double scale = Expr.Finite(residual[r]) ? Math.Abs(residual[r]) : 0;
                for (int c = 0; c < n; c++)
                {
                    // State scale divided by span estimates the derivative magnitude needed to
                    // change a state by its own scale over the whole interval; the larger of this
                    // and |y'| is used.
                    double derivativeScale = Math.Max(Math.Abs(yp[c]), options.StateScales[c] / span);
                    double valueTerm = Math.Abs(partialState[r, c]) * options.StateScales[c];
                    double derivativeTerm = Math.Abs(partialDerivative[r, c]) * derivativeScale;
                    // Non-finite products are skipped so that a single bad Jacobian entry cannot
                    // make the whole row's scale infinite.
                    if (Expr.Finite(valueTerm)) scale = Math.Max(scale, valueTerm);
                    if (Expr.Finite(derivativeTerm)) scale = Math.Max(scale, derivativeTerm);
                }
                // A row whose terms all vanish gets scale 1; otherwise the scale is floored at
                // 1e-150, as with the state scales.
                options.ResidualScales[r] = scale == 0 ? 1 : Math.Max(scale, 1e-150);
            }
        }

        /// <summary>
        /// guesses is indexed by the position in fixedValues, so both arrays are expected to have
        /// the same length.
        /// </summary>
        static double[] Guess(double?[] fixedValues, double?[] guesses)
            => fixedValues.Select((fixedValue, i) => fixedValue ?? guesses[i] ?? 0).ToArray();

        /// <summary>
        /// Converts the value to a double and requires its unit to equal the expected unit. With
        /// allowZero, an exact unitless 0 passes even when a unit is expected, so InitialStep = 0
        /// is accepted for a model whose axis has units.
        /// </summary>
        static double OptionNumber(TNumber value, MItem? unit, string key, bool allowZero = false)
        {
            var raw = value.obj; var d = Real(raw, key); WorksheetModel.RequireSame(WorksheetModel.UnitOf(raw), unit,
                allowZero && d == 0 && !raw.HasUnits, key, "Ошибка размерности: "); return d;
        }
        /// <summary>
        /// Only exactly 1 gives true; the value must be dimensionless and is passed to Integer with
        /// bounds 0 and 1.
        /// </summary>
        static bool ReadFlag(TNumber value, string key) => Integer(OptionNumber(value, null, key), 0, 1) == 1;

        /// <summary>
        /// A scalar is accepted only when a single component is expected. Otherwise the value must
        /// be a row or column with exactly one element per unit, and each element is checked
        /// against its own unit.
        /// </summary>
        static double[] VectorOption(TNumber number, MItem?[] units, string key)
        {
            var v = number.obj as TMatrix; if (v == null && units.Length == 1) return new[] { OptionNumber(number, units[0], key) };
            if (v == null || (v.GetLength(0) != 1 && v.GetLength(1) != 1) || v.Length() != units.Length)
                throw new ArgumentException(key + ": ожидается вектор из " + units.Length + " компонент.");
            // Error keys use one-based positions, so a bad second component of VariableScaling is
            // reported as "VariableScaling[2]".
            return units.Select((u, i) => OptionNumber(v.GetLength(0) == 1 ? v[0, i] : v[i, 0], u, key + "[" + (i + 1) + "]")).ToArray();
        }

        /// <summary>
        /// Names are matched case-insensitively, and each backend accepts a short and a long alias.
        /// A null name becomes the empty string and falls through to the throwing default.
        /// </summary>
        static SolverBackend ReadBackend(string? method) => (method ?? "").ToLowerInvariant() switch
        {
            "managed" or "tr-bdf2" => SolverBackend.Managed, "ida" => SolverBackend.SundialsIda, "auto" => SolverBackend.Auto,
            "euler" or "implicit-euler" => SolverBackend.ImplicitEuler, "midpoint" or "implicit-midpoint" => SolverBackend.ImplicitMidpoint,
            "radau" or "radau-iia" => SolverBackend.RadauIIA, "rk45" or "dormand-prince" => SolverBackend.DormandPrince45,
            _ => throw new ArgumentException("Метод: managed, ida, auto, euler, midpoint, radau или rk45.")
        };

        /// <summary>
        /// Same matching as ReadBackend; "auto" maps to the automatic linear solver choice, and
        /// null or unknown names throw with the list of valid names.
        /// </summary>
        static IdaLinearSolver ReadLinearSolver(string? method) => (method ?? "").ToLowerInvariant() switch
        {
            "auto" => IdaLinearSolver.Automatic, "dense" => IdaLinearSolver.Dense,
            "gmres" => IdaLinearSolver.Gmres, "bicgstab" => IdaLinearSolver.BiCgStab,
            _ => throw new ArgumentException("LinearSolver для IDA: auto, dense, gmres или bicgstab.")
        };

        /// <summary>
        /// The base is built with a generic error code, but both Message and GetErrorText return
        /// the prefixed text, so the worksheet shows the specific message.
        /// </summary>
        sealed class WorksheetException : GeneralException
        {
            readonly string message;
            internal WorksheetException(string message) : base(Errors.UnknownError) { this.message = "Advanced DAE: " + message; }
            public override string Message => message;
            public override string GetErrorText(SessionProfile profile) => message;
        }

        sealed partial class DaeWorkspace : Form
        {
            /// <summary>
            /// Sample DAESolve call with a sys block that holds an equation, an initial condition
            /// and two numeric arguments, solved up to 4.
            /// </summary>
            const string Example =
                "DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)";
            readonly SessionProfile profile;
            CancellationTokenSource? active;
            Task<TNumber>? operation;
            bool checking;
            TMatrix? values, units, report;
        }
    }
}
