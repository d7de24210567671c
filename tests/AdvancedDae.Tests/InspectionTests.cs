/*
 * Tests model inspection without a full solve: steady states and parameter chains of them,
 * consistent initial values, index and consistency checks, reduction, linearization, Jacobians,
 * structure and spectrum. It also checks the messages for wrong calls. The three model strings end
 * at the start time and are spliced into each call as its argument list. Results are nested
 * matrices unpacked with Cell.
 */
using System;
using System.Linq;
using SMath.Math.Numeric;
using Xunit;

namespace AdvancedDae.Tests
{
    public class InspectionTests
    {
        /// <summary>
        /// z = 2x turns x' = −x + z into x' = x, with x(0) = 1.
        /// </summary>
        const string Index1 = "sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),2,1),sys(x(0)≡1,1,1),t,0";
        /// <summary>
        /// λ is fixed only by the constraint x² + y² = 1, which makes the model index 3. Its five
        /// first-order components are x, x', y, y' and λ.
        /// </summary>
        const string Pendulum = "sys(x''(t)≡-λ(t)*x(t),y''(t)≡-λ(t)*y(t)-9.81,x(t)^2+y(t)^2≡1,3,1),sys(x(0)≡1,y(0)≡0,x'(0)≡0,y'(0)≡0,4,1),t,0";
        /// <summary>
        /// Each test sets k itself. With k = 2 the residual x' + k·x has ∂F/∂x = 2, ∂F/∂x' = 1 and
        /// ∂F/∂k = x(0) = 3.
        /// </summary>
        const string Decay = "sys(x'(t)≡-k*x(t),1,1),sys(x(0)≡3,1,1),t,0";

        /// <summary>
        /// Returns a cell that holds a matrix, and fails the test if it holds anything else.
        /// </summary>
        static TMatrix Cell(TMatrix m, int row, int column = 0) => Assert.IsType<TMatrix>(m[row, column].obj);
        static double Value(TNumber cell) => cell.obj.ToDouble();

        [Fact]
        public void SteadyStateSolvesWithZeroDerivativesAndJudgesStability()
        {
            using var w = new Worksheet();
            // Setting x' = 0 gives 1 − 2x = 0, so x = 0.5 and z = x + 1 = 1.5. The eigenvalue −2
            // makes the state stable.
            var s = w.Matrix("DAESteadyState(sys(x'(t)≡1-2*x(t),z(t)≡x(t)+1,2,1),sys(DAEGuess(x(0),1),1,1),t,0)");
            var states = Cell(s, 1);
            Assert.Equal("x", Worksheet.Text(states[0, 0])); Assert.Equal(0.5, Value(states[0, 1]), 1e-9);
            Assert.Equal("z", Worksheet.Text(states[1, 0])); Assert.Equal(1.5, Value(states[1, 1]), 1e-9);
            Assert.Equal("stable", Worksheet.Text(s[5, 0]));
            // x' = 2x − 1 has the same root, x = 0.5, but its eigenvalue +2 makes it unstable. The
            // trailing 1e-12 is the tolerance, which allows the tighter assertion.
            var u = w.Matrix("DAESteadyState(sys(x'(t)≡2*x(t)-1,1,1),sys(DAEGuess(x(0),1),1,1),t,0,0,1e-12)");
            Assert.Equal(0.5, Value(Cell(u, 1)[0, 1]), 1e-12); Assert.Equal("unstable", Worksheet.Text(u[5, 0]));
            // 0 = −x/(2 s) + 1 m/s gives x = 2 m, and the state keeps its unit.
            var m = w.Matrix("DAESteadyState(sys(x'(t)≡-x(t)/(2*'s)+1*'m/'s,1,1),sys(DAEGuess(x(0),1*'m),1,1),t,0*'s)");
            Assert.Equal(2, Value(Cell(m, 1)[0, 1]), 1e-9); Assert.Equal("m", Cell(m, 1)[0, 1].obj.Units.ToString());
        }

