/*
 * Tests the trajectory-analysis and scenario functions by typing worksheet lines and comparing the
 * results with closed-form solutions of three small models. With builds a fresh sheet and
 * evaluates the setup lines in order, so stored results such as R or R2 and helper functions like
 * q exist before the call under test. Every test disposes its sheet, so no names carry over
 * between tests. Refusals are checked by the message text that Error returns, not by catching
 * exceptions.
 */
using System;
using System.Linq;
using SMath.Math.Numeric;
using Xunit;

namespace AdvancedDae.Tests
{
    /// <summary>
    /// Trajectory analysis (DAEIntegral, DAEResidual, DAEDerivative, DAEEnergy, DAEMin/DAEMax/DAEExtrema,
    /// DAEConstraints, DAEInvariant) and parameter scenarios (DAESweep, DAESensitivity, DAEUncertainty),
    /// typed as worksheet lines into the host stand-in.
    /// </summary>
    public class AnalysisTests
    {
        // x' + x = t, x(0) = 0 gives x = t − 1 + e^−t; the oscillator gives x = cos t, v = −sin t.
        const string Linear = "R:=DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)";
        /// <summary>
        /// The oscillator runs from 0 to 6.283, just short of 2π, so x covers one full period. R2
        /// is shared by the energy, extrema, constraint and invariant tests.
        /// </summary>
        const string Oscillator = "R2:=DAESolve(sys(x'(t)≡v(t),v'(t)≡-x(t),x(0)≡1,v(0)≡0,4,1),t,0,6.283)";
        /// <summary>
        /// Decay is not assigned and k is left unbound. The sweep, sensitivity and uncertainty
        /// functions take the DAESolve call itself and supply k, with x = e^(−k·t) up to t = 2.
        /// </summary>
        const string Decay = "DAESolve(sys(x'(t)≡-k*x(t),x(0)≡1,2,1),2)";

        static double Value(TNumber cell) => cell.obj.ToDouble();

        /// <summary>
        /// Evaluates the lines in the order given, so a later line can use names defined by the
        /// earlier ones.
        /// </summary>
        static Worksheet With(params string[] lines)
        {
            var sheet = new Worksheet();
            foreach (string line in lines) sheet.Eval(line);
            return sheet;
        }

        [Fact]
        public void IntegralCoversTheWholeRunBoundsACumulativeTableAndFunctions()
        {
            using (var sheet = With(Linear, "q(t,y,yp):=2*el(y,1)"))
            {
                // ∫₀⁴ (t − 1 + e^−t) dt = [t²/2 − t − e^−t]₀⁴ = (8 − 4 − e^−4) − (−1) = 5 − e^−4.
                // Leaving out the bounds must give the same value because the run spans exactly 0
                // to 4.
                double exact = 5 - Math.Exp(-4);
                Assert.Equal(exact, sheet.Number("DAEIntegral(R,\"x\",0,4)"), 1e-4);
                Assert.Equal(exact, sheet.Number("DAEIntegral(R,\"x\")"), 1e-4);
                TMatrix cumulative = sheet.Matrix("DAEIntegral(R,\"x\",\"cumulative\")");
                // The cumulative table has one row per stored sample, 101 for this run. Column 0
                // holds time and column 1 the running integral, which starts at 0 and ends at the
                // full integral.
                Assert.Equal(101, cumulative.GetLength(0));
                Assert.Equal(0, Value(cumulative[0, 1]));
                Assert.Equal(4, Value(cumulative[100, 0]), 1e-12);
                Assert.Equal(exact, Value(cumulative[100, 1]), 1e-4);
                // ∫₁² x dt = 0.5 + e^−1 − e^−2, doubled by q.
                Assert.Equal(2 * (0.5 + Math.Exp(-1) - Math.Exp(-2)), sheet.Number("DAEIntegral(R,q,1,2)"), 1e-4);
                // A sys of a series name and a function gives a column with one integral per
                // entry, here ∫x and ∫2x over the whole run.
                TMatrix both = sheet.Matrix("DAEIntegral(R,sys(\"x\",q,2,1))");
                Assert.Equal(exact, Value(both[0, 0]), 1e-4);
                Assert.Equal(2 * exact, Value(both[1, 0]), 1e-4);
            }
        }

