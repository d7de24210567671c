/*
 * Solves boundary-value problems in segments, saves and restores solution checkpoints, continues
 * and joins trajectories, opens the workspace window, and registers help entries for the dynamics
 * functions. A trajectory is a one-column matrix of tables: TrajectoryTables splits out names,
 * data rows, units and an optional dense table, and JoinTrajectories rebuilds that shape after a
 * boundary solve or a continuation. A checkpoint stores the last data row with two SHA-256 hex
 * digests: one over the saved model and one over the whole record. Restart checks both before
 * solving again. The static solving flag stops a restart inside a running integration, and the
 * static workspace field keeps one workspace window open at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin {
public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender {
    /// <summary>
    /// Builds a DAESolve-style argument list from the boundary call. It solves the boundary problem
    /// over a number of intervals and joins the encoded segments in order. The cell budget is
    /// checked before solving and again once segment sizes are known. For example, 3 intervals with
    /// OutputIntervals 100, two outputs and one equation unit give 3 × 101 × 4 = 1212 cells, which
    /// is compared with MaxResultCells.
    /// </summary>
    static TNumber SolveBoundary(Entry[] args, Store context) {
        var watch = Stopwatch.StartNew();
        var start = WorksheetModel.ReadNumber(args[3], context, "начальная граница");
        var end = WorksheetModel.ReadNumber(args[4], context, "конечная граница");
        var axis = WorksheetModel.UnitOf(end);
        // The third argument is true only when the start is a unitless zero, so a bare 0 start is
        // passed to RequireSame with that flag set.
        WorksheetModel.RequireSame(WorksheetModel.UnitOf(start), axis, start.IzZero && !start.HasUnits, "начальная граница", "Ошибка размерности: ");
        var optionTable = args.Length >= 9 ? args[8] : null;
        var options = OptionMap(optionTable, context);
        // Slots 5 and 6 hold the boundary function and interval count in this call, so they are
        // replaced with "0" placeholders. Slot 7 is copied when present.
        var solveArgs = new[] { args[0], args[1], args[2], args[3], args[4], new Entry("0"), new Entry("0"), args.Length >= 8 ? args[7] : new Entry("0") };
        var model = new WorksheetModel(context, solveArgs, args[2], start.ToDouble(), axis, ReadIndexReduction(options));
        // The last argument is the span length, end minus start, in the axis's numeric value.
        var config = ParseOptions(optionTable, options, context, model, null, end.ToDouble() - start.ToDouble());
        // Without a seventh argument the problem uses 3 intervals. Otherwise the value is read
        // with the limits 2 and 8.
        int intervals = args.Length >= 7 ? WorksheetModel.ReadInt(args[6], context, "число участков", 2, 8) : 3;
        if (intervals * (1L + config.Solver.OutputIntervals) * (model.Outputs.Count + model.EquationUnits.Length + 1) > config.MaxResultCells)
            throw new ArgumentException("Уменьшите OutputIntervals для краевой задачи.");
        var bounds = new BoundaryScope { watch = watch, config = config, context = context, model = model, boundary = DynamicsFunction(args[5], 2, context), axis = axis };
        // Ties solver cancellation to the boundary scope, so a stop or time limit ends the
        // integration. The catch below turns the cancellation into a MaximumTime message only when
        // timeExpired was set. Any other cancellation passes on unchanged.
        config.Solver.CancellationRequested = bounds.IsStopped;
        try {
            var results = new ResultScope { columns = model.Outputs.Count + model.EquationUnits.Length + 1, boundaryScope = bounds };
            TNumber Segment(Solution segment) => results.EncodePath(segment);
            // The shooting tolerance is the solver's relative tolerance, but never below 1e-10.
            var segments = DynamicsAnalysis.BoundaryValue(model.Model, start.ToDouble(), end.ToDouble(), model.Initial,
                bounds.BoundaryResiduals, intervals, config.Solver, Math.Max(1e-10, config.Solver.RelativeTolerance));
            long total = segments.Sum(results.CellCount);
            if (total > config.MaxResultCells) throw new ArgumentException("Превышен MaxResultCells краевой задачи.");
            // Splits the remaining budget evenly across the segments. The cast applies before the
            // division: with 500000 allowed, 20000 used and 3 segments, each segment gets 160000.
            config.MaxResultCells = (int)(config.MaxResultCells - total) / segments.Length;
            var result = Segment(segments[0]);
            // Each later segment is encoded, checked and appended to the growing result.
            // ProcessAbort runs between joins so a long chain can be stopped. No context is passed
            // to JoinTrajectories, so its own MaxResultCells check is skipped; only the fixed
            // JoinRows cap applies.
            foreach (var next in segments.Skip(1)) {
                context.ProcessAbort();
                result = JoinTrajectories(CheckTrajectory(result), CheckTrajectory(Segment(next)));
            }
            return result;
        } catch (OperationCanceledException) when (bounds.timeExpired) { throw new ArgumentException("Пристрелка остановлена по MaximumTime."); }
    }
    /// <summary>
    /// Adds one DAECheckpoint entry and five DAERestart entries. The restart entries take the first
    /// 4 to 8 parameter names, one entry per argument count.
    /// </summary>
    static void AddCheckpointTerms(List<TermInfo> terms, SessionProfile profile) {
        string L (string ru, string en) => LocalText(profile, ru, en);
        terms.Add(Term("DAECheckpoint", L("Сохраняет конечное состояние решения для возобновления.", "Stores the final solution state for restart."), L("решение", "solution")));
        var names = new[] { L("контрольная точка", "checkpoint"), L("уравнения", "equations"), L("координата", "coordinate"), L("новый конец", "new endpoint"), L("настройки", "options"), L("события", "events"), L("единицы", "units"), L("метод", "method") };
        for (int count = 4; count <= names.Length; count++) terms.Add(Term("DAERestart", L("Возобновляет совместимую модель из сохранённого состояния.", "Restarts a compatible model from the saved state."), names.Take(count).ToArray()));
    }
    /// <summary>
    /// Returns false when the call is neither a one-argument DAECheckpoint nor a DAERestart with 4
    /// to 8 arguments, leaving it for other handlers. The solving flag is set for the whole restart
    /// and cleared in finally even when the restart throws. A restart started while another solve
    /// is running is rejected before anything is evaluated.
    /// </summary>
    static bool TryCheckpoint(Entry call, Store context, out TNumber result) {
        result = null;
        if (call.Text == "DAECheckpoint" && call.ArgsCount == 1) {
            result = CreateCheckpoint(ReadTrajectory(call.Items[0], context), context);
            return true;
        }
        if (call.Text != "DAERestart" || call.ArgsCount < 4 || call.ArgsCount > 8) return false;
        if (solving) throw CheckpointError(context, "DAE_RESTART_NESTED", "Возобновление внутри интегрируемой модели недопустимо.", "A model cannot restart itself during integration.");
        // Evaluates to null when the first argument is not a matrix, and RestartCheckpoint then
        // rejects it as invalid.
        var record = WorksheetModel.Eval(call.Items[0], context).obj as TMatrix;
        solving = true;
        try { result = RestartCheckpoint(record, call.Items, context); } finally { solving = false; }
        return true;
    }
    /// <summary>
    /// Builds the 7×1 checkpoint record: schema, producer version, model hash, names, one state
    /// row, units, and a checksum over all of these. The trajectory's last data row must have
    /// exactly the same time as the last saved model entry, so the state matches that model.
    /// </summary>
    static TNumber CreateCheckpoint(TMatrix trajectory, Store context) {
        TrajectoryTables(trajectory, out var names, out var data, out var units, out _);
        var saved = SavedModels(trajectory);
        if (saved == null || saved.GetLength(0) == 0) throw CheckpointError(context, "DAE_CHECKPOINT_LEGACY", "Пересчитайте исходный лист. В этом результате отсутствует сохранённая модель.", "Recalculate the original worksheet. This result has no saved model.");
        // The last data row is the final solution state, and the last saved row is the model that
        // produced it.
        int last = data.GetLength(0) - 1, savedLast = saved.GetLength(0) - 1;
        if (Cell(data, last, 0) != Cell(saved, savedLast, 1)) throw InvalidCheckpoint(context);
        string modelHash = SavedIdentity(ReadText(saved[savedLast, 2]), context);
        var stateValues = new TNumber[1, names.GetLength(1)];
        // stateValues has one row, so its Length equals the number of named columns.
        for (int col = 0; col < stateValues.Length; col++) stateValues[0, col] = new TNumber(Cell(data, last, col));
        var state = new TMatrix(stateValues);
        string version = CheckpointProducer.ToString();
        string checksum = CheckpointChecksum(version, modelHash, names, state, units, context);
        return Matrix(new TNumber[,] {
            { Text(CheckpointSchema) },
            { Text(version) },
            { Text(modelHash) },
            { new TNumber(names) },
            { new TNumber(state) },
            { new TNumber(units) },
            { Text(checksum) } });
    }
    /// <summary>
    /// Checks the record shape, schema, version and checksum before anything is solved. A producer
    /// version is accepted only with the same major number and no newer than the current one; with
    /// 2.3 current, 2.0 through 2.3 pass and 2.4 or 3.0 fail. The callback runs on the rebuilt
    /// worksheet and checks that its model hash and column units match the record.
    /// </summary>
    static TNumber RestartCheckpoint(TMatrix record, Entry[] arguments, Store context) {
        if (record == null || record.GetLength(0) != 7 || record.GetLength(1) != 1 || ReadText(record[0, 0]) != CheckpointSchema)
            throw InvalidCheckpoint(context);
        string creator = ReadText(record[1, 0]);
        if (!Version.TryParse(creator, out var version) || version.Major != CheckpointProducer.Major || version.CompareTo(CheckpointProducer) > 0)
            throw CheckpointError(context, "DAE_CHECKPOINT_VERSION", "Для этой контрольной точки требуется совместимая версия Advanced DAE.", "This checkpoint requires a compatible Advanced DAE version.");
        string modelHash = ReadText(record[2, 0]);
        var names = record[3, 0].obj as TMatrix;
        var data = record[4, 0].obj as TMatrix;
        var units = record[5, 0].obj as TMatrix;
        // Recomputes the checksum from the stored fields with the stored version string. Any edit
        // to a field, or to the checksum itself, makes the ordinal comparison fail.
        if (!string.Equals(ReadText(record[6, 0]), CheckpointChecksum(creator, modelHash, names, data, units, context), StringComparison.Ordinal))
            throw InvalidCheckpoint(context);
        return Solve(ContinuationInputs(names, data, units, arguments), context, null,
            worksheet => {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream)) {
                    WriteModelIdentity(writer, worksheet.Model, () => CheckAnalysisCancellation(context));
                    // GetBuffer can be longer than the data written, so only the bytes up to
                    // Position are hashed. This matches how SavedIdentity hashes the saved model.
                    if (Digest(stream.GetBuffer(), (int)stream.Position) != modelHash) throw CheckpointError(context, "DAE_RESTART_MODEL", "Уравнения или значения параметров отличаются от сохранённой модели.", "The equations or parameter values differ from the saved model.");
                }
                // The expected columns are time, each output label, and F:1, F:2 and so on for
                // equation units. The record must name exactly these columns, in any order, with
                // matching units.
                var expectedUnits = new Dictionary<string, MItem>(StringComparer.Ordinal) { { "time", worksheet.AxisUnit } };
                foreach (var output in worksheet.Outputs) expectedUnits.Add(WorksheetModel.Label(output.Item1, output.Item2), output.Item3);
                for (int i = 0; i < worksheet.EquationUnits.Length; i++) expectedUnits.Add("F:" + (i + 1), worksheet.EquationUnits[i]);
                if (expectedUnits.Count != names.GetLength(1)) throw InvalidCheckpoint(context);
                for (int i = 0; i < names.GetLength(1); i++) {
                    string name = ReadText(names[0, i]);
                    if (!expectedUnits.TryGetValue(name, out var expected)) throw InvalidCheckpoint(context);
                    WorksheetModel.RequireSame(expected, WorksheetModel.UnitOf(units[0, i].obj), false, name, LocalText(context, "Несовместимая размерность контрольной точки: ", "Incompatible checkpoint units: "));
                }
            });
    }
    /// <summary>
    /// Parses a saved model to check its structure, then returns the SHA-256 of the bytes actually
    /// read. The encoded length is capped first: for a 300-byte limit, 4 × (302 / 3) = 400 Base64
    /// characters. The model has a flag, 1 to 128 strings and 1 to 128 expressions. Bytes after the
    /// last expression are not part of the hash. Format, argument, I/O and data errors, including
    /// reading past the end, all become the invalid-checkpoint error. Cancellation is not caught
    /// and passes through.
    /// </summary>
    static string SavedIdentity(string value, Store context) {
        try {
            if (value == null) throw new InvalidDataException();
            const int maximumValueCharacters = 4 * ((SavedModelBytes + 2) / 3);
            if (value.Length > maximumValueCharacters) throw new InvalidDataException();
            byte[] bytes = Convert.FromBase64String(value);
            if (bytes.Length > SavedModelBytes) throw new InvalidDataException();
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream)) {
                reader.ReadBoolean();
                int count = reader.ReadInt32();
                if (count < 1 || count > 128) throw new InvalidDataException();
                for (int i = 0; i < count; i++) reader.ReadString();
                count = reader.ReadInt32();
                if (count < 1 || count > 128) throw new InvalidDataException();
                for (int i = 0; i < count; i++) {
                    CheckAnalysisCancellation(context);
                    ReadExpression(reader, 1);
                }
                return Digest(bytes, (int)stream.Position);
            }
        } catch (Exception error) when (error is FormatException || error is ArgumentException || error is IOException || error is InvalidDataException) {
            throw InvalidCheckpoint(context);
        }
    }
    /// <summary>
    /// Checks the record's fields before hashing them, and throws the invalid-checkpoint error on
    /// any failure. The model hash must be 64 characters, as Digest produces. Names, state and
    /// units must each be a single row of the same width, from 2 to 257 columns, with time first.
    /// Each label must be non-empty, at most 512 characters and unique. Each state value must be
    /// unitless, and Real of its unit cell must equal 1.
    /// </summary>
    static string CheckpointChecksum(string version, string modelHash, TMatrix names, TMatrix state, TMatrix units, Store context) {
        if (modelHash == null || modelHash.Length != 64 || names == null || state == null || units == null || names.GetLength(0) != 1 || state.GetLength(0) != 1 || units.GetLength(0) != 1 || names.GetLength(1) < 2 || names.GetLength(1) > 257 || names.GetLength(1) != state.GetLength(1) || names.GetLength(1) != units.GetLength(1) || ReadText(names[0, 0]) != "time") throw InvalidCheckpoint(context);
        var labels = new HashSet<string>(StringComparer.Ordinal);
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream)) {
            writer.Write(CheckpointSchema); writer.Write(version); writer.Write(modelHash);
            for (int col = 0; col < names.GetLength(1); col++) {
                CheckAnalysisCancellation(context);
                string label = ReadText(names[0, col]);
                if (string.IsNullOrEmpty(label) || label.Length > 512 || !labels.Add(label) || state[0, col].obj.HasUnits || Real(units[0, col].obj, label) != 1) throw InvalidCheckpoint(context);
                // Writes any zero as 0.0, so that negative zero, which BinaryWriter stores as a
                // different bit pattern, gives the same checksum.
                writer.Write(label); writer.Write(Cell(state, 0, col) == 0 ? 0.0 : Cell(state, 0, col));
                // A unit is hashed by its term list: each term's text, type code and argument
                // count, after the term count.
                var terms = units[0, col].obj.ToTerms(); writer.Write(terms.Length);
                foreach (var term in terms) { writer.Write(term.Text); writer.Write((int)term.Type); writer.Write(term.ArgsCount); }
            }
            return Digest(stream.GetBuffer(), (int)stream.Position);
        }
    }
    /// <summary>
    /// Checks both the cancel request and the aborted action, and throws OperationCanceledException
    /// so long hashing or parsing loops stop early.
    /// </summary>
    static void CheckAnalysisCancellation(Store context) { if (context.Cancel || context.ActionAborted) throw new OperationCanceledException(); }
    /// <summary>
    /// Returns lowercase hex of the SHA-256 of the first count bytes, always 64 characters long.
    /// </summary>
    static string Digest(byte[] buffer, int count) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(buffer, 0, count)).Replace("-", "").ToLowerInvariant(); }
    static ArgumentException InvalidCheckpoint(Store context) => CheckpointError(context, "DAE_CHECKPOINT_INVALID", "Повреждена контрольная точка или неизвестен её формат.", "The checkpoint is damaged or uses an unknown format.");
    /// <summary>
    /// Puts the bracketed code before the localized text so the error can be recognised whatever
    /// the language.
    /// </summary>
    static ArgumentException CheckpointError(Store context, string code, string ru, string en) => new ArgumentException("[" + code + "] " + LocalText(context, ru, en));
    /// <summary>
    /// Registers DAEContinue with 4 to 8 arguments, one entry per count. These entries have only
    /// Russian text.
    /// </summary>
    static void AddContinuationTerms(List<TermInfo> terms) {
        var names = new[] { "решение", "уравнения", "координата", "новый конец", "настройки", "события", "единицы", "метод" };
        for (int count = 4; count <= names.Length; count++)
            terms.Add(Term("DAEContinue", "Продолжает траекторию с повторным согласованием начальных условий.", names.Take(count).ToArray()));
    }
    /// <summary>
    /// Solves again from the previous trajectory's last row, then appends the new trajectory to the
    /// old one.
    /// </summary>
    static TNumber ContinueTrajectory(TMatrix previous, Entry[] args, Store context) {
        TrajectoryTables(previous, out var names, out var data, out var units, out _);
        var next = CheckTrajectory(Solve(ContinuationInputs(names, data, units, args), context, null, null));
        return JoinTrajectories(previous, next);
    }
    /// <summary>
    /// Rebuilds solver arguments from a trajectory's last row. Arguments 1 to 7 are equations,
    /// coordinate, new end, options, events, units and method; argument 0 is not read. The last
    /// time becomes the new start, using the unit of column 0.
    /// </summary>
    static Entry[] ContinuationInputs(TMatrix names, TMatrix data, TMatrix units, Entry[] args) {
        var coordinate = args[2];
        var axis = WorksheetModel.UnitOf(units[0, 0].obj);
        int last = data.GetLength(0) - 1;
        var time = ToEntry(WorksheetModel.Scalar(Cell(data, last, 0), axis));
        var guesses = new List<Entry>();
        var finalUnits = new List<Entry>();
        string[] labels = Enumerable.Range(0, names.GetLength(1)).Select(j => ReadText(names[0, j])).ToArray();
        for (int j = 1; j < labels.Length; j++) {
            // Residual columns, whose labels start with F:, and blank labels carry no state and
            // are skipped.
            var label = labels[j]; if (string.IsNullOrWhiteSpace(label) || label.StartsWith("F:", StringComparison.Ordinal)) continue;
            string baseName = label.TrimEnd('\'');
            // A value whose derivative is also stored is fixed with ≡, and any other value is only
            // a DAEGuess. For columns time, x, x' and y, this gives x(t)≡value, while x' and y
            // become guesses.
            bool hasDerivative = Array.IndexOf(labels, label + "'") >= 0;
            bool unprimed = label == baseName;
            var state = new Entry(label, TermType.Function, time);
            var value = ToEntry(WithUnits(data, units, last, j));
            bool useGuess = !hasDerivative;
            guesses.Add(new Entry(useGuess ? "DAEGuess" : "≡", useGuess ? TermType.Function : TermType.Operator, state, value));
            // For each unprimed column with units, adds x(coordinate)≡unit. This block is used
            // only when the caller gives no units argument.
            if (unprimed && WorksheetModel.UnitOf(units[0, j].obj) != null) {
                var endpoint = new Entry(label, TermType.Function, coordinate);
                finalUnits.Add(new Entry("≡", TermType.Operator, endpoint, ToEntry(units[0, j])));
            }
        }
        // Missing options and events become "0". The method argument is added only when all eight
        // arguments are given.
        var result = new List<Entry> { args[1], BlockOf(guesses), coordinate, time, args[3], args.Length >= 5 ? args[4] : new Entry("0"), args.Length >= 6 ? args[5] : new Entry("0"), args.Length >= 7 ? args[6] : BlockOf(finalUnits) };
        if (args.Length == 8) result.Add(args[7]);
        return result.ToArray();
    }
    /// <summary>
    /// Appends the next trajectory to the previous one. Both must have the same column count, and
    /// each previous label must be found in the next trajectory with matching units. Columns are
    /// reordered to the previous layout. The result keeps the previous rows 1 and 5, and takes the
    /// status text and diagnostics from the next trajectory. The MaxResultCells check runs only
    /// when a context is given.
    /// </summary>
    static TNumber JoinTrajectories(TMatrix previous, TMatrix next, int maxCells = 500000, Action check = null, Store context = null) {
        TrajectoryTables(previous, out var names, out var data, out var units, out var dense);
        var labels = Enumerable.Range(0, names.GetLength(1)).Select(j => ReadText(names[0, j])).ToArray();
        TrajectoryTables(next, out var nextNames, out var nextData, out var nextUnits, out var nextDense);
        if (names.GetLength(1) != nextNames.GetLength(1)) throw new ArgumentException("Продолжение изменило число рядов модели.");
        var nextOrder = new int[labels.Length];
        for (int j = 0; j < labels.Length; j++) {
            int p = 0; while (p < nextNames.GetLength(1) && ReadText(nextNames[0, p]) != labels[j]) p++;
            if (p >= nextNames.GetLength(1)) throw new ArgumentException("В продолжении отсутствует прежний ряд " + labels[j] + ".");
            WorksheetModel.RequireSame(WorksheetModel.UnitOf(nextUnits[0, p].obj), WorksheetModel.UnitOf(units[0, j].obj), false, "размерность продолжения " + labels[j], "Ошибка размерности: ");
            nextOrder[j] = p;
        }
        var markers = previous[4, 0].obj as TMatrix; var nextMarkers = next[4, 0].obj as TMatrix;
        if (markers == null || nextMarkers == null) throw new ArgumentException("Повреждён журнал событий.");
        if (context != null) {
            // For example, 100 previous rows, 50 next rows, a previous dense table of 400 rows and
            // no next dense table give 150 + 400 + 50 = 600 rows. That total is multiplied by the
            // column count.
            long rows = data.GetLength(0) + nextData.GetLength(0);
            // If only one side has a dense table, the other side's data rows stand in for it
            // in the count.
            if (dense != null || nextDense != null) rows += (dense ?? data).GetLength(0) + (nextDense ?? nextData).GetLength(0);
            if (rows * labels.Length > maxCells) throw new ArgumentException(LocalText(context, "Объединённая траектория превысит MaxResultCells.", "The combined trajectory would exceed MaxResultCells."));
        }
        // The second marker table drops its first row (skip 1). Data rows are all kept, so the
        // shared boundary time appears twice.
        var markerJoin = JoinRows(markers, nextMarkers, null, 1, check);
        var dataJoin = JoinRows(data, nextData, nextOrder, 0, check);
        // With no dense table on either side, a scalar 0 is stored. Otherwise a missing side uses
        // its data rows.
        var denseJoin = dense == null && nextDense == null ? new TNumber(0.0) : JoinRows(dense ?? data, nextDense ?? nextData, nextOrder, 0, check);
        var joinedDiagnostics = ContinuationDiagnostics(PublicDiagnostics(next[7, 0]), denseJoin.obj is TMatrix);
        // When saved models are joined, they are attached to the diagnostics so a later checkpoint
        // can find the model of the last segment.
        var joinedModels = JoinSavedModels(previous, next);
        if (joinedModels != null) joinedDiagnostics = WithSavedModels(joinedDiagnostics, joinedModels);
        return Matrix(new TNumber[,] {
            { Text(Magic) }, { previous[1, 0] }, { dataJoin }, { Text("Последний сегмент. " + ReadText(next[3, 0])) },
            { markerJoin }, { previous[5, 0] }, { denseJoin }, { joinedDiagnostics } });
    }
    /// <summary>
    /// An empty list becomes "0". Otherwise the entries are wrapped as sys(entries…, count, 1); for
    /// two guesses that is sys(a, b, 2, 1).
    /// </summary>
    static Entry BlockOf(List<Entry> entries) {
        return entries.Count == 0 ? new Entry("0") : new Entry("sys", TermType.Function, entries.Concat(new[] { ToEntry(new TNumber(entries.Count)), new Entry("1") }).ToArray());
    }
    /// <summary>
    /// Stacks the rows of the second table below the first, skipping its first skip rows. Column
    /// count comes from the first table. With 10 and 6 rows and skip 1, the result has 15 rows:
    /// second-table rows 1 to 5 go to result rows 10 to 14. The fixed 500000-cell cap applies
    /// whatever the caller's limit. The check callback runs every 256 rows.
    /// </summary>
    static TNumber JoinRows(TMatrix firstTable, TMatrix secondTable, int[] secondOrder, int skip, Action check = null) {
        int rows = firstTable.GetLength(0), nextRows = secondTable.GetLength(0), columns = firstTable.GetLength(1);
        if ((long)(rows + nextRows - skip) * columns > 500000) throw new ArgumentException("Объединённая траектория превысит 500 000 элементов.");
        var result = new TNumber[rows + nextRows - skip, columns];
        for (int i = 0; i < rows; i++) { if ((i & 255) == 0) check?.Invoke(); for (int j = 0; j < columns; j++) result[i, j] = firstTable[i, j]; }
        // secondOrder maps each result column to its column in the second table; null keeps the same
        // positions.
        for (int i = skip; i < nextRows; i++) { if ((i & 255) == 0) check?.Invoke(); for (int j = 0; j < columns; j++) result[rows + i - skip, j] = secondTable[i, secondOrder == null ? j : secondOrder[j]]; }
        return Matrix(result);
    }
    /// <summary>
    /// Copies the two-column diagnostics of the last segment and adds Scope and JoinedDense rows.
    /// JoinedDense is 1 when a dense table was joined.
    /// </summary>
    static TNumber ContinuationDiagnostics(TNumber source, bool dense) {
        var table = source.obj as TMatrix;
        var diagnostics = new TNumber[table.GetLength(0) + 2, 2];
        for (int i = 0; i < table.GetLength(0); i++) { diagnostics[i, 0] = table[i, 0]; diagnostics[i, 1] = table[i, 1]; }
        diagnostics[table.GetLength(0), 0] = Text("Scope"); diagnostics[table.GetLength(0), 1] = Text("last segment");
        diagnostics[table.GetLength(0) + 1, 0] = Text("JoinedDense"); diagnostics[table.GetLength(0) + 1, 1] = new TNumber(dense ? 1.0 : 0.0);
        return Matrix(diagnostics);
    }
    /// <summary>
    /// The menu action seeds a new workspace with the current region's text, but only if that
    /// region calls DAESolve. If the workspace is already open and not disposed, it is only
    /// activated and the seed is ignored.
    /// </summary>
    public MenuButton[] GetMenuItem(SessionProfile profile) {
        return new[] { new MenuButton("Advanced DAE…", args => {
            string seed = null;
            var evaluable = args?.CurrentRegion as RegionEvaluable;
            if (evaluable?.Terms != null) {
                var terms = evaluable.Terms;
                if (terms.Any(term => term.Type == TermType.Function && term.Text == "DAESolve")) seed = TermsConverter.ToString(terms);
            }
            if (workspace == null || workspace.IsDisposed) {
                workspace = new DaeWorkspace(args?.SessionProfile ?? profile, seed);
                workspace.Show();
            } else {
                workspace.Activate();
            }
        }) { Name = "AdvancedDaeWorkspace", Location = MenuButtonLocation.Context | MenuButtonLocation.Tools, Behavior = MenuButtonBehavior.Enabled | MenuButtonBehavior.View | MenuButtonBehavior.Edit } };
    }
    /// <summary>
    /// Registers help entries for the analysis functions. Each Take(count) loop adds one entry per
    /// allowed argument count, using the first count parameter names.
    /// </summary>
    static void AddDynamicsTerms(List<TermInfo> terms) {
        terms.Add(Term("DAEIntegral","Интеграл по траектории.","решение DAESolve", "имя ряда или функции q(t,y,yp)"));
        terms.Add(Term("DAEIntegral","Накопительный интеграл по выходным моментам. Режим «cumulative».","решение DAESolve", "имя ряда или функции q(t,y,yp)", "режим"));
        terms.Add(Term("DAEIntegral","Интеграл по части траектории.","решение DAESolve", "имя ряда или функции q(t,y,yp)", "нижняя граница", "верхняя граница"));
        const string residualDescription = "Невязки исходных уравнений. Передайте масштабы для нормирования.";
        terms.Add(Term("DAEResidual", residualDescription, "решение DAESolve"));
        terms.Add(Term("DAEResidual", residualDescription, "решение DAESolve", "момент или вектор масштабов"));
        terms.Add(Term("DAEResidual", residualDescription, "решение DAESolve", "момент или вектор масштабов", "вектор масштабов"));
        const string derivativeDescription = "Производная переменной из интерполянта или сохранённого ряда.";
        terms.Add(Term("DAEDerivative", derivativeDescription, "решение DAESolve", "имя переменной"));
        terms.Add(Term("DAEDerivative", derivativeDescription, "решение DAESolve", "имя переменной", "порядок"));
        terms.Add(Term("DAEDerivative", derivativeDescription, "решение DAESolve", "имя переменной", "порядок", "момент"));
        foreach (int count in new[] { 3, 4, 5 }) terms.Add(Term("DAEEnergy","Кинетическая, потенциальная, полная энергия и баланс с работой и диссипацией.", new[] { "решение DAESolve", "кинетическая энергия", "потенциальная энергия", "накопленная работа", "накопленная диссипация" }.Take(count).ToArray()));
        foreach (var name in new[] { "DAEMin", "DAEMax", "DAEExtrema" }) {
            terms.Add(Term(name,"Численный поиск экстремумов на траектории.","решение DAESolve", "имя ряда или функции q(t,y,yp)"));
            terms.Add(Term(name,"Численный поиск экстремумов на части траектории.","решение DAESolve", "имя ряда или функции q(t,y,yp)", "нижняя граница", "верхняя граница"));
        }
        foreach (int count in new[] { 4, 5, 6 }) terms.Add(Term("DAESteadyState","Стационарное состояние F(t*,y,0)=0 при фиксированном t*.", new[] { "система", "приближения", "имя независимой переменной", "фиксированный момент", "единицы", "допуск" }.Take(count).ToArray()));
        foreach (int count in new[] { 3, 4, 5 }) terms.Add(Term("DAESensitivity","Чувствительность траектории центральными разностями повторных расчётов.", new[] { "вызов DAESolve", "имена параметров", "значения", "шаги", "режим" }.Take(count).ToArray()));
        foreach (int count in new[] { 4, 5 }) terms.Add(Term("DAEUncertainty","Линейное распространение ковариации параметров вдоль траектории.", new[] { "вызов DAESolve", "имена параметров", "значения", "ковариация", "шаги" }.Take(count).ToArray()));
        // DAESweep takes the call, the parameter names and 1 to 8 value sets, so the counts run
        // from 3 to 10.
        for (int count = 3; count <= 10; count++) terms.Add(Term("DAESweep","Расчёт модели по декартову произведению наборов параметров.", new[] { "вызов DAESolve", "имена параметров" }.Concat(Enumerable.Range(1, count - 2).Select(i => "набор " + i)).ToArray()));
    }
}
}