        [Fact]
        public void EquilibriaFollowTheParameterAndStopAtTheFirstFailure()
        {
            using var w = new Worksheet();
            // x' = k − x settles at x = k with eigenvalue −1. Each k in 1, 2, 3 therefore gives an
            // ok, stable row, with the state table in column 4.
            var map = w.Matrix("DAEEquilibria(DAESteadyState(sys(x'(t)≡k-x(t),1,1),sys(DAEGuess(x(0),1),1,1),t,0),\"k\",mat(1,2,3,3,1))");
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(i + 1, Value(map[i, 0])); Assert.Equal("ok", Worksheet.Text(map[i, 1])); Assert.Equal("stable", Worksheet.Text(map[i, 2]));
                Assert.Equal(i + 1, Value(Cell(map, i, 4)[0, 1]), 1e-9);
            }
            // x' = k − x² has no equilibrium for k = −1; the chain breaks there.
            var broken = w.Matrix("DAEEquilibria(DAESteadyState(sys(x'(t)≡k-x(t)^2,1,1),sys(DAEGuess(x(0),1),1,1),t,0),\"k\",mat(1,-1,4,3,1))");
            // k = 1 succeeds. k = −1 has no real root of k − x² = 0 and fails with a DAE_STEADY
            // code in column 5. k = 4 is marked skipped because the chain stops at the first
            // failure.
            Assert.Equal(new[] { "ok", "error", "skipped" }, Enumerable.Range(0, 3).Select(i => Worksheet.Text(broken[i, 1])));
            Assert.Contains("DAE_STEADY", Worksheet.Text(broken[1, 5]));
        }

        [Fact]
        public void InitFindsTheAlgebraicValueAndTheDerivative()
        {
            using var w = new Worksheet();
            // From x(0) = 1, the algebraic equation gives z = 2, and then x'(0) = −1 + 2 = 1. Row
            // 0 of the nested table is a header, and z has no derivative, so its derivative cell
            // is n/a.
            var init = w.Matrix("DAEInit(" + Index1 + ")");
            Assert.Equal("AdvancedDAE/Initial/1", Worksheet.Text(init[0, 0]));
            var rows = Cell(init, 1);
            Assert.Equal(1, Value(rows[1, 1])); Assert.Equal(1, Value(rows[1, 2]), 1e-9);
            Assert.Equal(2, Value(rows[2, 1]), 1e-9); Assert.Equal("n/a", Worksheet.Text(rows[2, 2])); Assert.Equal(0, Value(rows[2, 3]));
            // x'(0) = −(1 m)/(2 s) = −0.5 m/s, so the derivative carries the unit m/s.
            var units = Cell(w.Matrix("DAEInit(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0*'s)"), 1);
            Assert.Equal(-0.5, Value(units[1, 2]), 1e-9); Assert.Equal("m/s", units[1, 2].obj.Units.ToString());
        }

        [Fact]
        public void CheckReportsIndexAndConsistency()
        {
            using var w = new Worksheet();
            // For Index1, the 2 × 2 Jacobian at the start has full rank 2.
            var check = w.Matrix("DAECheck(" + Index1 + ")");
            Assert.Equal("ok", Worksheet.Text(Worksheet.Row(check, "Status")));
            Assert.Equal(1, Value(Worksheet.Row(check, "StructuralIndexEstimate")));
            Assert.Equal(2, Value(Worksheet.Row(check, "LocalRankInitialJacobian")));
            // The pendulum's lowered row 3 is its position constraint.
            var pendulum = w.Matrix("DAECheck(" + Pendulum + ")");
            Assert.Equal(3, Value(Worksheet.Row(pendulum, "StructuralIndexEstimate")));
            Assert.Equal(3, Value(Worksheet.Row(pendulum, "LoweredConstraintRow")));
            Assert.Equal(5, Value(Worksheet.Row(pendulum, "FirstOrderComponents")));
            // x(0) = 0 contradicts the constraint x = 1: reported in the table, not thrown.
            var bad = w.Matrix("DAECheck(sys(x'(t)≡-x(t)+z(t),0≡x(t)-1,2,1),sys(x(0)≡0,1,1),t,0)");
            Assert.Equal("INITIAL_INCONSISTENT", Worksheet.Text(Worksheet.Row(bad, "Status")));
            Assert.Equal(0, Value(Worksheet.Row(bad, "ConsistentInitialConditions")));
        }

