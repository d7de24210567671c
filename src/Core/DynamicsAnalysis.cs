/*
 * Analysis routines built around a DAE `Model`. Multiple-shooting boundary-value solving runs
 * `Solver.Solve` section by section. A damped Newton search finds steady states and then
 * classifies their stability. Adaptive Simpson quadrature and a local-extremum search work along a
 * scalar trajectory function. The remaining routines classify the spectrum of a Jacobian pencil
 * and factor and propagate covariance matrices. `BoundaryValue` and `SteadyState` share one
 * pattern: a Newton correction from `SolveScaled`, then step halving until the `ScaledNorm` of the
 * residual drops. `Integral` and `Extrema` both split their interval with `Boundaries` and sample
 * only through `Read`. `Stability` and `Spectrum` both eliminate the non-differential states to
 * get a square matrix over the differential states.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedDae.Core {
    public static class DynamicsAnalysis {
        /// <summary>
        /// Machine-precision constant used to size the rank tolerances in `Spectrum` and
        /// `CovarianceFactor`.
        /// </summary>
        private const double PencilEpsilon = Expr.Epsilon;

        /// <summary>
        /// Multiple shooting: the unknowns are the scaled values of the differential states at the
        /// start of each section. The residual is the user boundary residual followed by the
        /// continuity mismatch at each interior knot. Example: 3 sections and d = 2 give 6
        /// unknowns. Residual entries 0–1 come from `boundary`, 2–3 compare the end of section 0
        /// with the start of section 1, and 4–5 compare section 1 with section 2. Returns the
        /// per-section solutions of the accepted iterate.
        /// </summary>
        public static Solution[] BoundaryValue(Model model, double start, double end, InitialConditions guesses, Func<double[], double[], double[]> boundary, int sectionCount, SolverOptions options, double tolerance) {
            if (model == null || guesses == null || boundary == null || options == null) throw new ArgumentNullException("model, guesses, boundary or options");
            if (!(end > start) || !Expr.Finite(end - start) || sectionCount < 2 || sectionCount > 8) throw new ArgumentException("Требуются возрастающие границы и от 2 до 8 участков пристрелки.");
            if (model.EstimatedIndex > 1) throw new ArgumentException("Множественная пристрелка рассчитана на регулярные системы индекса 0 или 1.");
            if (guesses.Values.Length != model.Size) throw new ArgumentException("Размер начальных приближений не совпадает с краевой моделью.");
            if (options.StateScales != null && (options.StateScales.Length != model.Size || options.StateScales.Any(value => !(value > 0) || !Expr.Finite(value)))) throw new ArgumentException("Масштабы краевой задачи должны быть конечными и положительными для всех состояний.");
            if (!(tolerance > 0) || !Expr.Finite(tolerance)) throw new ArgumentException("Допуск краевых условий должен быть конечным и положительным.");

            bool[] differential = model.Differential;
            // Only differential states are shooting unknowns. Algebraic states get only guesses,
            // and their continuity across knots is checked afterwards by `CheckJoins`.
            int[] free = Enumerable.Range(0, model.Size).Where(i => differential[i]).ToArray();
            int d = free.Length;
            int unknowns = d * sectionCount;
            // The cap applies to the whole system: d = 4 with 8 sections gives exactly 32 and
            // passes, while d = 5 with 7 sections gives 35 and is rejected.
            if (d == 0 || unknowns > 32) throw new ArgumentException("Пристрелка поддерживает от 1 до 32 неизвестных на всех участках.");
            if (options.Events != null && options.Events.Length > 0) throw new ArgumentException("В краевой задаче события не поддерживаются.");
            // Per-component scale for the differential unknowns. Without `StateScales` it is the
            // magnitude of the starting value, taking `Values` before `Guesses`, with 1 for zero
            // and a floor of 1e-150. A guess of -250 gives scale 250, so that unknown starts at
            // -1.
            double[] scales = free.Select(i => {
                double value = Math.Abs(guesses.Values[i] ?? guesses.Guesses[i] ?? 0);
                return options.StateScales == null ? (value == 0 ? 1 : Math.Max(1e-150, value)) : options.StateScales[i];
            }).ToArray();
            // The final knot returns `end` itself rather than recomputing it, so rounding cannot
            // move the last section's end. With start 0, end 1 and 3 sections the knots are 0,
            // 1/3, 2/3, 1.
            Func<int, double> knot = i => i == sectionCount ? end : start + (end - start) * i / sectionCount;
            Action check = () => {
                if (options.CancellationRequested == null ? false : options.CancellationRequested()) throw new OperationCanceledException();
            };
            DaeSolveException sensitivityFailure = null;
            // Builds the initial conditions for section k. All guesses come from the end of the
            // previous section when one is given, otherwise from the caller's data. The
            // differential values are then pinned to section k's block of `point`, unscaled.
            Func<double[], int, Solution, InitialConditions> seed = (point, k, previous) => {
                InitialConditions conditions = new InitialConditions(model.Size);
                double[] previousValues = previous == null ? null : previous.Values.Last();
                double[] previousDerivatives = previous == null ? null : previous.Derivatives.Last();
                for (int j = 0; j < model.Size; j++) {
                    conditions.Guesses[j] = previousValues == null ? (guesses.Values[j] ?? guesses.Guesses[j]) : previousValues[j];
                    if (differential[j]) conditions.DerivativeGuesses[j] = previousDerivatives == null ? (guesses.Derivatives[j] ?? guesses.DerivativeGuesses[j]) : previousDerivatives[j];
                    else if (guesses.Derivatives[j].HasValue || guesses.DerivativeGuesses[j].HasValue) throw new ArgumentException("Нельзя задавать производную алгебраического состояния в краевой задаче.");
                }
                for (int j = 0; j < d; j++) conditions.Values[free[j]] = point[k * d + j] * scales[j];
                return conditions;
            };
            // Holds the sections of the latest residual evaluation that passed every check.
            // Callers read it immediately after a successful `residual` call, so it matches the
            // point just evaluated.
            Solution[] lastResult = null;
            // Integrates the sections in order, seeding each from the previous section's result so
            // that algebraic states and derivatives carry over. It then assembles the boundary and
            // continuity residuals.
            Func<double[], double[]> residual = (double[] point) => {
                check();
                Solution[] result = new Solution[sectionCount];
                for (int i = 0; i < sectionCount; i++) result[i] = Solver.Solve(model, knot(i), knot(i + 1), seed(point, i, i == 0 ? null : result[i - 1]), options);
                // The boundary function receives full state vectors, algebraic components
                // included: the first point of the first section and the last point of the last
                // section.
                double[] residuals = boundary(result[0].Values[0], result[sectionCount - 1].Values.Last());
                if (residuals == null || residuals.Length != d) throw new ArgumentException("Краевая функция должна вернуть " + d + " безразмерных невязок.");
                double[] all = new double[unknowns];
                Array.Copy(residuals, all, d);
                for (int i = 0; i < sectionCount - 1; i++) {
                    double[] actual = result[i].Values.Last();
                    // Mismatch in scaled units. With scale 2, a section end value of 3.0 and a
                    // next-section unknown of 1.4, the entry is 1.5 - 1.4 = 0.1.
                    for (int j = 0; j < d; j++) all[(i + 1) * d + j] = actual[free[j]] / scales[j] - point[(i + 1) * d + j];
                }
                // This is an `ArgumentException`, not a `DaeSolveException`, so it is not absorbed
                // by `tryResidual` or by the damping loop and ends the whole solve.
                if (all.Any(x => !Expr.Finite(x))) throw new ArgumentException("Краевая функция вернула неконечную невязку.");
                lastResult = result;
                return all;
            };
            // Turns an integrator failure into null, so a Jacobian column can fall back to a
            // one-sided difference. Exceptions of any other type propagate.
            Func<double[], double[]> tryResidual = point => {
                try { return residual(point); } catch (DaeSolveException ex) { sensitivityFailure = ex; return null; }
            };
            double[] y = new double[unknowns];
            // First block from the caller's starting values, with 0 when both value and guess are
            // absent. The later blocks are filled by the sweep below.
            for (int i = 0; i < d; i++) y[i] = (guesses.Values[free[i]] ?? guesses.Guesses[free[i]]).GetValueOrDefault() / scales[i];
            Solution sweep = null;
            // Integrates sections 0 to n-2 one after another, each seeded from the previous end.
            // Every interior block of `y` then starts on one continuous trajectory, so initially
            // mostly the boundary residual is nonzero.
            for (int section = 0; section < sectionCount - 1; section++) {
                sweep = Solver.Solve(model, knot(section), knot(section + 1), seed(y, section, sweep), options);
                double[] joined = sweep.Values.Last();
                for (int i = 0; i < d; i++) y[(section + 1) * d + i] = joined[free[i]] / scales[i];
            }
            // Unlike the Jacobian columns, a failure of this first evaluation is not caught and
            // aborts the solve.
            double[] actualResiduals = residual(y);
            Solution[] trajectory = lastResult;
            // Unit column scales, because the unknowns are already divided by `scales`.
            double[] acceptScales = Enumerable.Repeat(1d, unknowns).ToArray();
            for (int iteration = 0; iteration < 30; iteration++) {
                double[,] jacobian = new double[unknowns, unknowns];
                for (int column = 0; column < unknowns; column++) {
                    check();
                    sensitivityFailure = null;
                    double[] plus = (double[])y.Clone(), minus = (double[])y.Clone();
                    // The step grows with the unknown's magnitude, with a floor for components
                    // below 1. The same absolute step is used on both sides, so the central
                    // quotient divides by 2 * perturbation.
                    double perturbation = 6.055454452393343e-06 * Math.Max(1, Math.Abs(y[column]));
                    plus[column] = y[column] + perturbation;
                    double[] plusResidual = tryResidual(plus);
                    minus[column] = y[column] - perturbation;
                    double[] minusResidual = tryResidual(minus);
                    if (plusResidual == null && minusResidual == null) throw new DaeSolveException("BVP_SENSITIVITY", start, "Не удалось оценить производную краевой системы. " + (sensitivityFailure == null ? "" : sensitivityFailure.Message));
                    // Central difference when both sides succeed. If one side fails, a one-sided
                    // difference against the current residual is used. Both failing was rejected
                    // just above.
                    for (int row = 0; row < unknowns; row++) jacobian[row, column] = plusResidual != null && minusResidual != null ? (plusResidual[row] - minusResidual[row]) / (2 * perturbation) : plusResidual != null ? (plusResidual[row] - actualResiduals[row]) / perturbation : (actualResiduals[row] - minusResidual[row]) / perturbation;
                }
                double[] rowScales = new double[unknowns];
                // Each row's scale is its largest absolute Jacobian entry. It equilibrates the
                // linear solve and also normalizes the residual norm, so each residual is measured
                // per unit of its strongest sensitivity. A residual that no unknown affects gives
                // a zero scale and leads to BVP_RANK.
                for (int i = 0; i < unknowns; i++) for (int j = 0; j < unknowns; j++) rowScales[i] = Math.Max(rowScales[i], Math.Abs(jacobian[i, j]));
                double[] correction = rowScales.Any(value => !(value > 0) || !Expr.Finite(value)) ? null : SolveScaled(jacobian, actualResiduals.Select(value => -value).ToArray(), acceptScales, rowScales);
                if (correction == null) throw new DaeSolveException("BVP_RANK", start, "Сингулярный якобиан краевых условий.");
                double current = ScaledNorm(actualResiduals, rowScales);
                // Convergence needs a small scaled residual and a small step, measured against
                // max(1, |unknown|).
                if (current <= tolerance && SmallCorrection(y, correction, tolerance)) { CheckJoins(trajectory, model, differential, options, tolerance); return trajectory; }
                bool accepted = false;
                DaeSolveException lastFailure = null;
                // Tries full, half, quarter steps and so on down to 1/512, ten trials in all. The
                // first trial with a strictly smaller norm under the same row scales is taken. An
                // integrator failure at a trial is remembered, and a shorter step is tried next.
                for (double damping = 1; damping >= 1.0 / 512; damping /= 2) {
                    check();
                    double[] candidate = y.Select((value, i) => value + damping * correction[i]).ToArray();
                    try {
                        double[] candidateResidual = residual(candidate);
                        if (ScaledNorm(candidateResidual, rowScales) < current) { y = candidate; actualResiduals = candidateResidual; trajectory = lastResult; accepted = true; break; }
                    } catch (DaeSolveException ex) { lastFailure = ex; }
                }
                // No trial step lowered the norm, so the iteration cannot progress. The last
                // integrator failure, if any, is attached to the message.
                if (!accepted) throw new DaeSolveException("BVP_PROGRESS", start, "Пристрелка не уменьшает краевые невязки." + (lastFailure == null ? "" : " Последний отказ интегратора: " + lastFailure.Message));
            }
            throw new DaeSolveException("BVP_ITERATIONS", start, "Достигнут предел итераций краевой задачи.");
        }

        /// <summary>
        /// After convergence, checks that every algebraic state is continuous across each interior
        /// knot, since the Newton system matches only differential states. Example: absolute
        /// tolerance 1e-6, relative 1e-6, tolerance 1e-8, left 2.0 and right 2.00001. The limit is
        /// 10 * (1e-6 + 1e-6 * 2.00001) ≈ 3.0e-5, so the jump of 1e-5 passes.
        /// </summary>
        private static void CheckJoins(Solution[] trajectory, Model model, bool[] differential, SolverOptions options, double tolerance) {
            string[] names = model.Names;
            for (int section = 1; section < trajectory.Length; section++) {
                double[] left = trajectory[section - 1].Values.Last(), right = trajectory[section].Values[0];
                for (int i = 0; i < model.Size; i++) if (!differential[i]) {
                    // A per-state absolute tolerance wins over the scalar one. The scalar one is
                    // multiplied by the state scale when state scales are given.
                    double abs = options.AbsoluteTolerances == null ? options.AbsoluteTolerance * (options.StateScales == null ? 1 : options.StateScales[i]) : options.AbsoluteTolerances[i];
                    double local = Math.Max(Math.Abs(left[i]), Math.Abs(right[i]));
                    double limit = 10 * (abs + Math.Max(options.RelativeTolerance, tolerance) * local);
                    if (Math.Abs(left[i] - right[i]) > limit) throw new DaeSolveException("BVP_BRANCH", trajectory[section].Times[0], "Не удалось непрерывно продолжить алгебраическую ветвь для " + names[i]);
                }
            }
        }

        /// <summary>
        /// Damped Newton on `model.Residual` with every derivative held at zero. A candidate is
        /// accepted only if it also satisfies `OriginalResidual`. It is returned with that
        /// residual, the larger of the two norms, the iteration count and the `Stability`
        /// classification.
        /// </summary>
        public static SteadyPoint SteadyState(Model model, double time, double[] initial, double tolerance = 1e-9, int iterations = 50, Action checkCancellation = null) {
            if (model == null || initial == null || initial.Length != model.Size || initial.Any(x => !Expr.Finite(x))) throw new ArgumentException("Укажите конечное приближение каждой компоненты состояния.");
            if (!Expr.Finite(time) || !Expr.Finite(tolerance) || tolerance <= 0 || tolerance >= 1 || iterations < 1) throw new ArgumentException("Некорректные время, допуск или число итераций установившегося состояния.");
            int size = model.Size;
            // `yp` is never written, so every residual, Jacobian and stability evaluation sees all
            // derivatives equal to zero.
            double[] state = (double[])initial.Clone(), yp = new double[size], residual = new double[size], trialResidual = new double[size], scales = new double[size];
            double[,] jacobian = new double[size, size]; double[] weights = new double[size]; double[] trialState = new double[size];
            // Evaluated once here. After this, `residual` is kept matched to `state` by the buffer
            // swap in the damping loop rather than by re-evaluation.
            model.Residual(time, state, yp, residual);
            // Runs `iterations + 1` passes. The last pass only tests convergence and then leaves
            // through the break below.
            for (int iteration = 0; iteration <= iterations; iteration++) {
                if (checkCancellation != null) checkCancellation();
                model.Jacobian(time, state, yp, 0, jacobian);
                // Column weights: a component's own magnitude, or 1 when it is exactly zero.
                // Newton steps are solved in these relative units.
                for (int i = 0; i < size; i++) weights[i] = state[i] == 0 ? 1 : Math.Abs(state[i]);
                for (int i = 0; i < size; i++) {
                    double value = 0;
                    // The row scale is the largest effect on equation i of a relative change in
                    // any component. If the whole row is zero it falls back to |residual i|, so
                    // that term counts as 1 in the norm, or to 1.
                    for (int j = 0; j < size; j++) value = Math.Max(value, Math.Abs(jacobian[i, j]) * weights[j]);
                    if (!Expr.Finite(value)) throw new DaeSolveException("DAE_STEADY_JACOBIAN", time, "Неконечная производная в якобиане установившегося состояния", i + 1);
                    scales[i] = value > 0 ? value : (residual[i] == 0 ? 1 : Math.Abs(residual[i]));
                }
                double residualNorm = ScaledNorm(residual, scales);
                // A non-finite norm leaves the loop and ends in DAE_STEADY_CONVERGENCE.
                if (!Expr.Finite(residualNorm)) break;
                // An exactly zero residual skips the linear solve and counts as converged.
                bool converged = residual.All(x => x == 0);
                double[] correction = converged ? null : SolveScaled(jacobian, residual.Select(x => -x).ToArray(), weights, scales);
                if (!converged && correction == null) throw new DaeSolveException("DAE_STEADY_SINGULAR", time, "Якобиан установившегося состояния вырожден");
                if (converged || (residualNorm <= tolerance && SmallCorrection(state, correction, tolerance))) {
                    // Estimates each original equation's scale by finite differences. Every
                    // component is stepped by 1e-4 times its weight, and the change is multiplied
                    // by 1e4, approximating |derivative| × weight. Example: weight 2 gives a step
                    // of 2e-4, and a change of 6e-4 gives a local scale of 6.
                    double[] original = new double[model.OriginalEquationCount], originalScale = new double[original.Length], check = new double[original.Length];
                    model.OriginalResidual(time, state, yp, original);
                    double[] probe = (double[])state.Clone();
                    for (int column = 0; column < size; column++) {
                        if (checkCancellation != null) checkCancellation();
                        probe[column] += 1e-4 * weights[column];
                        model.OriginalResidual(time, probe, yp, check);
                        // Restores the probed component before the next column, so each probe
                        // moves exactly one component.
                        probe[column] = state[column];
                        for (int row = 0; row < original.Length; row++) {
                            double local = Math.Abs(check[row] - original[row]) * 1e4;
                            if (Expr.Finite(local)) originalScale[row] = Math.Max(originalScale[row], local);
                        }
                    }
                    // Rows with no measurable sensitivity fall back to their own magnitude, or to
                    // 1 when zero, as in the Newton scales.
                    for (int row = 0; row < original.Length; row++) if (!(originalScale[row] > 0)) originalScale[row] = original[row] == 0 ? 1 : Math.Abs(original[row]);
                    double originalNorm = ScaledNorm(original, originalScale);
                    // The original equations get ten times the Newton tolerance, but never less
                    // than 1e-12.
                    if (originalNorm > Math.Max(10 * tolerance, 1e-12)) throw new DaeSolveException("DAE_STEADY_CONSTRAINT", time, "Кандидат не удовлетворяет исходным уравнениям и ограничениям");
                    // `jacobian` is still intact, because `SolveScaled` factors only an
                    // equilibrated copy.
                    return new SteadyPoint(state, original, Math.Max(residualNorm, originalNorm), iteration, Stability(model, time, state, yp, jacobian, weights));
                }
                if (iteration == iterations) break;
                bool accepted = false;
                // Up to twelve trials, halving from the full step down to 1/2048.
                for (double damping = 1; damping >= 1.0 / 2048; damping /= 2) {
                    if (checkCancellation != null) checkCancellation();
                    for (int i = 0; i < size; i++) trialState[i] = state[i] + damping * correction[i];
                    model.Residual(time, trialState, yp, trialResidual);
                    // At damping 1 the norm must fall below 0.9999 of the current value, with a
                    // smaller required drop for shorter steps. Swapping buffers keeps residual
                    // matched to state without re-evaluating; trialState and trialResidual become
                    // scratch.
                    if (ScaledNorm(trialResidual, scales) < residualNorm * (1 - 1e-4 * damping)) { double[] tmp = state; state = trialState; trialState = tmp; tmp = residual; residual = trialResidual; trialResidual = tmp; accepted = true; break; }
                }
                // No trial reduced the norm, so the loop stops and the method reports
                // non-convergence.
                if (!accepted) break;
            }
            throw new DaeSolveException("DAE_STEADY_CONVERGENCE", time, "Демпфированный метод Ньютона не сошёлся");
        }

        private static bool SmallCorrection(double[] state, double[] correction, double tolerance) {
            // Each correction is measured against tolerance * max(1, |component|), the scale of the
            // shooting Jacobian's perturbation, so a zero component passes a rounding-size correction.
            for (int i = 0; i < state.Length; i++) if (Math.Abs(correction[i]) > tolerance * Math.Max(1, Math.Abs(state[i]))) return false;
            return true;
        }

        /// <summary>
        /// Classifies the steady state by bounding the eigenvalues of a reduced matrix over the
        /// differential states. With `InitialJacobian` as M, column j of the reduced matrix solves
        /// M x = -(state Jacobian column of differential state j). Its rows are that solution's
        /// differential components, rescaled by the weights. Gershgorin discs give the first
        /// answers, and for two states the determinant and trace decide.
        /// </summary>
        private static string Stability(Model model, double time, double[] state, double[] zero, double[,] stateJacobian, double[] weights) {
            bool[] differential = model.Differential;
            int[] index = Enumerable.Range(0, model.Size).Where(i => differential[i]).ToArray();
            // No differential states means nothing to classify dynamically, and estimated index
            // above 1 is not analyzed.
            if (index.Length == 0) return "algebraic"; if (model.EstimatedIndex > 1) return "undetermined";
            int size = model.Size; double[,] matrix = new double[size, size]; model.InitialJacobian(time, state, zero, matrix);
            // Any row of M with no weighted entry makes the solve meaningless, so the result is
            // "undetermined".
            double[] rows = new double[size]; for (int i = 0; i < size; i++) for (int j = 0; j < size; j++) rows[i] = Math.Max(rows[i], Math.Abs(matrix[i, j]) * weights[j]); for (int i = 0; i < size; i++) if (rows[i] == 0) return "undetermined";
            int d = index.Length; double[,] reduced = new double[d, d];
            for (int column = 0; column < d; column++) {
                double[] rhs = new double[size]; for (int i = 0; i < size; i++) rhs[i] = -stateJacobian[i, index[column]];
                double[] solved = SolveScaled(matrix, rhs, weights, rows); if (solved == null) return "undetermined";
                // Multiplying by w_col / w_row is a diagonal similarity transform, so the
                // eigenvalues are unchanged while the entries are put in relative units.
                for (int row = 0; row < d; row++) reduced[row, column] = solved[index[row]] * weights[index[column]] / weights[index[row]];
            }
            double max = double.NegativeInfinity, sum = 0, disc = 0;
            for (int row = 0; row < d; row++) {
                // For each row, `off` is the Gershgorin radius. `max` tracks the rightmost disc
                // edge, `sum` the trace, and `disc` the largest |center| + radius, which serves as
                // the magnitude scale.
                double off = 0; for (int column = 0; column < d; column++) if (column != row) off += Math.Abs(reduced[row, column]);
                double value = reduced[row, row]; sum += value; disc = Math.Max(disc, Math.Abs(value) + off); max = Math.Max(max, value + off);
            }
            if (!Expr.Finite(disc) || disc == 0) return "undetermined"; double tol = 1e-10 * disc;
            // All discs strictly left of -tol means every eigenvalue has a negative real part. A
            // trace above tol * d means at least one eigenvalue has a positive real part.
            if (max < -tol) return "stable"; if (sum > tol * d) return "unstable";
            // For two states, normalized by `disc`: a negative determinant means real eigenvalues
            // of opposite sign. A positive determinant with a negative trace puts both real parts
            // below zero.
            if (d == 2) { double det = reduced[0, 0] / disc * (reduced[1, 1] / disc) - reduced[0, 1] / disc * (reduced[1, 0] / disc); if (det < -1e-10) return "unstable"; if (det > 1e-10 && sum < -tol) return "stable"; }
            return "undetermined";
        }

        /// <summary>
        /// Max-norm of |values i| / scales i. Any non-finite ratio, including a nonzero value over
        /// a zero scale or 0/0, makes the result +∞ so that no comparison can accept it. Empty
        /// input gives 0.
        /// </summary>
        private static double ScaledNorm(double[] values, double[] scales) {
            double result = 0; for (int i = 0; i < values.Length; i++) { double value = Math.Abs(values[i]) / scales[i]; if (!Expr.Finite(value)) return double.PositiveInfinity; result = Math.Max(result, value); }
            return result;
        }

        /// <summary>
        /// Solves A x = b through the equilibrated system (R⁻¹ A C) z = R⁻¹ b with R = diag(rows)
        /// and C = diag(columns), then returns x = C z. Null is returned when factorization finds a
        /// tiny or non-finite pivot, or when any component is non-finite. Only the equilibrated
        /// copy is overwritten, so `coefficients` is preserved.
        /// </summary>
        private static double[] SolveScaled(double[,] coefficients, double[] values, double[] columns, double[] rows) {
            int n = values.Length; double[,] equilibrated = new double[n, n]; double[] rhs = new double[n];
            for (int row = 0; row < n; row++) {
                rhs[row] = values[row] / rows[row];
                for (int column = 0; column < n; column++) equilibrated[row, column] = coefficients[row, column] * columns[column] / rows[row];
            }
            DenseFactors factors = DenseFactors.Factor(equilibrated); double[] solution = factors == null ? null : factors.Solve(rhs); if (solution == null) return null;
            for (int i = 0; i < n; i++) { solution[i] *= columns[i]; if (!Expr.Finite(solution[i])) return null; }
            return solution;
        }

        /// <summary>
        /// Integrates piece by piece between sorted knots with adaptive Simpson and sums the pieces
        /// with compensated summation. Reversed bounds negate the result. Each piece's absolute
        /// tolerance is `relativeTolerance` times a Simpson estimate of the integral of |f| over
        /// it.
        /// </summary>
        public static double Integral(Func<double, double> value, double left, double right, IEnumerable<double> knots = null, double relativeTolerance = 1e-8, Action checkCancellation = null) {
            if (value == null || !Expr.Finite(relativeTolerance) || relativeTolerance <= 0 || relativeTolerance >= 1) throw new ArgumentException("Некорректный интегранд или допуск квадратуры.");
            double sign = left <= right ? 1 : -1;
            double[] nodes = Boundaries(Math.Min(left, right), Math.Max(left, right), knots);
            double total = 0, compensation = 0;
            for (int i = 1; i < nodes.Length; i++) {
                if (checkCancellation != null) checkCancellation();
                double a = nodes[i - 1], b = nodes[i], middle = a + (b - a) / 2;
                // Endpoint samples are moved one representable step inward, so the integrand is
                // never evaluated exactly at a knot where it may jump.
                double fa = Read(value, InteriorEndpoint(a, b)), fm = Read(value, middle), fb = Read(value, InteriorEndpoint(b, a));
                double estimate = Simpson(b - a, fa, fm, fb);
                double abs = Simpson(b - a, Math.Abs(fa), Math.Abs(fm), Math.Abs(fb));
                double local = Refine(value, a, b, fa, fm, fb, estimate, relativeTolerance * abs, 22, checkCancellation) - compensation;
                // Kahan summation: `compensation` keeps the rounding lost in the last addition and
                // is subtracted from the next piece.
                double next = total + local; compensation = (next - total) - local; total = next;
            }
            if (!Expr.Finite(total)) throw new ArgumentException("Интеграл вышел за диапазон double.");
            return sign * total;
        }

        /// <summary>
        /// Recursive adaptive Simpson: halves the interval and compares the two half estimates with
        /// the whole. Example: whole 1.0 and halves summing to 1.0003 give error 3e-4, accepted
        /// when 15 * tolerance is at least about 3e-4. The result is then 1.0003 + 3e-4 / 15 =
        /// 1.00032. Otherwise each half is refined with half the tolerance.
        /// </summary>
        private static double Refine(Func<double, double> value, double a, double b, double fa, double fm, double fb, double estimate, double tolerance, int depth, Action checkCancellation) {
            if (checkCancellation != null) checkCancellation();
            double middle = a + (b - a) / 2;
            double lm = a + (middle - a) / 2, rm = middle + (b - middle) / 2;
            // When the quarter points can no longer be distinct doubles, the interval is as fine
            // as double allows and the current estimate is returned.
            if (lm == a || rm == b) return estimate;
            double flm = Read(value, lm), frm = Read(value, rm);
            double left = Simpson(middle - a, fa, flm, fm), right = Simpson(b - middle, fm, frm, fb);
            double error = left + right - estimate;
            // A small relative allowance near double rounding, so a zero tolerance can still be
            // met when the estimates agree to rounding.
            double scale = 7e-15 * (Math.Abs(left) + Math.Abs(right) + Math.Abs(estimate));
            if (Math.Abs(error) <= 15 * tolerance + scale) return left + right + error / 15;
            // Up to 22 halvings deep below each piece; exhausting them is reported as failure to
            // reach the tolerance.
            if (depth == 0) throw new ArgumentException("Квадратура не достигла требуемого допуска.");
            // A zero tolerance, for instance when f was zero at the first three samples, is
            // replaced by 1e-12 of the |f| estimate over the two halves.
            if (tolerance == 0) tolerance = 1e-12 * (Simpson(middle - a, Math.Abs(fa), Math.Abs(flm), Math.Abs(fm)) + Simpson(b - middle, Math.Abs(fm), Math.Abs(frm), Math.Abs(fb)));
            return Refine(value, a, middle, fa, flm, fm, left, tolerance / 2, depth - 1, checkCancellation) + Refine(value, middle, b, fm, frm, fb, right, tolerance / 2, depth - 1, checkCancellation);
        }

        /// <summary>
        /// Simpson's rule, width × (a + 4m + b) / 6.
        /// </summary>
        private static double Simpson(double width, double a, double m, double b) { return width * (a / 6 + m * 2 / 3 + b / 6); }
        /// <summary>
        /// Returns the next double after `endpoint` toward `other`. For nonzero values it steps the
        /// integer bit pattern: positive doubles grow with their bits and negative ones shrink, so
        /// the direction depends on the sign. Zero steps to the smallest subnormal, and a step that
        /// would reach or pass `other` keeps `endpoint`.
        /// </summary>
        private static double InteriorEndpoint(double endpoint, double other) {
            bool increasing = endpoint < other;
            double result = endpoint == 0
                ? (increasing ? double.Epsilon : -double.Epsilon)
                : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(endpoint) + (endpoint > 0 == increasing ? 1 : -1));
            return increasing ? (result < other ? result : endpoint) : (result > other ? result : endpoint);
        }

        /// <summary>
        /// Finds local minima and maxima by sampling along each section and watching three
        /// consecutive samples. Each detected turn is refined with `Golden` over its two outer
        /// samples. Boundary values, values at interior event times and refined extrema are
        /// returned together, sorted by time. Event times also act as section cuts, so sampling
        /// restarts at them.
        /// </summary>
        public static TrajectoryExtremum[] Extrema(Func<double, double> value, double left, double right, IEnumerable<double> knots, IEnumerable<double> eventTimes = null, Action checkCancellation = null) {
            if (value == null) throw new ArgumentNullException("value");
            double[] cuts = eventTimes == null ? new double[0] : eventTimes.ToArray();
            double[] nodes = Boundaries(left, right, (knots == null ? Enumerable.Empty<double>() : knots).Concat(cuts));
            List<TrajectoryExtremum> candidates = new List<TrajectoryExtremum>() {
                new TrajectoryExtremum(left, Read(value, left), "boundary")
            };
            // A zero-length range yields only the single boundary candidate. `Boundaries` has
            // already rejected a reversed range.
            if (right == left) return candidates.ToArray();
            candidates.Add(new TrajectoryExtremum(right, Read(value, right), "boundary"));
            foreach (double t in cuts.Where(t => t > left && t < right).Distinct()) candidates.Add(new TrajectoryExtremum(t, Read(value, t), "event"));
            // Sliding window of three samples: `before`, `previous` and the incoming `current`,
            // each with its time.
            double previousTime = left, previous = candidates[0].Value, before = previous, beforeTime = left;
            bool canBracket = false;
            Action<double> sample = (nextTime) => {
                if (checkCancellation != null) checkCancellation();
                // Skips a time that does not advance, as when rounding in a very short section
                // makes samples coincide.
                if (nextTime <= previousTime) return;
                double current = Read(value, nextTime);
                // The middle sample is a minimum when it is strictly below one neighbour and not
                // above the other, and the same holds for maxima. A perfectly flat triple is
                // neither.
                bool minimum = (previous < before && previous <= current) || (previous <= before && previous < current);
                bool maximum = (previous > before && previous >= current) || (previous >= before && previous > current);
                // `canBracket` stays false until one sample after `left` exists. Otherwise the
                // first call, where `before` and `previous` are both the left value, would report
                // `left` as a minimum whenever the function rises.
                if (canBracket && (minimum || maximum)) {
                    double time = Golden(value, beforeTime, nextTime, minimum, checkCancellation);
                    candidates.Add(new TrajectoryExtremum(time, Read(value, time), minimum ? "min" : "max"));
                }
                before = previous; beforeTime = previousTime; previous = current; previousTime = nextTime; canBracket = true;
            };
            for (int section = 1; section < nodes.Length; section++) {
                double a = nodes[section - 1], b = nodes[section], span = b - a;
                // The first section is also sampled geometrically toward its start, and the last
                // toward its end, to catch turns close to the range ends. A single section [0,
                // 256] is sampled at 1, 2, 4, 8, 16, 32, 64, …, 224, 240, 248, 252, 254, 255 and
                // 256.
                if (section == 1) for (int k = 256; k > 8; k /= 2) sample(a + span / k);
                for (int k = 1; k < 8; k++) sample(a + span * (k / 8.0));
                if (section == nodes.Length - 1) for (int k = 16; k <= 256; k *= 2) sample(b - span / k);
                sample(b);
            }
            return candidates.OrderBy(point => point.Time).ToArray();
        }

        /// <summary>
        /// Golden-section search in [a, b]. Maxima are found by minimizing the negated values. Each
        /// iteration keeps one interior point and its value and evaluates only one new point. The
        /// loop stops after 55 iterations or once the four points are no longer strictly ordered in
        /// double. The better interior point is returned, never an endpoint.
        /// </summary>
        private static double Golden(Func<double, double> value, double a, double b, bool minimum, Action checkCancellation) {
            const double ratio = 0.3819660112501051;
            double c = a + ratio * (b - a), d = b - ratio * (b - a);
            double sign = minimum ? 1 : -1, fc = sign * Read(value, c), fd = sign * Read(value, d);
            for (int i = 0; i < 55 && c > a && c < d && d < b; i++) {
                if (checkCancellation != null) checkCancellation();
                if (fc <= fd) { b = d; d = c; fd = fc; c = a + ratio * (b - a); fc = sign * Read(value, c); }
                else { a = c; c = d; fc = fd; d = b - ratio * (b - a); fd = sign * Read(value, d); }
            }
            return fc <= fd ? c : d;
        }

        /// <summary>
        /// The single sampling path for the quadrature and extremum code: a non-finite sample
        /// aborts the whole computation with an `ArgumentException`.
        /// </summary>
        private static double Read(Func<double, double> value, double t) {
            double result = value(t); if (!Expr.Finite(result)) throw new ArgumentException("Вдоль траектории получено бесконечное или неопределённое значение."); return result;
        }

        /// <summary>
        /// Knots strictly inside the range, plus both endpoints, deduplicated and sorted. Example:
        /// range 0 to 10 with knots {5, 5, 12, 0} gives {0, 5, 10}. Equal endpoints give one node,
        /// so `Integral` then returns 0.
        /// </summary>
        private static double[] Boundaries(double left, double right, IEnumerable<double> knots) {
            if (!Expr.Finite(left) || !Expr.Finite(right) || right < left || !Expr.Finite(right - left)) throw new ArgumentException("Некорректные границы обработки траектории.");
            return (knots == null ? Enumerable.Empty<double>() : knots).Where(x => x > left && x < right).Concat(new[] { left, right }).Distinct().OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Classifies at one point from the model's two Jacobian parts, filled by `JacobianParts`.
        /// Estimated index above 1 is reported as HigherIndex without evaluating anything.
        /// </summary>
        internal static PencilSpectrum Spectrum(Model model, double time, double[] y, double[] yp, Action checkCancellation) {
            if (checkCancellation != null) checkCancellation();
            if (model.EstimatedIndex > 1) return new PencilSpectrum(PencilStatus.HigherIndex, double.NaN, 0, null, "undetermined");
            int size = model.Size;
            double[,] fy = new double[size, size], fyp = new double[size, size];
            model.JacobianParts(time, y, yp, fy, fyp);
            return Spectrum(fy, fyp, model.Differential, checkCancellation);
        }

        /// <summary>
        /// Builds a square matrix whose column j is the `fyp` column for a differential state and
        /// the `fy` column for an algebraic state. It equilibrates and factors this matrix,
        /// estimates its conditioning, then solves against minus each differential `fy` column to
        /// get the reduced matrix over the differential states. Eigenvalues come from its
        /// irreducible blocks, and stability from their real parts.
        /// </summary>
        internal static PencilSpectrum Spectrum(double[,] fy, double[,] fyp, bool[] differential, Action checkCancellation = null) {
            int size = differential.Length;
            int[] index = Enumerable.Range(0, size).Where(i => differential[i]).ToArray();
            double[,] matrix = new double[size, size]; double[] rows = new double[size], columns = new double[size];
            for (int row = 0; row < size; row++) {
                if (checkCancellation != null) checkCancellation();
                for (int column = 0; column < size; column++) {
                    if (!Expr.Finite(fy[row, column]) || !Expr.Finite(fyp[row, column])) return new PencilSpectrum(PencilStatus.NumericalRange, double.NaN, 0, null, "undetermined");
                    // A derivative entry in an algebraic column means that state's derivative
                    // appears, which this reduction cannot treat.
                    if (!differential[column] && fyp[row, column] != 0) return new PencilSpectrum(PencilStatus.HigherIndex, double.NaN, 0, null, "undetermined");
                    matrix[row, column] = differential[column] ? fyp[row, column] : fy[row, column];
                    rows[row] = Math.Max(rows[row], Math.Abs(matrix[row, column]));
                }
                // A zero row leaves that equation without any effect from the unknowns, so the
                // rank cannot be settled.
                if (rows[row] == 0) return new PencilSpectrum(PencilStatus.RankUnresolved, 0, 0, null, "undetermined");
                // Rows are scaled to max 1 first. Column maxima are then taken from the row-scaled
                // entries, and columns are scaled next.
                for (int column = 0; column < size; column++) { matrix[row, column] /= rows[row]; columns[column] = Math.Max(columns[column], Math.Abs(matrix[row, column])); }
            }
            if (columns.Any(x => x == 0)) return new PencilSpectrum(PencilStatus.RankUnresolved, 0, 0, null, "undetermined");
            double matrixNorm = 0;
            // The infinity norm of the fully scaled matrix feeds the condition estimate.
            for (int i = 0; i < size; i++) { double sum = 0; for (int j = 0; j < size; j++) { matrix[i, j] /= columns[j]; sum += Math.Abs(matrix[i, j]); } matrixNorm = Math.Max(matrixNorm, sum); }
            DenseFactors factors = DenseFactors.Factor(matrix, checkCancellation); if (factors == null) return new PencilSpectrum(PencilStatus.RankUnresolved, 0, 0, null, "undetermined");
            double reciprocalCondition = ReciprocalCondition(factors, matrixNorm, size, checkCancellation), rankTolerance = 64 * size * PencilEpsilon;
            // Written with `!(>)` so that a NaN estimate also counts as rank-unresolved.
            if (!(reciprocalCondition > rankTolerance)) return new PencilSpectrum(PencilStatus.RankUnresolved, reciprocalCondition, 0, null, "undetermined");
            int d = index.Length; double[,] reduced = new double[d, d];
            for (int column = 0; column < d; column++) {
                if (checkCancellation != null) checkCancellation();
                // The right-hand side is divided by the row scales to match the scaled system, and
                // the solution is divided by the column scales to return to unscaled units.
                double[] rhs = new double[size]; for (int row = 0; row < size; row++) rhs[row] = -fy[row, index[column]] / rows[row];
                double[] solved = factors.Solve(rhs); if (solved == null) return new PencilSpectrum(PencilStatus.NumericalRange, reciprocalCondition, 0, null, "undetermined");
                for (int row = 0; row < d; row++) {
                    double value = solved[index[row]] / columns[index[row]];
                    if (!Expr.Finite(value)) return new PencilSpectrum(PencilStatus.NumericalRange, reciprocalCondition, 0, null, "undetermined");
                    reduced[row, column] = value;
                }
            }
            // `eigen` rows hold real and imaginary parts. After permuting states into mutually
            // reachable groups the reduced matrix is block triangular, so its eigenvalues are the
            // union of the blocks' eigenvalues. Only 1×1 and 2×2 blocks are handled.
            double[,] eigen = new double[d, 2]; List<int[]> blocks = SpectralBlocks(reduced, checkCancellation);
            if (blocks.Any(block => block.Length > 2)) return new PencilSpectrum(PencilStatus.BlockTooLarge, reciprocalCondition, 0, null, "undetermined");
            int position = 0; bool unstable = false, undetermined = false;
            foreach (int[] block in blocks) {
                if (checkCancellation != null) checkCancellation();
                double scale;
                if (!BlockEigenvalues(reduced, block, eigen, position, out scale)) return new PencilSpectrum(PencilStatus.NumericalRange, reciprocalCondition, 0, null, "undetermined");
                // Real parts within scale * rankTolerance / reciprocalCondition of zero are unresolved, a band
                // that widens as conditioning worsens. "unstable" outranks "undetermined".
                double blockTolerance = scale * (rankTolerance / reciprocalCondition);
                for (int i = position; i < position + block.Length; i++) { unstable |= eigen[i, 0] > blockTolerance; undetermined |= Math.Abs(eigen[i, 0]) <= blockTolerance; }
                position += block.Length;
            }
            // With no differential states the reduced matrix is empty and the point is
            // "algebraic".
            string stability = d == 0 ? "algebraic" : unstable ? "unstable" : undetermined ? "undetermined" : "stable";
            // `size - d` is the number of algebraic states.
            return new PencilSpectrum(PencilStatus.Computed, reciprocalCondition, size - d, eigen, stability);
        }

        /// <summary>
        /// Builds the inverse column by column with n solves. `columnSums[row]` accumulates
        /// |inverse row entries|, so their maximum is the infinity norm of the inverse. The result
        /// is 1 / (‖A‖∞ · ‖A⁻¹‖∞), where `matrixNorm` is ‖A‖∞, and a failed solve returns 0.
        /// </summary>
        private static double ReciprocalCondition(DenseFactors factors, double matrixNorm, int n, Action check) {
            double[] columnSums = new double[n]; double[] unit = new double[n];
            for (int column = 0; column < n; column++) {
                if (check != null) check();
                unit[column] = 1;
                double[] solved = factors.Solve(unit);
                // Resets the unit vector for the next column; `Solve` does not modify its input.
                unit[column] = 0;
                if (solved == null) return 0;
                for (int row = 0; row < n; row++) columnSums[row] += Math.Abs(solved[row]);
            }
            return 1 / matrixNorm / columnSums.Max();
        }

        /// <summary>
        /// Warshall transitive closure over the nonzero pattern of the reduced matrix. Each block
        /// collects the indices mutually reachable with its first unvisited index, so blocks are
        /// listed by their smallest member with members in ascending order.
        /// </summary>
        private static List<int[]> SpectralBlocks(double[,] reduced, Action check) {
            int n = reduced.GetLength(0);
            bool[,] reachable = new bool[n, n];
            for (int row = 0; row < n; row++) for (int column = 0; column < n; column++) reachable[row, column] = row == column || reduced[row, column] != 0;
            for (int via = 0; via < n; via++) {
                if (check != null) check();
                for (int from = 0; from < n; from++) if (reachable[from, via]) for (int to = 0; to < n; to++) reachable[from, to] |= reachable[via, to];
            }
            bool[] visited = new bool[n]; List<int[]> blocks = new List<int[]>();
            for (int i = 0; i < n; i++) if (!visited[i]) {
                List<int> block = new List<int>();
                for (int j = i; j < n; j++) if (reachable[i, j] && reachable[j, i]) { block.Add(j); visited[j] = true; }
                blocks.Add(block.ToArray());
            }
            return blocks;
        }

        /// <summary>
        /// Eigenvalues of a 1×1 or 2×2 block written into `values` from `row`, with imaginary parts
        /// left at their incoming value for real results. `scale` gets the block magnitude: the
        /// larger of the |diagonal| entries and sqrt(|c·d|). For 2×2 the block is divided by
        /// `scale` to avoid overflow. `q` becomes c·d / scale² with its sign, and roots are half ±
        /// sqrt(half2² + q).
        /// </summary>
        private static bool BlockEigenvalues(double[,] k, int[] block, double[,] values, int row, out double scale) {
            int a = block[0];
            scale = Math.Abs(k[a, a]);
            if (block.Length == 1) { values[row, 0] = k[a, a]; return true; }
            int b = block[1]; double c = k[a, b], d = k[b, a], product = Math.Sqrt(Math.Abs(c)) * Math.Sqrt(Math.Abs(d));
            scale = Math.Max(scale, Math.Max(Math.Abs(k[b, b]), product));
            if (!Expr.Finite(scale) || scale == 0) return false;
            double ya = k[a, a] / scale, yb = k[b, b] / scale, half = (ya + yb) / 2, half2 = (ya - yb) / 2;
            double q = product / scale; q *= c > 0 == d > 0 ? q : -q;
            double disc = half2 * half2 + q;
            if (disc < 0) { values[row, 0] = values[row + 1, 0] = scale * half; values[row, 1] = scale * Math.Sqrt(-disc); values[row + 1, 1] = -values[row, 1]; }
            else { double root = Math.Sqrt(disc), fast = half + (half >= 0 ? root : -root); values[row, 0] = scale * fast; values[row + 1, 0] = fast == 0 ? 0 : scale * ((ya * yb - q) / fast); }
            return Expr.Finite(values[row, 0]) && Expr.Finite(values[row, 1]) && Expr.Finite(values[row + 1, 0]);
        }

        /// <summary>
        /// Returns an n×n L with L·Lᵀ equal to the covariance. It runs a pivoted Cholesky on the
        /// correlation matrix with rows kept in original order, then multiplies each row by its
        /// standard deviation. Columns past the numerical rank stay zero. Example: correlation 0.6
        /// between two unit variances gives rows (1, 0) and (0.6, 0.8).
        /// </summary>
        internal static double[,] CovarianceFactor(double[,] covariance) {
            if (covariance == null) throw new ArgumentNullException("covariance");
            int n = covariance.GetLength(0); if (n < 1 || covariance.GetLength(1) != n) throw new ArgumentException("Ковариационная матрица должна быть квадратной.");
            double[] scale = new double[n];
            for (int i = 0; i < n; i++) {
                if (!Expr.Finite(covariance[i, i]) || covariance[i, i] < 0) throw new ArgumentException("Дисперсия должна быть конечной и неотрицательной.");
                scale[i] = Math.Sqrt(covariance[i, i]);
            }
            double[,] correlation = new double[n, n]; double tolerance = 8 * n * PencilEpsilon;
            for (int row = 0; row < n; row++) {
                correlation[row, row] = scale[row] == 0 ? 0 : 1;
                for (int column = 0; column < row; column++) {
                    // A zero-variance parameter may only have zero covariances; its correlation
                    // row and column stay zero.
                    if (scale[row] == 0 || scale[column] == 0) { if (covariance[row, column] != 0 || covariance[column, row] != 0) throw new ArgumentException("Нулевая дисперсия требует нулевой ковариации с остальными параметрами."); continue; }
                    double a = covariance[row, column] / scale[row] / scale[column], b = covariance[column, row] / scale[row] / scale[column];
                    if (!Expr.Finite(a) || !Expr.Finite(b) || Math.Abs(a - b) > 1e-10) throw new ArgumentException("Ковариационная матрица должна быть конечной и симметричной.");
                    // A correlation magnitude above 1, beyond a small slack, rules out positive
                    // semidefiniteness.
                    if (Math.Abs(a) > 1 + 1e-10 || Math.Abs(b) > 1 + 1e-10) throw new ArgumentException("Ковариационная матрица должна быть положительно полуопределённой.");
                    // The two triangles are averaged, so slightly asymmetric input within 1e-10
                    // becomes exactly symmetric.
                    correlation[row, column] = correlation[column, row] = a / 2 + b / 2;
                }
            }
            int[] order = new int[n]; for (int i = 0; i < n; i++) order[i] = i;
            double[,] factor = new double[n, n];
            for (int step = 0; step < n; step++) {
                int pivotPosition = step;
                // Picks the largest remaining diagonal of the updated matrix as the pivot.
                for (int i = step + 1; i < n; i++) if (correlation[order[i], order[i]] > correlation[order[pivotPosition], order[pivotPosition]]) pivotPosition = i;
                int pivot = order[pivotPosition]; order[pivotPosition] = order[step]; order[step] = pivot;
                double diagonal = correlation[pivot, pivot];
                // When even the largest remaining diagonal is negligible, the whole remaining
                // block must be near zero. Otherwise the matrix is not positive semidefinite, and
                // that includes any clearly negative diagonal. Factorization stops there.
                if (diagonal <= tolerance) {
                    for (int r = step; r < n; r++) for (int c = step; c <= r; c++) if (Math.Abs(correlation[order[r], order[c]]) > 1e-10) throw new ArgumentException("Ковариационная матрица должна быть положительно полуопределённой.");
                    break;
                }
                double root = Math.Sqrt(diagonal); factor[pivot, step] = root;
                for (int r = step + 1; r < n; r++) {
                    int row = order[r]; factor[row, step] = correlation[row, pivot] / root;
                    // Subtracts the new column's outer product from the remaining lower triangle
                    // and mirrors it, keeping the updated matrix symmetric.
                    for (int c = step + 1; c <= r; c++) { int col = order[c]; correlation[col, row] = correlation[row, col] -= factor[row, step] * factor[col, step]; }
                }
            }
            for (int row = 0; row < n; row++) for (int column = 0; column < n; column++) factor[row, column] *= scale[row];
            return factor;
        }

        /// <summary>
        /// Propagates a covariance given as factor F through the sensitivity matrix S. P = S·F is
        /// formed, and P·Pᵀ equals S·Σ·Sᵀ, symmetric and positive semidefinite by construction.
        /// </summary>
        internal static double[,] PropagateCovariance(double[,] sensitivity, double[,] factor) {
            if (sensitivity == null || factor == null) throw new ArgumentNullException(sensitivity == null ? "sensitivity" : "factor");
            int rows = sensitivity.GetLength(0), parameters = sensitivity.GetLength(1), rank = factor.GetLength(1);
            if (parameters != factor.GetLength(0)) throw new ArgumentException("Размер чувствительности не совпадает с ковариационной матрицей.");
            double[,] projection = new double[rows, rank];
            for (int row = 0; row < rows; row++) for (int column = 0; column < rank; column++) for (int parameter = 0; parameter < parameters; parameter++) projection[row, column] += sensitivity[row, parameter] * factor[parameter, column];
            double[,] result = new double[rows, rows];
            for (int row = 0; row < rows; row++) for (int column = 0; column <= row; column++) {
                double value = 0; for (int i = 0; i < rank; i++) value += projection[row, i] * projection[column, i];
                if (!Expr.Finite(value)) throw new ArgumentException("Распространённая ковариация вышла за диапазон double.");
                result[row, column] = result[column, row] = value;
            }
            return result;
        }

        /// <summary>
        /// In-place LU with partial pivoting. Below the diagonal `lu` holds the unit-lower
        /// multipliers, and on and above it holds U. `permutation[i]` is the original row now at
        /// position i.
        /// </summary>
        private sealed class DenseFactors {
            private readonly double[,] lu;
            private readonly int[] permutation;
            private DenseFactors(double[,] lu, int[] permutation) { this.lu = lu; this.permutation = permutation; }

            /// <summary>
            /// Overwrites `matrix`. The pivot threshold is absolute, so callers pass equilibrated
            /// matrices with entries near magnitude 1. Returns null on a tiny or non-finite pivot.
            /// </summary>
            internal static DenseFactors Factor(double[,] matrix, Action check = null) {
                int n = matrix.GetLength(0);
                int[] order = Enumerable.Range(0, n).ToArray();
                for (int column = 0; column < n; column++) {
                    if (check != null) check();
                    int pivot = column;
                    for (int row = column + 1; row < n; row++) if (Math.Abs(matrix[row, column]) > Math.Abs(matrix[pivot, column])) pivot = row;
                    if (!(Math.Abs(matrix[pivot, column]) > 4e-15 * n) || !Expr.Finite(matrix[pivot, column])) return null;
                    if (pivot != column) {
                        for (int i = 0; i < n; i++) { double swap = matrix[column, i]; matrix[column, i] = matrix[pivot, i]; matrix[pivot, i] = swap; }
                        int row = order[column]; order[column] = order[pivot]; order[pivot] = row;
                    }
                    for (int row = column + 1; row < n; row++) {
                        double multiplier = matrix[row, column] / matrix[column, column]; matrix[row, column] = multiplier;
                        for (int i = column + 1; i < n; i++) matrix[row, i] -= multiplier * matrix[column, i];
                    }
                }
                return new DenseFactors(matrix, order);
            }

            /// <summary>
            /// Forward substitution on the permuted right-hand side, then back substitution, into a
            /// new array, leaving `rhs` untouched. Returns null as soon as a component is
            /// non-finite.
            /// </summary>
            internal double[] Solve(double[] rhs) {
                int n = permutation.Length; double[] result = new double[n];
                for (int i = 0; i < n; i++) { result[i] = rhs[permutation[i]]; for (int j = 0; j < i; j++) result[i] -= lu[i, j] * result[j]; }
                for (int i = n - 1; i >= 0; i--) { for (int j = i + 1; j < n; j++) result[i] -= lu[i, j] * result[j]; result[i] /= lu[i, i]; if (!Expr.Finite(result[i])) return null; }
                return result;
            }
        }

    }
}
