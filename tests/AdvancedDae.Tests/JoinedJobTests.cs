/*
 * Exercises the boundary-value, hybrid, fitting and verification front ends through a `Worksheet`
 * that evaluates worksheet expressions. Each test builds results with `Eval` and checks them
 * against closed-form solutions by reading values back with `Number`, `Matrix`, `Text` and `Row`.
 * Failures are checked by looking for the plugin's error codes or messages in the text returned by
 * `Error`. Tables such as `DAEEvents` keep a header in row 0, so row 1 is the first recorded
 * entry.
 */
using System;
using Xunit;

namespace AdvancedDae.Tests
{
    public class BoundaryTests
    {
        [Fact]
        public void MultipleShootingFindsTheExactSolution()
        {
            using var w = new Worksheet();
            // The residual is zero only when x(0) = 0 and x(1) = 1. For x'' = −x this gives x =
            // sin t / sin 1 and v(0) = 1 / sin 1, even though the guess passed in below is v(0) =
            // 1.
            w.Eval("B(ya,yb):=mat(el(ya,1),el(yb,1)-1,2,1)");
            w.Eval("S:=DAEBvp(sys(x'(t)≡v(t),v'(t)≡-x(t),2,1),sys(x(0)≡0,v(0)≡1,2,1),t,0,1,B)");
            Assert.Equal(1, w.Number("DAEAt(S,\"x\",1)"), 1e-6);
            Assert.Equal(1 / Math.Sin(1), w.Number("DAEAt(S,\"v\",0)"), 1e-5);
            Assert.Equal(Math.Sin(0.5) / Math.Sin(1), w.Number("DAEAt(S,\"x\",0.5)"), 1e-5);
            // Two segments put a knot at t = 1, where x' of the thrown body is exactly zero.
            w.Eval("C(ya,yb):=mat(el(ya,1),el(yb,1),2,1)");
            // With x(0) = x(2) = 0 and x = v0·t − 4.905·t², the start speed is v0 = 9.81. The
            // midpoint height is then 9.81 − 4.905 = 4.905, starting from the guess x'(0) = 1.
            w.Eval("P:=DAEBvp(sys(x''(t)≡-9.81,1,1),sys(x(0)≡0,x'(0)≡1,2,1),t,0,2,C,2)");
            Assert.Equal(9.81, w.Number("DAEAt(P,\"x'\",0)"), 1e-6);
            Assert.Equal(4.905, w.Number("DAEAt(P,\"x\",1)"), 1e-6);
        }
    }

    public class HybridTests
    {
        /// <summary>
        /// The shared prefix is one free-fall mode named "fly", starting at h = 1 and v = 0 at t =
        /// 0. Each test appends the end time and the remaining arguments.
        /// </summary>
        const string Ball = "sys(DAEMode(\"fly\",sys(h'(t)≡v(t),v'(t)≡-9.81,2,1)),1,1),sys(h(0)≡1,v(0)≡0,2,1),t,0,";

        [Fact]
        public void BouncingBallSwitchesAtEachImpact()
        {
            using var w = new Worksheet();
            // The guard h(t) with direction −1 fires as the ball reaches the floor falling. The
            // reset reverses the speed and scales it by 0.8, and the event is logged as "bounce".
            w.Eval("H:=DAEHybrid(" + Ball + "3,\"fly\",sys(DAETransition(\"fly\",\"fly\",h(t),-1,sys(v(t)≡-0.8*v(t),1,1),\"bounce\"),1,1))");
            var events = w.Matrix("DAEEvents(H)");
            Assert.Equal("bounce", Worksheet.Text(events[1, 0]));
            // The first impact happens when 1 = 9.81·t²/2, so t = √(2/9.81) ≈ 0.4515.
            Assert.Equal(Math.Sqrt(2 / 9.81), events[1, 1].obj.ToDouble(), 1e-4);
            // After the first bounce the ball rises with 0.8 of its impact speed.
            Assert.Equal(Math.Sqrt(2 / 9.81) * (1 + 1.6), events[2, 1].obj.ToDouble(), 1e-3);
            var table = w.Matrix("DAEDiagnostics(H,\"table\")");
            // `DAEEvents` has one header row, so every row after it counts as one transition.
            Assert.Equal(events.GetLength(0) - 1, Worksheet.Row(table, "Transitions").obj.ToDouble());
            Assert.Equal("fly", Worksheet.Text(Worksheet.Row(table, "FinalMode")));
            // t = 0.3 comes before the first impact, so h is still in plain free fall.
            Assert.Equal(1 - 9.81 * 0.09 / 2, w.Number("DAEAt(H,\"h\",0.3)"), 1e-4);
        }

