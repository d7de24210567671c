/*
 * Holds the core data types of a solver for differential-algebraic equations. Expr is an immutable
 * symbolic tree: its factories normalise operator names, fold constants, simplify, cap tree size,
 * and can differentiate the tree with respect to time. BoundExpr is built from an Expr by Bind,
 * which turns each named unknown into a state slot. It then evaluates residuals and forward-mode
 * derivatives, either for one Jacobian column or along a direction vector. Equation pairs two
 * sides of an equation. SteadyPoint, TrajectoryExtremum and SolverDiagnostics are result records,
 * filled through internal setters and constructors.
 */
using System;
using System.Globalization;

namespace AdvancedDae.Core
{
public sealed class SteadyPoint
{
/// <summary>
/// Values of the unknowns at the point found, with OriginalResidual holding the untransformed
/// equation residuals evaluated there.
/// </summary>
public readonly double[] State;
public readonly double[] OriginalResidual;
public readonly double NormalizedResidual;
public readonly int Iterations;
public readonly string Stability;

internal SteadyPoint(double[] state, double[] original, double norm, int iterations, string stability)
{
State=state;
OriginalResidual=original;
NormalizedResidual=norm;
Iterations=iterations;
Stability=stability;
}
}

public sealed class TrajectoryExtremum
{
public readonly double Time;
public readonly double Value;
public readonly string Kind;

internal TrajectoryExtremum(double time,double value,string kind)
{
Time=time;
Value=value;
Kind=kind;
}
}

/// <summary>
/// A compiled expression node that keeps the same five kinds as Expr, but stores a slot index and a
/// derivative flag in place of a variable's name and order. This lets evaluation index straight
/// into the y and yp arrays.
/// </summary>
internal sealed class BoundExpr
{
private readonly Expr.Kind kind;
private readonly double number;
private readonly string op;
private readonly int slot;
/// <summary>
/// True when the node reads yp[slot] rather than y[slot].
/// </summary>
private readonly bool prime;
private readonly BoundExpr left;
private readonly BoundExpr right;

private BoundExpr(Expr.Kind kind,double number,string op,int slot,bool prime,BoundExpr left,BoundExpr right)
{
this.kind=kind;
this.number=number;
this.op=op;
this.slot=slot;
this.prime=prime;
this.left=left;
this.right=right;
}

/// <summary>
/// Rebuilds the tree bottom-up. Every Variable node goes to the resolve callback with its name and
/// derivative order, so the caller decides the slot and prime flag, or substitutes a whole subtree.
/// Binary nodes go through Binary, which does no simplification.
/// </summary>
internal static BoundExpr Bind(Expr expr,Func<string,int,BoundExpr> resolve)
{
switch(expr.Type)
{
case Expr.Kind.Number:
return new BoundExpr(Expr.Kind.Number,expr.Value,null,0,false,null,null);
case Expr.Kind.Time:
return new BoundExpr(Expr.Kind.Time,0d,null,0,false,null,null);
case Expr.Kind.Variable:
return resolve(expr.Name,expr.Order);
case Expr.Kind.Unary:
return new BoundExpr(Expr.Kind.Unary,0d,expr.Name,0,false,Bind(expr.Left,resolve),null);
case Expr.Kind.Binary:
return Binary(expr.Name,Bind(expr.Left,resolve),Bind(expr.Right,resolve));
default:
throw new InvalidOperationException();
}
}

internal static BoundExpr State(int slot,bool prime)
{
return new BoundExpr(Expr.Kind.Variable,0d,null,slot,prime,null,null);
}

internal static BoundExpr Binary(string op,BoundExpr a,BoundExpr b)
{
return new BoundExpr(Expr.Kind.Binary,0d,op,0,false,a,b);
}

/// <summary>
/// Marks the sparsity of one equation row. Every variable node sets its slot's column, whether it
/// reads y or yp, so both kinds of variable share one column per slot.
/// </summary>
internal void CollectStateColumns(bool[,] pattern,int row)
{
if(kind==Expr.Kind.Variable)
pattern[row,slot]=true;
if(left!=null)
left.CollectStateColumns(pattern,row);
if(right!=null)
right.CollectStateColumns(pattern,row);
}

internal double Eval(double t,double[] y,double[] yp)
{
switch(kind)
{
case Expr.Kind.Number:
return number;
case Expr.Kind.Time:
return t;
case Expr.Kind.Variable:
return prime ? yp[slot] : y[slot];
case Expr.Kind.Unary:
return Expr.UnaryValue(op,left.Eval(t,y,yp));
case Expr.Kind.Binary:
{
double a=left.Eval(t,y,yp),b=right.Eval(t,y,yp);
return Expr.BinaryValue(op,a,b);
}
default:
throw new InvalidOperationException();
}
}

/// <summary>
/// Forward-mode derivative with respect to one slot. A variable whose slot equals column
/// contributes seedY or seedYp, depending on prime. With seedY=1 and seedYp=cj, d is the entry of
/// dF/dy + cj·dF/dyp for that column.
/// </summary>
internal double Eval(double t,double[] y,double[] yp,int column,double seedY,double seedYp,out double d)
{
switch(kind)
{
case Expr.Kind.Number:
d=0.0d;
return number;
case Expr.Kind.Time:
d=0.0d;
return t;
case Expr.Kind.Variable:
d=(slot==column) ? (prime ? seedYp : seedY) : 0.0d;
return prime ? yp[slot] : y[slot];
case Expr.Kind.Unary:
{
double da;
double a=left.Eval(t,y,yp,column,seedY,seedYp,out da);
double value=Expr.UnaryValue(op,a);
// An exactly zero inner derivative short-circuits to zero without calling UnarySlope. Subtrees
// that do not depend on the column therefore never yield NaN, as abs at 0 or floor at an integer
// would.
d=(da==0.0d) ? 0.0d : UnarySlope(op,a,value)*da;
return value;
}
case Expr.Kind.Binary:
{
double da,db;
double a=left.Eval(t,y,yp,column,seedY,seedYp,out da);
double b=right.Eval(t,y,yp,column,seedY,seedYp,out db);
double value=Expr.BinaryValue(op,a,b);
// Both children can be independent of the column. Returning zero then keeps BinarySlope's NaN and
// infinity cases out of such entries.
d=(da==0.0d && db==0.0d) ? 0.0d : BinarySlope(op,a,b,da,db,value);
return value;
}
default:
throw new InvalidOperationException();
}
}

/// <summary>
/// Returns the local derivative d(op)/da, to be multiplied by the inner derivative. Some cases
/// reuse the already computed value: tan gives 1+tan², tanh gives 1−tanh², exp gives exp and sqrt
/// gives 0.5/sqrt. abs, sign, ceil and floor have no derivative at their break points and return
/// NaN there.
/// </summary>
private static double UnarySlope(string op,double a,double value)
{
switch(op)
{
case "-":
return -1.0d;
case "sin":
return Math.Cos(a);
case "cos":
return -Math.Sin(a);
case "tan":
return 1.0d+value*value;
case "asin":
return 1.0d/Math.Sqrt(1.0d-a*a);
case "acos":
return -1.0d/Math.Sqrt(1.0d-a*a);
case "atan":
return 1.0d/(1.0d+a*a);
case "sinh":
return Math.Cosh(a);
case "cosh":
return Math.Sinh(a);
case "tanh":
return 1.0d-value*value;
case "exp":
return value;
case "ln":
return 1.0d/a;
case "log10":
return 1.0d/(a*Math.Log(10.0d));
case "sqrt":
return 0.5d/value;
case "abs":
// abs at exactly 0 has no single slope and returns NaN; elsewhere the slope is the sign of a.
return a>0.0d ? 1.0d : (a<0.0d ? -1.0d : double.NaN);
case "sign":
return a==0.0d ? double.NaN : 0.0d;
case "ceil":
case "floor":
// floor and ceil are flat except at integers, where the input equals its own rounded value. Those
// points return NaN.
return a==value ? double.NaN : 0.0d;
default:
throw new InvalidOperationException(op);
}
}

/// <summary>
/// Chain-rule combination for a binary node, given child values a and b and their derivatives da
/// and db. Terms whose seed is exactly zero are skipped, so a factor such as an infinite b never
/// multiplies a zero into NaN.
/// </summary>
private static double BinarySlope(string op,double a,double b,double da,double db,double value)
{
switch(op)
{
case "+":
return da+db;
case "-":
return da-db;
case "*":
return (da==0.0d ? 0.0d : da*b)+(db==0.0d ? 0.0d : a*db);
case "/":
// Quotient rule written with value=a/b: d(a/b) = (da − (a/b)·db)/b. Example: a=6, b=3, da=1, db=0
// gives 1/3.
return (da-(db==0.0d ? 0.0d : value*db))/b;
case "^":
// Power rule plus exponent rule: b·a^(b−1)·da + a^b·ln(a)·db. The ln term is computed only when db
// is nonzero, so a negative base with a constant exponent does not produce NaN from ln.
return (da==0.0d || b==0.0d ? 0.0d : b*Math.Pow(a,b-1.0d)*da)+(db==0.0d ? 0.0d : value*Math.Log(a)*db);
case "min":
// At a tie, min is differentiable only if both branches move alike. Equal slopes are returned, and
// differing ones give NaN.
return a<b ? da : (a>b ? db : (da==db ? da : double.NaN));
case "max":
return a>b ? da : (a<b ? db : (da==db ? da : double.NaN));
case "atan2":
{
// Both arguments are divided by the larger magnitude before squaring, so x²+y² cannot overflow.
// (y·da − x·db)/(x²+y²)/s equals (b·da − a·db)/(a²+b²). Example: a=b=1e200 gives s=1e200, x=y=1,
// and the result is (da−db)/2e200.
double scale=Math.Max(Math.Abs(a),Math.Abs(b));
if(!(scale>0.0d) || !Expr.Finite(scale))
return double.NaN;
double x=a/scale,y=b/scale;
return ((da==0.0d ? 0.0d : y*da)-(db==0.0d ? 0.0d : x*db))/(x*x+y*y)/scale;
}
case "log":
{
double ln=Math.Log(b);
// Math.Log(a,b) is ln a / ln b, so its derivative is (da/a − value·db/b)/ln b.
return ((da==0.0d ? 0.0d : da/a)-(db==0.0d ? 0.0d : value*db/b))/ln;
}
default:
throw new InvalidOperationException(op);
}
}

/// <summary>
/// Directional derivative of the residual along vector. Each y slot contributes vector[slot] and
/// each yp slot contributes cj·vector[slot], which gives (dF/dy + cj·dF/dyp)·v in one pass.
/// timeSeed adds a derivative along t and is zero by default.
/// </summary>
internal double EvalDirection(double t,double[] y,double[] yp,double cj,double[] vector,out double derivative,double timeSeed=0d)
{
switch(kind)
{
case Expr.Kind.Number:
derivative=0.0d;
return number;
case Expr.Kind.Time:
derivative=timeSeed;
return t;
case Expr.Kind.Variable:
derivative=prime ? cj*vector[slot] : vector[slot];
return prime ? yp[slot] : y[slot];
case Expr.Kind.Unary:
{
double inner;
double a=left.EvalDirection(t,y,yp,cj,vector,out inner,timeSeed);
double value=Expr.UnaryValue(op,a);
derivative=(inner==0.0d)?0.0d:UnarySlope(op,a,value)*inner;
return value;
}
case Expr.Kind.Binary:
{
double da,db;
double a=left.EvalDirection(t,y,yp,cj,vector,out da,timeSeed);
double b=right.EvalDirection(t,y,yp,cj,vector,out db,timeSeed);
double value=Expr.BinaryValue(op,a,b);
derivative=(da==0.0d && db==0.0d)?0.0d:BinarySlope(op,a,b,da,db,value);
return value;
}
default:
throw new InvalidOperationException();
}
}
}

/// <summary>
/// Immutable symbolic expression built only through static factories. Those factories fold constant
/// subtrees to numbers when the result is finite, and apply algebraic identities as they go.
/// </summary>
public sealed class Expr
{
/// <summary>
/// Double-precision machine epsilon, 2^−52.
/// </summary>
internal const double Epsilon=2.220446049250313e-16;
internal enum Kind
{
Number=0,
Variable,
Time,
Unary,
Binary
}

internal readonly Kind Type;
internal readonly double Value;
internal readonly string Name;
/// <summary>
/// Time-derivative order of a variable node: 0 is the unknown itself, 1 its first derivative, and
/// so on.
/// </summary>
internal readonly int Order;
internal readonly Expr Left;
internal readonly Expr Right;
internal readonly int Depth;
internal readonly int Nodes;

private Expr(Kind type,double value,string name,int order,Expr left,Expr right)
{
Type=type;
Value=value;
Name=name;
Order=order;
Left=left;
Right=right;
// Depth and Nodes are computed from the children at construction, so size limits are checked on
// every new node. A tree can never exceed 128 levels or 50,000 nodes.
Depth=1+Math.Max(left==null ? 0 : left.Depth,right==null ? 0 : right.Depth);
Nodes=1+(left==null ? 0 : left.Nodes)+(right==null ? 0 : right.Nodes);
if(Depth>128)
throw new ArgumentException("Выражение слишком глубоко вложено (глубина более 128).");
if(Nodes>50000)
throw new ArgumentException("Выражение слишком велико (более 50 000 операций и операндов).");
}

internal static bool Finite(double x)
{
return !(double.IsNaN(x) || double.IsInfinity(x));
}

public static Expr Number(double value)
{
if(!Finite(value))
throw new ArgumentException("Числовая константа должна быть конечной.");
return new Expr(Kind.Number,value,null,0,null,null);
}

public static Expr Var(string name,int derivativeOrder=0)
{
// A name must be non-blank and carry no leading or trailing whitespace. Names like " x" and "x"
// can therefore never both exist.
if(string.IsNullOrWhiteSpace(name) || name!=name.Trim())
throw new ArgumentException("Пустое или некорректное имя неизвестной.");
if(derivativeOrder<0 || derivativeOrder>16)
throw new ArgumentException("Допустимый порядок производной — от 0 до 16: "+name);
return new Expr(Kind.Variable,0,name,derivativeOrder,null,null);
}

public static Expr Time()
{
return new Expr(Kind.Time,0d,null,0,null,null);
}

public static Expr Unary(string op,Expr a)
{
if(a==null)
throw new ArgumentNullException("a");
op=Canonical(op);
if(op=="+")
return a;
// The operator is checked only after Canonical, so aliases such as arcsin or tg are accepted here.
if(op!="-" && op!="sin" && op!="cos" && op!="tan" && op!="exp" && op!="abs" &&
op!="asin" && op!="acos" && op!="atan" && op!="sinh" && op!="sign" &&
op!="cosh" && op!="tanh" && op!="sqrt" && op!="ceil" &&
op!="ln" && op!="log10" && op!="floor")
throw new ArgumentException("Неподдерживаемая функция одного аргумента: "+op);
// A number argument is folded only when the result is finite. sqrt(-1) therefore stays a Unary
// node rather than failing in Number.
if(a.Type==Kind.Number)
{
double value=UnaryValue(op,a.Value);
if(Finite(value))
return Number(value);
}
// Double negation collapses: -(-x) returns x itself.
if(op=="-" && a.Type==Kind.Unary && a.Name=="-")
return a.Left;
return new Expr(Kind.Unary,0,op,0,a,null);
}

public static Expr Binary(string op,Expr a,Expr b)
{
if(a==null || b==null)
throw new ArgumentNullException(a==null ? "a" : "b");
op=Canonical(op);
if(op!="+" && op!="-" && op!="*" && op!="/" && op!="^" &&
op!="min" && op!="max" && op!="atan2" && op!="log")
throw new ArgumentException("Неподдерживаемая операция двух аргументов: "+op);
if(a.Type==Kind.Number && b.Type==Kind.Number)
{
double value=BinaryValue(op,a.Value,b.Value);
if(Finite(value))
return Number(value);
}
// Identity rules: 0+x, x+0 and x−0 drop the zero, and 0−x becomes a negation. x·1, x/1 and x^1
// return x.
if(op=="+" && Is(a,0d))
return b;
if((op=="+" || op=="-") && Is(b,0d))
return a;
if(op=="-" && Is(a,0d))
return Unary("-",b);
// Multiplying by zero folds to 0 only when the other factor can be proved finite. An expression
// such as 0·ln(x) keeps its NaN or infinity at points where ln(x) is not finite.
if(op=="*" && ((Is(a,0d) && AlwaysFinite(b)) || (Is(b,0d) && AlwaysFinite(a))))
return Number(0d);
if(op=="*" && Is(a,1d))
return b;
if((op=="*" || op=="/" || op=="^") && Is(b,1d))
return a;
if(op=="^" && Is(b,0d) && AlwaysFinite(a))
return Number(1d);
return new Expr(Kind.Binary,0,op,0,a,b);
}

public bool TryGetConstant(out double value)
{
value=Value;
return Type==Kind.Number;
}

internal static bool Is(Expr expr,double number)
{
return expr.Type==Kind.Number && expr.Value==number;
}

/// <summary>
/// Conservative finiteness check. Numbers, variables and time count as finite, as do negation, abs,
/// sin, cos, atan, sign, floor and ceil of a finite argument. Everything else returns false.
/// </summary>
private static bool AlwaysFinite(Expr expr)
{
if(expr.Type==Kind.Number || expr.Type==Kind.Variable || expr.Type==Kind.Time)
return true;
if(expr.Type==Kind.Unary && (expr.Name=="-" || expr.Name=="abs" || expr.Name=="sin" || expr.Name=="cos" || expr.Name=="atan" || expr.Name=="sign" || expr.Name=="floor" || expr.Name=="ceil"))
return AlwaysFinite(expr.Left);
return false;
}

/// <summary>
/// Lower-cases the operator with the invariant culture and maps synonyms to one spelling. Examples:
/// neg and the Unicode minus become "-", pow becomes "^", lg becomes log10 and ceiling becomes
/// ceil.
/// </summary>
private static string Canonical(string op)
{
if(op==null)
throw new ArgumentNullException("op");
switch(op.ToLowerInvariant())
{
case "neg":
case "−":
return "-";
case "·":
case "×":
return "*";
case "÷":
return "/";
case "pow":
return "^";
case "arcsin":
return "asin";
case "arccos":
return "acos";
case "arctan":
return "atan";
case "tg":
return "tan";
case "lg":
return "log10";
case "ceiling":
return "ceil";
default:
return op.ToLowerInvariant();
}
}

internal static double UnaryValue(string op,double a)
{
// Any non-finite input yields NaN, so NaN and infinities propagate as NaN.
if(!Finite(a))
return double.NaN;
switch(op)
{
case "-":
return -a;
case "sin":
return Math.Sin(a);
case "cos":
return Math.Cos(a);
case "tan":
return Math.Tan(a);
case "asin":
return Math.Asin(a);
case "acos":
return Math.Acos(a);
case "atan":
return Math.Atan(a);
case "sinh":
return Math.Sinh(a);
case "cosh":
return Math.Cosh(a);
case "tanh":
return Math.Tanh(a);
case "exp":
return Math.Exp(a);
case "ln":
return Math.Log(a);
case "log10":
return Math.Log10(a);
case "sqrt":
return Math.Sqrt(a);
case "abs":
return Math.Abs(a);
case "sign":
// At zero the argument itself is returned, so sign(-0.0) keeps negative zero.
return (a<0) ? -1.0d : (a>0 ? 1.0d : a);
case "floor":
return Math.Floor(a);
case "ceil":
return Math.Ceiling(a);
default:
throw new InvalidOperationException(op);
}
}

internal static double BinaryValue(string op,double a,double b)
{
if(!Finite(a) || !Finite(b))
return double.NaN;
switch(op)
{
case "+":
return a+b;
case "-":
return a-b;
case "*":
return a*b;
case "/":
return a/b;
case "^":
return Math.Pow(a,b);
case "min":
return Math.Min(a,b);
case "max":
return Math.Max(a,b);
case "atan2":
// atan2(0,0) is given as NaN because the angle is undefined there.
return (a==0.0d && b==0.0d) ? double.NaN : Math.Atan2(a,b);
case "log":
return Math.Log(a,b);
default:
throw new InvalidOperationException(op);
}
}

/// <summary>
/// Symbolic derivative with respect to time. A variable of order k becomes the same name at order
/// k+1, and time differentiates to 1. abs, sign, floor, ceil, min and max are not supported and
/// throw ArgumentException.
/// </summary>
internal Expr Differentiate()
{
switch(Type)
{
case Kind.Number:
return Number(0d);
case Kind.Time:
return Number(1d);
case Kind.Variable:
return Var(Name,Order+1);
case Kind.Unary:
{
Expr inner=Left,innerD=inner.Differentiate();
// A subtree that does not depend on time or any variable has a zero derivative. It returns 0 at
// once, without building the chain-rule product.
if(Is(innerD,0d))
return innerD;
Expr local;
switch(Name)
{
case "-":
return Unary("-",innerD);
case "sin":
local=Unary("cos",inner);
break;
case "cos":
local=Unary("-",Unary("sin",inner));
break;
case "tan":
local=Binary("/",Number(1d),Square(Unary("cos",inner)));
break;
case "asin":
local=Binary("/",Number(1d),Unary("sqrt",Binary("-",Number(1d),Square(inner))));
break;
case "acos":
local=Binary("/",Number(-1d),Unary("sqrt",Binary("-",Number(1d),Square(inner))));
break;
case "atan":
local=Binary("/",Number(1d),Binary("+",Number(1d),Square(inner)));
break;
case "sinh":
local=Unary("cosh",inner);
break;
case "cosh":
local=Unary("sinh",inner);
break;
case "tanh":
// Reuses this node: d tanh(u) = (1 − tanh(u)²)·du. Likewise exp reuses itself and sqrt uses
// 0.5/sqrt(u).
local=Binary("-",Number(1d),Square(this));
break;
case "exp":
local=this;
break;
case "ln":
local=Binary("/",Number(1d),inner);
break;
case "log10":
local=Binary("/",Number(1d),Binary("*",Number(Math.Log(10d)),inner));
break;
case "sqrt":
local=Binary("/",Number(0.5d),this);
break;
default:
throw new ArgumentException("Понижение индекса не поддерживает функцию "+Name+" в дифференцируемом ограничении.");
}
return Binary("*",local,innerD);
}
case Kind.Binary:
{
Expr a=Left,b=Right,da=a.Differentiate(),db=b.Differentiate();
if(Is(da,0d) && Is(db,0d))
return Number(0d);
switch(Name)
{
case "+":
case "-":
return Binary(Name,da,db);
case "*":
return Binary("+",Binary("*",da,b),Binary("*",a,db));
case "/":
return Binary("/",Binary("-",Binary("*",da,b),Binary("*",a,db)),Square(b));
case "^":
// With a constant exponent, the power rule b·a^(b−1)·da avoids the ln(a) that the general rule
// needs. The general rule is a^b·(db·ln a + b·da/a).
if(b.Type==Kind.Number)
return Binary("*",Binary("*",b,Binary("^",a,Number(b.Value-1d))),da);
return Binary("*",this,Binary("+",Binary("*",db,Unary("ln",a)),Binary("/",Binary("*",b,da),a)));
case "atan2":
return Binary("/",Binary("-",Binary("*",b,da),Binary("*",a,db)),Binary("+",Square(a),Square(b)));
case "log":
// log(a,b) is rewritten as ln a / ln b and that quotient is differentiated.
return Binary("/",Unary("ln",a),Unary("ln",b)).Differentiate();
default:
throw new ArgumentException("Понижение индекса не поддерживает операцию "+Name+" в дифференцируемом ограничении.");
}
}
default:
throw new InvalidOperationException();
}
}

private static Expr Square(Expr a)
{
return Binary("^",a,Number(2d));
}
}

/// <summary>
/// One equation, Left = Right, with both sides required to be non-null.
/// </summary>
public sealed class Equation
{
public Expr Left { get;private set; }
public Expr Right { get;private set; }

public Equation(Expr left,Expr right)
{
if(left==null)
throw new ArgumentNullException("left");
if(right==null)
throw new ArgumentNullException("right");
Left=left;
Right=right;
}
}

public sealed class SolverDiagnostics
{
    public string NativeLinearSolver
    {
        get;
        internal set;
    }