        [Fact]
        public void IntegralCarriesTheUnitsOfSeriesAndTime()
        {
            using (var sheet = With("U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,10*'s)"))
            {
                // With x = e^(−t/2) metres, ∫₁² x dt = [−2e^(−t/2)]₁² = 2(e^−0.5 − e^−1) ≈ 0.4773.
                // The unit m·s comes from the series times the time bounds.
                BaseEntry integral = sheet.Eval("DAEIntegral(U,\"x\",1*'s,2*'s)");
                Assert.Equal(2 * (Math.Exp(-0.5) - Math.Exp(-1)), integral.ToDouble(), 1e-4);
                Assert.Equal("m·s", integral.Units.ToString());
                // Unitless bounds on a run whose time is in seconds must give a dimension error
                // and must not be read as seconds.
                Assert.Contains("Ошибка размерности", sheet.Error("DAEIntegral(U,\"x\",1,2)"));
            }
        }

        [Fact]
        public void IntegralRefusesBoundsOutsideTheRunAndAnUnknownMode()
        {
            using (var sheet = With(Linear))
            {
                // The run ends at t = 4, so an upper bound of 9 is out of range. A string in the
                // bound position is read as a mode, and only cumulative is accepted.
                Assert.Equal("Advanced DAE: Момент вне интервала траектории.", sheet.Error("DAEIntegral(R,\"x\",0,9)"));
                Assert.Contains("режим «cumulative»", sheet.Error("DAEIntegral(R,\"x\",\"total\")"));
                Assert.Contains("нет ряда «y»", sheet.Error("DAEIntegral(R,\"y\")"));
                // An unquoted x that is not a defined function is refused with a hint that a
                // function of three arguments (t, y, yp) is expected.
                Assert.Contains("определите функцию от 3 аргумент", sheet.Error("DAEIntegral(R,x)"));
            }
        }

        [Fact]
        public void ResidualGivesTheTableAMomentAndScaledValues()
        {
            // In R3, z = 2x turns x' = −x + z into x' = x, so x = e^t and z = 2e^t on [0, 1], with
            // two residual rows.
            using (var sheet = With(Linear, "R3:=DAESolve(sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),x(0)≡1,3,1),1)"))
            {
                TMatrix table = sheet.Matrix("DAEResidual(R)");
                Assert.Equal(101, table.GetLength(0));
                Assert.Equal(2, table.GetLength(1));
                // Column 1 holds the residual of the stored solution at each sample, and it must
                // stay below 1e-10 at every one.
                for (int i = 0; i < 101; i++) Assert.True(Math.Abs(Value(table[i, 1])) < 1e-10);
                // Given a moment, the result has one value per equation, which is a single cell
                // for this one-equation model.
                TMatrix at = sheet.Matrix("DAEResidual(R,2)");
                Assert.Equal(1, at.Length());
                Assert.True(Math.Abs(Value(at[0, 0])) < 1e-10);
                // At t = 0.5 with scales 1 and 2 there is one row per equation. mat(1,1,1), a 1 ×
                // 1 matrix, is taken as a scale vector for R rather than a moment, so the full
                // table comes back.
                TMatrix scaled = sheet.Matrix("DAEResidual(R3,0.5,mat(1,2,2,1))");
                Assert.Equal(2, scaled.GetLength(0));
                Assert.All(Enumerable.Range(0, 2), i => Assert.True(Math.Abs(Value(scaled[i, 0])) < 1e-10));
                Assert.Equal(101, sheet.Matrix("DAEResidual(R,mat(1,1,1))").GetLength(0));
            }
        }

        [Fact]
        public void ResidualRefusesAZeroScaleAndAWrongCount()
        {
            using (var sheet = With(Linear))
            {
                // Every scale must be positive, so the 1 × 1 zero is refused. R has one equation,
                // so two scales are the wrong count.
                Assert.Equal("Advanced DAE: Масштаб каждой невязки должен быть положительным.", sheet.Error("DAEResidual(R,mat(0,1,1))"));
                Assert.Contains("по одному элементу на уравнение", sheet.Error("DAEResidual(R,2,mat(1,2,2,1))"));
            }
        }

        [Fact]
        public void DerivativeReadsTheStoredSeriesAndDifferencesAnAlgebraicOne()
        {
            using (var sheet = With(Linear, "R3:=DAESolve(sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),x(0)≡1,3,1),1)"))
            {
                // x' = 1 − e^−t.
                Assert.Equal(1 - Math.Exp(-2), sheet.Number("DAEDerivative(R,\"x\",1,2)"), 1e-5);
                // Without a moment the whole x' series is returned. At the last sample, t = 4, it
                // equals 1 − e^−4 ≈ 0.9817.
                TMatrix table = sheet.Matrix("DAEDerivative(R,\"x\")");
                Assert.Equal(101, table.GetLength(0));
                Assert.Equal(1 - Math.Exp(-4), Value(table[100, 1]), 1e-5);
                // z = 2e^t has no stored z', so a difference quotient over one grid step stands in.
                Assert.Equal(2 * Math.Exp(0.5), sheet.Number("DAEDerivative(R3,\"z\",1,0.5)"), 0.05);
            }
        }

