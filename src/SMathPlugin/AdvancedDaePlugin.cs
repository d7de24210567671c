/*
 * Adds DAE and ODE solving functions to SMath worksheets. It registers each function signature and
 * sends evaluation to solver, inspection and result-reading routines, chosen by function name and
 * argument count. DAESolve parses its arguments into a worksheet model and options, runs the core
 * solver, and packs the solution into a nested matrix whose first row holds a marker text.
 * DAETime, DAEVar, DAEAt and the other result functions read that matrix back by fixed row
 * positions. A per-thread flag blocks nested integration, and Dispose closes any open workspace
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using AdvancedDae.Core;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace AdvancedDae.SMathPlugin {
 public sealed partial class AdvancedDaePlugin : IPluginLowLevelEvaluationFast,IPluginHandleEvaluation,IDisposable,IPlugin,IPluginMenuExtender {
  /// <summary>
  /// Each thread has its own copy. Integration entry points set it before solving and clear it in a
  /// finally block, so a model expression that calls DAESolve again throws instead of recursing.
  /// </summary>
  [ThreadStatic] static bool solving;
  /// <summary>
  /// Stored in row 0 of every encoded DAESolve result.
  /// </summary>
  const string Magic="AdvancedDAE/1";
  const string CheckpointSchema="AdvancedDAE/Checkpoint/1";
  DaeWorkspace workspace;
  const int HybridTransitionLimit=64;
  const string DelayResultMagic="AdvancedDAE/DDE/1";
  const int DelayPayloadLimit=200000;
  const string SavedModelsKey="AdvancedDAE/DenseModels/1";
  const int SavedModelBytes=2097152;
  const int DefaultResultLimit=180000;
  public void Initialize(){}
  /// <summary>
  /// Reads the field into a local and nulls it first, so a second Dispose does nothing. When called
  /// off the form's UI thread, Close is queued with BeginInvoke rather than called directly.
  /// </summary>
  public void Dispose(){DaeWorkspace form=workspace;workspace=null;if(form==null||form.IsDisposed)return;if(form.InvokeRequired)form.BeginInvoke((Action)form.Close);else form.Close();}
  public TermInfo[] GetTermsHandled(SessionProfile profile){
   var terms=new List<TermInfo>();
   terms.Add(Term("DAESolve","Решает уравнения из одной скобки от t = 0 до указанного момента.","уравнения и начальные условия","конец"));
   terms.Add(Term("DAESolve","Одна скобка с уравнениями и начальными условиями; начало = 0.","уравнения и начальные условия","имя времени","конец"));
   terms.Add(Term("DAESolve","Одна скобка с уравнениями и начальными условиями.","уравнения и начальные условия","имя времени","начало","конец"));
   string[] signature={"уравнения","начальные условия","время","t₀","t₁","параметры точности","события","единицы переменных","метод"};
   // Adds DAESolve signatures with 5 through 9 arguments. With the three shorter forms above, this
   // covers exactly the 2 to 9 arguments accepted during evaluation.
   for(int i=5;i<=signature.Length;i++)terms.Add(Term("DAESolve","Решает неявные ОДУ и ДАУ из математического блока sys.",signature.Take(i).ToArray()));
   terms.Add(Term("DAEGuess","Начальное приближение внутри блока начальных условий DAESolve.","переменная при t₀","приближение"));
   terms.Add(Term("DAETime","Столбец времени.","решение"));
   terms.Add(Term("DAEVar","Столбец значений, если в задаче одна неизвестная.","решение"));
   terms.Add(Term("DAEVar","Столбец переменной, производной или невязки по имени.","решение","имя ряда"));
   terms.Add(Term("DAEXY","Данные для графика, если в задаче одна неизвестная.","решение"));
   terms.Add(Term("DAEXY","Два столбца: время и выбранный ряд.","решение","имя ряда"));
   terms.Add(Term("DAENames","Названия столбцов DAEData.","решение"));
   terms.Add(Term("DAEData","Матрица времени, переменных, производных и невязок.","решение"));
   terms.Add(Term("DAEAt","Значение в нужный момент, если в задаче одна неизвестная.","решение","время"));
   terms.Add(Term("DAEAt","Интерполяция по внутренним шагам, с Эрмитом для дифференциальных состояний.","решение","имя ряда","время"));
   terms.Add(Term("DAEDiagnostics","Метод, шаги, невязки и стартовые приближения.","решение"));
   terms.Add(Term("DAEEvents","Таблица обнаруженных событий.","решение"));
   terms.Add(Term("DAEDiagnostics","Структурированные показатели расчёта.","решение","table"));
   // Adds 24 overloads with 2, 4, ..., 48 arguments, in alternating name/value pairs. For n=4 the
   // names are "имя 1", "значение 1", "имя 2", "значение 2", which matches the even 2–48 count
   // checked during evaluation.
   for(int n=2;n<=48;n+=2)terms.Add(Term("DAEOptions","Именованные параметры решателя.",Enumerable.Range(0,n).Select(i=>(i%2==0?"имя ":"значение ")+((i/2)+1)).ToArray()));
   terms.Add(Term("DAEEvent","Описание события внутри блока DAESolve.","выражение","направление","остановка"));
   terms.Add(Term("DAEEvent","Именованное событие внутри блока DAESolve.","выражение","направление","остановка","имя"));
   AddInspectionTerms(terms);AddContinuationTerms(terms);AddBoundaryTerms(terms);AddDynamicsTerms(terms);AddProcessTerms(terms);AddMassAndStructureTerms(terms);AddHybridTerms(terms);AddVerificationTerms(terms,profile);AddParameterFitTerms(terms);AddEquilibriumTerms(terms,profile);AddCheckpointTerms(terms,profile);AddMonitoringTerms(terms,profile);AddPencilTerms(terms,profile);
   return LocalizeWorksheetHints(terms,profile?.CurrentLanguage);
  }
  /// <summary>
  /// Every argument is flagged the same way, and every function is placed in the Unknown section.
  /// </summary>
  static TermInfo Term(string name,string description,params string[] args){return new TermInfo(name,TermType.Function,description,FunctionSections.Unknown,true,args.Select(x=>new ArgumentInfo(x,true)).ToArray());}
  /// <summary>
  /// Returns false for non-functions, unknown names or argument counts outside a case's range,
  /// which leaves the entry to SMath. Returns true with a result otherwise.
  /// </summary>
  public bool TryEvaluateExpression(Entry value,Store context,out Entry result){
   result=null;if(value==null||value.Type!=TermType.Function)return false;
   // Errors leave as follows: cancellation becomes InterruptCalculationException; argument and
   // general errors become WorksheetException; solver errors become WorksheetException with their
   // code prefixed in brackets.
   try{switch(value.Text){
    // The flag is reset in finally, so a failed solve does not block later calls on this thread.
    case "DAESolve":if(value.ArgsCount<2||value.ArgsCount>9)return false;if(solving)throw new ArgumentException("Вложенный вызов DAESolve внутри модели не поддерживается.");solving=true;try{result=ToEntry(Solve(value.Items,context));}finally{solving=false;}break;
    case "DAEMassSolve":
     if(value.ArgsCount<7||value.ArgsCount>9)return false;
     if(solving)throw new ArgumentException("Вложенный вызов интегрирования внутри модели недопустим.");
     solving=true;
     try{result=ToEntry(MassSolve(value.Items,context));}
     finally{solving=false;}break;
    case "DAEStructure":
     if(value.ArgsCount<4||value.ArgsCount>5)return false;
     result=ToEntry(WorksheetStructure(value.Items,context));break;
    case "DAEBvp":if(value.ArgsCount<6||value.ArgsCount>9)return false;if(solving)throw new ArgumentException("Вложенный вызов интегрирования внутри модели недопустим.");solving=true;try{result=ToEntry(SolveBoundary(value.Items,context));}finally{solving=false;}break;
    // The trajectory argument is decoded before the flag is set, and only the continuation runs
    // under it.
    case "DAEContinue":if(value.ArgsCount<4||value.ArgsCount>8)return false;if(solving)throw new ArgumentException("Вложенный вызов интегрирования внутри модели недопустим.");var trajectory=ReadTrajectory(value.Items[0],context);solving=true;try{result=ToEntry(ContinueTrajectory(trajectory,value.Items,context));}finally{solving=false;}break;
    case "DAEHybrid":case "DAEVerify":bool hybrid=value.Text=="DAEHybrid";int argumentCount=value.ArgsCount;
                                      // DAEHybrid accepts 7 to 9 arguments; DAEVerify accepts 1 to
                                      // 3.
                                      if(hybrid?argumentCount<7||argumentCount>9:argumentCount<1||argumentCount>3)return false;
                                      if(solving)throw new ArgumentException(LocalText(context,"Вложенный вызов интегрирования внутри модели недопустим.","Nested integration inside a model is unsupported."));solving=true;try{result=ToEntry(hybrid?SolveHybrid(value.Items,context):VerifyTrajectory(value.Items,context));}finally{solving=false;}break;
    case "DAEFit":if(value.ArgsCount!=6)return false;if(solving)throw new ArgumentException(LocalText(context,"Вложенный подбор внутри модели недопустим.","Nested fitting inside a model is unsupported."));result=ToEntry(ParameterFit(value.Items,context));break;
    // These names only have meaning as items of a DAEHybrid block, so evaluating one on its own is
    // an error.
    case "DAEMode":case "DAETransition":throw new ArgumentException(value.Text+LocalText(context," используется в блоке DAEHybrid.", " is used inside a DAEHybrid block."));
    case "DAEOptions":
     if(value.ArgsCount<2||value.ArgsCount>48||value.ArgsCount%2!=0)return false;
     result=ToEntry(MakeOptions(value.Items,context));break;
    case "DAEEvent":throw new ArgumentException("DAEEvent используется внутри блока событий DAESolve.");
    case "DAEGuess":throw new ArgumentException("DAEGuess записывается внутри блока начальных условий DAESolve.");
    case "DAENames":case "DAEVar":case "DAEEvents":case "DAETime":case "DAEData":case "DAEXY":case "DAEAt":case "DAEDiagnostics":
     // These four accept one extra argument after the required ones: a series name, or "table" for
     // DAEDiagnostics.
     bool acceptsExtraArgument=value.Text=="DAEAt"||value.Text=="DAEVar"||value.Text=="DAEXY"||value.Text=="DAEDiagnostics";
     int required=value.Text=="DAEAt"?2:1;
     if(value.ArgsCount!=required && !(acceptsExtraArgument&&value.ArgsCount==required+1))return false;
     result=ToEntry(ReadResult(value.Text,value.Items,context));break;
     default:
      // Handlers are tried in order, and the first to return true supplies the result. If none
      // claims the name, evaluation is declined.
      TNumber handlerResult;if(!TryInspection(value,context,out handlerResult)&&!TryDynamics(value,context,out handlerResult)&&!TryProcess(value,context,out handlerResult)&&!TryEquilibria(value,context,out handlerResult)&&!TryCheckpoint(value,context,out handlerResult)&&!TryMonitoring(value,context,out handlerResult)&&!TryPencil(value,context,out handlerResult))return false;
      result=ToEntry(handlerResult);break;
   }return true;
  }catch(InterruptCalculationException){throw;
  }catch(OperationCanceledException){throw new InterruptCalculationException();
  }catch(ArgumentException e){throw new WorksheetException(e.Message);
  }catch(DaeSolveException e){throw new WorksheetException("["+e.Code+"] "+e.Message);
  }catch(GeneralException e){throw new WorksheetException(e.GetErrorText(context.SessionProfile));}
  }
  /// <summary>
  /// The cancellation callback sets timeExpired when elapsed seconds exceed MaxSeconds, and also
  /// fires on session cancel, abort or the caller's cancel delegate. validate runs on the prepared
  /// model before any integration.
  /// </summary>
  static TNumber Solve(Entry[] args,Store context,Func<bool> cancel=null,Action<WorksheetModel> validate=null){var watch=Stopwatch.StartNew();bool timeExpired=false;double start,end;MItem unit;WorksheetOptions options;var worksheet=PrepareSolve(args,context,out start,out end,out unit,out options);if(validate!=null)validate(worksheet);options.Solver.CancellationRequested=()=>{timeExpired=watch.Elapsed.TotalSeconds>options.MaxSeconds;return timeExpired||context.Cancel||context.ActionAborted||(cancel!=null&&cancel());};
   // Encode reuses the same callback, so a time-out during table building also throws
   // OperationCanceledException. The filter turns only time-outs into TIME_LIMIT; other
   // cancellations propagate and end up as an interrupt.
   try{var solution=AdvancedDae.Core.Solver.Solve(worksheet.Model,start,end,worksheet.Initial,options.Solver);return Encode(worksheet,solution,unit,options,()=>watch.Elapsed.TotalSeconds,()=>{if(options.Solver.CancellationRequested())throw new OperationCanceledException();});}catch(OperationCanceledException) when(timeExpired){throw new DaeSolveException("TIME_LIMIT",start,"Интегрирование прекращено по достижении MaximumTime",0);}}
  /// <summary>
  /// The argument layout depends on the count. With 2, time is "t", start 0 and end args[1]. With
  /// 3, the time name is args[1] and end args[2]. With 4, time, start and end are args[1..3]. With
  /// 5 or more, time, start and end are args[2], args[3] and args[4].
  /// </summary>
  static WorksheetModel PrepareSolve(Entry[] args,Store context,out double t0,out double tEnd,out MItem timeUnit,out WorksheetOptions options){
   bool noScale=args.Length<5;
   var timeEntry=args.Length==2?new Entry("t"):args[noScale?1:2];
   var start=WorksheetModel.ReadNumber(args.Length<=3?new Entry("0"):args[noScale?2:3],context,"начало интервала");
   var finish=WorksheetModel.ReadNumber(args[noScale?args.Length-1:4],context,"конец интервала");
   t0=start.ToDouble();tEnd=finish.ToDouble();
   // The time unit comes from the end value unless it is a bare unitless zero, in which case the
   // start's unit is used.
   timeUnit=finish.ToDouble()==0&&!finish.HasUnits?WorksheetModel.UnitOf(start):WorksheetModel.UnitOf(finish);
   WorksheetModel.RequireSame(WorksheetModel.UnitOf(start),timeUnit,start.ToDouble()==0&&!start.HasUnits,"начало интервала","Ошибка размерности: ");
   WorksheetModel.RequireSame(WorksheetModel.UnitOf(finish),timeUnit,finish.ToDouble()==0&&!finish.HasUnits,"конец интервала","Ошибка размерности: ");
   var optionTable=args.Length>=6?args[5]:null;
   var literals=OptionMap(optionTable,context);
   var model=new WorksheetModel(context,args,timeEntry,t0,timeUnit,ReadIndexReduction(literals));
   // The method name is the ninth argument's text, or "" when that value is not text, or null when
   // there is no ninth argument. The interval length tEnd−t0 is also passed.
   options=ParseOptions(optionTable,literals,context,model,args.Length==9?ReadText(WorksheetModel.Eval(args[8],context))??"":null,tEnd-t0);
   // 1L keeps the product in long arithmetic. Example: 1000 intervals, 3 outputs and 2 equations
   // give 1001×6 = 6006 cells, compared against MaxResultCells.
   if((1L+options.Solver.OutputIntervals)*(model.Outputs.Count+model.Model.OriginalEquationCount+1)>options.MaxResultCells)throw new ArgumentException("Превышен MaxResultCells. Уменьшите число выходных интервалов.");
   // The seventh argument is read as a block, and each item's position supplies its default event
   // name.
   if(args.Length>=7)options.Solver.Events=WorksheetModel.Block(args[6],"события",true).Select((e,i)=>ReadEvent(e,i,model,context)).ToArray();
   return model;
  }
  /// <summary>
  /// Index reduction stays on unless an IndexReduction option is present and reads as false.
  /// </summary>
  static bool ReadIndexReduction(IReadOnlyDictionary<string,TNumber> options){return options==null||!options.TryGetValue("IndexReduction",out var value)||ReadFlag(value,"IndexReduction");}
  static AdvancedDae.Core.EventFunction ReadEvent(Entry raw,int index,WorksheetModel model,Store context){
   var entry=WorksheetModel.Unwrap(raw);
   // A plain expression is accepted as an event with name g1, g2, ..., direction 0 and no stop.
   string name="g"+(index+1).ToString();int direction=0;bool stop=false;var expression=entry;
   if(entry.Type==TermType.Function&&entry.Text=="DAEEvent"){
    if(entry.ArgsCount!=3&&entry.ArgsCount!=4)throw new ArgumentException("DAEEvent ожидает выражение, направление, флаг остановки и необязательное имя.");
    // Direction is limited to −1, 0 or 1.
    expression=entry.Items[0];direction=WorksheetModel.ReadInt(entry.Items[1],context,"направление события",-1,1);stop=ReadFlag(WorksheetModel.Eval(entry.Items[2],context),"остановка по событию");
    if(entry.ArgsCount==4)name=ReadText(WorksheetModel.Eval(entry.Items[3],context))??throw new ArgumentException("Укажите имя события в кавычках.");
   }
   return new AdvancedDae.Core.EventFunction(name,model.Model,model.Event(expression),stop,direction);
  }
  /// <summary>
  /// Rejects non-finite, out-of-range or fractional values; for example, 2.5 with bounds 1..10
  /// throws.
  /// </summary>
  static int Integer(double v,int low,int high){if(!Expr.Finite(v)||v<low||v>high||v!=Math.Truncate(v))throw new ArgumentException("Допустимо целое число от "+low+" до "+high+".");return (int)v;}
  /// <summary>
  /// Text values are refused even though they are stored as TDouble; fractions and plain doubles
  /// pass if finite.
  /// </summary>
  static double Real(BaseEntry obj,string purpose){if(!(obj is TFraction)&&!(obj is TDouble d&&!d.isText))throw new ArgumentException("«"+purpose+"»: требуется вещественное число.");double v=obj.ToDouble();if(!Expr.Finite(v))throw new ArgumentException("«"+purpose+"»: требуется конечное число.");return v;}
  /// <summary>
  /// Produces eight rows: marker, header, data, diagnostics text, events, header units, dense data
  /// and diagnostics table. ReadResult and the other readers depend on these positions.
  /// </summary>
  static TNumber Encode(WorksheetModel w,AdvancedDae.Core.Solution s,MItem timeUnit,WorksheetOptions options,Func<double> elapsed,Action check=null){
   // Width is one time column, plus one column per output, plus one residual column per equation.
   int width=1+w.Outputs.Count+w.EquationUnits.Length;
   var header=new TNumber[1,width];var headerUnits=new TNumber[1,width];
   header[0,0]=Text("time");headerUnits[0,0]=WorksheetModel.Scalar(1,timeUnit);
   if((long)s.Times.Length*width>options.MaxResultCells)throw new ArgumentException("Превышен MaxResultCells при формировании таблицы.");
   if(check!=null)check();
   // The cancellation check runs every 256 rows ((i & 0xff) == 0), which keeps its cost low in
   // long loops.
   var data=new TNumber[s.Times.Length,width];for(int i=0;i<s.Times.Length;i++){if((i&0xff)==0&&check!=null)check();data[i,0]=new TNumber(s.Times[i]);}
   int k=1;
   // Each output expression is compiled once and then evaluated at every stored time with that
   // step's values and derivatives.
   foreach(var output in w.Outputs){header[0,k]=Text(WorksheetModel.Label(output.Item1,output.Item2));headerUnits[0,k]=WorksheetModel.Scalar(1,output.Item3);var compiled=w.Model.Compile(Expr.Var(output.Item1,output.Item2));for(int i=0;i<s.Times.Length;i++){if((i&0xff)==0&&check!=null)check();data[i,k]=new TNumber(compiled(s.Times[i],s.Values[i],s.Derivatives[i]));}k++;}
   // Residual columns are labelled F:1, F:2, ...; SingleVariableColumn skips these labels.
   for(int i=0;i<w.EquationUnits.Length;i++){header[0,k]=Text("F:"+(i+1));headerUnits[0,k]=WorksheetModel.Scalar(1,w.EquationUnits[i]);for(int j=0;j<s.Times.Length;j++){if((j&0xff)==0&&check!=null)check();data[j,k]=new TNumber(s.Residuals[j][i]);}k++;}
   // Row 0 is a header row, so the table has one more row than there are events.
   var events=new TNumber[s.Events.Length+1,2];events[0,0]=Text("event");events[0,1]=Text("time");
   for(int i=0;i<s.Events.Length;i++){events[i+1,0]=Text(s.Events[i].Name);events[i+1,1]=WorksheetModel.Scalar(s.Events[i].Time,timeUnit);}
   string diagnostics=s.Diagnostics.ToString();
   if(w.Model.EstimatedIndex>=2)diagnostics+="; структурная оценка индекса: "+w.Model.EstimatedIndex+"; понижение индекса, уравнение "+w.Model.LoweredConstraintEquation;
   if(timeUnit!=null||w.EquationUnits.Any(x=>x!=null))diagnostics+="; сводные невязки приведены численно в базовых единицах";
   // Dense interpolation data may use only the cells left after the main table; for example, a
   // limit of 180000 with 1000×6 cells leaves 174000.
   int denseBudget=options.MaxResultCells-s.Times.Length*width;
   var dense=BuildDense(w,s,options,width,denseBudget,out int denseStates,check);var modelCache=SaveModel(w.Model,options.Solver,s.Times[0],s.Times[s.Times.Length-1],check,out string modelCacheKey);
   var diagnosticsTable=WithSavedModels(DiagnosticTable(s.Diagnostics,w,elapsed(),s.Events.Length,denseStates,modelCacheKey),modelCache);
   if(check!=null)check();
   return Matrix(new[,]{{Text(Magic)},{Matrix(header)},{Matrix(data)},{Text(diagnostics)},{Matrix(events)},{Matrix(headerUnits)},{dense},{diagnosticsTable}});
  }
  static TNumber ReadResult(string op,Entry[] args,Store context){
   var table=ReadTrajectory(args[0],context);
   if(op=="DAEDiagnostics"){
    // With one argument, returns the diagnostics text in row 3. "table" needs row 7, so a matrix
    // with fewer than eight rows is refused.
    if(args.Length==1)return table[3,0];
    if(ReadText(WorksheetModel.Eval(args[1],context))!="table")throw new ArgumentException("Для таблицы передайте \"table\".");
    if(table.GetLength(0)<8)throw new ArgumentException("Пересчитайте решение для получения таблицы диагностики.");
    return PublicDiagnostics(table[7,0]);
   }
   if(op=="DAEEvents")return table[4,0];
   TrajectoryTables(table,out var headers,out var data,out var unitsTable,out var dense);
   if(op=="DAENames")return table[1,0];
   if(op=="DAEData")return Slice(data,unitsTable,0,data.GetLength(1),false);
   int column=0;
   if(op!="DAETime"){
    // When no series name is passed (two arguments for DAEAt, one otherwise), the single variable
    // column is located automatically.
    if(args.Length==(op=="DAEAt"?2:1))column=SingleVariableColumn(headers,op);
    else{string name=ReadText(WorksheetModel.Eval(args[1],context))??throw new ArgumentException("Имя ряда укажите в кавычках, например \"x\".");column=0;while(column<headers.GetLength(1)&&ReadText(headers[0,column])!=name)column++;if(column==headers.GetLength(1))throw new ArgumentException("В результате нет ряда "+name+". Имена рядов показывает DAENames(R).");}
   }
   if(op=="DAEAt"){
    var time=WorksheetModel.ReadNumber(args[args.Length-1],context,"время, в которое нужно узнать значение");
    // The query time must have the same unit as the time column, except a bare unitless zero.
    WorksheetModel.RequireSame(WorksheetModel.UnitOf(time),WorksheetModel.UnitOf(unitsTable[0,0].obj),time.ToDouble()==0&&!time.HasUnits,"время интерполяции","Ошибка размерности: ");
    return new DenseQuery(table,headers,data,unitsTable,dense,context).At(column,time.ToDouble());
   }
   return Slice(data,unitsTable,column,1,op=="DAEXY");
  }
  /// <summary>
  /// Column 0 (time), residual columns starting with "F:" and derivative columns ending in an
  /// apostrophe are skipped. Finding a second candidate throws, and the message suggests a call
  /// with the first name found.
  /// </summary>
  static int SingleVariableColumn(TMatrix headers,string operation){
   int found=0;string name=null;
   for(int c=1;c<headers.GetLength(1);c++){string header=ReadText(headers[0,c]);if(header==null||header.StartsWith("F:",StringComparison.Ordinal)||header.EndsWith("'",StringComparison.Ordinal))continue;if(found!=0){string call=operation+"(R, \""+name+"\""+(operation=="DAEAt"?", время":"")+")";throw new ArgumentException("В задаче несколько неизвестных. Укажите имя переменной в кавычках: "+call+". Список: DAENames(R).");}found=c;name=header;}
   if(found==0)throw new ArgumentException("В результате нет ряда переменной. Проверьте DAENames(R).");
   return found;
  }
  static TNumber WithUnits(TMatrix data,TMatrix units,int i,int j){return WorksheetModel.Scalar(Real(data[i,j].obj,"элемент результата"),WorksheetModel.UnitOf(units[0,j].obj));}
  /// <summary>
  /// Copies width columns starting at first, optionally with the time column in front. Each cell is
  /// rebuilt with its column's unit, so every value must be a finite real.
  /// </summary>
  static TNumber Slice(TMatrix data,TMatrix units,int first,int width,bool time){
   var result=new TNumber[data.GetLength(0),width+(time?1:0)];
   for(int i=0;i<data.GetLength(0);i++){if(time)result[i,0]=WithUnits(data,units,i,0);for(int j=0;j<width;j++)result[i,j+(time?1:0)]=WithUnits(data,units,i,j+first);}
   return Matrix(result);
  }
  /// <summary>
  /// Text entries are stored quoted after encoding; ReadText removes the quotes and reverses the
  /// encoding.
  /// </summary>
  static TNumber Matrix(TNumber[,] entries){return new TMatrix(entries);}static Entry ToEntry(TNumber number){return Entry.Create(number.obj.ToTerms());}static TNumber Text(string s){return new TDouble("\""+TermsConverter.EncodeText(s)+"\"");}
  /// <summary>
  /// Non-text values give null, which callers turn into a "use quotes" error.
  /// </summary>
  static string ReadText(TNumber v){if(v.obj is TDouble d&&d.isText)return TermsConverter.DecodeText(d.Text.Length>=2&&d.Text[0]=='"'&&d.Text[d.Text.Length-1]=='"'?d.Text.Substring(1,d.Text.Length-2):d.Text);return null;}
  /// <summary>
  /// Adds overloads with 6 to 9 names, matching the argument range checked for DAEBvp during
  /// evaluation.
  /// </summary>
  static void AddBoundaryTerms(List<TermInfo> terms){string[] names={"уравнения","приближения","координата","начало","конец","имя B(ya,yb)","число участков","единицы","настройки"};
   for(int i=6;i<=names.Length;i++)terms.Add(Term("DAEBvp","Краевая задача для неявной системы методом множественной пристрелки.",names.Take(i).ToArray()));}
 }
}
