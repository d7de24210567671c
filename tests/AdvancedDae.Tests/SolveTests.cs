/*
 * Checks `DAESolve` in its short and full forms against x' + x = t and other closed-form cases.
 * The result is read back through `DAEAt`, `DAETime`, `DAEVar`, `DAENames`, `DAEData`, `DAEXY`,
 * `DAEEvents` and `DAEDiagnostics`. The error cases confirm that bad input returns the plugin's
 * own messages.
 */
using System;
using System.Linq;
using Xunit;

namespace AdvancedDae.Tests
{
    public class SolveTests
    {
        [Fact]
        public void ShortFormMatchesExactSolutionThroughEveryReader()
        {
            using var w = new Worksheet();
            // The short form solves on [0, 4] with 100 output intervals, so x = t − 1 + e^(−t) is
            // sampled at 101 points 0.04 apart.
            w.Eval("R:=DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)");
            Assert.Equal(2 - 1 + Math.Exp(-2), w.Number("DAEAt(R,\"x\",2)"), 1e-4);
            Assert.Equal(1.7 - 1 + Math.Exp(-1.7), w.Number("DAEAt(R,\"x\",1.7)"), 1e-4);
            var time = w.Matrix("DAETime(R)"); var x = w.Matrix("DAEVar(R,\"x\")");
            Assert.Equal(101, x.GetLength(0));
            for (int i = 0; i < 101; i++) Assert.Equal(time[i, 0].obj.ToDouble() - 1 + Math.Exp(-time[i, 0].obj.ToDouble()), x[i, 0].obj.ToDouble(), 1e-4);
            Assert.Equal(4, time[100, 0].obj.ToDouble());
            // The columns are time, each state, its derivative and the residual of equation 1.
            Assert.Equal(new[] { "time", "x", "x'", "F:1" }, Enumerable.Range(0, 4).Select(j => Worksheet.Text(w.Matrix("DAENames(R)")[0, j])));
            var data = w.Matrix("DAEData(R)"); var xy = w.Matrix("DAEXY(R,\"x\")");
            Assert.Equal(4, data.GetLength(1)); Assert.Equal(2, xy.GetLength(1));
            Assert.Equal(x[50, 0].obj.ToDouble(), xy[50, 1].obj.ToDouble());
            // Row 50 is t = 2, where x' = 1 − e^(−2). Column 3, the residual, must be near zero.
            Assert.Equal(1 - Math.Exp(-2), data[50, 2].obj.ToDouble(), 1e-4);
            Assert.True(Math.Abs(data[50, 3].obj.ToDouble()) < 1e-9);
            Assert.Equal(1, w.Matrix("DAEEvents(R)").GetLength(0));
            // Without a "table" argument, the diagnostics come back as text naming the default
            // method first.
            Assert.StartsWith("TR-BDF2", Worksheet.Text(new SMath.Math.Numeric.TNumber(w.Eval("DAEDiagnostics(R)"))));
            var table = w.Matrix("DAEDiagnostics(R,\"table\")");
            Assert.Equal("finished", Worksheet.Text(Worksheet.Row(table, "Status")));
            Assert.True(Worksheet.Row(table, "AcceptedSteps").obj.ToDouble() > 10);
        }

        [Fact]
        public void FullFormWithUnitsOptionsEventsAndGuess()
        {
            using var w = new Worksheet();
            w.Eval("U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,10*'s)");
            var value = w.Eval("DAEAt(U,\"x\",2*'s)");
            Assert.Equal(Math.Exp(-1), value.ToDouble(), 1e-4);
            Assert.Equal("m", value.Units.ToString());
            Assert.Contains("Ошибка размерности", w.Error("DAEAt(U,\"x\",2)"));
            // z = √x on the branch that the guess picks, so x' = −x + √x and x = (1 + e^(−t/2))².
            w.Eval("E:=DAESolve(sys(x'(t)≡-x(t)+z(t),z(t)^2≡x(t),2,1),sys(x(0)≡4,DAEGuess(z(0),1.5),2,1),t,0,3,DAEOptions(\"Method\",\"radau\",\"OutputIntervals\",50),sys(DAEEvent(x(t)-2,-1,1,\"half\"),1,1))");
            // At x = 4, z² = x has roots ±2. The guess 1.5 selects z = 2.
            Assert.Equal(2, w.Number("DAEAt(E,\"z\",0)"), 1e-6);
            var events = w.Matrix("DAEEvents(E)");
            Assert.Equal("half", Worksheet.Text(events[1, 0]));
            // Setting (1 + e^(−t/2))² = 2 gives e^(−t/2) = √2 − 1, so t = −2·ln(√2 − 1) ≈ 1.763.
            double hit = -2 * Math.Log(Math.Sqrt(2) - 1);
            Assert.Equal(hit, events[1, 1].obj.ToDouble(), 1e-3);
            var time = w.Matrix("DAETime(E)");
            // The "half" event is terminal, so the time axis ends at the crossing instead of at 3.
            Assert.Equal(hit, time[time.GetLength(0) - 1, 0].obj.ToDouble(), 1e-3);
            Assert.Equal(Math.Pow(1 + Math.Exp(-0.5), 2), w.Number("DAEAt(E,\"x\",1)"), 1e-4);
            // The positional form takes the method name as its last argument. Here "rk45" is
            // reported as a Dormand method.
            w.Eval("M:=DAESolve(sys(x'(t)≡-x(t),1,1),sys(x(0)≡1*'m,1,1),t,0,1,0,0,sys(x(t)≡1*'m,1,1),\"rk45\")");
            Assert.Contains("Dormand", Worksheet.Text(Worksheet.Row(w.Matrix("DAEDiagnostics(M,\"table\")"), "Method")));
            Assert.Equal(Math.Exp(-1), w.Number("DAEAt(M,\"x\",1)"), 1e-5);
        }

        [Fact]
        public void MistakesGiveThePluginsMessages()
        {
            using var w = new Worksheet();
            Assert.Contains("нет уравнений", w.Error("DAESolve(sys(x(0)≡1,1,1),4)"));
            // An unknown option name is echoed in the error message.
            Assert.Contains("Bogus", w.Error("DAESolve(sys(x'(t)≡-x(t),1,1),sys(x(0)≡1,1,1),t,0,1,DAEOptions(\"Bogus\",1))"));
            Assert.Contains("Метод", w.Error("DAESolve(sys(x'(t)≡-x(t),1,1),sys(x(0)≡1,1,1),t,0,1,0,0,0,\"nope\")"));
            w.Eval("R:=DAESolve(sys(x'(t)≡v(t),v'(t)≡-x(t),x(0)≡1,v(0)≡0,4,1),1)");
            // With both x and v unknown, `DAEAt` needs a variable name.
            Assert.Contains("несколько неизвестных", w.Error("DAEAt(R,1)"));
            Assert.Contains("нет ряда y", w.Error("DAEVar(R,\"y\")"));
        }
    }
}