        [Fact]
        public void DerivativeRefusesAnUnstoredOrderAndTheTimeColumn()
        {
            using (var sheet = With(Linear))
            {
                // The model is first order, so only the first derivative is stored and order 2 is
                // refused. The time column has no derivative, and order 0 lies outside the
                // accepted 1 to 16.
                Assert.Contains("не сохранена производная запрошенного порядка", sheet.Error("DAEDerivative(R,\"x\",2,2)"));
                Assert.Contains("Укажите ряд зависимой переменной", sheet.Error("DAEDerivative(R,\"time\")"));
                Assert.Contains("целое число от 1 до 16", sheet.Error("DAEDerivative(R,\"x\",0)"));
            }
        }

        [Fact]
        public void EnergyOfTheOscillatorStaysAtOneHalf()
        {
            // K and P compute kinetic and potential energy from v = el(y,2) and x = el(y,1). W and
            // D return zero, so passing them must leave the table unchanged.
            using (var sheet = With(Oscillator, "K(t,y,yp):=0.5*el(y,2)^2", "P(t,y,yp):=0.5*el(y,1)^2", "W(t,y,yp):=0", "D(t,y,yp):=0"))
            {
                foreach (string call in new[] { "DAEEnergy(R2,K,P)", "DAEEnergy(R2,K,P,W,D)" })
                {
                    TMatrix table = sheet.Matrix(call);
                    Assert.Equal(101, table.GetLength(0));
                    Assert.Equal(7, table.GetLength(1));
                    // The assertions fix column 1 as kinetic and column 2 as potential energy,
                    // since their sum is ½(sin²t + cos²t) = 0.5. Column 3 is the total, and column
                    // 6 stays at zero for this undamped run.
                    for (int i = 0; i < 101; i++)
                    {
                        Assert.Equal(0.5, Value(table[i, 1]) + Value(table[i, 2]), 1e-6);
                        Assert.Equal(0.5, Value(table[i, 3]), 1e-6);
                        Assert.True(Math.Abs(Value(table[i, 6])) < 1e-6);
                    }
                }
                // At t = 0 the velocity is 0, so the kinetic column starts at exactly 0.
                Assert.Equal(0, Value(sheet.Matrix("DAEEnergy(R2,K,P)")[0, 1]), 1e-12);
            }
        }

        [Fact]
        public void EnergyRefusesANonEnergyUnit()
        {
            using (var sheet = With("U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,10*'s)"))
            {
                // The series name x, in metres, is passed as both energies and must fail, because
                // metres are not an energy unit.
                Assert.Contains("Ошибка размерности: единица энергии", sheet.Error("DAEEnergy(U,\"x\",\"x\")"));
            }
        }

        [Fact]
        public void MinMaxAndExtremaOfTheOscillator()
        {
            using (var sheet = With(Oscillator, "q(t,y,yp):=el(y,1)+el(y,2)"))
            {
                // x = cos t reaches its minimum of −1 at t = π inside [0, 6.283].
                TMatrix min = sheet.Matrix("DAEMin(R2,\"x\")");
                Assert.Equal(Math.PI, Value(min[0, 0]), 1e-3);
                Assert.Equal(-1, Value(min[0, 1]), 1e-6);
                // On [1, 6], cos t falls to −1 at π and then rises again. Its largest value is
                // therefore at the right bound, cos 6 ≈ 0.960, above cos 1 ≈ 0.540.
                TMatrix max = sheet.Matrix("DAEMax(R2,\"x\",1,6)");
                Assert.Equal(6, Value(max[0, 0]), 1e-12);
                Assert.Equal(Math.Cos(6), Value(max[0, 1]), 1e-5);
                // v = −sin t has exactly one interior minimum (−1 at π/2) and one maximum (1 at
                // 3π/2). Single fails if either labelled row in column 2 is missing or repeated.
                TMatrix extrema = sheet.Matrix("DAEExtrema(R2,\"v\")");
                int low = Enumerable.Range(0, extrema.GetLength(0)).Single(i => Worksheet.Text(extrema[i, 2]) == "min");
                int high = Enumerable.Range(0, extrema.GetLength(0)).Single(i => Worksheet.Text(extrema[i, 2]) == "max");
                Assert.Equal(Math.PI / 2, Value(extrema[low, 0]), 1e-3);
                Assert.Equal(-1, Value(extrema[low, 1]), 1e-6);
                Assert.Equal(3 * Math.PI / 2, Value(extrema[high, 0]), 1e-3);
                Assert.Equal(1, Value(extrema[high, 1]), 1e-6);
                // x + v = √2·cos(t + π/4) is lowest at t = 3π/4.
                TMatrix sum = sheet.Matrix("DAEMin(R2,q)");
                Assert.Equal(3 * Math.PI / 4, Value(sum[0, 0]), 1e-3);
                Assert.Equal(-Math.Sqrt(2), Value(sum[0, 1]), 1e-6);
            }
        }

