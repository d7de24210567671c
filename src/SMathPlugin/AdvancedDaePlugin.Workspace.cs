/*
 * Hosts a Windows Forms workspace where a DAESolve expression and parameter definitions are typed,
 * checked or solved off the UI thread, and the result is shown as diagnostics text and a chart of
 * two chosen columns. Run captures the inputs, starts Evaluate on the thread pool and starts a 30
 * ms timer, and CompleteRun polls that task until it finishes. The fields active, operation and
 * checking tie these steps together: active non-null means a run is in progress and blocks new
 * ones. Finished runs fill values, units and report, which the chart, CSV export and run history
 * read. Any edit to the inputs clears them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin {
	public sealed partial class AdvancedDaePlugin: IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPluginMenuExtender {
		private sealed partial class DaeWorkspace: Form {
			readonly TextBox formula = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = 32000 };
			readonly TextBox parameters = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = 8000 };
			readonly TextBox diagnostics = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
			/// <summary>
			/// Stop, CSV and run-log CSV start disabled: stop is enabled only while a run is
			/// active, and the two exports only once a result or history entry exists.
			/// </summary>
			readonly Button solve = new Button { AutoSize = true }, inspect = new Button { AutoSize = true }, stop = new Button { AutoSize = true, Enabled = false }, open = new Button { AutoSize = true }, save = new Button { AutoSize = true }, copy = new Button { AutoSize = true }, csv = new Button { AutoSize = true, Enabled = false }, logCsv = new Button { AutoSize = true, Enabled = false };
			readonly CheckBox english = new CheckBox { Text = "English", AutoSize = true }, dark = new CheckBox { AutoSize = true };
			readonly ComboBox xSeries = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 }, ySeries = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
			readonly Label formulaLabel = new Label { AutoSize = true }, parametersLabel = new Label { AutoSize = true }, status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
			readonly ProgressBar busy = new ProgressBar { Dock = DockStyle.Fill, Visible = false, Style = ProgressBarStyle.Marquee };
			readonly Panel chart = new Panel { Dock = DockStyle.Fill };
			/// <summary>
			/// Polls the background task from the UI thread, so CompleteRun can touch controls
			/// without cross-thread calls.
			/// </summary>
			readonly System.Windows.Forms.Timer completion = new System.Windows.Forms.Timer { Interval = 30 };
			/// <summary>
			/// Holds one string array per finished run, in the column order written by SaveRunLog,
			/// capped at 128 entries in RememberRun.
			/// </summary>
			readonly Queue<string[]> history = new Queue<string[]>();
			internal DaeWorkspace(SessionProfile profile, string? selected) {
				this.profile = profile;
				Text = "Advanced DAE"; AutoScaleMode = AutoScaleMode.Dpi; Size = new Size(920, 720); MinimumSize = new Size(660, 575);
				// A non-blank selected text seeds the formula box, otherwise the built-in example
				// does.
				formula.Text = string.IsNullOrWhiteSpace(selected) ? Example : selected!;
				// The UI starts in English unless the current UI language is Russian; the checkbox
				// switches it at any time through Localize.
				english.Checked = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru";
				var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
				// Ten rows with fixed heights, except index 6, which takes all remaining height;
				// index 6 is the chart in the rows array below.
				for(int i = 0; i < 10; i++) root.RowStyles.Add(i == 6 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, new[] { 23f, 72, 23, 60, 40, 38, 0, 94, 22, 23 }[i]));
				FlowLayoutPanel buttons = Row(solve, inspect, stop, open, save, copy, csv, logCsv), view = Row(new Label { Text = "X", AutoSize = true }, xSeries, new Label { Text = "Y", AutoSize = true }, ySeries, english, dark);
				Control[] rows = { formulaLabel, formula, parametersLabel, parameters, buttons, view, chart, diagnostics, busy, status };
				for(int i = 0; i < rows.Length; i++) root.Controls.Add(rows[i], 0, i);
				Controls.Add(root); Localize(); status.Text = L("Готово", "Ready");
				formula.TextChanged += (s, e) => InvalidateInputs(); parameters.TextChanged += (s, e) => InvalidateInputs(); english.CheckedChanged += (s, e) => Localize();
				dark.CheckedChanged += (s, e) => { Recolor(this); chart.Invalidate(); }; xSeries.SelectedIndexChanged += (s, e) => chart.Invalidate(); ySeries.SelectedIndexChanged += (s, e) => chart.Invalidate(); chart.Paint += DrawChart;
				solve.Click += (s, e) => Run(false); inspect.Click += (s, e) => Run(true); completion.Tick += (_, __) => CompleteRun(); logCsv.Click += (_, __) => SaveRunLog();
				stop.Click += (s, e) => active?.Cancel(); open.Click += (s, e) => FileAction(false, false); save.Click += (s, e) => FileAction(true, false); csv.Click += (s, e) => FileAction(true, true);
				copy.Click += (s, e) => { try { if(formula.TextLength != 0) Clipboard.SetText(formula.Text); } catch(ExternalException error) { status.Text = error.Message; } };
				// Closing the form cancels a running computation, but the task itself is only
				// awaited in the Disposed handler.
				FormClosing += (s, e) => active?.Cancel();
				Disposed += (_, __) => {
					completion.Dispose();
					// Once the completion timer is disposed, CompleteRun no longer runs, so the
					// pending task and its token source are picked up here instead.
					var task = operation; var source = active;
					if(task == null || source == null) return;
					source.Cancel();
					// The continuation disposes the token source only after the task ends and
					// traces a fault, so the source is never disposed while the worker may still
					// read its token.
					task.ContinueWith(previous => { if(previous.IsFaulted) Trace.TraceError(previous.Exception!.ToString()); source.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				};
			}
			static FlowLayoutPanel Row(params Control[] items) { var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true }; panel.Controls.AddRange(items); return panel; }
			/// <summary>
			/// Returns the English text when the English box is checked, otherwise the Russian
			/// text.
			/// </summary>
			string L(string russian, string en) => english.Checked ? en : russian;
			void Localize() {
				formulaLabel.Text = L("Формула SMath  ·  DAESolve", "SMath expression  ·  DAESolve"); parametersLabel.Text = L("Параметры  ·  k:=2, по одному на строку", "Parameters  ·  k:=2, one per line");
				solve.Text = L("Решить", "Solve"); inspect.Text = L("Проверить", "Check"); stop.Text = L("Отмена", "Cancel"); open.Text = L("Открыть", "Open model"); save.Text = L("Сохранить", "Save model"); copy.Text = L("Копировать", "Copy formula"); csv.Text = "CSV"; logCsv.Text = L("Журнал CSV", "Run log CSV"); dark.Text = L("Тёмная", "Dark");
			}
			/// <summary>
			/// Any edit to formula or parameters drops the previous result, so the chart and
			/// exports never show data from other inputs.
			/// </summary>
			void InvalidateInputs() { ClearResult(); status.Text = L("Входные данные изменены.", "Inputs changed."); }
			void ClearResult() { values = units = report = null; csv.Enabled = false; diagnostics.Clear(); xSeries.Items.Clear(); ySeries.Items.Clear(); chart.Invalidate(); }
			/// <summary>
			/// Walks the whole control tree depth-first, so controls nested in layout panels are
			/// recolored too.
			/// </summary>
			void Recolor(Control control) {
				control.BackColor = dark.Checked ? Color.FromArgb(36, 39, 47) : SystemColors.Window;
				control.ForeColor = dark.Checked ? Color.Gainsboro : SystemColors.WindowText;
				foreach(Control child in control.Controls) Recolor(child);
			}
			void Run(bool checkOnly) {
				// A run already in progress makes both Solve and Check do nothing.
				if(active != null) return;
				active = new CancellationTokenSource(); var token = active.Token;
				solve.Enabled = inspect.Enabled = open.Enabled = false; formula.ReadOnly = parameters.ReadOnly = busy.Visible = stop.Enabled = true; status.Text = L("Вычисление…", "Calculating…"); if(!checkOnly) ClearResult();
				// The text is copied here because Evaluate runs on a pool thread and must not read
				// the text boxes; checking records the mode for CompleteRun and RememberRun.
				var input = formula.Text; var definitions = parameters.Lines; checking = checkOnly;
				operation = Task.Run(() => Evaluate(input, definitions, profile, token, checkOnly), token); completion.Start();
			}
			void CompleteRun() {
				// Returns until the task completes, then stops the timer and clears operation
				// before reading the result, so each task is handled once.
				Task<TNumber>? done = operation; if(done == null || !done.IsCompleted) return; completion.Stop(); operation = null;
				string outcome = "completed";
				try {
					// GetResult rethrows the task's own exception, not an AggregateException, so
					// the typed catch clauses below match it.
					TNumber result = done.GetAwaiter().GetResult();
					if(checking) report = (TMatrix)result.obj;
					else {
						TMatrix trajectory = CheckTrajectory(result);
						TrajectoryTables(trajectory, out TMatrix names, out values!, out units!, out TMatrix _);
						// Each column name becomes a series label; the first column is preselected
						// as X and the second as Y.
						var labels = Enumerable.Range(0, names.GetLength(1)).Select(i => ReadText(names[0, i])).ToArray(); xSeries.Items.Clear(); ySeries.Items.Clear(); xSeries.Items.AddRange(labels); ySeries.Items.AddRange(labels); xSeries.SelectedIndex = 0; ySeries.SelectedIndex = 1;
						// The report is built from the trajectory's cell at row 7, column 0
						// through PublicDiagnostics.
						report = (TMatrix)PublicDiagnostics(trajectory[7, 0]).obj;
					}
					diagnostics.Text = FormatDiagnostics(report!); csv.Enabled = true; status.Text = L("Готово", "Done");
				} catch(OperationCanceledException) { outcome = "cancelled"; if(!IsDisposed) status.Text = L("Вычисление отменено.", "Calculation cancelled."); }
				catch(DaeSolveException error) { outcome = error.Code; if(!IsDisposed) status.Text = "[" + error.Code + "] " + error.Message; }
				catch(GeneralException error) { outcome = "worksheet_error"; if(!IsDisposed) status.Text = error.GetErrorText(profile); }
				catch(Exception error) { outcome = "error"; if(!IsDisposed) status.Text = error.Message; }
				finally { active!.Dispose(); active = null; if(!IsDisposed) { RememberRun(outcome); solve.Enabled = inspect.Enabled = open.Enabled = true; formula.ReadOnly = parameters.ReadOnly = busy.Visible = stop.Enabled = false; } }
			}

			/// <summary>
			/// Runs on a pool thread. It adds each parameter line to a fresh store, then parses the
			/// expression and accepts either DAESolve(…) itself or a two-argument operator holding
			/// a DAESolve call, with 2 to 9 arguments. Solve mode returns the solver's trajectory.
			/// Check mode validates and initializes only and returns an 8×2 key/value table.
			/// </summary>
			internal static TNumber Evaluate(string expression, string[] definitions, SessionProfile profile, CancellationToken token, bool checkOnly) {
				// Started before parameter parsing, so that time counts against MaximumTime in
				// check mode.
				var watch = Stopwatch.StartNew();
				using(var store = new EvaluationContext(profile).CreateStore()) {
					foreach(string definition in definitions.Where(s => !string.IsNullOrWhiteSpace(s))) {
						token.ThrowIfCancellationRequested();
						// For "k:=2" split is 1, name is "k" and the text after ":=" is read as
						// the number; a line without ":=" gives an empty name and fails.
						int split = definition.IndexOf(":=", StringComparison.Ordinal);
						string name = split < 0 ? "" : definition.Substring(0, split).Trim();
						// A name must start with a letter and may then hold letters, digits and
						// underscores, so "k_1" passes and "1k" or "k-1" fail.
						if(name.Length == 0 || !char.IsLetter(name[0]) || name.Any(c => !char.IsLetterOrDigit(c) && c != '_')) throw new ArgumentException("Expected a parameter definition such as k:=2.");
						var number = WorksheetModel.ReadNumber(Entry.Create(TermsConverter.ToTerms(definition.Substring(split + 2))), store, name);
						store.AddDefinition(name, ToEntry(NumberForDynamics(number)));
					}
					token.ThrowIfCancellationRequested();
					Entry entry = Entry.Create(TermsConverter.ToTerms(expression.Trim()));
					if(entry != null && entry.ArgsCount == 2 && entry.Type == TermType.Operator) entry = entry.Items.FirstOrDefault(e => e.Type == TermType.Function && e.Text == "DAESolve")!;
					if(entry == null || entry.Type != TermType.Function || entry.Text != "DAESolve" || entry.ArgsCount < 2 || entry.ArgsCount > 9) throw new ArgumentException("Expected DAESolve(…).");
					// The shared solving flag rejects a DAESolve started while another is running;
					// the finally block resets it on every exit.
					if(solving) throw new ArgumentException("Nested DAESolve is unavailable.");
					solving = true;
					try {
						if(!checkOnly) return Solve(entry.Items, store, () => token.IsCancellationRequested, null);
						var model = PrepareSolve(entry.Items, store, out double t0, out double t1, out _, out var settings);
						Solver.ValidateIntegration(model.Model, t0, t1, model.Initial, settings.Solver);
						bool timeExpired = false;
						// The delegate sets timeExpired as a side effect, so the catch below can
						// tell a time-limit stop from a user cancel.
						settings.Solver.CancellationRequested = () => timeExpired = watch.Elapsed.TotalSeconds > settings.MaxSeconds;
						InitialResult initial;
						try { initial = Solver.Initialize(model.Model, t0, model.Initial, settings.Solver, token); }
						catch(OperationCanceledException) when(timeExpired) { throw new DaeSolveException("TIME_LIMIT", t0, "Проверка прекращена по достижении MaximumTime", 0); }
						var structure = (TMatrix)DescribeStructure(model).obj;
						return Matrix(new TNumber[,] { { Text("StructuralRank"), structure[2, 0] }, { Text("Status"), Text("consistent") }, { Text("Equations"), new TNumber(model.Model.OriginalEquationCount) }, { Text("ExpandedState"), new TNumber(model.Model.Size) }, { Text("EstimatedIndex"), new TNumber(model.Model.EstimatedIndex) }, { Text("InitialRank"), new TNumber(initial.Diagnostics.InitialJacobianRank) }, { Text("FreeInitialComponents"), new TNumber(initial.Diagnostics.InitialFreeVariables) }, { Text("MaxNormalizedResidual"), new TNumber(initial.Diagnostics.MaxNormalizedResidual) } });
					} finally { solving = false; }
				}
			}
			/// <summary>
			/// Produces one "key  value" line per table row, falling back to the cell object's
			/// ToString when the value is not text.
			/// </summary>
			static string FormatDiagnostics(TMatrix table) => string.Join(Environment.NewLine, Enumerable.Range(0, table.GetLength(0)).Select(i => ReadText(table[i, 0]) + "  " + (ReadText(table[i, 1]) ?? table[i, 1].obj.ToString())));
			void DrawChart(object? sender, PaintEventArgs args) {
				int x = xSeries.SelectedIndex, y = ySeries.SelectedIndex; if(values == null || x < 0 || y < 0) return;
				// The plot area leaves a 64-pixel left margin for Y labels and room below for X
				// labels; charts too small for a 4-pixel area draw nothing.
				int n = values.GetLength(0); var area = new RectangleF(64, 10, chart.Width - 85, chart.Height - 38); if(area.Width < 4 || area.Height < 4) return;
				int[] rows = Enumerable.Range(0, n).Where(i => units![0, x].obj.UnitCompatibleWith(units[0, x].obj) && units[0, y].obj.UnitCompatibleWith(units[0, y].obj)).ToArray();
				double[] xv = rows.Select(i => Cell(values, i, x)).ToArray(), yv = rows.Select(i => Cell(values, i, y)).ToArray();
				// Axis ranges come from the plotted data, so the line always spans the frame.
				double x0 = xv.Min(), x1 = xv.Max(), y0 = yv.Min(), y1 = yv.Max();
				using(var border = new Pen(ForeColor)) using(var series = new Pen(dark.Checked ? Color.DeepSkyBlue : Color.RoyalBlue, 2)) using(var text = new SolidBrush(ForeColor)) {
					args.Graphics.DrawRectangle(border, area.X, area.Y, area.Width, area.Height);
					PointF P(int i) => new PointF(area.Left + Coordinate(xv[i], x0, x1) * area.Width, area.Top + (1 - Coordinate(yv[i], y0, y1)) * area.Height);
					for(int i = 1; i < rows.Length; i++) args.Graphics.DrawLine(series, P(i - 1), P(i));
					// A single row cannot form a line, so it is drawn as a 4-pixel circle.
					if(rows.Length == 1) args.Graphics.DrawEllipse(series, P(0).X - 2, P(0).Y - 2, 4, 4);
					args.Graphics.DrawString(y1.ToString("G4"), Font, text, new PointF(0, area.Top)); args.Graphics.DrawString(y0.ToString("G4"), Font, text, new PointF(0, area.Bottom - Font.Height)); args.Graphics.DrawString(x0.ToString("G4"), Font, text, new PointF(area.Left, area.Bottom)); args.Graphics.DrawString(x1.ToString("G4"), Font, text, new PointF(area.Right - 38, area.Bottom));
				}
			}
			/// <summary>
			/// Maps value into 0..1 across min..max, after scaling all three by the larger
			/// magnitude; for min 2, max 6, value 4 the scale is 6 and the result is
			/// (4/6−2/6)/(6/6−2/6) = 0.5. Equal bounds give 0.5, placing the point mid-axis.
			/// </summary>
			static float Coordinate(double value, double min, double max) { if(min == max) return .5f; double linear = Math.Max(Math.Abs(min), Math.Abs(max)); return (float)((value / linear - min / linear) / (max / linear - min / linear)); }
			void FileAction(bool writing, bool export) {
				bool haveData = values != null;
				// With solved data the CSV dialog lists Results first and Diagnostics second;
				// without it only Diagnostics is offered, which is why FilterIndex 1 means results
				// only when haveData is true.
				string filter = export ? (haveData ? L("Результаты CSV (*.csv)", "Results CSV (*.csv)") + "|*.csv|" : "") + L("Диагностика CSV (*.csv)", "Diagnostics CSV (*.csv)") + "|*.csv" : "Advanced DAE model (*.daemodel)|*.daemodel";
				using(FileDialog dialog = writing ? (FileDialog)new SaveFileDialog() : new OpenFileDialog()) {
					dialog.Filter = filter; if(dialog.ShowDialog(this) != DialogResult.OK) return;
					try {
						// A model file is a header line, the formula as UTF-8 Base64 on one line,
						// then the raw parameter text; splitting into at most three parts keeps
						// newlines inside the parameters.
						if(export) { if(haveData && dialog.FilterIndex == 1) Export(dialog.FileName); else ExportDiagnostics(dialog.FileName); }
						else if(writing) File.WriteAllText(dialog.FileName, "AdvancedDAE/Model/1\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(formula.Text)) + "\n" + parameters.Text, Encoding.UTF8);
						else { if(new FileInfo(dialog.FileName).Length > 180000) throw new ArgumentException("Model file is too large."); var lines = File.ReadAllText(dialog.FileName).Split(new[] { '\n' }, 3); if(lines.Length != 3 || lines[0] != "AdvancedDAE/Model/1") throw new FormatException("Unknown model format."); string expression = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1])); if(expression.Length > formula.MaxLength || lines[2].Length > parameters.MaxLength) throw new ArgumentException("Model file is too large."); formula.Text = expression; parameters.Text = lines[2]; }
					} catch(Exception error) when(error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is FormatException) { status.Text = error.Message; }
				}
			}
			void Export(string path) {
				using(var writer = new StreamWriter(path, false, new UTF8Encoding(true))) {
					int width = values!.GetLength(1);
					// Header cells are the series labels with the unit in brackets when a column
					// has one, passed through the same quoting as all other text cells.
					writer.WriteLine(string.Join(",", Enumerable.Range(0, width).Select(i => Csv(SafeCsvText(xSeries.Items[i] + (units![0, i].obj.HasUnits ? " [" + units[0, i].obj + "]" : ""))))));
					// Values use the "R" format with the invariant culture, so they round-trip
					// exactly and always use a dot as decimal separator.
					for(int row = 0; row < values.GetLength(0); row++) writer.WriteLine(string.Join(",", Enumerable.Range(0, width).Select(i => Cell(values, row, i).ToString("R", CultureInfo.InvariantCulture))));
				}
			}
			void ExportDiagnostics(string path) {
				using(var writer = new StreamWriter(path, false, new UTF8Encoding(true))) {
					writer.WriteLine("Key,Value");
					// Writes one Key,Value line per report row; non-text values fall back to the
					// cell object's ToString without the formula-prefix guard.
					for(int row = 0; row < report!.GetLength(0); row++) {
						var value = report[row, 1]; string? text = ReadText(value);
						writer.WriteLine(Csv(SafeCsvText(ReadText(report[row, 0]))) + "," + Csv(text == null ? value.obj.ToString() : SafeCsvText(text)));
					}
				}
			}
			void RememberRun(string outcome) {
				string digest = "";
				if(report != null) for(int i = 0; i < report.GetLength(0); i++) {
					string? key = ReadText(report[i, 0]);
					if(key == "ModelSha256") digest = ReadText(report[i, 1])!;
					// For a completed solve the outcome recorded is the report's own Status value
					// in place of "completed".
					if(!checking && outcome == "completed" && key == "Status") outcome = ReadText(report[i, 1])!;
				}
				// At 128 entries the oldest run is dropped before the new one is added; the six
				// fields match the header written by SaveRunLog.
				if(history.Count >= 128) history.Dequeue(); history.Enqueue(new[] { DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), CheckpointProducer.ToString(), checking ? "inspect" : "solve", outcome, digest, status.Text }); logCsv.Enabled = true;
			}
			void SaveRunLog() {
				using(var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv" }) {
					if(dialog.ShowDialog(this) != DialogResult.OK) return;
					// Every field is passed through SafeCsvText and quoted, including the status
					// message, which may hold solver error text.
					try { using(var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true))) { writer.WriteLine("UtcTimestamp,PluginVersion,Operation,Outcome,ModelSha256,Message"); foreach(string[] row in history) writer.WriteLine(string.Join(",", row.Select(value => Csv(SafeCsvText(value))))); } } catch(Exception error) when(error is IOException || error is UnauthorizedAccessException || error is ArgumentException) { status.Text = error.Message; }
				}
			}
			/// <summary>
			/// Prefixes an apostrophe when the first non-blank character is =, +, - or @, so
			/// spreadsheet programs read the cell as text, not a formula: "-3" becomes "'-3", while
			/// null becomes "".
			/// </summary>
			static string SafeCsvText(string? value) { string? trimmed = value?.TrimStart(); return string.IsNullOrEmpty(trimmed) || "=+-@".IndexOf(trimmed[0]) < 0 ? value ?? "" : "'" + value; }
			/// <summary>
			/// Always quotes and doubles inner quotes, so a"b is written as "a""b" and commas or
			/// newlines stay inside one field.
			/// </summary>
			static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
		}
	}
}
