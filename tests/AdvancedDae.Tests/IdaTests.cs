/*
 * Checks the IDA method against x = t − 1 + e^−t (the solution of x' + x = t, x(0) = 0), along
 * with its event finding, its choice under auto, and its step limit.
 */
using System;
using Xunit;

namespace AdvancedDae.Tests
{
    public class IdaTests
    {
        /// <summary>
        /// Model stops inside the DAEOptions call, so each test appends options and closes both
        /// parentheses.
        /// </summary>
        const string Model = "DAESolve(sys(x'(t)+x(t)≡t,1,1),sys(x(0)≡0,1,1),t,0,4,DAEOptions(\"Method\",\"ida\"";

        [Fact]
        public void NativeIdaAgreesWithTheExactSolutionForEachLinearSolver()
        {
            using var w = new Worksheet();
            // Each pass overwrites R, first with the default dense LU solver, then with GMRES at
            // BDF order 2.
            foreach (var (options, solver) in new[] { ("", "Dense LU"), (",\"LinearSolver\",\"gmres\",\"BdfOrder\",2", "GMRES") })
            {
                w.Eval("R:=" + Model + options + "))");
                for (double t = 0.5; t <= 4; t += 0.5) Assert.Equal(t - 1 + Math.Exp(-t), w.Number("DAEAt(R,\"x\"," + t + ")"), 2e-4);
                var table = w.Matrix("DAEDiagnostics(R,\"table\")");
                Assert.Contains("IDA", Worksheet.Text(Worksheet.Row(table, "Method")));
                Assert.StartsWith(solver, Worksheet.Text(Worksheet.Row(table, "LinearSolver")));
                Assert.Equal(2, Worksheet.Row(table, "NativeBridgeVersion").obj.ToDouble());
            }
        }

        [Fact]
        public void NativeIdaFindsEventsAndServesAutoForAlgebraicStates()
        {
            using var w = new Worksheet();
            w.Eval("E:=" + Model + "),sys(DAEEvent(x(t)-1,1,1,\"one\"),1,1))");
            var events = w.Matrix("DAEEvents(E)");
            Assert.Equal("one", Worksheet.Text(events[1, 0]));
            // The event fires where t − 1 + e^−t = 1, at t ≈ 1.8414.
            Assert.Equal(1.8414056604369606, events[1, 1].obj.ToDouble(), 1e-4);
            w.Eval("A:=DAESolve(sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),2,1),sys(x(0)≡1,1,1),t,0,1,0,0,0,\"auto\")");
            Assert.Equal(Math.E, w.Number("DAEAt(A,\"x\",1)"), 1e-4);
            Assert.Contains("IDA", Worksheet.Text(Worksheet.Row(w.Matrix("DAEDiagnostics(A,\"table\")"), "Method")));
            // Three steps cannot cover [0, 4], so the run fails with STEP_LIMIT.
            Assert.Contains("STEP_LIMIT", w.Error(Model + ",\"MaximumSteps\",3))"));
        }
    }
}