        [Fact]
        public void ExtremaRefuseReversedBounds()
        {
            using (var sheet = With(Oscillator))
            {
                // A start bound above the end bound is refused.
                Assert.Contains("Некорректные границы обработки траектории", sheet.Error("DAEMin(R2,\"x\",6,1)"));
            }
        }

        [Fact]
        public void ConstraintsReportEachResidualRowWithinItsTolerance()
        {
            using (var sheet = With(Oscillator, "U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,10*'s)"))
            {
                // The tolerances come one per residual row. The oscillator has two equations, so
                // the table has a header row plus rows F:1 and F:2, with the largest sampled
                // residual in column 3 and the verdict in column 7.
                TMatrix table = sheet.Matrix("DAEConstraints(R2,mat(1e-6,1e-6,2,1))");
                Assert.Equal(3, table.GetLength(0));
                Assert.Equal("Status", Worksheet.Text(table[0, 7]));
                for (int row = 1; row <= 2; row++)
                {
                    Assert.Equal("F:" + row, Worksheet.Text(table[row, 0]));
                    Assert.True(Value(table[row, 3]) < 1e-10);
                    Assert.Equal("within_sampled_limit", Worksheet.Text(table[row, 7]));
                }
                // A tolerance of 1e-20 lies below row 1's sampled residual, so that row is
                // reported as exceeded.
                TMatrix tight = sheet.Matrix("DAEConstraints(R2,mat(1e-20,1e-6,2,1))");
                Assert.Equal("exceeded", Worksheet.Text(tight[1, 7]));
                // U's residual is a rate in m/s, so its tolerance and the reported residual both
                // carry that unit.
                TMatrix units = sheet.Matrix("DAEConstraints(U,mat(1e-6*'m/'s,1,1))");
                Assert.Equal("m/s", units[1, 3].obj.Units.ToString());
                Assert.Equal("within_sampled_limit", Worksheet.Text(units[1, 7]));
            }
        }

        [Fact]
        public void ConstraintsRefuseAMissingZeroOrMismatchedTolerance()
        {
            using (var sheet = With(Oscillator, "U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,10*'s)"))
            {
                // A single scalar tolerance is refused for a two-row system rather than being
                // applied to both rows.
                Assert.Equal("Advanced DAE: Supply a positive tolerance for every residual row.", sheet.Error("DAEConstraints(R2,1e-6)"));
                Assert.Equal("Advanced DAE: The monitoring tolerance must be positive.", sheet.Error("DAEConstraints(R2,mat(0,1e-6,2,1))"));
                // A unitless tolerance set against U's m/s residual is a dimension error.
                Assert.Contains("Dimensional mismatch", sheet.Error("DAEConstraints(U,mat(1e-6,1,1))"));
            }
            // A worksheet created with RUS returns this refusal in Russian, while the default
            // worksheet gives these monitoring messages in English.
            using (var russian = new Worksheet("RUS"))
            {
                russian.Eval(Oscillator);
                Assert.Equal("Advanced DAE: Укажите положительный допуск для каждой строки невязки.", russian.Error("DAEConstraints(R2,1e-6)"));
            }
        }