        [Fact]
        public void NamedModesAndUnitsCarryTheStateAcrossSwitches()
        {
            using var w = new Worksheet();
            // T rises from 0 at rate 1 and switches to cooling at T = 1 (t = 1). It switches back
            // at T = 0 (t = 2) and cools again from t = 3. This gives T = 0.5 at both t = 1.5 and
            // t = 2.5.
            w.Eval("H:=DAEHybrid(sys(DAEMode(\"heat\",sys(T'(t)≡1,1,1)),DAEMode(\"cool\",sys(T'(t)≡-1,1,1)),2,1),sys(T(0)≡0,1,1),t,0,4,\"heat\",sys(DAETransition(\"heat\",\"cool\",T(t)-1,1),DAETransition(\"cool\",\"heat\",T(t),-1),2,1))");
            Assert.Equal(0.5, w.Number("DAEAt(H,\"T\",1.5)"), 1e-6);
            Assert.Equal(0.5, w.Number("DAEAt(H,\"T\",2.5)"), 1e-6);
            // Row 3 is the third switch at t = 3. With no label given, it is named after its modes
            // as "from → to".
            Assert.Equal("heat → cool", Worksheet.Text(w.Matrix("DAEEvents(H)")[3, 0]));
            w.Eval("U:=DAEHybrid(sys(DAEMode(\"a\",sys(h'(t)≡v(t),v'(t)≡-9.81*'m/'s^2,2,1)),DAEMode(\"b\",sys(h'(t)≡v(t),v'(t)≡0*'m/'s^2,2,1)),2,1),sys(h(0)≡1*'m,v(0)≡0*'m/'s,2,1),t,0,1*'s,\"a\",sys(DAETransition(\"a\",\"b\",h(t)-0.5*'m,-1),1,1),0,sys(h(t)≡1*'m,v(t)≡1*'m/'s,2,1))");
            // Mode b keeps the speed reached at h = 0.5 m.
            var h = w.Eval("DAEAt(U,\"h\",1*'s)");
            // Falling 0.5 m from rest takes t with 0.5 = 9.81·t²/2, so t = √(1/9.81). Mode b then
            // coasts at speed 9.81·t for the remaining 1 − t seconds.
            double hit = Math.Sqrt(1 / 9.81);
            Assert.Equal(0.5 - 9.81 * hit * (1 - hit), h.ToDouble(), 1e-3);
            Assert.Equal("m", h.Units.ToString());
        }

        [Fact]
        public void BadModesAndRunawaySwitchingAreRefused()
        {
            using var w = new Worksheet();
            // A bare `sys` in place of `DAEMode` entries is refused with a hint showing the
            // expected `DAEMode` form.
            Assert.Contains("DAEMode(name, equations)", w.Error("DAEHybrid(sys(sys(h'(t)≡v(t),v'(t)≡-9.81,2,1),1,1),sys(h(0)≡1,v(0)≡0,2,1),t,0,3,\"fly\",0)"));
            Assert.Contains("Unknown initial mode walk", w.Error("DAEHybrid(" + Ball + "3,\"walk\",0)"));
            // Two transitions out of "fly" with identical guards fire at the same instant, so the
            // run is refused as ambiguous.
            Assert.Contains("HYBRID_AMBIGUOUS", w.Error("DAEHybrid(" + Ball + "3,\"fly\",sys(DAETransition(\"fly\",\"fly\",h(t)-0.5,-1,0,\"a\"),DAETransition(\"fly\",\"fly\",h(t)-0.5,-1,0,\"b\"),2,1))"));
            // With the heat guard at T = 0.01, each heat-and-cool cycle lasts 0.02. Over [0, 4]
            // that means about 400 switches, and the run is expected to stop with
            // HYBRID_SWITCH_LIMIT.
            Assert.Contains("HYBRID_SWITCH_LIMIT", w.Error("DAEHybrid(sys(DAEMode(\"heat\",sys(T'(t)≡1,1,1)),DAEMode(\"cool\",sys(T'(t)≡-1,1,1)),2,1),sys(T(0)≡0,1,1),t,0,4,\"heat\",sys(DAETransition(\"heat\",\"cool\",T(t)-0.01,1),DAETransition(\"cool\",\"heat\",T(t),-1),2,1))"));
            Assert.Contains("inside a DAEHybrid block", w.Error("DAEMode(\"fly\",0)"));
        }
    }

