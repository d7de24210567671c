/*
 * Covers delay equations, mass-matrix solves, continuation and checkpoint restarts, plus the
 * plugin's localized function list. Worksheet results are compared with hand-derived piecewise
 * solutions. Error cases are matched against the plugin's own messages and codes. The last test
 * calls `AdvancedDaePlugin.GetTermsHandled` directly with an English and a Russian session
 * profile.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using AdvancedDae.SMathPlugin;
using SMath.Manager;
using Xunit;

namespace AdvancedDae.Tests
{
    public class ProcessTests
    {
        // x' = −x(t−1), x = 1 before 0: x = 1−t on [0,1], 1−t+(t−1)²/2 on [1,2], then one more step of integration on [2,3].
        static double Steps(double t) => t <= 1 ? 1 - t : t <= 2 ? 1 - t + (t - 1) * (t - 1) / 2 : -0.5 + (t - 2) * (t - 2) / 2 - Math.Pow(t - 2, 3) / 6;

        [Fact]
        public void DelayEquationFollowsMethodOfSteps()
        {
            using var w = new Worksheet();
            w.Eval("f(t,y,lag):=-lag"); w.Eval("h(t):=1");
            // The arguments are derivative f, history h, delay 1, interval [0, 10] and 100 output
            // intervals, which gives 101 rows spaced 0.1 apart.
            w.Eval("D:=DDESolve(f,h,1,0,10,100)");
            foreach (double t in new[] { 0.5, 1, 2, 2.5 }) Assert.Equal(Steps(t), w.Number("DDEAt(D," + t.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"), 1e-6);
            var data = w.Matrix("DDEData(D)");
            Assert.Equal(101, data.GetLength(0));
            // Row 15 lies at 15 × 0.1 = 1.5, inside the second method-of-steps piece.
            Assert.Equal(1.5, data[15, 0].obj.ToDouble(), 12); Assert.Equal(Steps(1.5), data[15, 1].obj.ToDouble(), 6);
            var diagnostics = w.Matrix("DDEDiagnostics(D)");
            Assert.True(Worksheet.Row(diagnostics, "AcceptedSteps").obj.ToDouble() > 10);
            Assert.Equal(3, Worksheet.Row(diagnostics, "ScheduledBreakpoints").obj.ToDouble());
            Assert.Equal(0, Worksheet.Row(diagnostics, "StoppedOnEvent").obj.ToDouble());
            // With no event function, `DDEEvents` holds only its header row.
            Assert.Equal(1, w.Matrix("DDEEvents(D)").GetLength(0));
        }

        [Fact]
        public void DelayTerminalEventStopsTheRun()
        {
            using var w = new Worksheet();
            w.Eval("f(t,y,lag):=-lag"); w.Eval("h(t):=1"); w.Eval("g(t,y):=y");
            // g(t, y) = y crosses zero when x = 1 − t reaches 0 at t = 1. The first two extra
            // arguments are passed as tolerances 1e-7, and the crossing ends the run.
            w.Eval("E:=DDESolve(f,h,1,0,10,100,1e-7,1e-7,g)");
            var events = w.Matrix("DDEEvents(E)");
            // A header row plus one event row. The event is named after the function g.
            Assert.Equal(2, events.GetLength(0));
            Assert.Equal("g", Worksheet.Text(events[1, 0]));
            Assert.Equal(1, events[1, 1].obj.ToDouble(), 6);
            Assert.Equal(1, Worksheet.Row(w.Matrix("DDEDiagnostics(E)"), "StoppedOnEvent").obj.ToDouble());
            var data = w.Matrix("DDEData(E)");
            // The output table is cut off at the event, so its last time is 1 rather than 10.
            Assert.Equal(1, data[data.GetLength(0) - 1, 0].obj.ToDouble(), 6);
        }

        [Fact]
        public void DelayUnitsComeFromAxisAndHistory()
        {
            using var w = new Worksheet();
            // Dividing by 1 s turns the history's metres into a derivative in m/s. That makes x(2
            // s) = 1 − 2 + 0.5 = −0.5 m.
            w.Eval("f(t,y,lag):=-lag/(1*'s)"); w.Eval("h(t):=1*'m");
            w.Eval("D:=DDESolve(f,h,1*'s,0*'s,3*'s,30)");
            var x = w.Eval("DDEAt(D,2*'s)");
            Assert.Equal(-0.5, x.ToDouble(), 6); Assert.Equal("m", x.Units.ToString());
            // The axis carries seconds, so a unitless query time is a dimension error.
            Assert.Contains("Ошибка размерности", w.Error("DDEAt(D,2)"));
            w.Eval("k(t,y,lag):=-lag");
            // k returns metres instead of m/s, so its derivative fails the unit check.
            Assert.Contains("производная DDE", w.Error("DDESolve(k,h,1*'s,0*'s,3*'s,30)"));
        }

        [Fact]
        public void DelayMistakesGiveThePluginsMessages()
        {
            using var w = new Worksheet();
            w.Eval("f(t,y,lag):=-lag"); w.Eval("h(t):=1");
            // A delay of 0 is refused, because only positive constant delays are accepted.
            Assert.Contains("положительных постоянных задержек", w.Error("DDESolve(f,h,0,0,10,100)"));
            // Start and end times equal at 5 are refused, because the interval must be finite and
            // increasing.
            Assert.Contains("конечным и возрастающим", w.Error("DDESolve(f,h,1,5,5,100)"));
            w.Eval("D:=DDESolve(f,h,1,0,2,20)");
            // Time 3 lies outside the solved interval [0, 2].
            Assert.Contains("вне интервала DDESolve", w.Error("DDEAt(D,3)"));
            Assert.Contains("Требуется результат DDESolve", w.Error("DDEAt(1,1)"));
        }

        [Fact]
        public void MassMatrixSolveMatchesExactSolution()
        {
            using var w = new Worksheet();
            // The rows of mat(1,0,0,0,2,2) give x' = −x + z and 0 = z − 1. So z stays at 1 and x =
            // 1 − e^(−t).
            w.Eval("M:=DAEMassSolve(mat(1,0,0,0,2,2),sys(-x(t)+z(t),z(t)-1,2,1),sys(x(t),z(t),2,1),sys(x(0)≡0,1,1),t,0,5)");
            foreach (double t in new[] { 1.0, 5.0 }) Assert.Equal(1 - Math.Exp(-t), w.Number("DAEAt(M,\"x\"," + t + ")"), 1e-4);
            Assert.Equal(1, w.Number("DAEAt(M,\"z\",3)"), 1e-8);
            // Rows of M multiply the derivatives of the listed variables: x′+y′ = 0, y′ = −y.
            w.Eval("N:=DAEMassSolve(mat(1,1,0,1,2,2),sys(0,-y(t),2,1),sys(x(t),y(t),2,1),sys(x(0)≡0,y(0)≡1,2,1),t,0,2,DAEOptions(\"Method\",\"radau\"))");
            Assert.Equal(1 - Math.Exp(-2), w.Number("DAEAt(N,\"x\",2)"), 1e-4);
            Assert.Equal(Math.Exp(-2), w.Number("DAEAt(N,\"y\",2)"), 1e-4);
            // The two-variable mass matrix gets a single-entry right-hand side and is refused.
            Assert.Contains("правая часть матрицы масс", w.Error("DAEMassSolve(mat(1,0,0,1,2,2),sys(-x(t),2,1),sys(x(t),z(t),2,1),sys(x(0)≡0,1,1),t,0,5)"));
            // Listing x twice as a state is refused.
            Assert.Contains("переменные один раз", w.Error("DAEMassSolve(mat(1,0,0,0,2,2),sys(-x(t)+z(t),z(t)-1,2,1),sys(x(t),x(t),2,1),sys(x(0)≡0,1,1),t,0,5)"));
        }

        [Fact]
        public void ContinueExtendsTrajectoryAndReconcilesAlgebraicStates()
        {
            using var w = new Worksheet();
            w.Eval("R:=DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)");
            // Continuing from t = 4 to 8 keeps the same solution, x = t − 1 + e^(−t), so x(8) = 7
            // + e^(−8).
            w.Eval("Q:=DAEContinue(R,sys(x'(t)+x(t)≡t,1,1),t,8)");
            Assert.Equal(7 + Math.Exp(-8), w.Number("DAEAt(Q,\"x\",8)"), 1e-4);
            // The continued result still answers inside the first run's span [0, 4].
            Assert.Equal(1 + Math.Exp(-2), w.Number("DAEAt(Q,\"x\",2)"), 1e-4);
            // An end time of 4 does not extend the run, so it is refused.
            Assert.Contains("возрастающий интервал", w.Error("DAEContinue(R,sys(x'(t)+x(t)≡t,1,1),t,4)"));
            // Here z = 2x makes x' = x, so x = e^t and z = 2e^t. The continuation with radau must
            // reproduce z(1.5) = 2e^1.5 for the algebraic state.
            w.Eval("A:=DAESolve(sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),x(0)≡1,3,1),1)");
            w.Eval("B:=DAEContinue(A,sys(x'(t)≡-x(t)+z(t),z(t)≡2*x(t),2,1),t,2,DAEOptions(\"Method\",\"radau\"))");
            Assert.Equal(2 * Math.Exp(1.5), w.Number("DAEAt(B,\"z\",1.5)"), 1e-3);
            w.Eval("U:=DAESolve(sys(x'(t)≡-x(t)/(2*'s),1,1),sys(x(0)≡1*'m,1,1),t,0,2*'s)");
            // x = e^(−t/2) m, so continuing a run that ended at 2 s gives e^(−2) m at 4 s.
            var x = w.Eval("DAEAt(DAEContinue(U,sys(x'(t)≡-x(t)/(2*'s),1,1),t,4*'s),\"x\",4*'s)");
            Assert.Equal(Math.Exp(-2), x.ToDouble(), 1e-4); Assert.Equal("m", x.Units.ToString());
        }

        [Fact]
        public void RestartFromCheckpointKeepsItsChecks()
        {
            using var w = new Worksheet();
            w.Eval("R:=DAESolve(sys(x'(t)+x(t)≡t,x(0)≡0,2,1),4)");
            // The checkpoint is a 7-element vector. The tests below tamper with single elements of
            // it.
            w.Eval("C:=DAECheckpoint(R)");
            Assert.Equal(7 + Math.Exp(-8), w.Number("DAEAt(DAERestart(C,sys(x'(t)+x(t)≡t,1,1),t,8),\"x\",8)"), 1e-4);
            // Restarting with different equations (2x instead of x) is refused.
            Assert.Contains("DAE_RESTART_MODEL", w.Error("DAERestart(C,sys(x'(t)+2*x(t)≡t,1,1),t,8)"));
            Assert.Contains("возрастающий интервал", w.Error("DAERestart(C,sys(x'(t)+x(t)≡t,1,1),t,4)"));
            // Element 2 is swapped for another version string, which triggers
            // DAE_CHECKPOINT_VERSION.
            w.Eval("V:=mat(el(C,1),\"2.0.0.0\",el(C,3),el(C,4),el(C,5),el(C,6),el(C,7),7,1)");
            Assert.Contains("DAE_CHECKPOINT_VERSION", w.Error("DAERestart(V,sys(x'(t)+x(t)≡t,1,1),t,8)"));
            // Element 5 is swapped for an unrelated matrix, so the checkpoint no longer validates.
            w.Eval("S:=mat(el(C,1),el(C,2),el(C,3),el(C,4),mat(4,3,0,0,1,4),el(C,6),el(C,7),7,1)");
            Assert.Contains("DAE_CHECKPOINT_INVALID", w.Error("DAERestart(S,sys(x'(t)+x(t)≡t,1,1),t,8)"));
            Assert.Contains("DAE_CHECKPOINT_INVALID", w.Error("DAERestart(1,sys(x'(t)+x(t)≡t,1,1),t,8)"));
        }

        [Fact]
        public void FunctionListSpeaksTheChosenLanguage()
        {
            // The Basic Cyrillic block serves as the test for Russian text.
            var cyrillic = new Regex("[\u0400-\u04FF]");
            var plugin = new AdvancedDaePlugin();
            TermInfo[] Terms(string language) => plugin.GetTermsHandled(new SessionProfile { CurrentLanguage = new LanguageInfo { Abbr = language } });
            var english = Terms("ENG");
            // No English description or argument text may contain Cyrillic. The query lists any
            // offending term names so a failure shows them.
            Assert.Empty(english.Where(t => cyrillic.IsMatch(t.Description) || t.Arguments.Any(a => cyrillic.IsMatch(a.Text))).Select(t => t.Text));
            Assert.Contains(english, t => t.Text == "DDESolve" && t.Description.Contains("constant delays"));
            var russian = Terms("RUS");
            // Both languages must expose the same set size of functions, and every Russian
            // description must be written in Cyrillic.
            Assert.Equal(english.Length, russian.Length);
            Assert.All(russian, t => Assert.Matches(cyrillic, t.Description));
            Assert.Contains(russian, t => t.Text == "DDESolve" && t.Description == "Явная система с постоянными задержками. Метод шагов RK3(2)." && t.Arguments[0].Text == "имя f(t,y,lag)");
        }
    }
}