    public int NativeBridgeVersion
    {
        get;
        internal set;
    }

    public int NativeNonlinearIterations
    {
        get;
        internal set;
    }

    public int NativeLinearIterations
    {
        get;
        internal set;
    }

    public int NativePreconditionerEvaluations
    {
        get;
        internal set;
    }

    public int NativeLastOrder
    {
        get;
        internal set;
    }

    public double NativeLastStep
    {
        get;
        internal set;
    }

    /// <summary>
    /// Three-state flag: null omits the tangent note from the summary, while true and false choose
    /// which note is appended.
    /// </summary>
    internal bool?NativeInitialTangentEstimated
    {
        get;
        set;
    }

    public int NativeResidualEvaluations
    {
        get;
        internal set;
    }

    public int NativeJacobianEvaluations
    {
        get;
        internal set;
    }

    public int NativeLinearConvergenceFailures
    {
        get;
        internal set;
    }

    /// <summary>
    /// Native solver details appended to ToString. Bridge version 0 adds nothing, version 1 adds
    /// only the linear solver name, and higher versions add the BDF order, last step and the native
    /// counters.
    /// </summary>
    internal string NativeSummary()
    {
        if(NativeBridgeVersion==0)
            return string.Empty;
        string tangent=NativeInitialTangentEstimated.HasValue ? (NativeInitialTangentEstimated.Value ? "; алгебраическая начальная касательная вычислена" : "; алгебраическая начальная касательная недоступна") : string.Empty;
        if(NativeBridgeVersion==1)
            return "; линейный решатель: "+NativeLinearSolver+tangent;
        return string.Format(CultureInfo.InvariantCulture,"; линейный решатель: {0}; порядок BDF: {1}; последний шаг: {2:G5}; итераций нелинейных: {3}; линейных: {4}; вычислений предобусловливателя: {5}; вычислений невязки IDA: {6}; якобианов IDA: {7}; отказов линейного решателя: {8}",NativeLinearSolver,NativeLastOrder,NativeLastStep,NativeNonlinearIterations,NativeLinearIterations,NativePreconditionerEvaluations,NativeResidualEvaluations,NativeJacobianEvaluations,NativeLinearConvergenceFailures)+tangent;
    }

