/*
 * Packs differential-equation solver results into SMath column-matrix records and reads them back
 * for interpolation. For delay equations, EncodeDelay writes a six-element record that DelayRecord
 * validates and DelayAt interpolates with cubic Hermite segments between stored knots. For DAE
 * results, SaveModel serializes the model's equations and tolerances to Base64 rows.
 * WithSavedModels appends those rows to the diagnostics table, PublicDiagnostics strips them
 * again, and SavedModels and JoinSavedModels read and concatenate them within size limits.
 * CheckTrajectory and TrajectoryTables validate DAE records, AtSeries interpolates one series, and
 * BuildDense and DiagnosticTable build the dense-output and key/value diagnostic tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using AdvancedDae.Core;

namespace AdvancedDae.SMathPlugin
{
    public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender, IDisposable
    {
        /// <summary>
        /// Builds the record as a column in a fixed order: magic text, units row, unit-bearing
        /// sample table, unitless dense knot table, event table, diagnostics. DelayRecord and
        /// DelayAt depend on these positions and on the dense width of 2*dimension+1. For example,
        /// dimension 2 gives dense columns t, y1, y2, y1', y2'.
        /// </summary>
        private static TNumber EncodeDelay(DelaySolution solution, MItem axis, MItem[] stateUnits)
        {
            int dimension = stateUnits.Length;
            // Column 0 holds the axis unit and column i+1 holds the unit of state i, each attached
            // to 1.0. DelayAt recovers the dimension as this row's column count minus one.
            TNumber[,] units = new TNumber[1, dimension + 1];
            units[0, 0] = WorksheetModel.Scalar(1.0, axis);
            for (int i = 0; i < dimension; i++) units[0, i + 1] = WorksheetModel.Scalar(1.0, stateUnits[i]);
            TNumber[,] values = new TNumber[solution.Times.Length, dimension + 1];
            for (int row = 0; row < solution.Times.Length; row++)
            {
                values[row, 0] = WorksheetModel.Scalar(solution.Times[row], axis);
                for (int column = 0; column < dimension; column++)
                    values[row, column + 1] = WorksheetModel.Scalar(solution.Values[row][column], stateUnits[column]);
            }
            // Dense knots are stored as plain numbers so that DelayAt can read them as doubles.
            // Units come from the units row instead.
            TNumber[,] dense = new TNumber[solution.KnotTimes.Length, 2 * dimension + 1];
            for (int row = 0; row < solution.KnotTimes.Length; row++)
            {
                dense[row, 0] = new TNumber(solution.KnotTimes[row]);
                for (int column = 0; column < dimension; column++)
                {
                    dense[row, column + 1] = new TNumber(solution.KnotValues[row][column]);
                    dense[row, dimension + column + 1] = new TNumber(solution.KnotDerivatives[row][column]);
                }
            }
            // Row 0 is a header, so zero events still yields a one-row table.
            TNumber[,] events = new TNumber[solution.Events.Length + 1, dimension + 2];
            events[0, 0] = Text("Event"); events[0, 1] = Text("Coordinate");
            for (int column = 0; column < dimension; column++) events[0, column + 2] = Text("y" + (column + 1).ToString());
            for (int row = 0; row < solution.Events.Length; row++)
            {
                EventHit hit = solution.Events[row];
                events[row + 1, 0] = Text(hit.Name);
                events[row + 1, 1] = WorksheetModel.Scalar(hit.Time, axis);
                for (int column = 0; column < dimension; column++)
                    events[row + 1, column + 2] = WorksheetModel.Scalar(hit.Values[column], stateUnits[column]);
            }
            // Two columns of key and value. Booleans are stored as 1 or 0.
            TNumber[,] diagnostics = new TNumber[,]
            {
                { Text("Method"), Text("Bogacki–Shampine 3(2), method of steps") },
                { Text("AcceptedSteps"), new TNumber(solution.AcceptedSteps) },
                { Text("RejectedSteps"), new TNumber(solution.RejectedSteps) },
                { Text("RightHandSideEvaluations"), new TNumber(solution.RightHandSideEvaluations) },
                { Text("ScheduledBreakpoints"), new TNumber(solution.PropagatedBreakpoints) },
                { Text("StoppedOnEvent"), new TNumber(solution.StoppedOnEvent ? 1 : 0) }
            };
            // The element order sets the record indices 0 to 5 that DelayRecord checks.
            return DynamicsColumn(new TNumber[] { Text(DelayResultMagic), Matrix(units), Matrix(values),
                Matrix(dense), Matrix(events), Matrix(diagnostics) }, false);
        }

        /// <summary>
        /// Accepts only a 6×1 column whose first element reads as DelayResultMagic and whose
        /// elements 1 to 5 are all matrices. Anything else throws ArgumentException. The inner
        /// table shapes are left for DelayAt to check.
        /// </summary>
        private static TMatrix DelayRecord(Entry raw, Store context)
        {
            TMatrix record = WorksheetModel.Eval(raw, context).obj as TMatrix;
            if (record == null || record.GetLength(0) != 6 || record.GetLength(1) != 1 || ReadText(record[0, 0]) != DelayResultMagic)
                throw new ArgumentException("Требуется результат DDESolve.");
            for (int i = 1; i < 6; i++) if (!(record[i, 0].obj is TMatrix)) throw new ArgumentException("Повреждён результат DDESolve.");
            return record;
        }

        /// <summary>
        /// Validates the units row and the dense table before use. There must be one units row, a
        /// dimension from 1 to 16, at least one knot, and 2*dimension+1 dense columns. The
        /// coordinate's unit must match the axis unit, and the third argument flags a unitless zero
        /// coordinate.
        /// </summary>
        private static TNumber DelayAt(TMatrix record, BaseEntry raw)
        {
            TMatrix unitRow = (TMatrix)record[1, 0].obj, dense = (TMatrix)record[3, 0].obj;
            int dimension = unitRow.GetLength(1) - 1;
            if (unitRow.GetLength(0) != 1 || dimension < 1 || dimension > 16 ||
                dense.GetLength(0) < 1 || dense.GetLength(1) != 2 * dimension + 1)
                throw new ArgumentException("Повреждена траектория DDESolve.");
            WorksheetModel.RequireSame(WorksheetModel.UnitOf(raw), WorksheetModel.UnitOf(unitRow[0, 0].obj), raw.IzZero && !raw.HasUnits, "координата DDEAt", "Ошибка размерности: ");
            // Coordinates outside the first and last knot times throw, so no extrapolation
            // happens. Knot times are taken to be ascending.
            double t = raw.ToDouble(), first = Real(dense[0, 0].obj, "узел DDE"), last = Real(dense[dense.GetLength(0) - 1, 0].obj, "узел DDE");
            if (t < first || t > last) throw new ArgumentException("Координата вне интервала DDESolve.");
            // Narrows to adjacent knots with dense[lo] ≤ t < dense[hi], except at the last knot.
            // For knots 0,1,2,3 and t=1.5, mid=1 gives lo=1 and mid=2 gives hi=2. With a single
            // knot, lo=hi=0, and the range check has already forced t to equal it.
            int lo = 0, hi = dense.GetLength(0) - 1;
            while (hi - lo > 1) { int mid = lo + (hi - lo) / 2; if (Real(dense[mid, 0].obj, "узел DDE") > t) hi = mid; else lo = mid; }
            double t0 = Real(dense[lo, 0].obj, "узел DDE"), t1 = Real(dense[hi, 0].obj, "узел DDE");
            double[] state = new double[dimension];
            MItem[] units = new MItem[dimension];
            for (int i = 0; i < dimension; i++)
            {
                units[i] = WorksheetModel.UnitOf(unitRow[0, i + 1].obj);
                double y0 = Real(dense[lo, i + 1].obj, "левое состояние DDE");
                // An exact hit on a knot returns the stored value. This also avoids dividing by a
                // zero width when there is only one knot.
                if (t == t0) state[i] = y0;
                else
                {
                    double y1 = Real(dense[hi, i + 1].obj, "правое состояние DDE");
                    if (t == t1) state[i] = y1;
                    else
                    {
                        // Derivative columns sit dimension places after the value columns. The
                        // width t1−t0 and the normalized position in (0,1) go to Solution.Hermite.
                        double m0 = Real(dense[lo, dimension + i + 1].obj, "левая производная DDE"), m1 = Real(dense[hi, dimension + i + 1].obj, "правая производная DDE");
                        state[i] = Solution.Hermite(y0, y1, m0, m1, t1 - t0, (t - t0) / (t1 - t0));
                    }
                }
            }
            // The interpolated doubles and their units are handed to ProcessState to build the
            // returned worksheet value.
            return ProcessState(state, units);
        }

        /// <summary>
        /// Copies a two-column diagnostics table and appends one row keyed by SavedModelsKey that
        /// holds the models matrix. PublicDiagnostics and SavedModels look for that row only in the
        /// last position.
        /// </summary>
        private static TNumber WithSavedModels(TNumber diagnostics, TNumber models)
        {
            TMatrix value = (TMatrix)diagnostics.obj;
            int rows = value.GetLength(0);
            TNumber[,] extended = new TNumber[rows + 1, 2];
            for (int row = 0; row < rows; row++) { extended[row, 0] = value[row, 0]; extended[row, 1] = value[row, 1]; }
            extended[rows, 0] = Text(SavedModelsKey); extended[rows, 1] = models;
            return Matrix(extended);
        }

        /// <summary>
        /// Removes the saved-models row if it is the last row. Otherwise it returns the input
        /// untouched, so tables without saved models pass through. An empty table or a table
        /// without exactly two columns throws.
        /// </summary>
        private static TNumber PublicDiagnostics(TNumber diagnostics)
        {
            TMatrix value = diagnostics.obj as TMatrix;
            if (value == null || value.GetLength(0) == 0 || value.GetLength(1) != 2) throw new ArgumentException("Повреждена таблица диагностики DAESolve.");
            int rows = value.GetLength(0);
            if (ReadText(value[rows - 1, 0]) != SavedModelsKey) return diagnostics;
            TNumber[,] result = new TNumber[rows - 1, 2];
            for (int row = 0; row < rows - 1; row++) { result[row, 0] = value[row, 0]; result[row, 1] = value[row, 1]; }
            return Matrix(result);
        }

        /// <summary>
        /// Only 8-row records can carry saved models, in the table at index 7. The method returns
        /// null when the record is shorter or the key row is absent. It throws if that row is
        /// present but its value is not a matrix of at most 1024 rows with the three columns
        /// SaveModel writes: start, end and Base64 text.
        /// </summary>
        private static TMatrix SavedModels(TMatrix record)
        {
            if (record.GetLength(0) != 8) return null;
            TMatrix metadata = record[7, 0].obj as TMatrix;
            if (metadata == null || metadata.GetLength(1) != 2 || metadata.GetLength(0) == 0) return null;
            int last = metadata.GetLength(0) - 1;
            if (ReadText(metadata[last, 0]) != SavedModelsKey) return null;
            TMatrix models = metadata[last, 1].obj as TMatrix;
            if (models == null || models.GetLength(1) != 3 || models.GetLength(0) > 1024)
                throw new ArgumentException("Повреждена модель плотного вывода DAESolve.");
            return models;
        }

        /// <summary>
        /// Merges saved models from two results. If one side is missing the other is returned, and
        /// null comes back when both are missing. The combined size is capped at 1024 rows and 16
        /// MiB (16777216 characters) of Base64 text. For example, 600 + 500 rows throws. A cell
        /// that does not read as text counts as zero characters.
        /// </summary>
        private static TNumber JoinSavedModels(TMatrix first, TMatrix next)
        {
            TMatrix previous = SavedModels(first), current = SavedModels(next);
            if (previous == null) return current;
            if (current == null) return previous;
            int rows = previous.GetLength(0), nextRows = current.GetLength(0);
            long bytes = 0;
            foreach (TMatrix models in new TMatrix[] { previous, current })
                for (int row = 0; row < models.GetLength(0); row++)
                    bytes += ReadText(models[row, 2])?.Length ?? 0;
            if (rows + nextRows > 1024 || bytes > 16L * 1024 * 1024)
                throw new ArgumentException("Превышен лимит сохранённых моделей продолжения.");
            return JoinRows(previous, current, null, 0, null);
        }

        /// <summary>
        /// Writes the model identity first and hashes only those bytes. The hash therefore depends
        /// on the equations and variable order, not on tolerances or scales. Tolerances and five
        /// scale arrays follow, and the whole buffer becomes one row of start, end and Base64 text.
        /// </summary>
        private static TNumber SaveModel(Model model, SolverOptions options, double start, double end, Action check, out string modelHash)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteModelIdentity(writer, model, check);
                // GetBuffer may return an array longer than the data written, so the current
                // position bounds the hashed bytes.
                modelHash = Digest(stream.GetBuffer(), (int)stream.Position);
                writer.Write(options.RelativeTolerance); writer.Write(options.AbsoluteTolerance); writer.Write(options.ConstraintTolerance);
                WriteScale(writer, options.AbsoluteTolerances); WriteScale(writer, options.DerivativeAbsoluteTolerances);
                WriteScale(writer, options.StateScales); WriteScale(writer, options.ResidualScales); WriteScale(writer, options.ConstraintScales);
                // WriteExpression checks the size limit before each node only. This final check
                // catches growth from the last node and from the tolerance data.
                if (stream.Length > SavedModelBytes) throw new ArgumentException("Модель слишком велика для сохранения плотного вывода DAESolve.");
                return Matrix(new TNumber[,] { { new TNumber(start), new TNumber(end), Text(Convert.ToBase64String(stream.ToArray())) } });
            }
        }

        /// <summary>
        /// Layout: a flag for a lowered constraint equation, the variable count and names, then the
        /// equation count and each expression tree. The order must stay in step with anything that
        /// reads these bytes back.
        /// </summary>
        private static void WriteModelIdentity(BinaryWriter writer, Model model, Action check)
        {
            string[] variables = model.OriginalVariableOrder; Expr[] equations = model.OriginalExpressions;
            writer.Write(model.LoweredConstraintEquation != 0); writer.Write(variables.Length);
            foreach (string name in variables) writer.Write(name);
            writer.Write(equations.Length);
            foreach (Expr expression in equations) WriteExpression(writer, expression, check);
        }

        /// <summary>
        /// Writes the tree in prefix order: first the kind byte, then the payload, then the
        /// children left before right. The callback runs before every node, so a long serialization
        /// can be interrupted from outside. The size check runs before each node, so an oversized
        /// tree stops early.
        /// </summary>
        private static void WriteExpression(BinaryWriter writer, Expr e, Action check)
        {
            if (writer.BaseStream.Length > SavedModelBytes) throw new ArgumentException("Модель слишком велика для сохранения плотного вывода DAESolve.");
            if (check != null) check();
            writer.Write((byte)e.Type);
            switch (e.Type)
            {
                // Variable derivative orders are stored as a single byte. Kinds without a case,
                // such as Time, write only the kind byte, which ReadExpression turns back into
                // Expr.Time().
                case Expr.Kind.Number: writer.Write(e.Value); break;
                case Expr.Kind.Variable: writer.Write(e.Name); writer.Write((byte)e.Order); break;
                case Expr.Kind.Unary: writer.Write(e.Name); WriteExpression(writer, e.Left, check); break;
                case Expr.Kind.Binary: writer.Write(e.Name); WriteExpression(writer, e.Left, check); WriteExpression(writer, e.Right, check); break;
            }
        }

        /// <summary>
        /// Mirrors WriteExpression's prefix order, reading the left child before the right. Nesting
        /// deeper than 128 levels or an unknown kind byte throws InvalidDataException, which bounds
        /// the recursion on stored data.
        /// </summary>
        private static Expr ReadExpression(BinaryReader reader, int depth)
        {
            if (depth > 128) throw new InvalidDataException();
            switch ((Expr.Kind)reader.ReadByte())
            {
                case Expr.Kind.Number: return Expr.Number(reader.ReadDouble());
                case Expr.Kind.Variable: return Expr.Var(reader.ReadString(), reader.ReadByte());
                case Expr.Kind.Time: return Expr.Time();
                case Expr.Kind.Unary: return Expr.Unary(reader.ReadString(), ReadExpression(reader, depth + 1));
                case Expr.Kind.Binary: return Expr.Binary(reader.ReadString(), ReadExpression(reader, depth + 1), ReadExpression(reader, depth + 1));
                default: throw new InvalidDataException();
            }
        }

        /// <summary>
        /// A null array is written as count 0, so null and empty arrays read back the same way, as
        /// null.
        /// </summary>
        private static void WriteScale(BinaryWriter writer, double[] values)
        {
            writer.Write(values == null ? 0 : values.Length);
            if (values != null) foreach (double value in values) writer.Write(value);
        }

        /// <summary>
        /// Counts outside 0 to 256 throw InvalidDataException before any allocation. A count of 0
        /// yields null, matching WriteScale.
        /// </summary>
        private static double[] ReadScale(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > 256) throw new InvalidDataException();
            if (count == 0) return null;
            double[] values = new double[count];
            for (int i = 0; i < count; i++) values[i] = reader.ReadDouble();
            return values;
        }

        /// <summary>
        /// Binary search for an exact match in column 0, which is taken to be ascending. There is
        /// no tolerance, so 1.0000001 does not match a stored 1.0. A null grid returns false.
        /// </summary>
        private static bool IsStoredTime(TMatrix grid, double t)
        {
            if (grid == null) return false;
            int lo = 0, hi = grid.GetLength(0) - 1;
            while (lo <= hi) { int mid = lo + (hi - lo) / 2; double value = Cell(grid, mid, 0); if (value == t) return true; if (value < t) lo = mid + 1; else hi = mid - 1; }
            return false;
        }

        private static TMatrix ReadTrajectory(Entry entry, Store context) { return CheckTrajectory(WorksheetModel.Eval(entry, context)); }

        /// <summary>
        /// A DAE record is a single column of 6 or 8 elements whose first element reads as Magic.
        /// The 8-element form also holds a dense table at index 6 and metadata at index 7.
        /// </summary>
        private static TMatrix CheckTrajectory(TNumber value)
        {
            TMatrix record = value.obj as TMatrix;
            if (record == null || record.GetLength(1) != 1 || (record.GetLength(0) != 6 && record.GetLength(0) != 8) || ReadText(record[0, 0]) != Magic)
                throw new ArgumentException("Первый аргумент должен быть результатом DAESolve.");
            return record;
        }

        /// <summary>
        /// Indices 1, 2 and 5 hold headers, data and units, and index 6 holds the dense table in
        /// 8-row records. Every table must share the data's column count, so a column index chosen
        /// from headers is valid in data, units and dense alike. The dense shape checks apply only
        /// when a dense table exists, because &amp;&amp; binds tighter than ||.
        /// </summary>
        private static void TrajectoryTables(TMatrix record, out TMatrix headers, out TMatrix data, out TMatrix units, out TMatrix dense)
        {
            headers = record[1, 0].obj as TMatrix; data = record[2, 0].obj as TMatrix; units = record[5, 0].obj as TMatrix;
            dense = record.GetLength(0) >= 8 ? record[6, 0].obj as TMatrix : null;
            if (headers == null || data == null || units == null || headers.GetLength(0) != 1 || headers.GetLength(1) != data.GetLength(1) ||
                units.GetLength(0) != 1 || units.GetLength(1) != data.GetLength(1) || data.GetLength(0) < 1 || dense != null && (dense.GetLength(1) != data.GetLength(1) || dense.GetLength(0) < 1))
                throw new ArgumentException("Повреждена таблица DAESolve.");
        }

        /// <summary>
        /// Returns scalar 0 with stride 0 when dense output is off, or when the cell budget allows
        /// fewer than two rows. The table has one time column, one column per output and one per
        /// original equation residual, and columns must cover all of them.
        /// </summary>
        private static TNumber BuildDense(WorksheetModel model, Solution solution, WorksheetOptions options, int columns, int maxCells, out int stride, Action check)
        {
            stride = 0;
            if (!options.DenseOutput) return new TNumber(0.0);
            double[] computed = solution.DenseTimes;
            int maximumOutputRows = maxCells / columns;
            if (maximumOutputRows < 2) return new TNumber(0.0);
            // Computes the ceiling of (n−1)/(maxRows−1), so the sampled points plus the forced
            // last point fit the budget. For 1001 points, maxCells 5000 and 10 columns, maxRows is
            // 500 and stride is 1498/499 = 3. That gives indices 0,3,…,999 plus 1000, which is 335
            // rows.
            stride = Math.Max(1, (computed.Length - 1 + maximumOutputRows - 2) / (maximumOutputRows - 1));
            List<int> taken = new List<int>();
            for (int i = 0; i < computed.Length - 1; i += stride) taken.Add(i);
            taken.Add(computed.Length - 1);
            TNumber[,] table = new TNumber[taken.Count, columns];
            for (int row = 0; row < taken.Count; row++)
            {
                // The check callback runs every 256 rows, when the low eight bits are zero.
                if ((row & 255) == 0 && check != null) check();
                table[row, 0] = new TNumber(computed[taken[row]]);
            }
            int column = 1;
            foreach (Tuple<string, int, MItem> output in model.Outputs)
            {
                // Each output is compiled once as a variable at its derivative order. It is then
                // evaluated from time, state and derivative at every kept point.
                Func<double, double[], double[], double> reader = model.Model.Compile(Expr.Var(output.Item1, output.Item2));
                for (int row = 0; row < taken.Count; row++)
                {
                    if ((row & 255) == 0 && check != null) check();
                    int index = taken[row]; table[row, column] = new TNumber(reader(computed[index], solution.DenseValues[index], solution.DenseDerivatives[index]));
                }
                column++;
            }
            // Residuals of the original equations are recorded at the same kept points after the
            // output columns.
            double[] residual = new double[model.Model.OriginalEquationCount];
            for (int row = 0; row < taken.Count; row++)
            {
                if ((row & 255) == 0 && check != null) check();
                int index = taken[row]; model.Model.OriginalResidual(computed[index], solution.DenseValues[index], solution.DenseDerivatives[index], residual);
                for (int i = 0; i < residual.Length; i++) table[row, column + i] = new TNumber(residual[i]);
            }
            return Matrix(table);
        }

        /// <summary>
        /// Interpolates from the dense table if there is one, otherwise from the data table. The
        /// range test is written in negated form, so a NaN time also throws.
        /// </summary>
        private static TNumber AtSeries(TMatrix headers, TMatrix data, TMatrix units, TMatrix dense, int column, double time, int derivativeOrder = 0)
        {
            TMatrix grid = dense ?? data; int lo = 0, hi = grid.GetLength(0) - 1;
            double first = Cell(grid, lo, 0), last = Cell(grid, hi, 0);
            if (!(time >= first) || !(time <= last)) throw new ArgumentException("Координата вне интервала результата; экстраполяция не выполняется.");
            string state = ReadText(headers[0, column]); int derivativeColumn = -1, stateColumn = -1;
            // Scans from column 1, skipping time. It finds the column named after this series plus
            // an apostrophe, which is its stored derivative, and the column whose name plus an
            // apostrophe equals this series, which is its parent state. If names repeat, the last
            // match wins.
            for (int i = 1; i < headers.GetLength(1); i++) { string header = ReadText(headers[0, i]); if (header == state + "'") derivativeColumn = i; if (header + "'" == state) stateColumn = i; }
            // Only derivative orders 0 and 1 are supported. Order 1 needs a stored derivative
            // column, and its unit is taken from that column.
            if (derivativeOrder < 0 || derivativeOrder > 1 || (derivativeOrder == 1 && derivativeColumn < 0)) throw new ArgumentException("Для ряда не сохранена запрошенная производная.");
            MItem unit = WorksheetModel.UnitOf(units[0, derivativeOrder == 0 ? column : derivativeColumn].obj);
            // Ends with adjacent rows lo and hi bracketing the time. When the time equals an inner
            // node, lo lands on it, so the t0 test below returns the stored value.
            while (hi - lo > 1) { int mid = (hi + lo) / 2; if (Cell(grid, mid, 0) <= time) lo = mid; else hi = mid; }
            double t0 = Cell(grid, lo, 0), t1 = Cell(grid, hi, 0);
            int localColumn = derivativeOrder == 0 ? column : derivativeColumn;
            if (time == t1) return WorksheetModel.Scalar(Cell(grid, hi, localColumn), unit);
            if (time == t0) return WorksheetModel.Scalar(Cell(grid, lo, localColumn), unit);
            double width = t1 - t0, s = (time - t0) / width;
            // A stored derivative gives cubic Hermite interpolation of the value, or of its
            // derivative when order 1 is asked.
            if (derivativeColumn >= 0)
                return WorksheetModel.Scalar(Hermite(Cell(grid, lo, column), Cell(grid, hi, column), Cell(grid, lo, derivativeColumn), Cell(grid, hi, derivativeColumn), width, s, derivativeOrder == 1), unit);
            // If this series is itself a derivative, it is the slope of the parent state's Hermite
            // curve, which passes through the stored derivative values at both ends.
            if (stateColumn >= 0)
                return WorksheetModel.Scalar(Hermite(Cell(grid, lo, stateColumn), Cell(grid, hi, stateColumn), Cell(grid, lo, column), Cell(grid, hi, column), width, s, true), unit);
            // Without any derivative pairing, interpolation is linear. For t0=0, t1=2, values 1
            // and 5 and time 0.5, s=0.25 gives 0.75+1.25=2.
            return WorksheetModel.Scalar(Cell(grid, lo, column) * (1 - s) + Cell(grid, hi, column) * s, unit);
        }

        private static double Cell(TMatrix m, int row, int col) { return Real(m[row, col].obj, "элемент траектории"); }

        /// <summary>
        /// Cubic Hermite on an interval of width h at normalized s, where the slopes da and db are
        /// per unit of time. The value form returns a at s=0 and b at s=1. The derivative form
        /// divides by h and returns da and db at the ends. For a=0, b=1, da=db=0, h=1 and s=0.5,
        /// the value is 0.5 and the derivative is 1.5.
        /// </summary>
        private static double Hermite(double a, double b, double da, double db, double h, double s, bool derivative)
        {
            if (derivative) return (6 * s * (1 - s) * (b - a)) / h + (1 - s) * (1 - 3 * s) * da + s * (3 * s - 2) * db;
            return a + s * (b - a) + s * (1 - s) * ((1 - s) * (a - b + h * da) + s * (b - a - h * db));
        }

        /// <summary>
        /// Builds key/value rows in a fixed order. Step extremes appear only after at least one
        /// accepted step. LastErrorNorm appears only when NativeBridgeVersion is 0 and the norm is
        /// finite. Native rows appear for version 1 or higher, and the BDF and native counters only
        /// from version 2.
        /// </summary>
        private static TNumber DiagnosticTable(SolverDiagnostics d, WorksheetModel model, double seconds, int events, int denseStride, string modelHash)
        {
            List<TNumber[]> rows = new List<TNumber[]>();
            // The delegate appends to the captured list, so the call order below is the row order
            // of the table.
            Action<string, TNumber> add = delegate (string key, TNumber value) { rows.Add(new TNumber[] { Text(key), value }); };
            add("Method", Text(d.Backend)); add("Status", Text(d.StoppedOnEvent ? "event" : "finished"));
            // Elapsed time carries the model's seconds unit, while the step sizes below carry the
            // axis unit.
            add("Elapsed", WorksheetModel.Scalar(seconds, model.SecondsUnit));
            add("AcceptedSteps", new TNumber(d.AcceptedSteps)); add("RejectedSteps", new TNumber(d.RejectedSteps));
            add("ResidualEvaluations", new TNumber(d.ResidualEvaluations)); add("JacobianEvaluations", new TNumber(d.JacobianEvaluations));
            add("NewtonIterations", new TNumber(d.NewtonIterations)); add("LinearSolves", new TNumber(d.LinearSolves)); add("Events", new TNumber(events));
            if (d.AcceptedSteps > 0)
            {
                add("MinimumAcceptedStep", WorksheetModel.Scalar(d.MinimumAcceptedStep, model.AxisUnit));
                add("MaximumAcceptedStep", WorksheetModel.Scalar(d.MaximumAcceptedStep, model.AxisUnit));
            }
            if (d.NativeBridgeVersion == 0 && d.AcceptedSteps > 0 && Expr.Finite(d.LastErrorNorm)) add("LastErrorNorm", new TNumber(d.LastErrorNorm));
            if (d.NativeBridgeVersion != 0)
            {
                add("NativeBridgeVersion", new TNumber(d.NativeBridgeVersion));
                add("LinearSolver", Text(d.NativeLinearSolver));
                if (d.NativeBridgeVersion >= 2)
                {
                    add("BdfLastOrder", new TNumber(d.NativeLastOrder));
                    add("BdfLastStep", WorksheetModel.Scalar(d.NativeLastStep, model.AxisUnit));
                    add("NativeNonlinearIterations", new TNumber(d.NativeNonlinearIterations));
                    add("NativeLinearIterations", new TNumber(d.NativeLinearIterations));
                    add("NativePreconditionerEvaluations", new TNumber(d.NativePreconditionerEvaluations));
                    add("NativeResidualEvaluations", new TNumber(d.NativeResidualEvaluations));
                    add("NativeJacobianEvaluations", new TNumber(d.NativeJacobianEvaluations));
                    add("NativeLinearConvergenceFailures", new TNumber(d.NativeLinearConvergenceFailures));
                }
            }
            add("MaxNormalizedResidual", new TNumber(d.MaxNormalizedResidual));
            add("MaxNormalizedConstraint", new TNumber(d.MaxNormalizedConstraint));
            add("EstimatedIndex", new TNumber(model.Model.EstimatedIndex));
            add("DenseStride", new TNumber(denseStride));
            // Taken from the plugin assembly's version metadata at run time.
            add("PluginVersion", Text(typeof(AdvancedDaePlugin).Assembly.GetName().Version.ToString()));
            // ModelSha256 is the last row here. A row appended by WithSavedModels goes after it,
            // where PublicDiagnostics and SavedModels expect to find it.
            add("ModelSha256", Text(modelHash));
            TNumber[,] table = new TNumber[rows.Count, 2];
            for (int i = 0; i < rows.Count; i++) { table[i, 0] = rows[i][0]; table[i, 1] = rows[i][1]; }
            return Matrix(table);
        }
    }
}