        [Fact]
        public void InvariantOfTheOscillatorStaysWithinTolerance()
        {
            using (var sheet = With(Oscillator, "E(t,y,yp):=el(y,1)^2+el(y,2)^2", "I:=DAEInvariant(R2,E,10^(-4))"))
            {
                TMatrix report = sheet.Matrix("el(I,1)");
                Assert.Equal("within_sampled_limit", Worksheet.Text(Worksheet.Row(report, "Status")));
                // Without a fourth argument the reference comes out as 1, and the report counts
                // all 101 samples.
                Assert.Equal(1, Value(Worksheet.Row(report, "Reference")), 1e-12);
                Assert.True(Value(Worksheet.Row(report, "MaxAbsolute")) < 1e-4);
                Assert.Equal(101, Value(Worksheet.Row(report, "Samples")));
                TMatrix series = sheet.Matrix("el(I,2)");
                Assert.Equal(101, series.GetLength(0));
                for (int i = 0; i < 101; i++) Assert.Equal(1, Value(series[i, 1]), 1e-6);
                // Against a reference of 1.5 the energy is off by 0.5 everywhere.
                TMatrix shifted = sheet.Matrix("el(DAEInvariant(R2,E,10^(-4),1.5),1)");
                Assert.Equal("exceeded", Worksheet.Text(Worksheet.Row(shifted, "Status")));
                Assert.Equal(0.5, Value(Worksheet.Row(shifted, "MaxAbsolute")), 1e-6);
            }
        }

        [Fact]
        public void InvariantRefusesAZeroTolerance()
        {
            using (var sheet = With(Oscillator))
            {
                Assert.Equal("Advanced DAE: The monitoring tolerance must be positive.", sheet.Error("DAEInvariant(R2,\"x\",0)"));
            }
        }

        [Fact]
        public void SweepRunsEveryValueAndEveryCombination()
        {
            // k takes each of the values 1, 2 and 3, one row per value. Each row holds the value,
            // a status, and in column 3 the result, where x(2) = e^(−2k).
            using (var sheet = With("S:=DAESweep(" + Decay + ",\"k\",mat(1,2,3,3,1))"))
            {
                TMatrix sweep = sheet.Matrix("S");
                Assert.Equal(3, sweep.GetLength(0));
                for (int row = 1; row <= 3; row++)
                {
                    Assert.Equal(row, Value(sweep[row - 1, 0]));
                    Assert.Equal("ok", Worksheet.Text(sweep[row - 1, 1]));
                    Assert.Equal(Math.Exp(-2 * row), sheet.Number("DAEAt(el(S," + row + ",3),\"x\",2)"), 1e-5);
                }
                // Two names, each with its own value list, run every combination, 2 × 2 = 4 rows.
                // k changes slowest, giving (1,0), (1,1), (2,0), (2,1), and the status moves to
                // column 2.
                TMatrix grid = sheet.Matrix("DAESweep(DAESolve(sys(x'(t)≡-k*x(t)+c,x(0)≡1,2,1),2),mat(\"k\",\"c\",2,1),mat(1,2,2,1),mat(0,1,2,1))");
                Assert.Equal(4, grid.GetLength(0));
                Assert.Equal(new[] { 1.0, 1, 2, 2 }, Enumerable.Range(0, 4).Select(i => Value(grid[i, 0])));
                Assert.Equal(new[] { 0.0, 1, 0, 1 }, Enumerable.Range(0, 4).Select(i => Value(grid[i, 1])));
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal("ok", Worksheet.Text(grid[i, 2])));
            }
        }

        [Fact]
        public void SweepRefusesANameNotInTheModelAndAStoredResult()
        {
            using (var sheet = With(Linear))
            {
                // q does not occur in Decay and is refused with a coded message. A stored result
                // such as R cannot be rerun, so a DAESolve call is required. Two value lists need
                // a list of names, not a single name.
                Assert.Contains("[SCENARIO_PARAMETER_UNUSED]", sheet.Error("DAESweep(" + Decay + ",\"q\",mat(1,2,2,1))"));
                Assert.Contains("вызов DAESolve", sheet.Error("DAESweep(R,\"k\",mat(1,2,2,1))"));
                Assert.Contains("отдельное имя переменной", sheet.Error("DAESweep(" + Decay + ",\"k\",mat(1,2,2,1),mat(1,2,2,1))"));
            }
        }