        [Fact]
        public void IndexOfIndexOneModelAndPendulum()
        {
            using var w = new Worksheet();
            // An index-1 model needs no lowered constraint, which is reported as row 0. The
            // pendulum's constraint is differentiated twice.
            var one = w.Matrix("DAEIndex(" + Index1 + ")");
            Assert.Equal(1, Value(Worksheet.Row(one, "StructuralEstimate"))); Assert.Equal(0, Value(Worksheet.Row(one, "LoweredConstraintRow")));
            var three = w.Matrix("DAEIndex(" + Pendulum + ")");
            Assert.Equal(3, Value(Worksheet.Row(three, "StructuralEstimate")));
            Assert.Equal(3, Value(Worksheet.Row(three, "LoweredConstraintRow")));
            Assert.Equal(2, Value(Worksheet.Row(three, "ConstraintDifferentiations")));
        }

        [Fact]
        public void ReduceListsTheDifferentiatedConstraintAndTheInitialOnes()
        {
            using var w = new Worksheet();
            var plain = w.Matrix("DAEReduce(" + Index1 + ")");
            // Row 0 is a header. Each equation appears as left side minus right side, so z ≡ 2x
            // reads (z(t) - (2 * x(t))).
            Assert.Equal(3, plain.GetLength(0)); Assert.Equal("(z(t) - (2 * x(t)))", Worksheet.Text(plain[2, 1]));
            var reduced = w.Matrix("DAEReduce(" + Pendulum + ")");
            // The pendulum's constraint row is replaced by a differentiated form containing
            // x''(t). The original x² + y² − 1 is kept as the first initial constraint.
            Assert.Equal(new[] { "original", "original", "differentiated", "initial constraint", "initial constraint" }, Enumerable.Range(1, 5).Select(i => Worksheet.Text(reduced[i, 0])));
            Assert.Contains("x''(t)", Worksheet.Text(reduced[3, 1]));
            Assert.Equal("(((x(t) ^ 2) + (y(t) ^ 2)) - 1)", Worksheet.Text(reduced[4, 1]));
        }

        [Fact]
        public void LinearizeGivesEAndA()
        {
            using var w = new Worksheet();
            w.Eval("k:=2");
            // With k = 2, F = x' + 2x gives E = ∂F/∂x' = 1 and A = −2, the coefficient in x' =
            // −2x.
            var l = w.Matrix("DAELinearize(" + Decay + ")");
            Assert.Equal("E", Worksheet.Text(l[0, 0])); Assert.Equal(1, Value(Cell(l, 0, 1)[0, 0]), 1e-9);
            Assert.Equal("A", Worksheet.Text(l[1, 0])); Assert.Equal(-2, Value(Cell(l, 1, 1)[0, 0]), 1e-9);
            var u = w.Matrix("DAELinearize(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0*'s)");
            // For x' = −x/(2 s), A = −0.5 with unit 1/s.
            Assert.Equal(-0.5, Value(Cell(u, 1, 1)[0, 0]), 1e-9); Assert.Equal("1/s", Cell(u, 1, 1)[0, 0].obj.Units.ToString());
        }

