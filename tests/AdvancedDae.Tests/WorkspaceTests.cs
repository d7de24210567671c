using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using AdvancedDae.SMathPlugin;
using SMath.Math.Numeric;
using Xunit;

namespace AdvancedDae.Tests
{
    /// <summary>The workspace window's evaluation path (Solve and Check buttons), reached by reflection: DaeWorkspace is a private nested class.</summary>
    public class WorkspaceTests
    {
        static TNumber Evaluate(Worksheet w, string formula, bool checkOnly, params string[] parameters)
        {
            var method = typeof(AdvancedDaePlugin).GetNestedType("DaeWorkspace", BindingFlags.NonPublic).GetMethod("Evaluate", BindingFlags.Static | BindingFlags.NonPublic);
            try { return (TNumber)method.Invoke(null, new object[] { formula, parameters, w.Profile, CancellationToken.None, checkOnly }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        [Fact]
        public void SolveAndCheckUseParametersFromTheirOwnStore()
        {
            using var w = new Worksheet();
            const string formula = "DAESolve(sys(x'(t)+k*x(t)≡t,x(0)≡0,2,1),4)";
            var record = (TMatrix)Evaluate(w, formula, false, "k:=2", "").obj;
            TMatrix names = (TMatrix)record[1, 0].obj, data = (TMatrix)record[2, 0].obj; int last = data.GetLength(0) - 1;
            Assert.Equal("x", Worksheet.Text(names[0, 1]));
            Assert.Equal(4, data[last, 0].obj.ToDouble());
            Assert.Equal(4 / 2.0 - 0.25 + Math.Exp(-8) / 4, data[last, 1].obj.ToDouble(), 1e-4);
            var check = (TMatrix)Evaluate(w, formula, true, "k:=2").obj;
            Assert.Equal(1, Worksheet.Row(check, "StructuralRank").obj.ToDouble());
            Assert.Equal("consistent", Worksheet.Text(Worksheet.Row(check, "Status")));
        }

        [Fact]
        public void MalformedParameterLineOrFormulaIsRejected()
        {
            using var w = new Worksheet();
            Assert.Contains("k:=2", Assert.Throws<ArgumentException>(() => Evaluate(w, "DAESolve(sys(x'(t)+k*x(t)≡t,x(0)≡0,2,1),4)", false, "k 2")).Message);
            Assert.Contains("Expected DAESolve", Assert.Throws<ArgumentException>(() => Evaluate(w, "sin(1)", true)).Message);
        }
    }
}