        [Fact]
        public void SensitivityOfTheDecayRateIsMinusTTimesX()
        {
            using (var sheet = new Worksheet())
            {
                // At k = 1, x = e^(−kt) gives ∂x/∂k = −t·e^−t. The normalized call also passes a
                // parameter step of 0.001.
                TMatrix physical = sheet.Matrix("DAESensitivity(" + Decay + ",\"k\",1)");
                TMatrix normalized = sheet.Matrix("DAESensitivity(" + Decay + ",\"k\",1,0.001,\"normalized\")");
                Assert.Equal(101, physical.GetLength(0));
                for (int i = 0; i < 101; i++)
                {
                    double t = Value(physical[i, 0]);
                    Assert.Equal(-t * Math.Exp(-t), Value(physical[i, 1]), 1e-4);
                    // (k/x)·∂x/∂k = −k·t.
                    Assert.Equal(-t, Value(normalized[i, 1]), 1e-4);
                }
                // With x' = −k·x + c: ∂x/∂c = (1 − e^−t) at k = 1.
                TMatrix two = sheet.Matrix("DAESensitivity(DAESolve(sys(x'(t)≡-k*x(t)+c,x(0)≡1,2,1),2),mat(\"k\",\"c\",2,1),mat(1,0.5,2,1))");
                // With k = 1 and c = 0.5, x = c/k + (1 − c/k)e^(−kt), so ∂x/∂c = (1 − e^(−kt))/k.
                // The table has time plus one column per parameter, and its last row is t = 2.
                Assert.Equal(3, two.GetLength(1));
                Assert.Equal(1 - Math.Exp(-2), Value(two[100, 2]), 1e-4);
            }
        }

        [Fact]
        public void SensitivityRefusesAnUnknownModeAndAZeroStep()
        {
            using (var sheet = new Worksheet())
            {
                // Only physical and normalized are accepted as modes, and a zero parameter step is
                // refused.
                Assert.Contains("«physical» или «normalized»", sheet.Error("DAESensitivity(" + Decay + ",\"k\",1,\"relative\")"));
                Assert.Contains("Шаг параметра должен быть положительным", sheet.Error("DAESensitivity(" + Decay + ",\"k\",1,0)"));
            }
        }

        [Fact]
        public void UncertaintyPropagatesTheVarianceOfTheDecayRate()
        {
            using (var sheet = new Worksheet())
            {
                // A variance of 0.01 on k means σ_k = 0.1, so σ_x = |∂x/∂k|·σ_k = 0.1·t·e^−t.
                // Column 2 holds, at each sample, a 1 × 1 covariance matrix equal to σ_x².
                TMatrix table = sheet.Matrix("DAEUncertainty(" + Decay + ",\"k\",1,0.01)");
                Assert.Equal(101, table.GetLength(0));
                Assert.Equal(3, table.GetLength(1));
                for (int i = 0; i < 101; i++)
                {
                    double t = Value(table[i, 0]), sigma = 0.1 * t * Math.Exp(-t);
                    Assert.Equal(sigma, Value(table[i, 1]), 1e-5);
                    var covariance = Assert.IsType<TMatrix>(table[i, 2].obj);
                    Assert.Equal(sigma * sigma, Value(covariance[0, 0]), 1e-6);
                }
                // Independent k and c: σ² = 0.01·(∂x/∂k)² + 0.04·(∂x/∂c)².
                TMatrix two = sheet.Matrix("DAEUncertainty(DAESolve(sys(x'(t)≡-k*x(t)+c,x(0)≡1,2,1),2),mat(\"k\",\"c\",2,1),mat(1,0.5,2,1),mat(0.01,0,0,0.04,2,2))");
                // The two-parameter row is checked against J·Σ·Jᵀ, built from the sensitivity
                // table of the same model at its last row, t = 2.
                TMatrix sensitivity = sheet.Matrix("DAESensitivity(DAESolve(sys(x'(t)≡-k*x(t)+c,x(0)≡1,2,1),2),mat(\"k\",\"c\",2,1),mat(1,0.5,2,1))");
                double dk = Value(sensitivity[100, 1]), dc = Value(sensitivity[100, 2]);
                Assert.Equal(Math.Sqrt(0.01 * dk * dk + 0.04 * dc * dc), Value(two[100, 1]), 1e-6);
            }
        }

        [Fact]
        public void UncertaintyRefusesANegativeVarianceAndAWrongSize()
        {
            using (var sheet = new Worksheet())
            {
                // A negative variance is refused, and a 2 × 2 covariance matrix does not fit a
                // single parameter.
                Assert.Contains("Дисперсия должна быть конечной и неотрицательной", sheet.Error("DAEUncertainty(" + Decay + ",\"k\",1,-0.01)"));
                Assert.Contains("Размер ковариационной матрицы", sheet.Error("DAEUncertainty(" + Decay + ",\"k\",1,mat(0.01,0,0,0.04,2,2))"));
            }
        }
    }
}