        [Fact]
        public void JacobianKindsCjParameterAndNormalization()
        {
            using var w = new Worksheet();
            w.Eval("k:=2");
            string call = "DAEJacobian(" + Decay + ",";
            // The y and yp kinds give ∂F/∂x = 2 and ∂F/∂x' = 1. The combined kind is ∂F/∂y +
            // cj·∂F/∂yp: 3 at the default cj of 1, and 2 + 5 = 7 when the eighth argument sets cj
            // = 5.
            Assert.Equal(2, Value(w.Matrix(call + "\"y\")")[0, 0]), 1e-9);
            Assert.Equal(1, Value(w.Matrix(call + "\"yp\")")[0, 0]), 1e-9);
            Assert.Equal(3, Value(w.Matrix(call + "\"combined\")")[0, 0]), 1e-9);
            Assert.Equal(7, Value(w.Matrix(call + "\"combined\",0,0,5)")[0, 0]), 1e-9);
            // ∂F/∂k = x(0) = 3, by the bare name and by the quoted one.
            Assert.Equal(3, Value(w.Matrix(call + "\"p\",0,0,k)")[0, 0]), 1e-6);
            Assert.Equal(3, Value(w.Matrix(call + "\"p\",0,0,\"k\")")[0, 0]), 1e-6);
            // v·stateScale/residualScale = 2·10/4.
            Assert.Equal(5, Value(w.Matrix(call + "\"Y-Normalized\",0,DAEOptions(\"VariableScaling\",10,\"ResidualScaling\",4))")[0, 0]), 1e-9);
        }

        [Fact]
        public void StructureGivesMatchingBlocksAndRank()
        {
            using var w = new Worksheet();
            // In x' = −x + z with 0 = z − 1, equation 1 involves x and z, equation 2 only z, and
            // the matching has rank 2.
            var s = w.Matrix("DAEStructure(sys(x'(t)≡-x(t)+z(t),0≡z(t)-1,2,1),sys(x(0)≡0,1,1),t,0)");
            Assert.Equal(2, Value(s[2, 0]));
            var incidence = Cell(s, 0);
            Assert.Equal(new[] { 1.0, 1, 0, 1 }, new[] { incidence[1, 1], incidence[1, 2], incidence[2, 1], incidence[2, 2] }.Select(Value));
            // z is matched to equation 2 in block 1, and row 1 pairs equation 1 with block 2.
            var blocks = Cell(s, 1);
            Assert.Equal("z", Worksheet.Text(blocks[2, 0])); Assert.Equal(2, Value(blocks[2, 1])); Assert.Equal(1, Value(blocks[2, 2]));
            Assert.Equal(1, Value(blocks[1, 1])); Assert.Equal(2, Value(blocks[1, 2]));
        }

        [Fact]
        public void SpectrumOfDampedOscillatorAndHigherIndexStatus()
        {
            using var w = new Worksheet();
            // x'' + 0.1x' + 4x = 0 has roots −0.05 ± i·√(4 − 0.05²) ≈ −0.05 ± 1.9994i. Row 0 of
            // the roots table is a header, and the pair is checked in either order of sign.
            var s = w.Matrix("DAESpectrum(sys(x'(t)≡v(t),v'(t)≡-4*x(t)-0.1*v(t),2,1),sys(x(0)≡1,v(0)≡0,2,1),t,0)");
            var summary = Cell(s, 0); var roots = Cell(s, 1);
            Assert.Equal("computed", Worksheet.Text(Worksheet.Row(summary, "Status"))); Assert.Equal("stable", Worksheet.Text(Worksheet.Row(summary, "Stability")));
            double im = Math.Sqrt(4 - 0.05 * 0.05);
            Assert.Equal(3, roots.GetLength(0));
            Assert.Equal(-0.05, Value(roots[1, 1]), 1e-9); Assert.Equal(-0.05, Value(roots[2, 1]), 1e-9);
            Assert.Equal(im, Math.Abs(Value(roots[1, 2])), 1e-9); Assert.Equal(-Value(roots[1, 2]), Value(roots[2, 2]), 1e-12);
            // Index1 reduces to x' = x, giving the finite root 1 plus an infinite one for the
            // algebraic z. The index-3 pendulum gets the status higher_index.
            var algebraic = Cell(w.Matrix("DAESpectrum(" + Index1 + ")"), 1);
            Assert.Equal(1, Value(algebraic[1, 1]), 1e-9); Assert.Equal("infinite", Worksheet.Text(algebraic[2, 0]));
            Assert.Equal("higher_index", Worksheet.Text(Worksheet.Row(Cell(w.Matrix("DAESpectrum(" + Pendulum + ")"), 0), "Status")));
        }

