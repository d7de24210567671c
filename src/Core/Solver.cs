/*
 * Integrates dense differential-algebraic systems over an increasing time interval, either with
 * managed one-step methods or through a native IDA bridge loaded by P/Invoke. It also computes
 * consistent initial or projected states. Solve validates the request and resolves the backend in
 * ValidateIntegration, then builds a Run. The Run owns the per-call diagnostics, saved output
 * rows, interpolation knots and event hits, which Finish hands to a Solution. The managed loop
 * makes a consistent start, estimates each step's error by step doubling or an embedded
 * Dormand–Prince pair, scans events on accepted steps and fills the output grid by interpolation
 * plus a consistency solve; the native path opens a handle with managed callbacks, steps it toward
 * each output target and frees it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace AdvancedDae.Core
{
    /// <summary>
    /// Численное интегрирование плотных систем ДАУ: TR-BDF2, неявный Эйлер,
    /// неявная средняя точка, Radau IIA, Дорманд–Принс и мост SUNDIALS IDA.
    /// </summary>
    public static class Solver
    {
        /// <summary>
        /// True when the native bridge loads and reports ABI 1. BridgeVersion is called with
        /// required false, so a missing library, a wrong architecture or a missing entry point
        /// gives 0 instead of an exception.
        /// </summary>
        public static bool SundialsAvailable =>
            Run.BridgeVersion(0.0, false) > 0;

        /// <summary>
        /// Version 2 is the only level at which ad_open_ex, with its linear solver, order and step
        /// settings, is used, so iterative linear solvers need it.
        /// </summary>
        public static bool SundialsIterativeAvailable =>
            Run.BridgeVersion(0.0, false) >= 2;

        /// <summary>
        /// Tells whether IDA could run with these options: any options on an extended bridge, and
        /// on a legacy bridge only those the scalar ad_open signature can express. Null options are
        /// judged as the defaults.
        /// </summary>
        public static bool CanUseIda(SolverOptions options)
        {
            // The bridge is probed on every call; nothing is cached here.
            int version = Run.BridgeVersion(0.0, false);
            return version >= 2 ||
                (version == 1 &&
                    CompatibleLegacyIdaOptions(options ?? new SolverOptions()));
        }

        /// <summary>
        /// The legacy ad_open takes only a relative tolerance, one scalar absolute tolerance and a
        /// maximum step. Every other setting must therefore be at the value that signature implies:
        /// a dense or automatic linear solver, maximum order 5 and zero initial and minimum steps.
        /// </summary>
        private static bool CompatibleLegacyIdaOptions(SolverOptions options)
        {
            if (options.IdaLinearSolver != IdaLinearSolver.Dense &&
                options.IdaLinearSolver != IdaLinearSolver.Automatic ||
                options.IdaMaximumOrder != 5 ||
                options.InitialStep != 0.0 || options.MinimumStep != 0.0)
            {
                return false;
            }

            // An explicit per-component vector takes precedence over StateScales in
            // AbsoluteToleranceAt, so only its uniformity matters here; IntegrateIda then passes
            // its first entry as the scalar tolerance. An empty array falls through to the scale
            // test.
            var absolute = options.AbsoluteTolerances;
            if (absolute != null && absolute.Length != 0)
            {
                return Array.Exists(absolute, x => x != absolute[0]) == false;
            }

            var scales = options.StateScales;
            // Without scales every component uses AbsoluteTolerance unchanged, which the scalar
            // signature can carry.
            if (scales == null || scales.Length == 0) return true;
            // The effective tolerances are the products, so each must equal the first. For
            // example, scales {2, 2} with tolerance 1e-6 give 2e-6 twice and pass, while {1, 2}
            // fail.
            double first = scales[0] * options.AbsoluteTolerance;
            return Array.Exists(scales, x => x * options.AbsoluteTolerance != first) == false;
        }

        /// <summary>
        /// Public entry for integration. Invalid arguments raise ArgumentException from validation,
        /// numerical trouble raises DaeSolveException from the Run, and cancellation through the
        /// token or the options callback raises OperationCanceledException.
        /// </summary>
        public static Solution Solve(
            Model model,
            double t0,
            double tEnd,
            InitialConditions initial,
            SolverOptions options = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            options = options ?? new SolverOptions();
            // Validation returns a concrete backend with Auto already resolved, so the Run is
            // built for one fixed method.
            SolverBackend selected = Solver.ValidateIntegration(
                model, t0, tEnd, initial, options);
            var run = new Run(model, options, cancellationToken, selected);
            // Only the native backend goes through IntegrateIda; every managed method, including
            // TR-BDF2 for Managed, shares Integrate.
            if (selected == SolverBackend.SundialsIda)
            {
                return run.IntegrateIda(t0, tEnd, initial);
            }
            return run.Integrate(t0, tEnd, initial);
        }

        /// <summary>
        /// Checks the time interval first, then the model and initial conditions, option ranges and
        /// the size limit, and finally resolves Auto into a concrete backend.
        /// </summary>
        internal static SolverBackend ValidateIntegration(
            Model model,
            double t0,
            double tEnd,
            InitialConditions initial,
            SolverOptions options)
        {
            // The extra test on tEnd - t0 catches finite ends whose span overflows, such as -1e308
            // to 1e308.
            if (!Finite(t0) || !Finite(tEnd) || tEnd <= t0 || !Finite(tEnd - t0))
                throw new ArgumentException("Требуется конечный возрастающий интервал времени.");
            Validate(model, initial, options);
            // MaximumStep only has to be positive, so positive infinity passes and means no cap,
            // while NaN fails. InitialStep 0 means automatic; a nonzero value must lie between
            // MinimumStep and MaximumStep.
            if (options.OutputIntervals < 1 || options.OutputIntervals > 100000 ||
                options.MaximumSteps < 1 || options.MaximumSteps > 2000000 ||
                !(options.MaximumStep > 0.0) || !Finite(options.InitialStep) ||
                options.InitialStep < 0.0 || !Finite(options.MinimumStep) ||
                options.MinimumStep < 0.0 || options.MinimumStep > options.MaximumStep ||
                (options.InitialStep != 0.0 &&
                    (options.InitialStep < options.MinimumStep ||
                     options.InitialStep > options.MaximumStep)))
                throw new ArgumentException("Некорректные допуски, число выходных интервалов или пределы шага.");
            // Every method works on dense n-by-n matrices, so the size is capped at 256
            // components.
            if (model.Size < 1 || model.Size > 256)
                throw new ArgumentException("Превышен лимит размера плотной модели.");
            // Rejects integers cast to the enum type that match no declared backend.
            if (!Enum.IsDefined(typeof(SolverBackend), options.Backend))
                throw new ArgumentException("Неизвестный численный решатель.");
            SolverBackend backend = options.Backend;
            // Auto picks IDA when the bridge can take the options and the model has a positive
            // estimated index, at least 8 components, or a relative tolerance of 1e-8 or tighter.
            // Otherwise tight tolerances on models of up to 24 components get Radau IIA, and
            // everything else gets TR-BDF2. For example, 4 components, index 0 and rtol 1e-10
            // without a bridge give RadauIIA; rtol 1e-6 gives Managed.
            if (backend == SolverBackend.Auto)
            {
                if ((model.EstimatedIndex > 0 || model.Size >= 8 ||
                     options.RelativeTolerance <= 1.0e-8) && Solver.CanUseIda(options))
                {
                    backend = SolverBackend.SundialsIda;
                }
                else if (model.Size <= 24 && options.RelativeTolerance <= 1.0e-8)
                {
                    backend = SolverBackend.RadauIIA;
                }
                else
                {
                    backend = SolverBackend.Managed;
                }
            }
            // Radau solves all three stages together as one 3n-by-3n dense system. Its limit
            // applies whether Auto chose it or it was requested directly.
            if (backend == SolverBackend.RadauIIA && model.Size > 64)
                throw new ArgumentException("Плотный Radau IIA поддерживает до 64 компонент состояния.");
            return backend;
        }

        /// <summary>
        /// Public consistent-initialization entry. It always builds a Managed Run and calls
        /// InitializeOnly, where every value or derivative not given becomes a free unknown;
        /// interval, step and output options are not checked here.
        /// </summary>
        public static InitialResult Initialize(
            Model model,
            double t,
            InitialConditions initial,
            SolverOptions options = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!Finite(t))
                throw new ArgumentException("Начальная координата должна быть конечным числом.");
            options = options ?? new SolverOptions();
            Validate(model, initial, options);
            return new Run(model, options, cancellationToken, SolverBackend.Managed).InitializeOnly(t, initial);
        }

        /// <summary>
        /// Computes a consistent state at a given coordinate: differential states
        /// stay fixed while their derivatives and the algebraic states are solved for.
        /// </summary>
        internal static InitialResult ProjectAlgebraic(
            Model model,
            double t,
            double[] y,
            double[] yp,
            SolverOptions options = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Checks only what projection needs: a finite coordinate, plus state and derivative
            // arrays of model size. No initial conditions are involved, so ValidateOptions is
            // called directly.
            if (model == null) throw new ArgumentNullException("model");
            if (!Finite(t) || y == null || yp == null ||
                y.Length != model.Size || yp.Length != model.Size)
                throw new ArgumentException("Неверные координата или размер состояния для проекции ДАУ.");
            options = options ?? new SolverOptions();
            ValidateOptions(model, options);
            // Project works on copies, so the caller's y and yp are left as passed.
            return new Run(model, options, cancellationToken, SolverBackend.Managed).Project(t, y, yp);
        }

        /// <summary>
        /// Copies only the tolerance and scale settings. Arrays are cloned so later writes to the
        /// source arrays do not reach the copy; every other setting, such as events or the backend,
        /// keeps its default.
        /// </summary>
        internal static SolverOptions CopyProjectionOptions(SolverOptions source)
        {
            return new SolverOptions
            {
                RelativeTolerance = source.RelativeTolerance,
                AbsoluteTolerance = source.AbsoluteTolerance,
                ConstraintTolerance = source.ConstraintTolerance,
                AbsoluteTolerances = source.AbsoluteTolerances == null ? null :
                    Copy(source.AbsoluteTolerances),
                DerivativeAbsoluteTolerances = source.DerivativeAbsoluteTolerances == null ? null :
                    Copy(source.DerivativeAbsoluteTolerances),
                StateScales = source.StateScales == null ? null : Copy(source.StateScales),
                ResidualScales = source.ResidualScales == null ? null : Copy(source.ResidualScales),
                ConstraintScales = source.ConstraintScales == null ? null : Copy(source.ConstraintScales)
            };
        }

        private static void Validate(Model model, InitialConditions initial, SolverOptions options)
        {
            // When both are null the reported name is model, since it is tested first.
            if (model == null || initial == null) throw new ArgumentNullException(model == null ? "model" : "initial");
            if (initial.Values.Length != model.Size)
                throw new ArgumentException("Размер начальных условий не совпадает с моделью.");
            Solver.ValidateOptions(model, options);
        }

        /// <summary>
        /// Checks tolerances, IDA settings and every optional vector. Per-state vectors must have
        /// model.Size entries, while ConstraintScales must match
        /// model.ConstraintDifferentiationCount, the number of extra constraint rows used in
        /// initialization and constraint checks.
        /// </summary>
        private static void ValidateOptions(Model model, SolverOptions options)
        {
            // Each tolerance must be finite and strictly positive, so Tolerance stays above zero
            // even at a zero state.
            if (options.AbsoluteTolerance <= 0.0 || !Finite(options.AbsoluteTolerance) ||
                options.RelativeTolerance <= 0.0 || !Finite(options.RelativeTolerance) ||
                options.ConstraintTolerance <= 0.0 || !Finite(options.ConstraintTolerance))
                throw new ArgumentException("Допуски должны быть конечными положительными числами.");
            // IDA orders 1 to 5 are accepted, and the linear solver must be a declared enum value.
            if (options.IdaMaximumOrder < 1 || options.IdaMaximumOrder > 5 ||
                !Enum.IsDefined(typeof(IdaLinearSolver), options.IdaLinearSolver))
                throw new ArgumentException("Некорректные настройки метода IDA.");
            PositiveVector(options.AbsoluteTolerances, model.Size, "AbsoluteTolerances");
            PositiveVector(options.DerivativeAbsoluteTolerances, model.Size, "DerivativeAbsoluteTolerances");
            PositiveVector(options.StateScales, model.Size, "StateScales");
            PositiveVector(options.ResidualScales, model.Size, "ResidualScales");
            PositiveVector(options.ConstraintScales, model.ConstraintDifferentiationCount, "ConstraintScales");
            // When StateScales stand in for a tolerance vector, the effective tolerance is their
            // product with AbsoluteTolerance. That product can overflow or underflow even when
            // both factors are valid; for example, 1e-200 times 1e-200 rounds to zero.
            if (options.StateScales != null && options.AbsoluteTolerances == null &&
                Array.Exists(options.StateScales,
                    x => x * options.AbsoluteTolerance <= 0.0 ||
                         !Finite(x * options.AbsoluteTolerance)))
                throw new ArgumentException("Произведение масштаба и абсолютного допуска вышло за числовой диапазон.");
        }

        /// <summary>
        /// A null vector means the option is unset. The test !(x &gt; 0) also rejects NaN, and the
        /// option name becomes the exception's parameter name.
        /// </summary>
        private static void PositiveVector(double[] values, int size, string option)
        {
            if (values == null) return;
            if (values.Length != size ||
                Array.Exists(values, x => !(x > 0) || !Finite(x)))
                throw new ArgumentException("Ожидается " + size + " конечных положительных компонент.", option);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        /// <summary>
        /// Shallow clone of the array.
        /// </summary>
        private static double[] Copy(double[] x) => (double[])x.Clone();

        /// <summary>
        /// Step or stage result. Y is the state, D the derivative, and Increment, set only by
        /// Stage, holds the Newton unknowns: offsets from the base state for differential
        /// components, the values themselves for algebraic ones. Arrays are kept by reference, not
        /// copied.
        /// </summary>
        private sealed class Point
        {
            public readonly double[] Y, D, Increment;

            public Point(double[] y, double[] d, double[] increment = null)
            {
                Y = y;
                D = d;
                Increment = increment;
            }
        }

        /// <summary>
        /// Internal signal from Newton, Linear, the stage routines and EvaluateExplicit. Singular
        /// marks a zero or non-finite row scale or pivot; Equation is a 1-based row or component,
        /// or 0 when none applies. Integrate catches it to shrink the step, and the other callers
        /// wrap it in DaeSolveException.
        /// </summary>
        private sealed class Failure : Exception
        {
            public readonly bool Singular;
            public readonly int Equation;

            public Failure(bool singular, int equation)
            {
                Singular = singular;
                Equation = equation;
            }
        }

        /// <summary>
        /// State of one solver call; each public entry creates its own Run. Its lists only grow:
        /// Save adds output rows, Knot adds interpolation nodes, event handling adds hits, and
        /// Finish passes all of them to Solution.
        /// </summary>
        private sealed class Run
        {
            /// <summary>
            /// Equals 2 − √2, the fraction of each step covered by the trapezoidal stage of
            /// TR-BDF2.
            /// </summary>
            private const double Gamma = 0.585786437626905;
            /// <summary>
            /// Relative rounding unit used by Ulp, IdaStopRoundoff and the pivot and rank
            /// thresholds.
            /// </summary>
            private const double Machine = Expr.Epsilon;
            /// <summary>
            /// Step-fraction abscissae of three-stage Radau IIA, (4 − √6)/10, (4 + √6)/10 and 1,
            /// preceded by 0 for the step start.
            /// </summary>
            private static readonly double[] RadauNodes =
            {
                0.0,
                (4.0 - Math.Sqrt(6.0)) / 10.0,
                (4.0 + Math.Sqrt(6.0)) / 10.0,
                1.0
            };
            /// <summary>
            /// Entry [s, c] is the derivative of the Lagrange basis polynomial of node c + 1, taken
            /// at node s + 1 on the unit interval. The column of node 0 is left out because stage
            /// unknowns are offsets from the start value, which is zero there.
            /// </summary>
            private static readonly double[,] RadauDerivative = CollocationDerivative(RadauNodes);
            // Dormand–Prince RK5(4)7FM pair; the final node coincides with the
            // accepted point, as required by its first-same-as-last property.
            private static readonly double[] RkNodes =
            {
                0.0, 0.2, 0.3, 0.8,
                8.0 / 9.0, 1.0, 1.0
            };
            /// <summary>
            /// Row s holds the coefficients that combine earlier stage derivatives into the state
            /// of stage s. The last row also serves as the fifth-order solution weights, so the
            /// state built for the final stage is the accepted state.
            /// </summary>
            private static readonly double[][] RkStageWeights =
            {
                new double[0],
                new[] { 0.2 },
                new[] { 3.0 / 40.0, 9.0 / 40.0 },
                new[] { 44.0 / 45.0, -56.0 / 15.0, 32.0 / 9.0 },
                new[] { 19372.0 / 6561.0, -25360.0 / 2187.0, 64448.0 / 6561.0, -212.0 / 729.0 },
                new[] { 9017.0 / 3168.0, -355.0 / 33.0, 46732.0 / 5247.0, 49.0 / 176.0, -5103.0 / 18656.0 },
                new[] { 35.0 / 384.0, 0.0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0 }
            };
            /// <summary>
            /// Differences between the fifth- and fourth-order weights; dt times their combination
            /// of stage derivatives is the local error estimate in AdvanceDormandPrince.
            /// </summary>
            private static readonly double[] RkErrorWeights =
            {
                71.0 / 57600.0, 0.0, -71.0 / 16695.0, 71.0 / 1920.0,
                -17253.0 / 339200.0, 22.0 / 525.0, -1.0 / 40.0
            };
            /// <summary>
            /// Weights of the correction that AdvanceDormandPrince adds, multiplied by dt / 16, to
            /// the cubic Hermite midpoint value.
            /// </summary>
            private static readonly double[] RkDenseWeights =
            {
                -12715105075.0 / 11282082432.0, 0.0, 87487479700.0 / 32700410799.0,
                -10690763975.0 / 1880347072.0, 701980252875.0 / 199316789632.0,
                -1453857185.0 / 822651844.0, 69997945.0 / 29380423.0
            };

            private readonly Model model;
            private readonly SolverOptions opt;
            /// <summary>
            /// Private copy of the options' event array, validated in the constructor; the
            /// EventFunction objects themselves are shared.
            /// </summary>
            private readonly EventFunction[] events;
            private readonly CancellationToken cancel;
            private readonly int n, originalCount;
            private readonly SolverBackend backend;
            /// <summary>
            /// Explicit right-hand side from the model, looked up only for managed backends. When
            /// present, Dormand–Prince stages and DensePoint use it instead of a Newton consistency
            /// solve.
            /// </summary>
            private readonly Action<double, double[], double[]> explicitRhs;
            /// <summary>
            /// 1-based rows of the original equations that are algebraic; CheckConstraints tests
            /// these rows with their own scales.
            /// </summary>
            private readonly int[] algebraicRows;
            private readonly SolverDiagnostics diag = new SolverDiagnostics { Backend = "TR-BDF2 (C#)" };
            private readonly string[] names;
            /// <summary>
            /// For each component, decides whether the Newton unknown is its derivative or
            /// increment, or its value; every implicit method and initialization branches on it.
            /// </summary>
            private readonly bool[] differential;
            /// <summary>
            /// times, values, derivatives and residuals grow together, one row per Save, and stay
            /// aligned by index.
            /// </summary>
            private readonly List<double> times = new List<double>();
            /// <summary>
            /// knots, knotY and knotD grow together in Knot; the Y and D arrays are stored without
            /// copying.
            /// </summary>
            private readonly List<double> knots = new List<double>();
            private readonly List<double[]> values = new List<double[]>();
            private readonly List<double[]> derivatives = new List<double[]>();
            private readonly List<double[]> residuals = new List<double[]>();
            private readonly List<double[]> knotY = new List<double[]>();
            private readonly List<double[]> knotD = new List<double[]>();
            private readonly List<EventHit> hits = new List<EventHit>();
            /// <summary>
            /// Running count of stored doubles, checked by ReserveTrajectory.
            /// </summary>
            private long storedCells;
            /// <summary>
            /// Cache for automatic scales of the original algebraic rows: the Jacobian buffer, the
            /// scales indexed by row − 1, and the Point they were last computed for, compared by
            /// reference.
            /// </summary>
            private double[,] algebraicJacobian;
            private double[] algebraicScales;
            private Point algebraicScalePoint;

            /// <summary>
            /// Returns 0 when the bridge is absent or unusable, 1 for the base ABI and 2 for the
            /// extended one. With required true, each failure becomes a DaeSolveException at
            /// coordinate t instead of 0.
            /// </summary>
            internal static int BridgeVersion(double t, bool required)
            {
                try
                {
                    // The base ABI must report exactly 1. Any other value raises IDA_ABI, which
                    // the last catch below rethrows or turns into 0.
                    if (IdaInterop.ad_abi_version() != 1)
                        throw new DaeSolveException("IDA_ABI", t,
                            "Несовместимая версия моста SUNDIALS IDA");

                    try
                    {
                        // A missing ad_extended_version, or any value other than 2, leaves the
                        // bridge at the base level.
                        return IdaInterop.ad_extended_version() == 2 ? 2 : 1;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        return 1;
                    }
                }
                catch (DllNotFoundException)
                {
                    // The library file could not be found for this process.
                    if (required)
                        throw new DaeSolveException("IDA_UNAVAILABLE", t,
                            "Мост advanceddae_ida для разрядности и ОС процесса не найден; установите мост или выберите TR-BDF2");
                    return 0;
                }
                catch (BadImageFormatException)
                {
                    // The library exists but cannot be loaded into this process.
                    if (required)
                        throw new DaeSolveException("IDA_UNAVAILABLE", t,
                            "Мост SUNDIALS IDA имеет другую архитектуру процесса");
                    return 0;
                }
                catch (EntryPointNotFoundException)
                {
                    // A required base entry point is missing from the loaded library.
                    if (required)
                        throw new DaeSolveException("IDA_ABI", t,
                            "Несовместимый файл моста SUNDIALS IDA", 0);
                    return 0;
                }
                catch (DaeSolveException)
                {
                    if (required) throw;
                    // The requested backend was unavailable; Auto can continue
                    // with the built-in solver instead of leaving Diagnostics blank.
                    return 0;
                }
            }

            /// <summary>
            /// Holds the P/Invoke declarations for the bridge and, per instance, the managed
            /// callbacks the native solver invokes. Exceptions cannot cross back into native code,
            /// so each callback catches them, stores them in error and returns -1; callers run
            /// Rethrow after each native call. The callbacks reuse the instance buffers, so each
            /// call overwrites the previous call's data.
            /// </summary>
            private sealed class IdaInterop
            {
                private const string Library = "advanceddae_ida";
                /// <summary>
                /// Bits in the ad_capabilities result: sampling at arbitrary times, and the
                /// analytic Jacobian-vector and band callbacks.
                /// </summary>
                internal const int SampleCapability = 1;
                internal const int AnalyticCapability = 2;
                /// <summary>
                /// Status values returned by ad_step and the other calls; negative values are
                /// failures that IdaError maps.
                /// </summary>
                internal const int SuccessCode = 0;
                internal const int StopTimeCode = 1;
                internal const int RootFoundCode = 2;
                internal const int TimeNotReachedCode = -60;
                private const CallingConvention Convention = CallingConvention.Cdecl;
                /// <summary>
                /// Limits where the loader looks for the native library to the listed locations,
                /// including this assembly's directory.
                /// </summary>
                private const DllImportSearchPath Search =
                    DllImportSearchPath.SafeDirectories |
                    DllImportSearchPath.AssemblyDirectory;

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_abi_version();

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_extended_version();

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true, EntryPoint = "ad_capabilities"),
                 DefaultDllImportSearchPaths(Search)]
                private static extern int ad_capabilities();

                /// <summary>
                /// A bridge without ad_capabilities reports 0, so neither sampling nor the analytic
                /// callbacks are used.
                /// </summary>
                internal static int Capabilities()
                {
                    try
                    {
                        return ad_capabilities();
                    }
                    catch (EntryPointNotFoundException)
                    {
                        return 0;
                    }
                }

                /// <summary>
                /// Native callback signatures. The managed implementations return 0 on success, 1
                /// when a computed value is not finite, and -1 after capturing an exception.
                /// </summary>
                [UnmanagedFunctionPointer(Convention)]
                internal delegate int ResCallback(double t, IntPtr y, IntPtr yp, IntPtr r);

                [UnmanagedFunctionPointer(Convention)]
                internal delegate int JacCallback(double t, double cj, IntPtr y, IntPtr yp, IntPtr j);

                [UnmanagedFunctionPointer(Convention)]
                internal delegate int JacVectorCallback(
                    double t, double cj, IntPtr y, IntPtr yp, IntPtr v, IntPtr jv);

                /// <summary>
                /// Legacy entry: one scalar absolute tolerance and no step, order or linear solver
                /// settings. flag carries the native status when the returned handle is zero.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern IntPtr ad_open(
                    int n, double t0,
                    [In] double[] y0,
                    [In] double[] yp0,
                    double rtol,
                    double atol,
                    double maxStep,
                    ResCallback res,
                    JacCallback jac,
                    int roots,
                    [In] int[] direction,
                    ResCallback root,
                    out int flag);

                /// <summary>
                /// Extended entry with a per-component tolerance vector, step bounds, maximum
                /// order, the linear solver and band widths, which are -1 when no band was found.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true, EntryPoint = "ad_open_ex"),
                 DefaultDllImportSearchPaths(Search)]
                internal static extern IntPtr ad_open_ex(
                    int n, double t0,
                    [In] double[] y0,
                    [In] double[] yp0,
                    double rtol,
                    [In] double[] atol,
                    double maxStep,
                    double initialStep,
                    double minStep,
                    int maxOrder,
                    IdaLinearSolver linearSolver,
                    int upperBand, int lowerBand,
                    ResCallback res,
                    JacCallback jac,
                    int roots,
                    [In] int[] direction,
                    ResCallback root,
                    out int flag);

                /// <summary>
                /// Sets the time the integrator must not step past.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_stop(IntPtr handle, double target);

                /// <summary>
                /// Installs the Jacobian-vector product and band Jacobian callbacks after the
                /// handle is open.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_set_analytic(
                    IntPtr handle, JacVectorCallback vector, JacCallback band);

                /// <summary>
                /// Interpolates state and derivative at a time inside the integrator's recent
                /// history.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true, EntryPoint = "ad_sample"),
                 DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_sample(
                    IntPtr handle, double time,
                    [Out] double[] y, [Out] double[] yp);

                /// <summary>
                /// Advances toward target, returning the time reached, the state, the derivative
                /// and one root flag per event.
                /// </summary>
                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern int ad_step(
                    IntPtr handle, double target, out double t,
                    [Out] double[] y, [Out] double[] yp, [Out] int[] roots);

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern void ad_stats(
                    IntPtr handle, out int steps, out int errorTests, out int nonlinearFailures);

                /// <summary>
                /// Filled through an out parameter by ad_stats_ex, so field order and types must
                /// match the native struct layout.
                /// </summary>
                internal struct NativeStats
                {
                    internal int Steps, ErrorTests, NonlinearFailures;
                    internal int ResidualEvaluations, JacobianEvaluations;
                    internal int NonlinearIterations, LinearIterations;
                    internal int LinearConvergenceFailures, PreconditionerEvaluations;
                    internal int LastOrder;
                    internal double LastStep;
                }

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true, EntryPoint = "ad_stats_ex"),
                 DefaultDllImportSearchPaths(Search)]
                internal static extern void ad_stats_ex(IntPtr handle, out NativeStats stats);

                [DllImport(Library, CallingConvention = Convention,
                    ExactSpelling = true), DefaultDllImportSearchPaths(Search)]
                internal static extern void ad_free(IntPtr handle);

                private readonly Run run;
                /// <summary>
                /// y, yp and r are scratch buffers of length n. jFlat holds the dense Jacobian in
                /// column-major order for native code, and g holds the event values.
                /// </summary>
                private readonly double[] y, yp, r, jFlat, g;
                private readonly double[,] j;
                /// <summary>
                /// direction receives the vector for Jacobian-vector products; bandValues holds the
                /// band Jacobian in column-wise band storage.
                /// </summary>
                private readonly double[] direction, bandValues;
                private readonly int upperBand, lowerBand;
                private double[,] jacobianFallback;
                /// <summary>
                /// Last exception captured inside a callback. It is never cleared, so Rethrow
                /// raises it again on every later call.
                /// </summary>
                private ExceptionDispatchInfo error;
                internal readonly ResCallback Residual, Root;
                internal readonly JacCallback Jacobian, BandJacobian;
                internal readonly JacVectorCallback JacobianVector;

                /// <summary>
                /// A dense solver gets the dense Jacobian callback; otherwise Jacobian stays null.
                /// The analytic flag adds the Jacobian-vector callback and, when a band was found
                /// (upperBand ≥ 0), the band callback. Root is set only when events exist. The
                /// delegates live in fields so they stay reachable while native code holds pointers
                /// to them.
                /// </summary>
                public IdaInterop(Run owner, bool dense, bool analytic,
                    int upperBand, int lowerBand)
                {
                    run = owner;
                    int size = run.n;
                    y = new double[size];
                    yp = new double[size];
                    r = new double[size];
                    if (dense)
                    {
                        j = new double[size, size];
                        jFlat = new double[size * size];
                        Jacobian = CalculateJacobian;
                    }
                    this.upperBand = upperBand;
                    this.lowerBand = lowerBand;
                    if (analytic)
                    {
                        direction = new double[size];
                        JacobianVector = CalculateJacobianVector;
                        if (upperBand >= 0)
                        {
                            bandValues = new double[size * (upperBand + lowerBand + 1)];
                            BandJacobian = CalculateBandJacobian;
                        }
                    }
                    g = new double[run.events.Length];
                    Residual = CalculateResidual;
                    if (g.Length != 0) Root = CalculateRoot;
                }

                /// <summary>
                /// Copies n doubles from each native array into the shared scratch buffers.
                /// </summary>
                private void CopyState(IntPtr state, IntPtr derivative)
                {
                    Marshal.Copy(state, y, 0, y.Length);
                    Marshal.Copy(derivative, yp, 0, yp.Length);
                }

                /// <summary>
                /// Divides each residual row by its ResidualScaleAt value, so native tolerances
                /// apply to scaled residuals. A non-finite row returns 1 before anything is written
                /// to output.
                /// </summary>
                private int CalculateResidual(double t, IntPtr state, IntPtr derivative, IntPtr output)
                {
                    try
                    {
                        CopyState(state, derivative);
                        run.Residual(t, y, yp, r);
                        for (int i = 0; i < r.Length; i++)
                        {
                            r[i] /= run.ResidualScaleAt(i);
                            if (!Finite(r[i])) return 1;
                        }
                        Marshal.Copy(r, 0, output, r.Length);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                        return -1;
                    }
                }

                /// <summary>
                /// Evaluates the model's combined Jacobian for coefficient cj, scales each row like
                /// the residual, and writes it column-major. Entry (row, column) goes to column * n
                /// + row, so with n = 3 entry (2, 1) lands at index 5.
                /// </summary>
                private int CalculateJacobian(
                    double t, double cj, IntPtr state, IntPtr derivative, IntPtr output)
                {
                    try
                    {
                        // Cancellation throws inside the try, so it is captured and rethrown after
                        // the native call returns.
                        run.ThrowIfCancelled();
                        CopyState(state, derivative);
                        run.diag.JacobianEvaluations++;
                        run.model.Jacobian(t, y, yp, cj, j);
                        for (int column = 0; column < y.Length; column++)
                        {
                            for (int row = 0; row < y.Length; row++)
                            {
                                double scaled = j[row, column] / run.ResidualScaleAt(row);
                                if (!Finite(scaled)) return 1;
                                jFlat[column * y.Length + row] = scaled;
                            }
                        }
                        Marshal.Copy(jFlat, 0, output, jFlat.Length);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                        return -1;
                    }
                }

                /// <summary>
                /// Uses the model's analytic product when TryIdaJacobianVector succeeds; otherwise
                /// it builds the full Jacobian and multiplies it by the direction, skipping zero
                /// entries. Either way the rows are then scaled like the residual.
                /// </summary>
                private int CalculateJacobianVector(
                    double t, double cj, IntPtr state, IntPtr derivative,
                    IntPtr vector, IntPtr output)
                {
                    try
                    {
                        run.ThrowIfCancelled();
                        CopyState(state, derivative);
                        Marshal.Copy(vector, direction, 0, direction.Length);
                        run.diag.JacobianEvaluations++;
                        if (!run.model.TryIdaJacobianVector(
                                t, y, yp, cj, direction, r))
                        {
                            FillJacobianFallback(t, cj);
                            for (int row = 0; row < y.Length; row++)
                            {
                                double sum = 0;
                                for (int column = 0; column < y.Length; column++)
                                    if (direction[column] != 0.0)
                                        sum += jacobianFallback[row, column] * direction[column];
                                r[row] = sum;
                            }
                        }
                        for (int i = 0; i < y.Length; i++)
                        {
                            r[i] /= run.ResidualScaleAt(i);
                            if (!Finite(r[i])) return 1;
                        }
                        Marshal.Copy(r, 0, output, r.Length);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                        return -1;
                    }
                }

                /// <summary>
                /// With an analytic band the model fills bandValues directly in band layout;
                /// otherwise the dense fallback is read. The entries of each column are then
                /// divided in place by their row scale.
                /// </summary>
                private int CalculateBandJacobian(
                    double t, double cj, IntPtr state, IntPtr derivative, IntPtr output)
                {
                    try
                    {
                        run.ThrowIfCancelled();
                        CopyState(state, derivative);
                        run.diag.JacobianEvaluations++;
                        bool analytic = run.model.TryIdaBandJacobian(
                            t, y, yp, cj, upperBand, lowerBand, bandValues);
                        if (!analytic) FillJacobianFallback(t, cj);
                        int width = upperBand + lowerBand + 1;
                        for (int column = 0; column < y.Length; column++)
                        {
                            // Only rows within upperBand above and lowerBand below the diagonal
                            // are visited. For upperBand = lowerBand = 1 (width 3), column 2
                            // covers rows 1 to 3, and row 1 lands at offset 2 * 3 + 1 − 2 + 1 = 6.
                            int firstRow = Math.Max(0, column - upperBand);
                            int lastRow = Math.Min(y.Length - 1, column + lowerBand);
                            for (int row = firstRow; row <= lastRow; row++)
                            {
                                // Band storage: each column holds its rows at
                                // offset upperBand + row - column.
                                int offset = column * width + row - column + upperBand;
                                double value = (analytic ? bandValues[offset] :
                                    jacobianFallback[row, column]) / run.ResidualScaleAt(row);
                                if (!Finite(value)) return 1;
                                bandValues[offset] = value;
                            }
                        }
                        Marshal.Copy(bandValues, 0, output, bandValues.Length);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                        return -1;
                    }
                }

                /// <summary>
                /// The dense fallback matrix is allocated once, on first use, and then reused.
                /// </summary>
                private void FillJacobianFallback(double t, double cj)
                {
                    if (jacobianFallback == null)
                        jacobianFallback = new double[y.Length, y.Length];
                    run.model.Jacobian(t, y, yp, cj, jacobianFallback);
                }

                /// <summary>
                /// Wraps the shared buffers in a Point without copying; EventValue hands copies to
                /// the event functions.
                /// </summary>
                private int CalculateRoot(double t, IntPtr state, IntPtr derivative, IntPtr output)
                {
                    try
                    {
                        CopyState(state, derivative);
                        var point = new Point(y, yp);
                        for (int i = 0; i < g.Length; i++) g[i] = run.EventValue(i, t, point);
                        Marshal.Copy(g, 0, output, g.Length);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                        return -1;
                    }
                }

                /// <summary>
                /// Rethrows with the original stack trace.
                /// </summary>
                internal void Rethrow()
                {
                    if (error != null) error.Throw();
                }
            }

            /// <summary>
            /// One free unknown of SolveInitialFree: the value or the derivative of a component,
            /// read and written through Get and Set.
            /// </summary>
            private struct InitialVariable
            {
                public readonly int Component;
                public readonly bool Derivative;

                public InitialVariable(int component, bool derivative)
                {
                    Component = component;
                    Derivative = derivative;
                }

                public double Get(double[] y, double[] yp) =>
                    Derivative ? yp[Component] : y[Component];

                public void Set(double[] y, double[] yp, double value)
                {
                    (Derivative ? yp : y)[Component] = value;
                }
            }

            /// <summary>
            /// Binds the model and options. Explicit right-hand sides are looked up only for
            /// managed backends, and Dormand–Prince fails here without one. The event array is
            /// cloned and limited to 128 non-null entries.
            /// </summary>
            public Run(Model model, SolverOptions opt, CancellationToken cancel, SolverBackend backend)
            {
                this.model = model;
                this.opt = opt;
                this.cancel = cancel;
                n = model.Size;
                this.backend = backend;
                if (backend != SolverBackend.SundialsIda) model.TryGetExplicitRhs(out explicitRhs);
                // Backends without a case keep the TR-BDF2 label from the diag initializer;
                // IntegrateIda overwrites it.
                switch (backend)
                {
                    case SolverBackend.ImplicitEuler: diag.Backend = "Implicit Euler (C#)"; break;
                    case SolverBackend.ImplicitMidpoint: diag.Backend = "Implicit midpoint (C#)"; break;
                    case SolverBackend.RadauIIA: diag.Backend = "Radau IIA (C#)"; break;
                    case SolverBackend.DormandPrince45:
                        if (explicitRhs == null)
                            throw new ArgumentException("Dormand–Prince RK45 требует явных уравнений со старшими производными в отдельных левых или правых частях.");
                        diag.Backend = "Dormand–Prince RK45 (C#)"; break;
                }
                originalCount = model.OriginalEquationCount;
                algebraicRows = model.AlgebraicEquationRows;
                names = model.Names;
                differential = model.Differential;
                events = opt.Events == null ? new EventFunction[0] : (EventFunction[])opt.Events.Clone();
                if (events.Length > 128 || Array.Exists(events, e => e == null))
                    throw new ArgumentException("Некорректный список событий.");
            }

            /// <summary>
            /// Managed integration loop. After a consistent start, each pass proposes a step,
            /// computes the new state and an error estimate, and shrinks and retries on failure. On
            /// acceptance it scans events, checks constraints, fills every output target the step
            /// covers and stores knots for later interpolation.
            /// </summary>
            public Solution Integrate(double t, double end, InitialConditions ic)
            {
                ThrowIfCancelled();
                Point q = Initialize(t, ic);
                // Dormand–Prince reuses each point's derivative as its first stage, so the initial
                // derivative is replaced by the explicit right-hand side.
                if (backend == SolverBackend.DormandPrince45)
                    EvaluateExplicit(t, q.Y, q.D);
                Save(t, q);
                Knot(t, q);
                // prev keeps the last event values between steps; CheckEvents updates it in place.
                double[] prev = new double[events.Length];
                for (int i = 0; i < prev.Length; i++)
                {
                    prev[i] = EventValue(i, t, q);
                    // An undirected event already zero at the start counts as a hit at once. A
                    // directed one is decided on the first step by the sign that follows.
                    if (prev[i] == 0.0 && events[i].Direction == 0)
                    {
                        hits.Add(new EventHit(events[i].Name, i, t, q.Y, q.D, events[i].Terminal));
                        if (events[i].Terminal) diag.StoppedOnEvent = true;
                    }
                }
                if (diag.StoppedOnEvent) return Finish();

                double startTime = t, span = end - t;
                // Without an initial step, one thousandth of the span clamped to the step limits
                // is used; a span of 10 with no limits gives 0.01.
                double h = opt.InitialStep > 0.0 ? opt.InitialStep :
                    Math.Max(opt.MinimumStep, Math.Min(opt.MaximumStep, span / 1000.0));
                int steps = 0, nextOutput = 1;
                while (t < end)
                {
                    ThrowIfCancelled();
                    // Counts attempts, so rejected steps also use up MaximumSteps.
                    if (++steps > opt.MaximumSteps)
                        throw new DaeSolveException("STEP_LIMIT", t, "Достигнут предел числа шагов");

                    // When the gap left to end would be under 8 rounding units, the step is
                    // stretched to end instead of leaving a tiny last step. This happens only when
                    // the whole remainder fits under MaximumStep.
                    double next = Math.Min(end, t + h);
                    if (end - next < 8.0 * Math.Max(Ulp(next), Ulp(end)) &&
                        end - t <= opt.MaximumStep)
                        next = end;
                    // Rounding of t + h can make the step exceed MaximumStep by one unit, so the
                    // time is moved one representable value back.
                    if (next - t > opt.MaximumStep)
                        next = PreviousRepresentableTime(next);
                    double dt = next - t;
                    // Besides a positive size, the half-step point must lie strictly between t and
                    // next, because step doubling, the midpoint method and dense output all
                    // evaluate there.
                    if (dt <= 0.0 || dt > opt.MaximumStep || t + 0.5 * dt <= t || t + 0.5 * dt >= next)
                        throw new DaeSolveException("STEP_UNDERFLOW", t,
                            "Шаг неразличим с точностью double");

                    Point accepted;
                    double error;
                    Point middle;
                    try
                    {
                        // Dormand–Prince gets its error from the embedded pair and the dense
                        // midpoint check.
                        if (backend == SolverBackend.DormandPrince45)
                        {
                            accepted = AdvanceDormandPrince(t, q, next, true, out error, out middle);
                        }
                        else
                        {
                            // Step doubling compares one full step with two half steps in
                            // ErrorNorm and keeps the half-step result. Radau also keeps the
                            // half-step midpoint as an interpolation node and checks the Hermite
                            // midpoint against it; the other methods drop it.
                            Point coarse = Advance(t, q, next);
                            accepted = Twice(t, q, next, out middle);
                            error = ErrorNorm(q.Y, accepted.Y, coarse.Y);
                            if (backend == SolverBackend.RadauIIA)
                                error = Math.Max(error, DenseInterpolationError(q, middle, accepted, dt));
                            else middle = null;
                        }
                    }
                    catch (Failure ex)
                    {
                        diag.RejectedSteps++;
                        diag.NonlinearFailures++;
                        // A failing step shrinks fivefold, unless it is already within 64 rounding
                        // units of t. In that case the failure is reported at next as SINGULAR or
                        // CONVERGENCE, with the equation taken from the Failure.
                        if (dt <= 64.0 * Ulp(t) || 0.2 * dt <= 0.0)
                            throw new DaeSolveException(
                                ex.Singular ? "SINGULAR" : "CONVERGENCE",
                                next,
                                ex.Singular ? "Сингулярный якобиан на шаге" :
                                "Метод Ньютона не сошёлся на минимальном шаге (проверьте область определения и масштаб)",
                                ex.Equation);
                        h = RejectedStep(0.2 * dt, dt, t);
                        continue;
                    }
                    // A NaN error becomes infinity, so StepFactor returns its floor of 0.1 and the
                    // step is cut tenfold.
                    if (!Finite(error)) error = double.PositiveInfinity;
                    if (error > 1.0)
                    {
                        diag.RejectedSteps++;
                        diag.ErrorTestFailures++;
                        // StepFactor caps a rejected step's factor at 0.8, so every retry is
                        // shorter.
                        h = RejectedStep(dt * StepFactor(error, false), dt, t);
                        continue;
                    }
                    TrackAcceptedStep(dt, error);

                    double mid = t + 0.5 * dt;
                    double stopTime;
                    Point stopped;
                    // The first step passes firstStep true so directed events that were zero at
                    // the start can be judged by the sign that follows.
                    bool terminal = CheckEvents(t, q, next, accepted, mid, middle, prev, t == startTime,
                        out stopTime, out stopped);
                    // A terminal event truncates the step; outputs, constraint checks and knots
                    // then use the event's time and state.
                    double stateTime = terminal ? stopTime : next;
                    Point state = terminal ? stopped : accepted;
                    CheckConstraints(stateTime, state, false);
                    // Emits every output target the step reached. Targets are computed from
                    // startTime by multiplication rather than accumulation, and the last is
                    // exactly end; for start 0, end 1 and 4 intervals they are 0.25, 0.5, 0.75 and
                    // 1.
                    while (nextOutput <= opt.OutputIntervals)
                    {
                        double target = nextOutput == opt.OutputIntervals ? end :
                            startTime + span * (nextOutput / (double)opt.OutputIntervals);
                        if (target > stateTime) break;
                        // A target not after the last saved time means the grid is finer than
                        // double resolution.
                        if (target <= times[times.Count - 1])
                            throw new DaeSolveException("STEP_UNDERFLOW", t,
                                "Выходные моменты неразличимы с точностью double");
                        // Interpolated targets get their own constraint check; the step state was
                        // checked just above.
                        Point at = target == stateTime ? state :
                            DensePoint(target, t, q, next, accepted, mid, middle);
                        if (target != stateTime) CheckConstraints(target, at, false);
                        Save(target, at);
                        nextOutput++;
                    }
                    // The midpoint, when kept and before a terminal stop, and the step end become
                    // knots for later interpolation.
                    if (middle != null && mid < stateTime) Knot(mid, middle);
                    if (stateTime > t) Knot(stateTime, state);
                    if (terminal)
                    {
                        // A terminal stop between output targets still ends with a row at the stop
                        // time.
                        if (stateTime > times[times.Count - 1]) Save(stateTime, state);
                        return Finish();
                    }

                    t = next;
                    q = accepted;
                    // StepFactor caps growth at fourfold, and the result is then clamped to the
                    // step limits.
                    h = Math.Max(opt.MinimumStep,
                        Math.Min(opt.MaximumStep, dt * StepFactor(error, true)));
                }
                return Finish();
            }

            /// <summary>
            /// Keeps the proposed size when it is at least MinimumStep; otherwise clamps it to
            /// MinimumStep. If the previous step was already at the minimum (within 2 rounding
            /// units), it raises MINIMUM_STEP instead. With minimum 1e-3, previous 2e-3 and
            /// proposal 4e-4 give 1e-3, while previous 1e-3 throws.
            /// </summary>
            private double RejectedStep(double nextSize, double previous, double t)
            {
                if (nextSize >= opt.MinimumStep) return nextSize;
                if (previous <= opt.MinimumStep + 2.0 * Ulp(t))
                    throw new DaeSolveException("MINIMUM_STEP", t,
                        "Требуемый шаг меньше заданного минимума");
                return opt.MinimumStep;
            }

            private void TrackAcceptedStep(double dt, double error)
            {
                // The post-increment compares the old count, so the first accepted step always
                // sets the minimum.
                if (diag.AcceptedSteps++ == 0 || dt < diag.MinimumAcceptedStep)
                    diag.MinimumAcceptedStep = dt;
                diag.MaximumAcceptedStep = Math.Max(diag.MaximumAcceptedStep, dt);
                diag.LastErrorNorm = error;
            }

            /// <summary>
            /// Moves the bit pattern by one: down for positive times, up (toward negative infinity)
            /// for negative ones; zero gives the smallest negative subnormal.
            /// </summary>
            private static double PreviousRepresentableTime(double time)
            {
                if (time == 0.0) return -double.Epsilon;
                long bits = BitConverter.DoubleToInt64Bits(time);
                return BitConverter.Int64BitsToDouble(bits + (time > 0.0 ? -1L : 1L));
            }

            /// <summary>
            /// Rounding unit near t as a multiple of Machine, floored at the smallest subnormal so
            /// it stays positive at 0.
            /// </summary>
            private static double Ulp(double t) =>
                Math.Max(double.Epsilon, Machine * Math.Abs(t));

            /// <summary>
            /// Consistent start for integration. Differential values must be given and stay fixed;
            /// the unknowns are their derivatives and the algebraic values, started from given
            /// values, then guesses, then 0. Given derivatives and algebraic values are only
            /// starting points and are checked against the solved values afterwards.
            /// </summary>
            private Point Initialize(double t, InitialConditions ic)
            {
                var y = new double[n];
                var d = new double[n];
                var unknowns = new double[n];
                for (int i = 0; i < n; i++)
                {
                    CheckIcFinite(ic.Values[i], names[i], t);
                    CheckIcFinite(ic.Guesses[i], names[i], t);
                    CheckIcFinite(ic.Derivatives[i], names[i], t);
                    CheckIcFinite(ic.DerivativeGuesses[i], names[i], t);
                    if (differential[i])
                    {
                        if (ic.Values[i] == null)
                            throw new DaeSolveException("INITIAL_MISSING", t,
                                "Задайте начальное значение дифференциального состояния " + names[i]);
                        y[i] = ic.Values[i].Value;
                        unknowns[i] = ic.Derivatives[i] ?? ic.DerivativeGuesses[i] ?? 0.0;
                        if (ic.Derivatives[i] == null && ic.DerivativeGuesses[i] == null)
                            diag.DefaultDerivativeGuesses++;
                    }
                    else
                    {
                        if (ic.Derivatives[i] != null || ic.DerivativeGuesses[i] != null)
                            throw new DaeSolveException("INITIAL_UNSUPPORTED", t,
                                "Нельзя задавать производную алгебраической переменной " + names[i]);
                        unknowns[i] = ic.Values[i] ?? ic.Guesses[i] ?? 0.0;
                        if (ic.Values[i] == null && ic.Guesses[i] == null)
                            diag.DefaultAlgebraicGuesses++;
                    }
                }
                // Maps the unknown vector into d for differential components and into y for
                // algebraic ones.
                Action<double[]> update = x =>
                {
                    for (int i = 0; i < n; i++)
                        if (differential[i]) d[i] = x[i]; else y[i] = x[i];
                };
                update(unknowns);
                // Checks the model constraints on the starting point before Newton. The algebraic
                // rows are skipped because the algebraic values are still guesses.
                CheckConstraints(t, new Point(y, d), true, false);
                try
                {
                    Newton(unknowns, (x, residual) =>
                    {
                        update(x);
                        Residual(t, y, d, residual);
                    }, (x, jacobian) =>
                    {
                        update(x);
                        diag.JacobianEvaluations++;
                        model.InitialJacobian(t, y, d, jacobian);
                    }, true);
                }
                catch (Failure ex)
                {
                    throw new DaeSolveException(
                        ex.Singular ? "INITIAL_SINGULAR" : "INITIAL_INCONSISTENT", t,
                        ex.Singular
                            ? "Сингулярный якобиан начальных условий: проверьте индекс, независимость уравнений и приближения"
                            : "Не удалось согласовать начальные условия; проверьте уравнения и задайте стартовое приближение",
                        ex.Equation);
                }
                // The last callback may have been a rejected backtracking trial, so y and d are
                // rewritten from the accepted unknowns.
                update(unknowns);
                for (int i = 0; i < n; i++)
                {
                    double? given = differential[i] ? ic.Derivatives[i] : ic.Values[i];
                    // A given value that Newton moved by more than Tolerance means the given
                    // conditions cannot all hold; the message shows both numbers.
                    if (given.HasValue &&
                        Math.Abs(given.Value - unknowns[i]) >
                            Tolerance(i, given.Value, unknowns[i], differential[i]))
                        throw new DaeSolveException("INITIAL_INCONSISTENT", t,
                            "Несовместимое начальное условие для " +
                            (differential[i] ? "производной " : "") + names[i] +
                            "; задано " + given.Value.ToString("G10", CultureInfo.InvariantCulture) +
                            ", согласованное значение " +
                            unknowns[i].ToString("G10", CultureInfo.InvariantCulture));
                }
                var point = new Point(y, d);
                CheckConstraints(t, point, true);
                return point;
            }

            /// <summary>
            /// A null value is allowed; only present non-finite values are rejected.
            /// </summary>
            private static void CheckIcFinite(double? value, string name, double t)
            {
                if (value.HasValue && !Finite(value.Value))
                    throw new DaeSolveException("INITIAL_NONFINITE", t,
                        "Неконечное начальное значение для " + name);
            }

            /// <summary>
            /// Overload that discards the half-step state.
            /// </summary>
            private Point Twice(double t, Point first, double next)
            {
                Point intermediate;
                return Twice(t, first, next, out intermediate);
            }

            /// <summary>
            /// Two half steps; the first half's result is returned as intermediate for the dense
            /// checks.
            /// </summary>
            private Point Twice(double t, Point first, double next, out Point intermediate)
            {
                double middle = t + (next - t) * 0.5;
                intermediate = Advance(t, first, middle);
                return Advance(middle, intermediate, next);
            }

            /// <summary>
            /// Dispatches one step of the selected method, with Managed falling to TR-BDF2.
            /// Implicit Euler is a single Stage whose derivative is (y − y_n) / h.
            /// </summary>
            private Point Advance(double t, Point q, double next)
            {
                switch (backend)
                {
                    case SolverBackend.ImplicitEuler:
                        // Reference and base are both q.Y, so the predictor increment is h times
                        // q.D, an explicit Euler guess.
                        return Stage(next, q.Y, q.D, q.Y, 1.0 / (next - t), i => 0.0, next - t);
                    case SolverBackend.ImplicitMidpoint:
                        return AdvanceMidpoint(t, q, next);
                    case SolverBackend.RadauIIA:
                        return AdvanceRadau(t, q, next);
                    case SolverBackend.DormandPrince45:
                        return AdvanceDormandPrince(t, q, next, false, out _, out _);
                    default:
                        return AdvanceTrBdf2(t, q, next);
                }
            }

            /// <summary>
            /// One TR-BDF2 step: a trapezoidal stage to t + γh followed by a
            /// BDF2 stage through t, t + γh and t + h.
            /// </summary>
            private Point AdvanceTrBdf2(double t, Point q, double next)
            {
                // A non-positive or NaN h fails as a non-singular Failure, so Integrate shrinks
                // the step.
                double h = next - t;
                if (!(h > 0.0)) throw new Failure(false, 0);
                double gammaTime = t + Gamma * h;
                // Rounding must keep the stage time strictly inside the step.
                if (!(gammaTime > t) || !(gammaTime < next)) throw new Failure(false, 0);
                double first = gammaTime - t;
                double second = next - gammaTime;
                // Trapezoidal stage. With x = y − y_n, the derivative 2x / first − y'_n makes the
                // average of the two end derivatives equal x / first.
                Point stage = Stage(gammaTime, q.Y, q.D, q.Y, 2.0 / first, i => -q.D[i], first);
                // Variable-step BDF2 over spacings first and second: the derivative at next is cj
                // times the new increment minus c times the first stage's increment. With h = 1,
                // first ≈ 0.586 and second ≈ 0.414, so cj ≈ 3.414 and c ≈ 0.707.
                double cj = (1.0 + second / (first + second)) / second;
                double c = second / (first + second) / first;
                return Stage(next, stage.Y, stage.D, stage.Y, cj, i => -c * stage.Increment[i], second);
            }

            /// <summary>
            /// Solves one implicit stage at t. Differential unknowns are increments x from baseY
            /// with derivative cj·x + offset(i); algebraic unknowns are the values, with derivative
            /// 0. The predictor starts from refY − baseY + predictorDt·refD, and any non-finite
            /// predictor entry is reset.
            /// </summary>
            private Point Stage(double t, double[] refY, double[] refD, double[] baseY, double cj,
                Func<int, double> offset, double predictorDt)
            {
                var u = new double[n];
                var y = new double[n];
                var yp = new double[n];
                for (int i = 0; i < n; i++)
                {
                    u[i] = differential[i] ? refY[i] - baseY[i] + predictorDt * refD[i] : refY[i];
                    if (!Finite(u[i])) u[i] = differential[i] ? 0.0 : refY[i];
                }
                Action<double[]> update = x =>
                {
                    for (int i = 0; i < n; i++)
                    {
                        yp[i] = differential[i] ? cj * x[i] + offset(i) : 0.0;
                        y[i] = differential[i] ? baseY[i] + x[i] : x[i];
                    }
                };
                Newton(u, (x, residual) =>
                {
                    update(x);
                    Residual(t, y, yp, residual);
                }, (x, jacobian) =>
                {
                    update(x);
                    diag.JacobianEvaluations++;
                    // cj is passed so the model returns the Jacobian with respect to the unknowns,
                    // where a differential derivative changes by cj per unit of increment.
                    model.Jacobian(t, y, yp, cj, jacobian);
                });
                // Rewrites y and yp from the accepted unknowns, since the last callback may have
                // used a rejected trial; u becomes the point's Increment.
                update(u);
                return new Point(y, yp, u);
            }

            /// <summary>
            /// Every managed residual evaluation passes through here, so each one checks
            /// cancellation and is counted.
            /// </summary>
            private void Residual(double t, double[] y, double[] d, double[] r)
            {
                ThrowIfCancelled();
                diag.ResidualEvaluations++;
                model.Residual(t, y, d, r);
            }

            /// <summary>
            /// Variable-order BDF integration through the native SUNDIALS IDA
            /// bridge with native event detection.
            /// </summary>
            public Solution IntegrateIda(double t, double end, InitialConditions ic)
            {
                // The order is fixed: check the bridge, build tolerances, choose the linear
                // solver, make a consistent start, record start events, open the handle with
                // callbacks, then step through outputs in IntegrateIdaSteps.
                ThrowIfCancelled();
                int bridge = Run.BridgeVersion(t, true);
                // A legacy bridge cannot express non-default settings, so they are refused here.
                if (bridge == 1 && !CompatibleLegacyIdaOptions(opt))
                {
                    throw new DaeSolveException(
                        "IDA_ABI", t,
                        "Выбранные настройки линейного решателя, BDF, шага или допусков требуют обновления нативного моста");
                }

                // Per-component tolerances; the legacy open receives only entry 0, which the
                // compatibility test required to equal all the others.
                var absoluteTolerances = new double[n];
                for (int i = 0; i < n; i++)
                    absoluteTolerances[i] = AbsoluteToleranceAt(i);

                IdaLinearSolver selectedLinear = SelectIdaLinearSolver(
                    bridge, out int upperBand, out int lowerBand);
                diag.Backend = "SUNDIALS IDA 7.9 (BDF)";
                diag.NativeBridgeVersion = bridge;
                switch (selectedLinear)
                {
                    case IdaLinearSolver.Gmres:
                        diag.NativeLinearSolver = "GMRES"; break;
                    case IdaLinearSolver.BiCgStab:
                        diag.NativeLinearSolver = "BiCGSTAB"; break;
                    default: diag.NativeLinearSolver = "Dense LU"; break;
                }
                // An iterative solver with a detected band also gets the band Jacobian, which the
                // label shows.
                if (selectedLinear != IdaLinearSolver.Dense && upperBand >= 0)
                    diag.NativeLinearSolver += " + Band LU";

                var start = Initialize(t, ic);
                Save(t, start);
                Knot(t, start);
                bool[] initialDirectedRoots = null;
                // Directed events that are zero at the start wait until the first step shows their
                // sign. Undirected ones count at once, and a terminal one ends the run with only
                // the start row.
                for (int i = 0; i < events.Length; i++)
                {
                    if (EventValue(i, t, start) != 0.0) continue;
                    if (events[i].Direction != 0)
                    {
                        if (initialDirectedRoots == null)
                            initialDirectedRoots = new bool[events.Length];
                        initialDirectedRoots[i] = true;
                    }
                    else
                    {
                        hits.Add(new EventHit(events[i].Name, i, t, start.Y, start.D, events[i].Terminal));
                        if (events[i].Terminal) diag.StoppedOnEvent = true;
                    }
                }
                if (diag.StoppedOnEvent) return Finish();

                // The stop-time test in IntegrateIdaSteps runs only on an extended bridge, so with
                // the legacy one the absolute time resolution is checked up front. The requested
                // resolution is the output spacing times min(1, rtol), capped by MaximumStep; a
                // span of 1 with 10 outputs and rtol 1e-6 gives 1e-7.
                if (bridge == 1)
                {
                    double piecewiseSpan = (end - t) / opt.OutputIntervals;
                    double piecewiseRequested = Math.Min(
                        opt.MaximumStep, piecewiseSpan *
                        Math.Min(1.0, opt.RelativeTolerance));
                    if (IdaStopRoundoff(Math.Max(Math.Abs(t), Math.Abs(end))) >
                        piecewiseRequested)
                        throw IdaTimeResolution(t);
                }

                // Capabilities are read only from an extended bridge.
                int capabilities = bridge == 2 ? IdaInterop.Capabilities() : 0;
                bool denseOutput = (capabilities & IdaInterop.SampleCapability) != 0;
                // Iterative solvers get the analytic callbacks when the bridge advertises them;
                // analyticBand is what IdaInterop receives as its analytic flag.
                bool analytic = selectedLinear != IdaLinearSolver.Dense;
                bool analyticBand = analytic &&
                    (capabilities & IdaInterop.AnalyticCapability) != 0;
                var callbacks = new IdaInterop(
                    this, selectedLinear == IdaLinearSolver.Dense, analyticBand,
                    upperBand, lowerBand);
                int[] directions = Array.ConvertAll(events, e => e.Direction);
                double[] derivative0 = IdaInitialDerivative(t, start);
                // An unlimited maximum step is passed as 0.0 rather than infinity.
                double requestedMaximumStep = double.IsPositiveInfinity(opt.MaximumStep) ?
                    0.0 : opt.MaximumStep;
                int flag;
                IntPtr handle;
                try
                {
                    handle = bridge == 2
                        ? IdaInterop.ad_open_ex(
                            n, t, start.Y, derivative0,
                            opt.RelativeTolerance, absoluteTolerances,
                            requestedMaximumStep, opt.InitialStep, opt.MinimumStep,
                            opt.IdaMaximumOrder, selectedLinear, upperBand, lowerBand,
                            callbacks.Residual, callbacks.Jacobian, events.Length,
                            directions, callbacks.Root, out flag)
                        : IdaInterop.ad_open(
                            n, t, start.Y, derivative0,
                            opt.RelativeTolerance, absoluteTolerances[0],
                            requestedMaximumStep,
                            callbacks.Residual, callbacks.Jacobian, events.Length,
                            directions, callbacks.Root, out flag);
                }
                catch (EntryPointNotFoundException)
                {
                    throw new DaeSolveException("IDA_ABI", t,
                        "Нативный мост не предоставляет обязательную функцию запуска");
                }
                // A zero handle means the open failed. An exception captured in a callback during
                // the open is raised first; otherwise the status code is mapped.
                if (handle == IntPtr.Zero)
                {
                    callbacks.Rethrow();
                    throw IdaError(flag, t, true);
                }

                try
                {
                    // Callbacks may have run during an open that still succeeded; an exception
                    // they captured is raised here.
                    callbacks.Rethrow();
                    if (analyticBand)
                    {
                        int linked = IdaInterop.ad_set_analytic(
                            handle, callbacks.JacobianVector, callbacks.BandJacobian);
                        if (linked != IdaInterop.SuccessCode)
                            throw IdaError(linked, t, true);
                    }
                    return IntegrateIdaSteps(handle, callbacks, bridge, denseOutput,
                        t, end, start, initialDirectedRoots);
                }
                catch (EntryPointNotFoundException)
                {
                    throw new DaeSolveException("IDA_ABI", t,
                        "Нативный мост не предоставляет объявленную функцию");
                }
                finally
                {
                    // The handle is freed on every exit. KeepAlive holds the callback delegates
                    // until after ad_free, since native code keeps pointers to them.
                    IdaInterop.ad_free(handle);
                    GC.KeepAlive(callbacks);
                }
            }

            /// <summary>
            /// Estimates the algebraic components of the initial derivative from the
            /// model's initial time derivative; the given derivative is kept when that
            /// estimate is unavailable or the system is singular.
            /// </summary>
            private double[] IdaInitialDerivative(double t, Point q)
            {
                // With no algebraic component, the given derivative is already complete.
                if (!Array.Exists(differential, item => !item)) return q.D;
                // Reset first so every early return reports that no estimate was made.
                diag.NativeInitialTangentEstimated = false;
                ThrowIfCancelled();
                var residualRate = new double[n];
                if (!model.TryIdaInitialTimeDerivative(t, q.Y, q.D, residualRate))
                    return q.D;
                var localJacobian = new double[n, n];
                diag.JacobianEvaluations++;
                model.InitialJacobian(t, q.Y, q.D, localJacobian);
                var scales = new double[n];
                var rowScales = new double[n];
                for (int i = 0; i < n; i++) scales[i] = AbsoluteToleranceAt(i);
                // Each row's scale is its largest entry weighted by the column's absolute
                // tolerance. A zero or non-finite row makes the system unusable, so the given
                // derivative is kept.
                for (int row = 0; row < n; row++)
                {
                    for (int column = 0; column < n; column++)
                        rowScales[row] = Math.Max(rowScales[row],
                            Math.Abs(localJacobian[row, column]) * scales[column]);
                    if (!(rowScales[row] > 0.0) || !Finite(rowScales[row])) return q.D;
                }
                try
                {
                    diag.LinearSolves++;
                    // This solves J·z = residualRate with the rows equilibrated by rowScales and the
                    // columns weighted by the absolute tolerances. Only the algebraic entries of
                    // the tangent are replaced.
                    double[] algebraic = Linear(localJacobian, residualRate, rowScales, scales, n);
                    // Starting from the given derivative keeps the differential entries. One
                    // non-finite algebraic entry discards the whole estimate.
                    double[] tangent = Copy(q.D);
                    for (int i = 0; i < n; i++)
                    {
                        if (differential[i]) continue;
                        tangent[i] = algebraic[i] * scales[i];
                        if (!Finite(tangent[i])) return q.D;
                    }
                    diag.NativeInitialTangentEstimated = true;
                    return tangent;
                }
                catch (Failure)
                {
                    return q.D;
                }
            }

            /// <summary>
            /// Steps the native handle through the output grid. With dense output the stop time is
            /// end for the whole run and targets are filled by ad_sample. Otherwise a stop is set
            /// at each target, and the integrator returns exactly there unless a root comes first.
            /// Event hits, constraint checks, knots and diagnostics are updated after each ad_step
            /// call.
            /// </summary>
            private Solution IntegrateIdaSteps(
                IntPtr handle, IdaInterop interop, int version, bool denseOutput,
                double t, double end, Point q, bool[] directedInitialRoots)
            {
                var rootsFound = new int[events.Length];
                double startTime = t;
                Point start = q;
                double span = end - t;
                long calls = 0;
                int flag = 0;
                double observedMinimum = startTime;
                // Native time tracked from accepted step sizes; it is compared with the stop time
                // to detect absolute rounding that keeps IDA from landing on the stop.
                double integratorTime = startTime;
                if (denseOutput)
                {
                    flag = IdaInterop.ad_stop(handle, end);
                    if (flag != IdaInterop.SuccessCode) throw IdaError(flag, t, false);
                }
                for (int output = 1; output <= opt.OutputIntervals; output++)
                {
                    ThrowIfCancelled();
                    double target = NextOutputTarget(startTime, span, end, output);
                    // Output targets must strictly increase.
                    if (target <= observedMinimum)
                        throw new DaeSolveException("STEP_UNDERFLOW", observedMinimum,
                            "Выходные моменты неразличимы с точностью double");
                    observedMinimum = target;
                    double stop = denseOutput ? end : target;
                    if (!denseOutput)
                    {
                        flag = IdaInterop.ad_stop(handle, target);
                        if (flag != IdaInterop.SuccessCode) throw IdaError(flag, t, false);
                    }
                    while (t < target)
                    {
                        ThrowIfCancelled();
                        // Bounds native calls by MaximumSteps plus one return per output, one per
                        // recorded hit, and one spare.
                        if (++calls > (long)opt.MaximumSteps + opt.OutputIntervals + hits.Count + 1)
                            throw new DaeSolveException("STEP_LIMIT", t,
                                "Достигнут предел вызовов SUNDIALS IDA");
                        // Fresh arrays are allocated for each call because the resulting Point is
                        // kept as a knot and may become an event hit's state.
                        double[] y = new double[n], yp = new double[n];
                        flag = IdaInterop.ad_step(handle, stop, out double reached, y, yp, rootsFound);
                        // A callback exception takes precedence over the status it caused.
                        interop.Rethrow();
                        // A failure is reported at reached only when that time is finite and not
                        // behind t.
                        if (flag < 0) throw IdaError(flag,
                            flag == IdaInterop.TimeNotReachedCode || !Finite(reached) || reached < t
                                ? t : reached, false);
                        int acceptedBefore = diag.AcceptedSteps;
                        SetIdaDiagnostics(handle, version, reached - t);
                        if ((long)diag.AcceptedSteps + diag.RejectedSteps > opt.MaximumSteps)
                            throw new DaeSolveException("STEP_LIMIT", reached,
                                "Достигнут предел числа шагов SUNDIALS IDA");
                        // The integrator must move forward without passing the stop time; staying
                        // at t is allowed only for a root.
                        if (!(reached >= t) || !(reached <= stop) ||
                            (reached == t && flag != IdaInterop.RootFoundCode))
                            throw new DaeSolveException("STEP_UNDERFLOW", t,
                                "SUNDIALS IDA не продвинулся до нового момента времени");
                        // integratorTime advances by the last native step on each accepted step.
                        // If the call reaches or nearly reaches the stop while the accumulated
                        // time is still short by more than 8 rounding units of that step, absolute
                        // rounding is blocking the stop, and IDA_TIME_RESOLUTION is raised.
                        if (version >= 2)
                        {
                            bool accepted = diag.AcceptedSteps > acceptedBefore;
                            if (accepted) integratorTime += diag.NativeLastStep;
                            double stopGap = stop - integratorTime;
                            if ((accepted || flag == IdaInterop.StopTimeCode) &&
                                stopGap > 8.0 * Machine * Math.Abs(diag.NativeLastStep) &&
                                (reached >= stop || stopGap <= IdaStopRoundoff(integratorTime)))
                            {
                                throw IdaTimeResolution(integratorTime);
                            }
                            // Root returns leave the accumulated time unchanged; every other
                            // return resets it to the reported time.
                            if (flag != IdaInterop.RootFoundCode)
                                integratorTime = reached;
                        }
                        // With a stop at each output target, an accepted native step shorter than
                        // MinimumStep before end is reported as IDA_ABI. The factor just below 1
                        // leaves room for rounding.
                        if (!denseOutput && version >= 2 &&
                            diag.AcceptedSteps > acceptedBefore && reached < end &&
                            diag.NativeLastStep < opt.MinimumStep * 0.999999999999992)
                        {
                            throw new DaeSolveException(
                                "IDA_ABI", reached,
                                "Для раздельного шага и сетки вывода с MinimumStep обновите мост SUNDIALS IDA");
                        }

                        Point following = new Point(y, yp);
                        // Pending directed initial roots are settled once the integrator has moved
                        // past the start, before any root of this call is recorded.
                        if (directedInitialRoots != null && reached > startTime)
                        {
                            CheckIdaInitialDirections(
                                handle, denseOutput, startTime, start,
                                reached, following, directedInitialRoots);
                            directedInitialRoots = null;
                            if (diag.StoppedOnEvent) return Finish();
                        }
                        q = following;
                        CheckConstraints(reached, q, false);
                        if (reached > t) Knot(reached, q);
                        t = reached;
                        if (flag == IdaInterop.RootFoundCode)
                        {
                            for (int i = 0; i < rootsFound.Length; i++)
                            {
                                if (rootsFound[i] == 0) continue;
                                // At the start time, an event that is already recorded is not
                                // added again.
                                if (t != startTime || !hits.Exists(
                                        hit => hit.EventIndex == i))
                                {
                                    // A root found for a still-pending directed event settles that
                                    // event.
                                    if (directedInitialRoots != null)
                                        directedInitialRoots[i] = false;
                                    hits.Add(new EventHit(events[i].Name, i, t, y, yp, events[i].Terminal));
                                    if (events[i].Terminal) diag.StoppedOnEvent = true;
                                }
                            }
                            // A terminal hit reached before the target ends the run with a row at
                            // the hit time.
                            if (diag.StoppedOnEvent && t <= target)
                            {
                                if (times[times.Count - 1] != t) Save(t, q);
                                return Finish();
                            }
                        }
                        if (t >= target) break;
                    }
                    // The target is saved directly when landed on. Otherwise the integrator has
                    // passed it, which only dense mode allows, and the state there is sampled from
                    // the integrator history and checked.
                    if (target == t)
                    {
                        Save(t, q);
                    }
                    else
                    {
                        var sampled = new double[n];
                        var sampledYp = new double[n];
                        flag = IdaInterop.ad_sample(handle, target, sampled, sampledYp);
                        if (flag != IdaInterop.SuccessCode) throw IdaError(flag, target, false);
                        var point = new Point(sampled, sampledYp);
                        CheckConstraints(target, point, false);
                        Save(target, point);
                    }
                    // After a terminal hit beyond this target, the remaining targets before the
                    // hit are still sampled. Output ends with a row at the hit time once no
                    // earlier target remains.
                    if (diag.StoppedOnEvent && (output == opt.OutputIntervals ||
                        NextOutputTarget(startTime, span, end, output + 1) >= t))
                    {
                        if (times[times.Count - 1] != t) Save(t, q);
                        return Finish();
                    }
                }
                return Finish();
            }

            /// <summary>
            /// Decides directed events that were zero at the start by sampling each pending event
            /// at increasing times after the start. These are fractions of the first step when
            /// sampling is available, and only the step end otherwise. The first nonzero sign
            /// settles the event: matching its direction records a hit at the start time with the
            /// initial state, an opposite sign drops it, and zero moves on to the next time.
            /// </summary>
            private void CheckIdaInitialDirections(
                IntPtr handle, bool denseOutput, double start, Point initial,
                double next, Point following, bool[] pending)
            {
                double previous = start;
                double[] fractions = denseOutput
                    ? new[] { 1.0e-6, 1.0 / 64.0, 1.0 / 8.0, 1.0 }
                    : new[] { 1.0 };
                foreach (double fraction in fractions)
                {
                    // The last fraction uses next exactly; earlier ones are sampled from the
                    // integrator history.
                    double at = fraction == 1.0 ? next : start + fraction * (next - start);
                    if (at <= previous) continue;
                    Point state = following;
                    if (at < next)
                    {
                        var sampledY = new double[n];
                        var sampledYp = new double[n];
                        int flag = IdaInterop.ad_sample(handle, at, sampledY, sampledYp);
                        if (flag != IdaInterop.SuccessCode)
                            throw IdaError(flag, at, false);
                        state = new Point(sampledY, sampledYp);
                    }
                    bool unresolved = false;
                    for (int i = 0; i < pending.Length; i++)
                    {
                        if (!pending[i]) continue;
                        int sign = Math.Sign(EventValue(i, at, state));
                        if (sign == 0)
                        {
                            unresolved = true;
                            continue;
                        }
                        pending[i] = false;
                        EventFunction eventDefinition = events[i];
                        if (eventDefinition.Direction == sign)
                        {
                            hits.Add(new EventHit(eventDefinition.Name, i, start,
                                initial.Y, initial.D, eventDefinition.Terminal));
                            diag.StoppedOnEvent |= eventDefinition.Terminal;
                        }
                    }
                    // Stops as soon as no pending event is still zero.
                    if (!unresolved) break;
                    previous = at;
                }
                // Called before this step's roots are added, so every hit in the list is at the
                // start time, and sorting by index gives them a fixed order.
                hits.Sort((a, b) => a.EventIndex.CompareTo(b.EventIndex));
            }

            /// <summary>
            /// Stop-time roundoff allowance: 100 rounding units at |t|.
            /// </summary>
            private static double IdaStopRoundoff(double t) =>
                100.0 * Machine * Math.Abs(t);

            private static DaeSolveException IdaTimeResolution(double t) =>
                new DaeSolveException(
                    "IDA_TIME_RESOLUTION", t,
                    "Абсолютная координата мешает SUNDIALS IDA точно дойти до конца шага; выберите начало координаты ближе к интервалу");

            /// <summary>
            /// Same grid as Integrate: start + span·index / intervals, with the last target exactly
            /// end.
            /// </summary>
            private double NextOutputTarget(
                double start, double span, double end, int index)
            {
                return index == opt.OutputIntervals
                    ? end : start + span * (index / (double)opt.OutputIntervals);
            }

            /// <summary>
            /// Chooses the native linear solver and band widths. Dense requests and legacy bridges
            /// get Dense, with Automatic mapped to Dense and the widths left at -1. Otherwise the
            /// Jacobian structure is scanned for its bandwidths, which count as a band when the
            /// total width is at most max(5, n / 3).
            /// </summary>
            private IdaLinearSolver SelectIdaLinearSolver(
                int version, out int upperBand, out int lowerBand)
            {
                upperBand = lowerBand = -1;
                IdaLinearSolver requested = opt.IdaLinearSolver;
                if (requested == IdaLinearSolver.Dense || version == 1)
                    return requested == IdaLinearSolver.Automatic
                        ? IdaLinearSolver.Dense : requested;

                bool[,] structure = model.JacobianStructure();
                int upper = 0, lower = 0;
                for (int row = 0; row < n; row++)
                    for (int column = 0; column < n; column++)
                        if (structure[row, column])
                        {
                            upper = Math.Max(upper, column - row);
                            lower = Math.Max(lower, row - column);
                        }
                if (upper + lower + 1 <= Math.Max(5, n / 3))
                {
                    upperBand = upper;
                    lowerBand = lower;
                }
                // Automatic picks GMRES only for 24 or more components with a band; the widths
                // stay in the out parameters even when Dense is returned. For 30 components, a
                // tridiagonal structure has width 3 ≤ 10 and gets GMRES, while a full one has
                // width 59 and gets Dense.
                if (requested == IdaLinearSolver.Automatic)
                    return n >= 24 && upperBand >= 0 ?
                        IdaLinearSolver.Gmres : IdaLinearSolver.Dense;
                return requested;
            }

            /// <summary>
            /// Copies native counters into diag. The extended bridge supplies every statistic; the
            /// legacy one supplies only steps, error tests and nonlinear failures.
            /// </summary>
            private void SetIdaDiagnostics(IntPtr handle, int version, double returnedStep)
            {
                IdaInterop.NativeStats stats;
                if (version >= 2)
                {
                    IdaInterop.ad_stats_ex(handle, out stats);
                    diag.NativeNonlinearIterations = stats.NonlinearIterations;
                    diag.NativeLinearIterations = stats.LinearIterations;
                    diag.NativePreconditionerEvaluations = stats.PreconditionerEvaluations;
                    diag.NativeLastOrder = stats.LastOrder;
                    diag.NativeLastStep = stats.LastStep;
                    diag.NativeResidualEvaluations = stats.ResidualEvaluations;
                    diag.NativeJacobianEvaluations = stats.JacobianEvaluations;
                    diag.NativeLinearConvergenceFailures = stats.LinearConvergenceFailures;
                }
                else
                {
                    stats = default(IdaInterop.NativeStats);
                    IdaInterop.ad_stats(handle, out stats.Steps,
                        out stats.ErrorTests, out stats.NonlinearFailures);
                }
                // The step used for the recorded minimum and maximum is the native last step on an
                // extended bridge, and the distance covered by this call otherwise. It is recorded
                // only when the step count rose.
                double acceptedStep = version >= 2 ? stats.LastStep : returnedStep;
                if (stats.Steps > diag.AcceptedSteps && acceptedStep > 0.0)
                {
                    if (diag.MinimumAcceptedStep == 0.0 ||
                        acceptedStep < diag.MinimumAcceptedStep)
                        diag.MinimumAcceptedStep = acceptedStep;
                    diag.MaximumAcceptedStep = Math.Max(
                        diag.MaximumAcceptedStep, acceptedStep);
                }
                diag.AcceptedSteps = stats.Steps;
                // Rejections are error-test failures plus nonlinear failures, clamped to the int
                // range.
                diag.RejectedSteps = (int)Math.Min(int.MaxValue,
                    (long)stats.ErrorTests + stats.NonlinearFailures);
            }

            /// <summary>
            /// Maps native failure codes to the error codes used elsewhere. Unknown codes get
            /// IDA_INIT during the open and IDA_FAILURE afterwards, and the raw status is appended
            /// to the message.
            /// </summary>
            private static DaeSolveException IdaError(int status, double t, bool initial)
            {
                string code;
                string text;
                switch (status)
                {
                    case -1: code = "STEP_LIMIT"; text = "Достигнут предел числа шагов SUNDIALS IDA"; break;
                    case IdaInterop.TimeNotReachedCode:
                        code = "IDA_TOO_CLOSE";
                        text = "Конец интервала слишком близок к началу для точности SUNDIALS IDA"; break;
                    case -2: code = "ACCURACY"; text = "Запрошенная точность недостижима для SUNDIALS IDA"; break;
                    case -3:
                    case -4: code = "CONVERGENCE"; text = "SUNDIALS IDA не достиг сходимости"; break;
                    case -5:
                    case -6:
                    case -7: code = "SINGULAR"; text = "SUNDIALS IDA не удалось решить систему с якобианом"; break;
                    case -8:
                    case -9:
                    case -12: code = "RESIDUAL_NONFINITE"; text = "SUNDIALS IDA не может вычислить невязку"; break;
                    case -10: code = "EVENT_NONFINITE"; text = "SUNDIALS IDA не может вычислить событие"; break;
                    default:
                        code = initial ? "IDA_INIT" : "IDA_FAILURE";
                        text = initial ? "Не удалось запустить SUNDIALS IDA" :
                            "Проблема интегрирования SUNDIALS IDA";
                        break;
                }
                return new DaeSolveException(code, t, text + ", код IDA " + status);
            }

            /// <summary>
            /// Fills yp from the explicit right-hand side. A non-finite entry raises a non-singular
            /// Failure with its 1-based component, so Integrate retries with a shorter step.
            /// </summary>
            private void EvaluateExplicit(double t, double[] y, double[] yp)
            {
                ThrowIfCancelled();
                diag.RightHandSideEvaluations++;
                explicitRhs(t, y, yp);
                for (int i = 0; i < yp.Length; i++)
                    if (!Finite(yp[i])) throw new Failure(false, i + 1);
            }

            /// <summary>
            /// Dormand–Prince pair with fourth-order Hermite output obtained by
            /// adding a fifth-degree endpoint-derivative correction.
            /// </summary>
            private Point AdvanceDormandPrince(double t, Point start, double next,
                bool dense, out double error, out Point middle)
            {
                // The first stage reuses start.D. That is the right-hand side at the start only
                // because Integrate evaluates it for the initial point and each accepted point
                // carries its final stage derivative.
                double dt = next - t;
                var stageDerivatives = new double[RkNodes.Length][];
                stageDerivatives[0] = start.D;
                var stageY = new double[n];
                for (int stage = 1; stage < stageDerivatives.Length; stage++)
                {
                    double[] weights = RkStageWeights[stage];
                    for (int i = 0; i < n; i++)
                    {
                        double sum = 0.0;
                        for (int j = 0; j < weights.Length; j++)
                            sum += weights[j] * stageDerivatives[j][i];
                        stageY[i] = start.Y[i] + dt * sum;
                        if (!Finite(stageY[i])) throw new Failure(false, i + 1);
                    }
                    stageDerivatives[stage] = new double[n];
                    // A node of 1.0 uses next directly, so the last stages are evaluated at
                    // exactly the accepted time rather than at a rounded t + dt.
                    EvaluateExplicit(RkNodes[stage] == 1.0 ? next : t + RkNodes[stage] * dt,
                        stageY, stageDerivatives[stage]);
                }
                double[] acceptedDerivative = stageDerivatives[stageDerivatives.Length - 1];
                var acceptedPoint = new Point(stageY, acceptedDerivative);
                error = 0.0;
                middle = null;
                // Without dense output, only the fifth-order state is returned and error stays 0.
                if (!dense) return acceptedPoint;
                var dense5 = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double errorRate = 0.0, correction = 0.0;
                    for (int stage = 0; stage < stageDerivatives.Length; stage++)
                    {
                        errorRate += RkErrorWeights[stage] * stageDerivatives[stage][i];
                        correction += RkDenseWeights[stage] * stageDerivatives[stage][i];
                    }
                    // The error is the largest component of dt times the error-weight combination,
                    // relative to Tolerance at the start and end values.
                    error = Math.Max(error,
                        Math.Abs(dt * errorRate) /
                        Tolerance(i, start.Y[i], stageY[i]));
                    dense5[i] = Solution.Hermite(start.Y[i], stageY[i],
                        start.D[i], acceptedDerivative[i], dt, 0.5) + dt * correction / 16.0;
                    if (!Finite(dense5[i])) throw new Failure(false, i + 1);
                }
                // The midpoint derivative is computed only for steps that passed the embedded
                // test. The midpoint then becomes an interpolation node, and the cubic Hermite
                // midpoint is checked against it.
                if (error <= 1.0)
                {
                    var midStage = new double[n];
                    EvaluateExplicit(t + 0.5 * dt, dense5, midStage);
                    middle = new Point(dense5, midStage);
                    error = Math.Max(error, DenseInterpolationError(start, middle, acceptedPoint, dt));
                }
                return acceptedPoint;
            }

            /// <summary>
            /// Differentiates each Lagrange basis polynomial at each later node: its derivative is
            /// summed term by term, each term dropping one factor of the product.
            /// </summary>
            private static double[,] CollocationDerivative(double[] nodes)
            {
                int stages = nodes.Length - 1;
                var matrix = new double[stages, stages];
                for (int row = 1; row <= stages; row++)
                    for (int column = 1; column <= stages; column++)
                        for (int i = 0; i <= stages; i++)
                        {
                            if (i == column) continue;
                            double term = 1.0 / (nodes[column] - nodes[i]);
                            for (int m = 0; m <= stages; m++)
                                if (m != column && m != i)
                                    term *= (nodes[row] - nodes[m]) / (nodes[column] - nodes[m]);
                            matrix[row - 1, column - 1] += term;
                        }
                return matrix;
            }

            /// <summary>
            /// Implicit midpoint in two parts. A half-step implicit Euler stage gives the midpoint
            /// derivative, and the differential states are then advanced over the full step with
            /// that derivative.
            /// </summary>
            private Point AdvanceMidpoint(double t, Point q, double next)
            {
                double dt = next - t;
                double middle = t + 0.5 * dt;
                if (middle <= t || middle >= next) throw new Failure(false, 0);
                Point midpoint = Stage(middle, q.Y, q.D, q.Y, 1.0 / (middle - t),
                    i => 0.0, middle - t);
                var explicitState = Copy(midpoint.Y);
                for (int i = 0; i < n; i++)
                    if (differential[i])
                        explicitState[i] = q.Y[i] + dt * midpoint.D[i];
                // The algebraic states and all derivatives are then made consistent at next,
                // starting from the midpoint values.
                return ConsistentAtFixedState(next, explicitState, Copy(midpoint.D));
            }

            /// <summary>
            /// Holds the differential states fixed and solves for their derivatives
            /// and for the algebraic states.
            /// </summary>
            private Point ConsistentAtFixedState(double t, double[] y, double[] yp)
            {
                // Unknowns are derivatives for differential components and values for algebraic
                // ones. y and yp are modified in place and returned inside the Point, and
                // derivativeVariables makes Newton weight derivative unknowns with the derivative
                // tolerances.
                var u = new double[n];
                for (int i = 0; i < n; i++)
                    u[i] = differential[i] ? yp[i] : y[i];
                Action<double[]> update = updated =>
                {
                    for (int i = 0; i < n; i++)
                        if (differential[i]) yp[i] = updated[i]; else y[i] = updated[i];
                };
                Newton(u, (x, residual) =>
                {
                    update(x);
                    Residual(t, y, yp, residual);
                }, (x, jacobian) =>
                {
                    update(x);
                    diag.JacobianEvaluations++;
                    model.InitialJacobian(t, y, yp, jacobian);
                }, true);
                update(u);
                return new Point(y, yp);
            }

            /// <summary>
            /// Three-stage Radau IIA collocation step with all stages solved
            /// simultaneously by Newton's method.
            /// </summary>
            private Point AdvanceRadau(double t, Point q, double next)
            {
                // Unknowns are 3n values in node-major order: for each stage, differential
                // components as offsets from y_n and algebraic ones as values. Stage derivatives
                // come from RadauDerivative applied to the offsets, divided by h.
                double h = next - t;
                double[] stageTimes =
                {
                    t + RadauNodes[1] * h,
                    t + RadauNodes[2] * h,
                    next
                };
                // Rounding must keep the three stage times strictly increasing inside the step.
                if (stageTimes[0] <= t || stageTimes[1] <= stageTimes[0] || next <= stageTimes[1])
                    throw new Failure(false, 0);

                var stages = new double[3 * n];
                for (int node = 0; node < 3; node++)
                    for (int i = 0; i < n; i++)
                    {
                        // The predictor uses offsets along the start derivative, (c_s h)·y'_n, and
                        // keeps the algebraic values.
                        double coordinate = differential[i]
                            ? (stageTimes[node] - t) * q.D[i] : q.Y[i];
                        stages[node * n + i] = Finite(coordinate) ? coordinate : 0.0;
                    }

                var y = new double[n];
                var yp = new double[n];
                var r = new double[n];
                var fy = new double[n, n];
                var fyp = new double[n, n];
                // Sets y and yp for stage s from the unknown vector; algebraic derivatives stay 0.
                Action<double[], int> stage = (u, s) =>
                {
                    for (int i = 0; i < n; i++)
                    {
                        y[i] = differential[i] ? q.Y[i] + u[s * n + i] : u[s * n + i];
                        double sum = 0.0;
                        if (differential[i])
                            for (int j = 0; j < 3; j++)
                                sum += RadauDerivative[s, j] * u[j * n + i];
                        yp[i] = sum / h;
                    }
                };

                try
                {
                    Newton(stages, (u, f) =>
                    {
                        for (int s = 0; s < 3; s++)
                        {
                            stage(u, s);
                            Residual(stageTimes[s], y, yp, r);
                            Array.Copy(r, 0, f, s * n, n);
                        }
                    }, (u, jac) =>
                    {
                        for (int s = 0; s < 3; s++)
                        {
                            stage(u, s);
                            diag.JacobianEvaluations++;
                            // Block (s, j) of the Jacobian is RadauDerivative[s, j] / h times
                            // ∂F/∂y', plus ∂F/∂y on the diagonal blocks.
                            model.JacobianParts(stageTimes[s], y, yp, fy, fyp);
                            for (int derivativeNode = 0; derivativeNode < 3; derivativeNode++)
                            {
                                double dcoef = RadauDerivative[s, derivativeNode] / h;
                                for (int row = 0; row < n; row++)
                                    for (int column = 0; column < n; column++)
                                        jac[s * n + row, derivativeNode * n + column] =
                                            dcoef * fyp[row, column] +
                                            (s == derivativeNode ? fy[row, column] : 0.0);
                            }
                        }
                    });
                }
                catch (Failure ex) when (ex.Equation > n)
                {
                    // Newton rows beyond n belong to later stages, so the index is folded back to
                    // a component row; equation 10 with n = 4 becomes (9 % 4) + 1 = 2.
                    throw new Failure(ex.Singular, (ex.Equation - 1) % n + 1);
                }
                // The last node is the step end, so the third stage's state and derivative are the
                // step result.
                stage(stages, 2);
                return new Point(y, yp);
            }

            public InitialResult InitializeOnly(double t, InitialConditions ic)
            {
                // Standalone initialization. Any value not given, and any differential derivative
                // not given, becomes a free unknown, while given values stay fixed exactly.
                // SolveInitialFree solves the free set, which is then checked against constraints
                // and saved as the single output row.
                ThrowIfCancelled();
                diag.Backend = "DAEInit (C#)";
                var y = new double[n];
                var yp = new double[n];
                var unknowns = new List<InitialVariable>();
                for (int i = 0; i < n; i++)
                {
                    CheckIcFinite(ic.Values[i], names[i], t);
                    CheckIcFinite(ic.Guesses[i], names[i], t);
                    CheckIcFinite(ic.Derivatives[i], names[i], t);
                    CheckIcFinite(ic.DerivativeGuesses[i], names[i], t);
                    y[i] = ic.Values[i] ?? ic.Guesses[i] ?? 0.0;
                    if (ic.Values[i] == null)
                    {
                        unknowns.Add(new InitialVariable(i, false));
                        if (ic.Guesses[i] == null)
                        {
                            if (differential[i]) diag.DefaultDifferentialGuesses++;
                            else diag.DefaultAlgebraicGuesses++;
                        }
                    }
                    if (!differential[i])
                    {
                        if (ic.Derivatives[i] != null || ic.DerivativeGuesses[i] != null)
                            throw new DaeSolveException("INITIAL_UNSUPPORTED", t,
                                "Нельзя задавать производную алгебраической переменной " + names[i]);
                        continue;
                    }
                    yp[i] = ic.Derivatives[i] ?? ic.DerivativeGuesses[i] ?? 0.0;
                    if (ic.Derivatives[i] == null)
                    {
                        unknowns.Add(new InitialVariable(i, true));
                        if (ic.DerivativeGuesses[i] == null) diag.DefaultDerivativeGuesses++;
                    }
                }
                diag.InitialFreeVariables = unknowns.Count;
                SolveInitialFree(t, y, yp, unknowns);
                var point = new Point(y, yp);
                CheckConstraints(t, point, true);
                Save(t, point);
                // Save added the only row, so index 0 is the solved point.
                return new InitialResult(t, values[0], derivatives[0], residuals[0], diag);
            }

            /// <summary>
            /// Damped least-squares solve for the free unknowns over n residual rows plus the
            /// model's extra constraint rows. Each iteration rebuilds the scaled Jacobian columns
            /// of the free unknowns and tries up to 8 Levenberg–Marquardt proposals with a halving
            /// line search. Success lowers the damping fivefold and failure raises it tenfold;
            /// convergence means a largest scaled residual of at most 0.1 within 50 iterations.
            /// </summary>
            private void SolveInitialFree(double t, double[] y, double[] yp, List<InitialVariable> free)
            {
                int extra = model.ConstraintDifferentiationCount;
                int rows = n + extra;
                var r = new double[rows];
                var trial = new double[rows];
                var fy = new double[n, n];
                var fyp = new double[n, n];
                var aug = new double[rows, free.Count];
                var constraintY = new double[extra, n];
                var constraintYp = new double[extra, n];
                var stateScale = new double[n];
                var derivativeScale = new double[n];
                var columnScale = new double[free.Count];
                var rowScale = new double[rows];
                var oldValue = new double[free.Count];
                double lambda = 1e-8;

                Action<double[]> evaluate = result =>
                {
                    Residual(t, y, yp, result);
                    if (extra != 0)
                        Array.Copy(model.InitialConstraintResidual(t, y, yp), 0, result, n, extra);
                };
                // r always holds the residual at the current y and yp; only an accepted trial
                // replaces it.
                evaluate(r);
                for (int iteration = 0; iteration < 50; iteration++)
                {
                    int index = Array.FindIndex(r, value => !Finite(value));
                    if (index >= 0) throw new DaeSolveException("INITIAL_NONFINITE", t,
                        "Неконечная начальная невязка", index + 1);
                    diag.NewtonIterations++;
                    diag.JacobianEvaluations++;
                    model.JacobianParts(t, y, yp, fy, fyp);
                    double[] declaredScales = opt.ConstraintScales;
                    if (extra != 0)
                    {
                        model.InitialConstraintJacobian(
                            t, y, yp, constraintY, constraintYp);
                        // Without declared constraint scales, automatic ones are derived from the
                        // current constraint residuals and Jacobian.
                        if (declaredScales == null)
                        {
                            var constraintResidual = new double[extra];
                            Array.Copy(r, n, constraintResidual, 0, extra);
                            declaredScales = AutomaticConstraintScales(
                                y, yp, constraintResidual, constraintY, constraintYp);
                        }
                    }
                    // Column and row scales follow the current values, so they are recomputed
                    // every iteration.
                    for (int i = 0; i < n; i++)
                    {
                        stateScale[i] = Tolerance(i, y[i], y[i]);
                        derivativeScale[i] = Tolerance(i, yp[i], yp[i], true);
                    }
                    // A residual row's scale is its largest Jacobian entry weighted by the state
                    // or derivative tolerance, capped by any declared residual scale times
                    // ConstraintTolerance. Constraint rows use their scale times
                    // ConstraintTolerance.
                    for (int row = 0; row < rows; row++)
                    {
                        double rowCondition = 0.0;
                        if (row < n)
                        {
                            for (int column = 0; column < n; column++)
                            {
                                if (Finite(fy[row, column]))
                                    rowCondition = Math.Max(rowCondition,
                                        Math.Abs(fy[row, column]) * stateScale[column]);
                                if (differential[column] && Finite(fyp[row, column]))
                                    rowCondition = Math.Max(rowCondition,
                                        Math.Abs(fyp[row, column]) * derivativeScale[column]);
                            }
                            if (opt.ResidualScales != null)
                            {
                                double declared = ResidualScaleAt(row) *
                                    opt.ConstraintTolerance;
                                rowCondition = rowCondition == 0.0 ? declared :
                                    Math.Min(rowCondition, declared);
                            }
                        }
                        else rowCondition = declaredScales[row - n] * opt.ConstraintTolerance;
                        // Rows without a usable scale fall back to the size of their residual.
                        rowScale[row] = rowCondition > 0.0 && Finite(rowCondition)
                            ? rowCondition : Math.Max(double.Epsilon, Math.Abs(r[row]));
                    }
                    bool finiteJacobian = true;
                    // Columns hold the free unknowns' Jacobian entries; oldValue keeps the current
                    // point for line-search trials and rollback.
                    for (int column = 0; column < free.Count; column++)
                    {
                        InitialVariable variable = free[column];
                        int component = variable.Component;
                        columnScale[column] = variable.Derivative ? derivativeScale[component] : stateScale[component];
                        oldValue[column] = variable.Get(y, yp);
                        for (int row = 0; row < n; row++)
                        {
                            aug[row, column] = variable.Derivative ? fyp[row, component] : fy[row, component];
                            finiteJacobian &= Finite(aug[row, column]);
                        }
                        for (int row = 0; row < extra; row++)
                        {
                            aug[n + row, column] = variable.Derivative
                                ? constraintYp[row, component] : constraintY[row, component];
                            finiteJacobian &= Finite(aug[n + row, column]);
                        }
                    }
                    // On convergence the rank of the scaled Jacobian is recorded for diagnostics,
                    // but a non-finite Jacobian still fails.
                    if (Scaled(r, rowScale, out int worst) <= 0.1)
                    {
                        if (!finiteJacobian) throw InitialFailure(t, worst);
                        diag.InitialJacobianRank = InitialRank(aug, rowScale, columnScale);
                        return;
                    }
                    // Without free variables or with a non-finite Jacobian the
                    // residual cannot be reduced.
                    if (free.Count == 0 || !finiteJacobian) throw InitialFailure(t, worst);
                    // The Euclidean scaled norm drives the descent test, while convergence uses
                    // the largest scaled entry.
                    double current = Norm(r, rowScale);
                    bool improved = false;
                    for (int retry = 0; retry < 8 && !improved; retry++)
                    {
                        diag.LinearSolves++;
                        // The proposal is in scaled units and is multiplied by columnScale[i] when
                        // applied.
                        double[] proposal = LeastSquares(aug, r, rowScale, columnScale, lambda);
                        if (proposal != null)
                        {
                            // Tries step fractions 1, 1/2, … down to 1/128 and accepts the first
                            // that lowers the norm by a small margin.
                            for (double alpha = 1.0; alpha >= 0.0078125; alpha *= 0.5)
                            {
                                for (int i = 0; i < free.Count; i++)
                                    free[i].Set(y, yp, oldValue[i] + alpha * columnScale[i] * proposal[i]);
                                evaluate(trial);
                                double next = Norm(trial, rowScale);
                                if (next < current * (1.0 - 1.0e-5 * alpha))
                                {
                                    Array.Copy(trial, r, rows);
                                    lambda = Math.Max(1e-14, lambda * 0.2);
                                    improved = true;
                                    break;
                                }
                            }
                        }
                        if (!improved)
                        {
                            // Every trial failed, so the free unknowns return to their values from
                            // before this iteration.
                            for (int i = 0; i < free.Count; i++) free[i].Set(y, yp, oldValue[i]);
                            lambda *= 10.0;
                        }
                    }
                    if (!improved) throw InitialFailure(t, worst);
                }
                // 50 iterations passed without convergence; the reported row is the worst one
                // left.
                Scaled(r, rowScale, out int finalWorst);
                throw InitialFailure(t, finalWorst);
            }

            /// <summary>
            /// Numerical rank of the row- and column-scaled Jacobian by Gaussian elimination with
            /// complete pivoting. A pivot at or below max(rows, columns)·32·Machine times the
            /// largest scaled entry ends the count.
            /// </summary>
            private static int InitialRank(double[,] jacobian, double[] rowScales, double[] columnScales)
            {
                int rows = rowScales.Length, columns = columnScales.Length;
                var a = new double[rows, columns];
                double scale = 0.0;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        a[r, c] = jacobian[r, c] * columnScales[c] / rowScales[r];
                        scale = Math.Max(scale, Math.Abs(a[r, c]));
                    }
                double tolerance = Math.Max(rows, columns) * 32.0 * Machine * scale;
                for (int k = 0; k < Math.Min(rows, columns); k++)
                {
                    int row = k, col = k;
                    for (int r = k; r < rows; r++)
                        for (int c = k; c < columns; c++)
                            if (Math.Abs(a[r, c]) > Math.Abs(a[row, col])) { row = r; col = c; }
                    if (Math.Abs(a[row, col]) <= tolerance) return k;
                    for (int c = k; c < columns; c++)
                    {
                        double value = a[k, c]; a[k, c] = a[row, c]; a[row, c] = value;
                    }
                    for (int r = k; r < rows; r++)
                    {
                        double value = a[r, k]; a[r, k] = a[r, col]; a[r, col] = value;
                    }
                    for (int r = k + 1; r < rows; r++)
                    {
                        double factor = a[r, k] / a[k, k];
                        for (int c = k + 1; c < columns; c++) a[r, c] -= factor * a[k, c];
                    }
                }
                return Math.Min(rows, columns);
            }

            private static DaeSolveException InitialFailure(double t, int row) =>
                new DaeSolveException("INITIAL_INCONSISTENT", t,
                    "Не удалось согласовать фиксированные начальные условия и свободные величины. Проверьте ограничения и начальные приближения",
                    row + 1);

            /// <summary>
            /// Euclidean norm of the scaled residual, built with Hypot to avoid overflow when
            /// squaring; a non-finite result becomes infinity.
            /// </summary>
            private static double Norm(double[] residual, double[] scales)
            {
                double value = 0.0;
                for (int i = 0; i < residual.Length; i++) value = Hypot(value, residual[i] / scales[i]);
                return Finite(value) ? value : double.PositiveInfinity;
            }

            /// <summary>
            /// Computes √(a² + b²) as a·√(1 + (b/a)²) with a the larger magnitude. For 3 and 4: a =
            /// 4, ratio 0.75, giving 4·1.25 = 5.
            /// </summary>
            private static double Hypot(double a, double b)
            {
                a = Math.Abs(a);
                b = Math.Abs(b);
                if (b > a)
                {
                    double swap = a; a = b; b = swap;
                }
                if (a == 0.0) return b;
                double ratio = b / a;
                return a * Math.Sqrt(1.0 + ratio * ratio);
            }

            /// <summary>
            /// Damped least-squares step by Householder QR of the scaled Jacobian
            /// stacked on a Levenberg–Marquardt regularization block.
            /// </summary>
            private static double[] LeastSquares(double[,] jacobian, double[] r,
                double[] rowScales, double[] columnScales, double damping)
            {
                // Builds the scaled system [A; √λ I] x = [−r / rowScale; 0], whose least-squares
                // solution minimizes ‖Ax − b‖² + λ‖x‖². Each column k is reduced by a Householder
                // reflection applied to the remaining columns and to b, and the top triangle is
                // then back-substituted. A zero or non-finite column norm, or a non-finite
                // solution, gives null.
                int rows = r.Length, columns = columnScales.Length, total = rows + columns;
                var a = new double[total, columns];
                var b = new double[total];
                for (int i = 0; i < rows; i++)
                {
                    b[i] = -r[i] / rowScales[i];
                    for (int j = 0; j < columns; j++)
                        a[i, j] = jacobian[i, j] * columnScales[j] / rowScales[i];
                }
                double regularization = Math.Sqrt(damping);
                for (int j = 0; j < columns; j++) a[rows + j, j] = regularization;
                var v = new double[total];
                for (int k = 0; k < columns; k++)
                {
                    double norm = 0.0;
                    for (int i = k; i < total; i++) norm = Hypot(norm, a[i, k]);
                    if (!(norm > 0.0) || !Finite(norm)) return null;
                    // The sign matches a[k, k] so that adding it to v[k] avoids cancellation.
                    double sign = a[k, k] >= 0.0 ? 1.0 : -1.0;
                    for (int i = k; i < total; i++) v[i] = a[i, k] / norm;
                    v[k] += sign;
                    double length = 0.0;
                    for (int i = k; i < total; i++) length += v[i] * v[i];
                    double beta = 2.0 / length;
                    for (int j = k + 1; j < columns; j++)
                    {
                        double dot = 0.0;
                        for (int i = k; i < total; i++) dot += v[i] * a[i, j];
                        for (int i = k; i < total; i++) a[i, j] -= beta * v[i] * dot;
                    }
                    double projection = 0.0;
                    for (int i = k; i < total; i++) projection += v[i] * b[i];
                    for (int i = k; i < total; i++) b[i] -= beta * v[i] * projection;
                    // After the reflection, column k's diagonal is −sign·norm. The entries below
                    // are left untouched because back substitution reads only the upper triangle.
                    a[k, k] = -sign * norm;
                }
                var x = new double[columns];
                for (int i = columns - 1; i >= 0; i--)
                {
                    double sum = b[i];
                    for (int j = i + 1; j < columns; j++) sum -= a[i, j] * x[j];
                    x[i] = sum / a[i, i];
                    if (!Finite(x[i])) return null;
                }
                return x;
            }

            /// <summary>
            /// Checks the token first, then the optional polling callback in the options.
            /// </summary>
            private void ThrowIfCancelled()
            {
                cancel.ThrowIfCancellationRequested();
                if (opt.CancellationRequested != null && opt.CancellationRequested())
                    throw new OperationCanceledException("Расчёт прерван.");
            }

            /// <summary>
            /// Scaled damped Newton. Each unknown is weighted by Tolerance at its current value
            /// (column % n maps Radau's stacked unknowns back to components) and each row by its
            /// largest weighted Jacobian entry, so steps and residuals are measured in tolerance
            /// units. It runs up to 15 iterations, each with up to 9 halvings of the step, and
            /// leaves the result in u.
            /// </summary>
            private void Newton(double[] u, Action<double[], double[]> f,
                Action<double[], double[,]> jac, bool derivativeVariables = false)
            {
                int m = u.Length;
                var residual = new double[m];
                var jacobian = new double[m, m];
                var scales = new double[m];
                var weights = new double[m];
                var trial = new double[m];
                var residualTrial = new double[m];
                f(u, residual);
                for (int iteration = 0; iteration < 15; iteration++)
                {
                    diag.NewtonIterations++;
                    // A non-finite residual aborts with its 1-based row.
                    int badRow = Array.FindIndex(residual, value => !Finite(value));
                    if (badRow >= 0) throw new Failure(false, badRow + 1);
                    jac(u, jacobian);
                    for (int column = 0; column < m; column++)
                    {
                        int component = column % n;
                        weights[column] = Tolerance(component, u[column], u[column],
                            derivativeVariables && differential[component]);
                    }
                    for (int row = 0; row < m; row++)
                    {
                        double condition = 0.0;
                        for (int column = 0; column < m; column++)
                            condition = Math.Max(condition,
                                Math.Abs(jacobian[row, column]) * weights[column]);
                        // A row whose weighted entries are all zero or non-finite cannot be
                        // equilibrated, so it is reported as singular.
                        if (!Finite(condition) || condition <= 0.0)
                            throw new Failure(true, row + 1);
                        scales[row] = condition;
                    }
                    double start = Scaled(residual, scales, out int worst);
                    diag.LinearSolves++;
                    double[] delta = Linear(jacobian, residual, scales, weights, m);
                    double requestedStep = 0.0;
                    for (int i = 0; i < m; i++)
                        requestedStep = Math.Max(requestedStep, Math.Abs(delta[i]));
                    bool targetSatisfied = ResidualWithinLimits(residual);
                    // Converged when the proposed correction is at most 2% of tolerance, the
                    // scaled residual at most 0.04, and any declared residual scales are met. u is
                    // kept and the correction discarded.
                    if (requestedStep <= 0.02 && start <= 0.04 && targetSatisfied)
                        return;
                    bool improved = false;
                    double factor = 1.0;
                    for (int backtrack = 0; backtrack < 9; backtrack++)
                    {
                        for (int i = 0; i < m; i++) trial[i] = u[i] + factor * delta[i] * weights[i];
                        f(trial, residualTrial);
                        double candidate = Scaled(residualTrial, scales, out worst);
                        // A trial is accepted on a decrease proportional to the step fraction, or
                        // when its scaled residual is already at most 0.02.
                        if (candidate < start * (1.0 - 1.0e-4 * factor) || candidate <= 0.02)
                        {
                            Array.Copy(trial, u, m);
                            // Swapping buffers keeps the accepted residual without copying.
                            var swapped = residual; residual = residualTrial; residualTrial = swapped;
                            improved = true;
                            break;
                        }
                        factor *= 0.5;
                    }
                    if (!improved)
                    {
                        bool stationary = true;
                        // u is accepted when the full correction no longer changes it in floating
                        // point, that correction is at most 10% of tolerance, and residual limits
                        // hold. Otherwise the worst row is reported.
                        for (int i = 0; i < m; i++) stationary &= u[i] + delta[i] * weights[i] == u[i];
                        if (stationary && requestedStep <= 0.1 && targetSatisfied) return;
                        throw new Failure(false, worst + 1);
                    }
                }
                Scaled(residual, scales, out int finalWorst);
                throw new Failure(false, finalWorst + 1);
            }

            /// <summary>
            /// Returns the largest |r_i| / scale_i and its row; the first non-finite ratio returns
            /// infinity with that row.
            /// </summary>
            private static double Scaled(double[] r, double[] scales, out int row)
            {
                row = 0;
                double max = 0.0;
                for (int i = 0; i < r.Length; i++)
                {
                    double value = Math.Abs(r[i]) / scales[i];
                    if (!Finite(value)) { row = i; return double.PositiveInfinity; }
                    if (value > max) { max = value; row = i; }
                }
                return max;
            }

            /// <summary>
            /// Gaussian elimination with partial pivoting on B = diag(1/scales)·A·diag(weights),
            /// with right side −r / scales. The returned x is in weighted units, so weights·x is
            /// the correction in model units. The parameter n shadows the field.
            /// </summary>
            private static double[] Linear(double[,] a, double[] r, double[] scales,
                double[] weights, int n)
            {
                var b = new double[n, n];
                var x = new double[n];
                // originalRow[] follows the row swaps, so originalRow[i] is the original equation of pivot
                // row i. Failures report that equation 1-based.
                var originalRow = new int[n];
                for (int i = 0; i < n; i++)
                {
                    originalRow[i] = i;
                    x[i] = -r[i] / scales[i];
                    for (int j = 0; j < n; j++) b[i, j] = a[i, j] * weights[j] / scales[i];
                }
                for (int k = 0; k < n; k++)
                {
                    int p = k;
                    for (int i = k + 1; i < n; i++)
                        if (Math.Abs(b[i, k]) > Math.Abs(b[p, k])) p = i;
                    // The callers' row scaling makes each row's largest entry 1, so 32·n·Machine
                    // is a relative pivot threshold.
                    if (!(Math.Abs(b[p, k]) > 32.0 * n * Machine))
                        throw new Failure(true, originalRow[p] + 1);
                    if (p != k)
                    {
                        for (int j = k; j < n; j++)
                        {
                            double value = b[k, j]; b[k, j] = b[p, j]; b[p, j] = value;
                        }
                        double right = x[k]; x[k] = x[p]; x[p] = right;
                        int index = originalRow[k]; originalRow[k] = originalRow[p]; originalRow[p] = index;
                    }
                    for (int i = k + 1; i < n; i++)
                    {
                        double factor = b[i, k] / b[k, k];
                        for (int j = k + 1; j < n; j++) b[i, j] -= factor * b[k, j];
                        x[i] -= factor * x[k];
                    }
                }
                for (int i = n - 1; i >= 0; i--)
                {
                    for (int j = i + 1; j < n; j++) x[i] -= b[i, j] * x[j];
                    x[i] /= b[i, i];
                    if (!Finite(x[i])) throw new Failure(false, originalRow[i] + 1);
                }
                return x;
            }

            /// <summary>
            /// An explicit tolerance vector takes precedence; otherwise the scalar tolerance is
            /// multiplied by the state scale, or by 1.
            /// </summary>
            private double AbsoluteToleranceAt(int i) =>
                opt.AbsoluteTolerances != null ? opt.AbsoluteTolerances[i] :
                opt.AbsoluteTolerance *
                (opt.StateScales == null ? 1.0 : opt.StateScales[i]);

            private double ResidualScaleAt(int i) =>
                opt.ResidualScales != null ? opt.ResidualScales[i] : 1.0;

            /// <summary>
            /// Applies only when ResidualScales are set: every row divided by its scale must be
            /// within ConstraintTolerance. The i % n maps Radau's 3n rows onto the component
            /// scales.
            /// </summary>
            private bool ResidualWithinLimits(double[] residual)
            {
                if (opt.ResidualScales != null)
                    for (int i = 0; i < residual.Length; i++)
                        if (Math.Abs(residual[i]) / ResidualScaleAt(i % n) > opt.ConstraintTolerance)
                            return false;
                return true;
            }

            /// <summary>
            /// Absolute part plus rtol times the larger magnitude; derivative unknowns use the
            /// derivative vector when given. With atol 1e-6, rtol 1e-3, a = 2 and b = −5 this is
            /// 0.005001.
            /// </summary>
            private double Tolerance(int i, double a, double b, bool derivative = false) =>
                (derivative && opt.DerivativeAbsoluteTolerances != null
                    ? opt.DerivativeAbsoluteTolerances[i] : AbsoluteToleranceAt(i))
                + opt.RelativeTolerance * Math.Max(Math.Abs(a), Math.Abs(b));

            /// <summary>
            /// Order p used by ErrorNorm and StepFactor: 1 for implicit Euler, 5 for Radau on
            /// index-0 models and 3 otherwise, 4 for Dormand–Prince, and 2 for TR-BDF2 and the
            /// midpoint method.
            /// </summary>
            private int Order => backend == SolverBackend.ImplicitEuler ? 1 :
                backend == SolverBackend.RadauIIA ?
                    (model.EstimatedIndex == 0 ? 5 : 3) :
                    backend == SolverBackend.DormandPrince45 ? 4 : 2;

            private double ErrorNorm(double[] start, double[] fine, double[] coarse)
            {
                // Richardson estimate: the difference between two half steps and one full step,
                // divided by 2^p − 1, estimates the error of the half-step result; for p = 2 the
                // divisor is 3. The largest component relative to Tolerance is returned.
                double divisor = (1 << Order) - 1, norm = 0.0;
                for (int i = 0; i < n; i++)
                    norm = Math.Max(norm,
                        Math.Abs(fine[i] - coarse[i]) / Tolerance(i, start[i], fine[i]) / divisor);
                return norm;
            }

            private double DenseInterpolationError(Point start, Point middle, Point end, double width)
            {
                double result = 0.0;
                // Only differential components are compared: the cubic Hermite value at the middle
                // of the step against the separately computed midpoint state, relative to
                // Tolerance and further divided by 16.
                for (int i = 0; i < n; i++)
                    if (differential[i])
                    {
                        double value = Math.Abs(Solution.Hermite(
                            start.Y[i], end.Y[i], start.D[i], end.D[i], width, 0.5) - middle.Y[i])
                            / Tolerance(i, start.Y[i], end.Y[i]) / 16.0;
                        result = Math.Max(result, value);
                    }
                return result;
            }

            /// <summary>
            /// The factor is 0.85·error^(−1/(p+1)), bounded below by 0.1 and above by 4 on
            /// acceptance or 0.8 on rejection. With p = 2, an accepted error of 0.5 gives about
            /// 1.07; a rejected error of 8 gives 0.425.
            /// </summary>
            private double StepFactor(double error, bool accept) =>
                Math.Max(0.1, Math.Min(accept ? 4.0 : 0.8,
                    0.85 * Math.Pow(error, -1.0 / (Order + 1))));

            /// <summary>
            /// Tests a point against the model's constraint residuals and, unless checkAlgebraic is
            /// false, the original algebraic equations, tracking the largest raw and normalized
            /// values in diag. A normalized value above ConstraintTolerance, or a non-finite one,
            /// raises INITIAL_INCONSISTENT for initial points and CONSTRAINT_DRIFT otherwise.
            /// </summary>
            private void CheckConstraints(double t, Point q, bool initial,
                bool checkAlgebraic = true)
            {
                double[] constraints = model.InitialConstraintResidual(t, q.Y, q.D);
                double[] scales = opt.ConstraintScales;
                // Without declared scales, each constraint gets an automatic scale from its
                // Jacobian at this point.
                if (constraints.Length != 0 && scales == null)
                {
                    var fy = new double[constraints.Length, n];
                    var fyp = new double[constraints.Length, n];
                    model.InitialConstraintJacobian(t, q.Y, q.D, fy, fyp);
                    scales = AutomaticConstraintScales(
                        q.Y, q.D, constraints, fy, fyp);
                }
                for (int i = 0; i < constraints.Length; i++)
                {
                    double normalized = Math.Abs(constraints[i]) / scales[i];
                    diag.MaxConstraintResidual = Math.Max(
                        diag.MaxConstraintResidual, Math.Abs(constraints[i]));
                    diag.MaxNormalizedConstraint = Math.Max(
                        diag.MaxNormalizedConstraint, normalized);
                    if (!Finite(normalized) || normalized > opt.ConstraintTolerance)
                        throw new DaeSolveException(
                            initial ? "INITIAL_INCONSISTENT" : "CONSTRAINT_DRIFT",
                            t, (initial ? "Несовместимое начальное ограничение" :
                                "Нарушено исходное ограничение") +
                            " №" + (i + 1) + "; невязка " +
                            constraints[i].ToString("G10", CultureInfo.InvariantCulture));
                }
                // The original algebraic equations are checked against their own scales.
                if (checkAlgebraic && algebraicRows.Length != 0)
                {
                    // algebraicRows holds 1-based row numbers, hence the row − 1 indexing below.
                    var original = new double[originalCount];
                    model.OriginalResidual(t, q.Y, q.D, original);
                    UpdateAlgebraicScales(t, q, original);
                    foreach (int row in algebraicRows)
                    {
                        double value = original[row - 1];
                        // The lowered constraint equation is measured with the first constraint
                        // scale; other rows use the automatic or declared residual scale.
                        double scale = row == model.LoweredConstraintEquation
                            ? scales[0] : ReportedResidualScaleAt(row - 1);
                        double normalized = Math.Abs(value) / scale;
                        diag.MaxConstraintResidual = Math.Max(
                            diag.MaxConstraintResidual, Math.Abs(value));
                        diag.MaxNormalizedConstraint = Math.Max(
                            diag.MaxNormalizedConstraint, normalized);
                        if (!Finite(normalized) || normalized > opt.ConstraintTolerance)
                            throw new DaeSolveException(initial ? "INITIAL_INCONSISTENT"
                                : "CONSTRAINT_DRIFT", t,
                                (initial ? "Несовместимое начальное ограничение" :
                                 "Нарушено алгебраическое ограничение") + "; невязка " +
                                value.ToString("G10", CultureInfo.InvariantCulture), row);
                    }
                }
            }

            /// <summary>
            /// Refreshes automatic scales for the original algebraic rows. It skips the work when
            /// residual scales are declared, when the point is the same object as last time, or
            /// when the lowered constraint is the only algebraic row. No derivative Jacobian is
            /// passed, so only state derivatives of the original equations count.
            /// </summary>
            private void UpdateAlgebraicScales(double t, Point q, double[] original)
            {
                if (opt.ResidualScales != null || algebraicScalePoint == q ||
                    (algebraicRows.Length == 1 &&
                     algebraicRows[0] == model.LoweredConstraintEquation))
                    return;
                if (algebraicJacobian == null)
                {
                    algebraicJacobian = new double[algebraicRows.Length, n];
                    algebraicScales = new double[n];
                }
                model.OriginalAlgebraicJacobian(t, q.Y, q.D, algebraicJacobian);
                for (int i = 0; i < algebraicRows.Length; i++)
                {
                    int row = algebraicRows[i];
                    if (row == model.LoweredConstraintEquation) continue;
                    algebraicScales[row - 1] = AutomaticConstraintScale(
                        i, q.Y, q.D, original[row - 1], algebraicJacobian, null);
                }
                algebraicScalePoint = q;
            }

            /// <summary>
            /// Uses an automatic scale when one was computed and is positive; otherwise the
            /// declared residual scale, or 1.
            /// </summary>
            private double ReportedResidualScaleAt(int i) =>
                algebraicScales != null && algebraicScales[i] > 0.0
                    ? algebraicScales[i] : ResidualScaleAt(i);

            /// <summary>
            /// Conservative condition bound of each exact constraint equation in the
            /// non-dimensional solver coordinates.
            /// </summary>
            private double[] AutomaticConstraintScales(
                double[] y, double[] yp, double[] residual,
                double[,] fy, double[,] fyp)
            {
                var result = new double[residual.Length];
                for (int i = 0; i < result.Length; i++)
                    result[i] = AutomaticConstraintScale(
                        i, y, yp, residual[i], fy, fyp);
                return result;
            }

            /// <summary>
            /// Takes the largest |∂g/∂y_j|·max(stateScale_j, |y_j|), and the same with ∂g/∂y'_j for
            /// differential components when fyp is given. For a row with ∂g/∂y = [2, 0], y = [0.5,
            /// 3] and no StateScales, the scale is 2·max(1, 0.5) = 2.
            /// </summary>
            private double AutomaticConstraintScale(
                int row, double[] y, double[] yp, double value,
                double[,] fy, double[,] fyp)
            {
                double result = 0.0;
                for (int j = 0; j < n; j++)
                {
                    double stateScale = opt.StateScales == null ?
                        1.0 : opt.StateScales[j];
                    if (Finite(fy[row, j]))
                        result = Math.Max(result,
                            Math.Abs(fy[row, j]) * Math.Max(
                                stateScale, Math.Abs(y[j])));
                    if (fyp != null && differential[j] && Finite(fyp[row, j]))
                        result = Math.Max(result,
                            Math.Abs(fyp[row, j]) * Math.Max(
                                stateScale, Math.Abs(yp[j])));
                }
                // An infinite bound becomes double.MaxValue, so the division in CheckConstraints
                // stays finite.
                if (double.IsPositiveInfinity(result)) return double.MaxValue;
                // A zero or NaN bound falls back to the residual's own size, or to 1 when the
                // residual is zero.
                if (!(result > 0.0) || !Finite(result))
                    return value != 0.0 ? Math.Abs(value) : 1.0;
                return result;
            }

            /// <summary>
            /// Records one output row. It reserves memory, evaluates the original and transformed
            /// residuals, fails on any non-finite entry, updates the residual maxima in diag, and
            /// appends copies of the state and derivative.
            /// </summary>
            private void Save(double t, Point q)
            {
                // With n = 10 and 10 original equations, each row counts 2·10 + 10 + 12 = 42
                // cells.
                ReserveTrajectory(t, 2 * n + originalCount + 12);
                var residual = new double[originalCount];
                model.OriginalResidual(t, q.Y, q.D, residual);
                // Scales are refreshed here only after CheckConstraints has first created them.
                if (algebraicScales != null) UpdateAlgebraicScales(t, q, residual);
                var transformed = new double[n];
                Residual(t, q.Y, q.D, transformed);
                for (int i = 0; i < residual.Length; i++)
                {
                    if (!Finite(residual[i])) throw new DaeSolveException(
                        "RESIDUAL_NONFINITE", t, "Неконечная исходная невязка", i + 1);
                    diag.MaxOriginalResidual = Math.Max(diag.MaxOriginalResidual, Math.Abs(residual[i]));
                }
                for (int i = 0; i < transformed.Length; i++)
                {
                    if (!Finite(transformed[i])) throw new DaeSolveException(
                        "RESIDUAL_NONFINITE", t, "Неконечная преобразованная невязка", i + 1);
                    diag.MaxTransformedResidual = Math.Max(
                        diag.MaxTransformedResidual, Math.Abs(transformed[i]));
                    diag.MaxNormalizedResidual = Math.Max(
                        diag.MaxNormalizedResidual,
                        Math.Abs(transformed[i]) / ReportedResidualScaleAt(i));
                }
                times.Add(t);
                values.Add(Copy(q.Y));
                residuals.Add(residual);
                var der = Copy(q.D);
                // Algebraic derivatives are not part of the solution, so their output entries are
                // NaN.
                for (int i = 0; i < n; i++) if (!differential[i]) der[i] = double.NaN;
                derivatives.Add(der);
            }

            /// <summary>
            /// Adds an interpolation node; the Y and D arrays are kept by reference.
            /// </summary>
            private void Knot(double t, Point q)
            {
                ReserveTrajectory(t, 2 * n + 8);
                knots.Add(t);
                knotY.Add(q.Y);
                knotD.Add(q.D);
            }

            /// <summary>
            /// Adds to a running total shared by Save, Knot and event hits, and fails once it
            /// passes 10,000,000.
            /// </summary>
            private void ReserveTrajectory(double t, int cells)
            {
                storedCells += cells;
                if (storedCells > 10000000L)
                    throw new DaeSolveException("TRAJECTORY_LIMIT", t,
                        "Превышен лимит памяти траектории. Уменьшите число выходных точек или разбейте интервал");
            }

            /// <summary>
            /// The lists are passed to Solution as they are, without copies.
            /// </summary>
            private Solution Finish() => new Solution(
                model, times, values, derivatives, residuals, hits, diag, knots, knotY, knotD, opt);

            internal InitialResult Project(double t, double[] sourceY, double[] sourceD)
            {
                // Projects an arbitrary state. Algebraic derivatives are zeroed, the derivatives
                // and algebraic values are solved with the differential values fixed, constraints
                // are checked, and the original residual is returned.
                ThrowIfCancelled();
                double[] y = Copy(sourceY);
                double[] d = Copy(sourceD);
                for (int i = 0; i < n; i++)
                {
                    if (!differential[i]) d[i] = 0.0;
                    if (!Finite(y[i]) || !Finite(d[i]))
                        throw new DaeSolveException("DENSE_NONFINITE", t,
                            "Неконечное состояние для интерполяции");
                }
                Point projected;
                try { projected = ConsistentAtFixedState(t, y, d); }
                catch (Failure ex)
                {
                    throw new DaeSolveException(
                        ex.Singular ? "DENSE_SINGULAR" : "DENSE_CONVERGENCE", t,
                        "Не удалось согласовать интерполированное состояние ДАУ", ex.Equation);
                }
                CheckConstraints(t, projected, false);
                double[] residual = new double[originalCount];
                model.OriginalResidual(t, projected.Y, projected.D, residual);
                if (Array.Exists(residual, value => !Finite(value)))
                    throw new DaeSolveException("DENSE_NONFINITE", t,
                        "Неконечная невязка интерполированного состояния");
                return new InitialResult(t, projected.Y, projected.D, residual, diag);
            }

            /// <summary>
            /// Event functions receive copies, so they cannot change solver state. A non-finite
            /// value raises DaeSolveException rather than Failure, so it ends the run instead of
            /// shrinking the step.
            /// </summary>
            private double EventValue(int i, double t, Point q)
            {
                ThrowIfCancelled();
                double value = events[i].Evaluate(t, Copy(q.Y), Copy(q.D));
                if (!Finite(value)) throw new DaeSolveException(
                    "EVENT_NONFINITE", t, "Неконечное значение события " + events[i].Name);
                return value;
            }

            /// <summary>
            /// A crossing needs a strictly nonzero start value. Direction ≥ 0 accepts negative to
            /// non-negative, direction ≤ 0 positive to non-positive, and 0 accepts either; for
            /// direction 1, −1 to 0 crosses but 0 to 1 does not.
            /// </summary>
            private static bool Crosses(double a, double b, int direction) =>
                (direction >= 0 && a < 0 && b >= 0) || (direction <= 0 && a > 0 && b <= 0);

            /// <summary>
            /// Cubic Hermite interpolation of the differential states within one step,
            /// after which the derivatives and algebraic states are made consistent.
            /// </summary>
            private Point DensePoint(double t, double leftTime, Point left,
                double rightTime, Point right, double midTime, Point middle)
            {
                // Nodes are returned as they are. With a midpoint the step is split in half and
                // only the half containing t is used; for t = 0.3 in [0, 1] the interval becomes
                // [0, 0.5] with s = 0.6.
                if (t == leftTime) return left;
                if (t == rightTime) return right;
                if (middle != null)
                {
                    if (t == midTime) return middle;
                    if (t < midTime) { rightTime = midTime; right = middle; }
                    else { leftTime = midTime; left = middle; }
                }
                double h = rightTime - leftTime;
                double s = (t - leftTime) / h;
                var y = new double[n];
                var d = new double[n];
                // Differential components use the cubic Hermite value and rate from both ends;
                // algebraic components are interpolated linearly.
                for (int i = 0; i < n; i++)
                {
                    if (differential[i])
                    {
                        y[i] = Solution.Hermite(left.Y[i], right.Y[i], left.D[i], right.D[i], h, s);
                        d[i] = Solution.HermiteRate(left.Y[i], right.Y[i], left.D[i], right.D[i], h, s);
                    }
                    else y[i] = left.Y[i] + s * (right.Y[i] - left.Y[i]);
                }
                try
                {
                    // With an explicit right-hand side the derivative is evaluated directly.
                    // Otherwise the derivatives and algebraic values are made consistent at t,
                    // with the differential values held.
                    if (explicitRhs != null)
                    {
                        EvaluateExplicit(t, y, d);
                        return new Point(y, d);
                    }
                    return ConsistentAtFixedState(t, y, d);
                }
                catch (Failure ex)
                {
                    throw new DaeSolveException(ex.Singular ? "DENSE_SINGULAR" : "DENSE_CONVERGENCE", t,
                        "Не удалось согласовать результат между шагами; уменьшите максимальный шаг", ex.Equation);
                }
            }

            /// <summary>
            /// Looks for events in an accepted step by sampling dense points at eight equal
            /// subintervals, and LocateEvent pins down each sign change in an event's direction. On
            /// the first step, a directed event that was zero at the start and moves with its
            /// direction is a hit at the start time. g is updated in place, so the next step starts
            /// from these values.
            /// </summary>
            private bool CheckEvents(double t, Point left, double next, Point right,
                double midTime, Point middle, double[] g, bool firstStep,
                out double stopTime, out Point stopped)
            {
                stopTime = 0.0;
                stopped = null;
                if (g.Length == 0) return false;
                var bracketed = new List<EventHit>();
                Func<double, Point> sample = u => DensePoint(u, t, left, next, right, midTime, middle);
                double leftScan = t;
                for (int subdivision = 1; subdivision <= 8; subdivision++)
                {
                    double scanTime = subdivision == 8 ? next : t + (next - t) * (subdivision / 8.0);
                    if (scanTime <= leftScan) continue;
                    var scanPoint = sample(scanTime);
                    for (int i = 0; i < g.Length; i++)
                    {
                        double value = EventValue(i, scanTime, scanPoint);
                        if (firstStep && leftScan == t && g[i] == 0.0 &&
                            events[i].Direction != 0 && Math.Sign(value) == events[i].Direction)
                        {
                            bracketed.Add(new EventHit(events[i].Name, i, t, left.Y, left.D,
                                events[i].Terminal));
                        }
                        else if (Crosses(g[i], value, events[i].Direction))
                            bracketed.Add(LocateEvent(i, leftScan, scanTime, scanPoint, g[i], value, sample));
                        g[i] = value;
                    }
                    // Once a subinterval yields a terminal hit, the later subintervals are not
                    // scanned.
                    if (bracketed.Exists(hit => hit.Terminal)) break;
                    leftScan = scanTime;
                }
                // Hits are ordered by time, then by event index.
                bracketed.Sort((a, b) => a.Time == b.Time
                    ? a.EventIndex.CompareTo(b.EventIndex) : a.Time.CompareTo(b.Time));
                foreach (EventHit hit in bracketed)
                {
                    // Earliest same-step terminal event wins; equal or later
                    // detections on the truncated interval are not separate stops.
                    if (stopped != null && Math.Abs(hit.Time - stopTime) >
                        64.0 * Math.Max(Ulp(hit.Time), Ulp(stopTime))) break;
                    // At most 100,000 hits are allowed per run.
                    if (hits.Count >= 100000) throw new DaeSolveException(
                        "EVENT_LIMIT", hit.Time, "Превышен предел числа событий");
                    ReserveTrajectory(hit.Time, 2 * n + 12);
                    hits.Add(hit);
                    // Only the first terminal hit sets the stop state.
                    if (hit.Terminal && stopped == null)
                    {
                        stopTime = hit.Time;
                        stopped = new Point(hit.Values, hit.Derivatives);
                        diag.StoppedOnEvent = true;
                    }
                }
                return stopped != null;
            }

            /// <summary>
            /// Bisects between a and b, moving a when the midpoint value is nonzero with ga's sign
            /// and moving b otherwise. It stops after 52 halvings, when gb is zero, or when the
            /// bracket is within 32 rounding units. The hit is reported at b, the first point on
            /// the new side, with its state.
            /// </summary>
            private EventHit LocateEvent(int i, double a, double b, Point qb,
                double ga, double gb, Func<double, Point> sample)
            {
                double scale = Math.Max(Math.Abs(ga), Math.Abs(gb));
                for (int iteration = 0; gb != 0.0 && iteration < 52; iteration++)
                {
                    double middle = a + 0.5 * (b - a);
                    if (middle <= a || middle >= b || b - a <=
                        32.0 * Math.Max(Ulp(a), Ulp(b))) break;
                    Point qm = sample(middle);
                    double gm = EventValue(i, middle, qm);
                    if (gm != 0.0 && ga < 0 == gm < 0) { a = middle; ga = gm; }
                    else { b = middle; gb = gm; qb = qm; }
                }
                // If neither end's value came within 1% of the larger starting magnitude, the sign
                // changed without approaching zero. For ga = −2 and gb = 4, one end must reach
                // 0.04 or less.
                if (Math.Min(Math.Abs(ga), Math.Abs(gb)) > 0.01 * scale)
                    throw new DaeSolveException("EVENT_DISCONTINUOUS", b,
                        "Знак события " + events[i].Name + " изменился без приближения к нулю");
                return new EventHit(events[i].Name, i, b, qb.Y, qb.D, events[i].Terminal);
            }
        }
    }
}