    public class FitTests
    {
        /// <summary>
        /// The shared prefix fits parameter k of x' = −k·x, x(0) = 1 on [0, 1]. Each test appends
        /// the fitted variable, a measurement matrix and the k bounds.
        /// </summary>
        const string Model = "DAEFit(DAESolve(sys(x'(t)≡-k*x(t),x(0)≡1,2,1),t,0,1),\"k\",";

        [Fact]
        public void FitRecoversTheDecayRate()
        {
            using var w = new Worksheet();
            // The measurements 0.6065 and 0.3679 match e^(−0.5) and e^(−1), so the fit with bounds
            // 0.1 to 5 should return k ≈ 1.
            var fit = w.Matrix(Model + "\"x\",mat(0,1,0.5,0.6065,1,0.3679,3,2),0.1,5)");
            Assert.Equal(1, fit[0, 0].obj.ToDouble(), 2e-3);
            var summary = (SMath.Math.Numeric.TMatrix)fit[1, 0].obj;
            // "interior" means the estimate did not land on either bound.
            Assert.Equal("interior", Worksheet.Text(Worksheet.Row(summary, "Status")));
            var best = (SMath.Math.Numeric.TMatrix)fit[2, 0].obj;
            // The best-fit trajectory cell [1, 1] is compared with e^(−0.5k) using the fitted k,
            // so it holds the model value at t = 0.5.
            Assert.Equal(Math.Exp(-fit[0, 0].obj.ToDouble() * 0.5), best[1, 1].obj.ToDouble(), 1e-4);
        }

        [Fact]
        public void FitMistakesGiveThePluginsMessages()
        {
            using var w = new Worksheet();
            // A lower bound of 5 above an upper bound of 1 is refused.
            Assert.Contains("FIT_BOUNDS", w.Error(Model + "\"x\",mat(0,1,0.5,0.6065,1,0.3679,3,2),5,1)"));
            // The axis t has no units, so measurement times given in metres cause a dimension
            // error.
            Assert.Contains("Ошибка размерности: время измерения", w.Error(Model + "\"x\",mat(0*'m,1,0.5*'m,0.6065,1*'m,0.3679,3,2),0.1,5)"));
            // Only a single measurement row is supplied here, and it is refused.
            Assert.Contains("FIT_MEASUREMENTS", w.Error(Model + "\"x\",mat(0,1,1,2),0.1,5)"));
        }
    }

    public class VerifyTests
    {
        /// <summary>
        /// Verifies the solution of x' + x = t on [0, 4]. Each call appends a tolerance factor and,
        /// optionally, a second method.
        /// </summary>
        const string Model = "DAEVerify(DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4),";

        [Fact]
        public void VerifyComparesTighterTolerancesAndAnotherMethod()
        {
            using var w = new Worksheet();
            // The first tail only tightens tolerances by a factor of 100. The second keeps a
            // factor of 1 but switches to radau, so each pass compares against a different
            // reference run.
            foreach (string tail in new[] { "100)", "1,\"radau\")" })
            {
                var report = w.Matrix(Model + tail);
                // The report stacks a summary table, a per-output table and one more cell. In the
                // output table, column 2 of the x row must stay within 1e-3.
                Assert.Equal(3, report.GetLength(0));
                Assert.Equal("compared", Worksheet.Text(Worksheet.Row((SMath.Math.Numeric.TMatrix)report[0, 0].obj, "Comparison status")));
                var outputs = (SMath.Math.Numeric.TMatrix)report[1, 0].obj;
                Assert.Equal("x", Worksheet.Text(outputs[1, 0]));
                Assert.InRange(outputs[1, 2].obj.ToDouble(), 0, 1e-3);
            }
            var summary = (SMath.Math.Numeric.TMatrix)w.Matrix(Model + "100)")[0, 0].obj;
            // The tightened relative tolerance must equal the baseline divided by the factor 100.
            Assert.Equal(Worksheet.Row(summary, "Baseline relative tolerance").obj.ToDouble() / 100, Worksheet.Row(summary, "Tightened relative tolerance").obj.ToDouble(), 1e-15);
            // A factor of 1 without another method gives nothing to compare, so it is refused.
            Assert.Contains("greater than 1", w.Error(Model + "1)"));
        }
    }
}
