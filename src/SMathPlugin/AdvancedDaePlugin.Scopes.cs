/*
 * Small state holders for the plugin's runs. A hybrid-run scope checks for cancellation and a time
 * limit and builds unit definitions. A verification scope turns times into axis numbers and
 * compares values. A boundary scope evaluates boundary residuals through a worksheet function and
 * records whether time ran out. A result scope encodes a solution path with a temporarily raised
 * cell limit. ResultScope reads the shared config, model, axis and stopwatch through its
 * BoundaryScope, so those fields must be set before it encodes.
 */
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using MNum = SMath.Math.Numeric;
using MSym = SMath.Math.Symbolic;
using Size = System.Drawing.Size;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPlugin, IPluginMenuExtender
    {
        private sealed class HybridRunScope
        {
            public Store context;

            public Stopwatch watch;

            public WorksheetOptions firstOptions;

            public double time;

            public Entry[] args;

            public Func<double> elapsed;

            /// <summary>
            /// Cancellation is checked before the time limit, so a cancelled run throws
            /// OperationCanceledException even when MaxSeconds has also passed. The time-limit
            /// error reports the current value of time.
            /// </summary>
            internal void ThrowIfStopped()
            {
                if (context.Cancel || context.ActionAborted)
                {
                    throw new OperationCanceledException();
                }
                if (watch.Elapsed.TotalSeconds > firstOptions.MaxSeconds)
                {
                    throw new DaeSolveException("TIME_LIMIT", time, LocalText(context, "Гибридный расчёт остановлен по MaximumTime", "Hybrid integration reached MaximumTime"));
                }
            }

            /// <summary>
            /// This either throws from ThrowIfStopped or returns false; it never returns true.
            /// </summary>
            internal bool CheckAndContinue()
            {
                ThrowIfStopped();
                return false;
            }

            /// <summary>
            /// Builds a "≡" definition: the left side is a call to the function named output.Item1
            /// with args[2], and the right side is 1.0 in the unit output.Item3. This needs args to
            /// hold at least three entries.
            /// </summary>
            internal Entry UnitDefinition(Tuple<string, int, MSym.MItem> output)
            {
                return new Entry("≡", TermType.Operator, new Entry(output.Item1, TermType.Function, args[2]), ToEntry(WorksheetModel.Scalar(1.0, output.Item3)));
            }

            internal double ElapsedSeconds()
            {
                return watch.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Auto layout lets the runtime order the two fields as it likes.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LocalizedAxis
        {
            public Func<string, string, string> say;

            public MSym.MItem axis;
        }

        private sealed partial class VerificationScope
        {
            public Func<string, string, string> say;

            public MSym.MItem axis;

            public WorksheetModel worksheet;
        }

        private sealed partial class VerificationScope
        {
            internal MNum.TNumber ToAxisNumber(double t)
            {
                return WorksheetModel.Scalar(t, axis);
            }

            /// <summary>
            /// Throws when Expr.Finite rejects the difference, for example when 1e308 minus -1e308
            /// overflows to infinity.
            /// </summary>
            internal double AbsoluteDifference(double first, double second)
            {
                double difference = Math.Abs(first - second);
                if (!Expr.Finite(difference))
                {
                    throw new ArgumentException(say("Разность вышла за числовой диапазон.", "A difference is outside the representable range."));
                }
                return difference;
            }

            /// <summary>
            /// The compiled delegate takes a double and two double arrays, as Model.Compile returns
            /// it for the variable given by name and index.
            /// </summary>
            internal Func<double, double[], double[], double> CompileVariable(Tuple<string, int, MSym.MItem> v)
            {
                return worksheet.Model.Compile(Expr.Var(v.Item1, v.Item2));
            }
        }

        private sealed class BoundaryScope
        {
            public bool timeExpired;

            public Stopwatch watch;

            public WorksheetOptions config;

            public Store context;

            public WorksheetModel model;

            public string boundary;

            public MSym.MItem axis;

            /// <summary>
            /// The time check is stored in timeExpired on every call before cancellation is tested.
            /// Afterwards, callers can tell a time stop from a cancellation.
            /// </summary>
            internal bool IsStopped()
            {
                timeExpired = watch.Elapsed.TotalSeconds > config.MaxSeconds;
                return timeExpired || context.Cancel || context.ActionAborted;
            }

            /// <summary>
            /// Builds an n×1 column matrix in which entry i carries model.StateUnits[i]. StateUnits
            /// must have at least values.Length entries.
            /// </summary>
            internal MNum.TNumber ToStateMatrix(double[] values)
            {
                MNum.TNumber[,] cells = new MNum.TNumber[values.Length, 1];
                for (int i = 0; i < values.Length; i++)
                {
                    cells[i, 0] = WorksheetModel.Scalar(values[i], model.StateUnits[i]);
                }
                return Matrix(cells);
            }

            /// <summary>
            /// Passes the start and end states as two column matrices to the worksheet function
            /// named by boundary, then turns each returned element into a double.
            /// </summary>
            internal double[] BoundaryResiduals(double[] a, double[] b)
            {
                return DynamicsVector(DynamicsCall(boundary, context, new[] { ToStateMatrix(a), ToStateMatrix(b) }), "краевые невязки").Select((MNum.TNumber v) => OptionNumber(v, null, "краевая невязка")).ToArray();
            }

            internal void ThrowIfCancellationRequested()
            {
                if (config.Solver.CancellationRequested())
                {
                    throw new OperationCanceledException();
                }
            }
        }

        private sealed class ResultScope
        {
            public int columns;

            public BoundaryScope boundaryScope;

            /// <summary>
            /// Multiplies as long so that large paths do not overflow int, for example 100000 times
            /// by 50000 columns gives 5e9.
            /// </summary>
            internal long CellCount(Solution path)
            {
                return (long)path.Times.Length * columns;
            }

            internal MNum.TNumber EncodePath(Solution path)
            {
                int maxResultCells = boundaryScope.config.MaxResultCells;
                // Raises the limit by this path's cell count, capped at int.MaxValue, so Encode
                // does not reject the path. For example, a limit of 1000 and a 200×3 path give
                // 1600. The finally block restores the old limit even if Encode throws.
                boundaryScope.config.MaxResultCells = (int)Math.Min(int.MaxValue, maxResultCells + CellCount(path));
                try
                {
                    return Encode(boundaryScope.model, path, boundaryScope.axis, boundaryScope.config, () => boundaryScope.watch.Elapsed.TotalSeconds, boundaryScope.ThrowIfCancellationRequested);
                }
                finally
                {
                    boundaryScope.config.MaxResultCells = maxResultCells;
                }
            }
        }
    }
}