    public string Backend { get;internal set; }
    public int AcceptedSteps { get;internal set; }
    public int RejectedSteps { get;internal set; }
    public int ResidualEvaluations { get;internal set; }
    public int JacobianEvaluations { get;internal set; }
    public int NewtonIterations { get;internal set; }
    public int LinearSolves { get;internal set; }
    public int RightHandSideEvaluations { get;internal set; }
    public int ErrorTestFailures { get;internal set; }
    public int NonlinearFailures { get;internal set; }
    public double MinimumAcceptedStep { get;internal set; }
    public double MaximumAcceptedStep { get;internal set; }
    public double LastErrorNorm { get;internal set; }
    public double MaxOriginalResidual { get;internal set; }
    public double MaxTransformedResidual { get;internal set; }
    public double MaxConstraintResidual { get;internal set; }
    public double MaxNormalizedResidual { get;internal set; }
    public double MaxNormalizedConstraint { get;internal set; }
    public bool StoppedOnEvent { get;internal set; }

    public int DefaultAlgebraicGuesses { get;internal set; }
    public int DefaultDerivativeGuesses { get;internal set; }
    public int DefaultDifferentialGuesses { get;internal set; }
    public int InitialFreeVariables { get;internal set; }
    public int InitialJacobianRank { get;internal set; }

    public override string ToString()
    {
        // Formats with the invariant culture so numbers always use a dot separator. The explicit
        // right-hand-side count is appended only when it is nonzero.
        return string.Format(CultureInfo.InvariantCulture,
"{0}; шагов принято: {1}; отклонено: {2}; макс. невязка исходной системы: {3:G5}; макс. невязка преобразованной системы: {4:G5}; макс. невязка ограничений: {5:G5}; нулевых стартовых приближений для алгебраических значений: {6}; для производных: {7}{8}; итераций Ньютона: {9}; линейных решений: {10}; шаг мин./макс.: {11:G5}/{12:G5}; масштабированная невязка: {13:G5}",
Backend,AcceptedSteps,RejectedSteps,MaxOriginalResidual,MaxTransformedResidual,MaxConstraintResidual,DefaultAlgebraicGuesses,DefaultDerivativeGuesses,StoppedOnEvent ? "; остановлено по событию" : "",NewtonIterations,LinearSolves,
MinimumAcceptedStep,MaximumAcceptedStep,MaxNormalizedResidual)+NativeSummary()+
(RightHandSideEvaluations==0 ? "" : "; вычислений явной правой части: "+RightHandSideEvaluations.ToString());
    }
}
}