        [Fact]
        public void SteadyStateMistakesGiveThePluginsMessages()
        {
            using var w = new Worksheet();
            // An initial derivative of 1 contradicts a steady state, and a tolerance in seconds is
            // refused.
            Assert.Contains("производные равны нулю", w.Error("DAESteadyState(sys(x'(t)≡1-2*x(t),1,1),sys(DAEGuess(x(0),1),x'(0)≡1,2,1),t,0)"));
            Assert.Contains("допуск", w.Error("DAESteadyState(sys(x'(t)≡1-2*x(t),1,1),sys(DAEGuess(x(0),1),1,1),t,0,0,1*'s)"));
            string steady = "DAESteadyState(sys(x'(t)≡k-x(t),1,1),sys(DAEGuess(x(0),1),1,1),t,0)";
            // DAEEquilibria needs a DAESteadyState call, not DAESolve. It also needs a name that
            // occurs in the model and is not the time variable.
            Assert.Contains("DAESteadyState call", w.Error("DAEEquilibria(DAESolve(sys(x'(t)≡k-x(t),x(0)≡1,2,1),2),\"k\",mat(1,2,2,1))"));
            Assert.Contains("SCENARIO_PARAMETER_UNUSED", w.Error("DAEEquilibria(" + steady + ",\"q\",mat(1,2,2,1))"));
            Assert.Contains("time variable", w.Error("DAEEquilibria(" + steady + ",\"t\",5)"));
        }

        [Fact]
        public void JacobianMistakesGiveThePluginsMessages()
        {
            using var w = new Worksheet();
            w.Eval("k:=2");
            string call = "DAEJacobian(" + Decay + ",";
            // The refused calls are an unknown kind z, an unquoted kind, p or p-normalized without
            // the parameter as eighth argument, and an eighth argument with y, where it is allowed
            // only for combined.
            Assert.Contains("Поддерживаются y, yp, combined, p", w.Error(call + "\"z\")"));
            Assert.Contains("в кавычках", w.Error(call + "3)"));
            Assert.Contains("восьмым аргументом", w.Error(call + "\"p\")"));
            Assert.Contains("восьмым аргументом", w.Error(call + "\"p-normalized\",0,0,k)"));
            Assert.Contains("только к combined", w.Error(call + "\"y\",0,0,3)"));
        }

        [Fact]
        public void UnderdeterminedAndOverdeterminedSystemsAreRejected()
        {
            using var w = new Worksheet();
            // under uses x, z and u in two equations, two equations for three unknowns. The second
            // model has two equations for x alone. DAEStructure throws on both, while DAECheck
            // reports the failure in its Status and Message rows.
            string under = "sys(x'(t)≡-x(t)+z(t)+u(t),0≡z(t)-1,2,1),sys(x(0)≡0,1,1),t,0";
            Assert.Contains("недоопределена: уравнений 2, неизвестных 3", w.Error("DAEStructure(" + under + ")"));
            Assert.Contains("переопределена", w.Error("DAEStructure(sys(x'(t)≡-x(t),0≡x(t)-1,2,1),sys(x(0)≡0,1,1),t,0)"));
            var check = w.Matrix("DAECheck(" + under + ")");
            Assert.Equal("invalid model or options", Worksheet.Text(Worksheet.Row(check, "Status")));
            Assert.Contains("недоопределена", Worksheet.Text(Worksheet.Row(check, "Message")));
        }
    }
}
