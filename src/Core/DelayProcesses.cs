/*
 * Integrates a delay differential equation with fixed positive delays and returns both output-grid
 * samples and a dense C1 cubic Hermite record of every accepted step. Solve validates the
 * callbacks and hands the work to a DelayRun. The run advances with an embedded 3(2) Runge–Kutta
 * pair and stops at precomputed delay breakpoints. Delayed values come from the history before
 * start and from the run's own growing knot lists afterwards. Optional event functions are sampled
 * inside each accepted step and bisected, and a terminal hit ends the run. The finished lists are
 * copied into a DelaySolution, whose At interpolates between the knots.
 */
using System;
using System.Collections.Generic;

namespace AdvancedDae.Core {
    /// <summary>
    /// Dense-output solution of a constant-delay explicit process.  States before
    /// the start time are supplied by a user history.  Discontinuities of the
    /// history slope are propagated at time-to-time DDE discontinuities.
    /// </summary>
    public sealed class DelaySolution {
        /// <summary>
        /// Output samples in step with Values: the start point, then the state first reached at or
        /// past each grid time, or the event time when a terminal event stops the run.
        /// </summary>
        public readonly double[] Times;
        /// <summary>
        /// Nondecreasing times of the dense-output knots. A time can appear twice at a slope break:
        /// first with the left-limit slope, then with the right-side slope.
        /// </summary>
        public readonly double[] KnotTimes;
        public readonly double[][] Values;
        public readonly double[][] KnotValues;
        public readonly double[][] KnotDerivatives;
        /// <summary>
        /// Events in the order they were recorded, which is time order within each scan slice.
        /// </summary>
        public readonly EventHit[] Events;
        public readonly int AcceptedSteps;
        public readonly int RejectedSteps;
        public readonly int RightHandSideEvaluations;
        /// <summary>
        /// Number of merged breakpoint times, not the number of steps that landed on them.
        /// </summary>
        public readonly int PropagatedBreakpoints;
        public readonly bool StoppedOnEvent;

        internal DelaySolution(List<double> times, List<double[]> values, List<double> knots,
                               List<double[]> states, List<double[]> slopes, List<EventHit> events,
                               int accepted, int rejected, int evaluations, int propagatedBreakpoints,
                               bool stopped) {
            // ToArray copies the lists, but the state vectors inside them are the same array
            // objects the run built.
            Times = times.ToArray();
            Values = values.ToArray();
            KnotTimes = knots.ToArray();
            KnotValues = states.ToArray();
            KnotDerivatives = slopes.ToArray();
            Events = events.ToArray();
            AcceptedSteps = accepted;
            RejectedSteps = rejected;
            RightHandSideEvaluations = evaluations;
            PropagatedBreakpoints = propagatedBreakpoints;
            StoppedOnEvent = stopped;
        }

        /// <summary>C1 Hermite value at t inside the computed interval.</summary>
        public double[] At(double time) {
            // Throws ArgumentException for times outside the first and last knot, so it cannot
            // extrapolate.
            return DelayProcesses.At(KnotTimes, KnotValues, KnotDerivatives, time);
        }
    }

    public static class DelayProcesses {
        /// <summary>
        /// Integrates x'(t)=f(t,x(t),x(t-tau1),...,x(t-tauK)).  Each delay must
        /// be positive and independent of state; x(s)=history(s), s≤start.
        /// The method is explicit Bogacki–Shampine 3(2) with stepwise method of steps and
        /// breakpoint propagation through multiple constant delays.
        /// </summary>
        public static DelaySolution Solve(
            Func<double, double[], double[,], double[]> rhs,
            Func<double, double[]> history,
            double[] delays, double start, double end, int outputIntervals,
            double relativeTolerance = 1e-7, double[] absoluteTolerances = null,
            EventFunction[] events = null, Func<bool> cancellationRequested = null,
            int maximumSteps = 50000) {
            // The delays, interval and tolerances are checked in the DelayRun constructor instead.
            if (rhs == null || history == null)
                throw new ArgumentException("Требуются правая часть и предыстория.");
            return new DelayRun(rhs, history, delays, start, end, outputIntervals, relativeTolerance,
                                absoluteTolerances, events, cancellationRequested, maximumSteps).Solve();
        }

        /// <summary>
        /// The binary search keeps times[lo] &lt;= t &lt;= times[hi] until the two indices are
        /// adjacent. With a duplicated knot time b, a t just below b pairs with the first copy,
        /// which holds the left-limit slope. A t just above b pairs with the second copy, which
        /// holds the right slope. So each side of a slope break is interpolated with its own
        /// derivative.
        /// </summary>
        internal static double[] At(IList<double> times, IList<double[]> values,
                                    IList<double[]> slopes, double t) {
            if (!Expr.Finite(t) || t < times[0] || t > times[times.Count-1])
                throw new ArgumentException("Момент лежит вне расчётного интервала DDE.");
            int lo = 0, hi = times.Count - 1;
            while (hi - lo > 1) {
                int m = lo + (hi - lo) / 2;
                if (times[m] > t) hi = m; else lo = m;
            }
            // An exact knot hit returns a copy, so callers cannot alter stored knot states. At a
            // duplicated time this gives the second copy's state, which equals the first.
            if (t == times[lo]) return (double[])values[lo].Clone();
            if (t == times[hi]) return (double[])values[hi].Clone();
            return Interpolate(times[lo], times[hi], values[lo], values[hi],
                               slopes[lo], slopes[hi], t);
        }

        /// <summary>Cubic Hermite interpolation that preserves C1 at every node.</summary>
        private static double[] Interpolate(double left, double right, double[] first,
                                            double[] last, double[] firstDerivative,
                                            double[] lastDerivative, double t) {
            // u runs from 0 at left to 1 at right. For left=2, right=2.5 and t=2.1, h=0.5 and
            // u=0.2. The caller ensures that h is nonzero.
            double h = right - left, u = (t - left) / h;
            double[] result = new double[first.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = Solution.Hermite(first[i], last[i], firstDerivative[i],
                                             lastDerivative[i], h, u);
            return result;
        }

        /// <summary>
        /// Holds the state of a single integration. The constructor leaves one knot without a
        /// derivative, and Solve completes it, so Solve is meant to be called once per instance.
        /// </summary>
        private sealed class DelayRun {
            const double Machine = Expr.Epsilon;
            readonly Func<double, double[], double[,], double[]> rhs;
            readonly Func<double, double[]> history;
            readonly Func<bool> cancelled;
            readonly EventFunction[] events;
            /// <summary>
            /// breakpoints is sorted and merged. It holds the times where delayed terms can carry a
            /// low-order discontinuity forward from start.
            /// </summary>
            readonly double[] delays, atol, breakpoints;
            /// <summary>
            /// Null unless the history jumps in value at start. In that case it holds start+delay
            /// for each delay that falls within the interval, and the derivative jumps there.
            /// </summary>
            readonly HashSet<double> derivativeBreaks;
            readonly double start, end, minDelay, rtol;
            readonly int intervals, maxSteps, size;
            /// <summary>
            /// knots, values and derivatives are parallel lists forming the dense output, while
            /// outputTimes and outputValues form the output grid.
            /// </summary>
            readonly List<double> outputTimes = new List<double>();
            readonly List<double> knots = new List<double>();
            readonly List<double[]> outputValues = new List<double[]>();
            readonly List<double[]> values = new List<double[]>();
            readonly List<double[]> derivatives = new List<double[]>();
            readonly List<EventHit> hits = new List<EventHit>();
            int accepted, rejected, evaluations;
            bool stopped;

            public DelayRun(Func<double, double[], double[,], double[]> rhs,
                            Func<double, double[]> history, double[] delays,
                            double start, double end, int intervals, double rtol,
                            double[] absoluteTolerances, EventFunction[] events,
                            Func<bool> cancelled, int maxSteps) {
                // At most 8 delays, each finite and strictly positive, because state-independence
                // is assumed rather than checked.
                if (delays == null || delays.Length < 1 || delays.Length > 8 ||
                    Array.Exists(delays, delay => !Expr.Finite(delay) || delay <= 0.0))
                    throw new ArgumentException("Укажите от 1 до 8 положительных постоянных задержек.");
                if (!Expr.Finite(start) || !Expr.Finite(end) || !Expr.Finite(end-start) || !(end > start))
                    throw new ArgumentException("Интервал DDE должен быть конечным и возрастающим.");
                // rtol must lie strictly between 0 and 1. NaN fails every comparison, so it is
                // rejected too.
                if (!Expr.Finite(rtol) || !(rtol > 0.0) || !(rtol < 1.0) ||
                    intervals<1 || intervals>10000 || maxSteps<1 || maxSteps>100000)
                    throw new ArgumentException("Некорректные допуски, число выходных интервалов или лимит шагов DDE.");
                this.rhs = rhs; this.history = history; this.cancelled = cancelled;
                this.delays = (double[])delays.Clone(); this.start = start; this.end = end;
                this.intervals = intervals; this.rtol = rtol; this.maxSteps = maxSteps;
                this.events = events == null ? new EventFunction[0] : (EventFunction[])events.Clone();
                if (this.events.Length>16 || Array.Exists(this.events, e => e==null || e.Evaluate==null))
                    throw new ArgumentException("Допустимо до 16 явно определённых функций событий DDE.");
                minDelay = double.PositiveInfinity;
                foreach (double delay in this.delays) {
                    minDelay = Math.Min(minDelay, delay);
                    // A delay so small next to start or end that subtracting it changes nothing is
                    // rejected, because the stepping would then make no progress.
                    if (!Expr.Finite(start-delay) || !(start-delay<start) || !(end-delay<end))
                        throw new ArgumentException("Задержка вне числового диапазона относительно границ.");
                }
                // Cancellation is checked before the first user history call.
                CheckCancellation();
                double[] y0 = history(start);
                size = y0==null ? 0 : y0.Length;
                // The product is computed in long so that the size check itself cannot overflow
                // int.
                if (size<1 || size>16 || (long)(intervals+1)*(size+1)>200000L)
                    throw new ArgumentException("Предыстория должна задавать от 1 до 16 компонент.");
                Validate(y0, "предыстория", start); y0=(double[])y0.Clone();
                atol = absoluteTolerances==null ? new double[size] : (double[])absoluteTolerances.Clone();
                // Default absolute tolerance scales with the initial state. For y0=5 it is 5e-9.
                // For y0=0 it falls back to 1e-12.
                if (absoluteTolerances==null)
                    for (int i=0;i<size;i++) atol[i]=Math.Max(1e-12,1e-9*Math.Abs(y0[i]));
                if (atol.Length!=size || Array.Exists(atol, x=>!Expr.Finite(x) || !(x>0.0)))
                    throw new ArgumentException("Требуется положительный абсолютный допуск для каждой компоненты DDE.");
                // The history is also sampled one representable double before start. It must
                // therefore accept that time, and its value there is treated as the left limit.
                double before = PreviousDouble(start);
                double[] leftLimit = history(before);
                Validate(leftLimit, "левый предел предыстории", before);
                for (int i=0;i<size;i++) {
                    double scale = Math.Max(Math.Abs(y0[i]), Math.Abs(leftLimit[i]));
                    // A jump larger than a few units of roundoff relative to the larger magnitude
                    // counts as a value discontinuity. double.Epsilon keeps the threshold nonzero
                    // when both values are zero.
                    if (!(Math.Abs(y0[i]-leftLimit[i])<=Math.Max(double.Epsilon,
                          16.0*Machine*scale))) {
                        derivativeBreaks=new HashSet<double>();
                        // A value jump at start reaches the delayed term at start+delay, so the
                        // solution slope jumps there. Delays reaching past end add nothing.
                        foreach (double delay in this.delays) if (start+delay<=end) derivativeBreaks.Add(start+delay);
                        break;
                    }
                }
                // The initial knot has no derivative yet; Solve adds it.
                values.Add(y0); knots.Add(start);
                breakpoints = Breakpoints();
            }

            /// <summary>
            /// Propagates start forward through sums of one to three delays, up to end. For delays
            /// {1, 1.5}, start 0 and end 3, the raw times are 1, 1.5, 2, 2.5, 3, 3, which merge to
            /// 1, 1.5, 2, 2.5, 3.
            /// </summary>
            private double[] Breakpoints() {
                List<double> raw=new List<double>();
                HashSet<double> wave=new HashSet<double>{start};
                for (int level=0; level<3 && wave.Count>0; level++) {
                    HashSet<double> next=new HashSet<double>();
                    foreach (double point in wave)
                        foreach (double delay in delays) {
                            double time=point+delay;
                            // time>point drops sums that rounding left unchanged, and time<=end
                            // keeps only reachable times.
                            if (time>point && time<=end) next.Add(time);
                        }
                    raw.AddRange(next); wave=next;
                }
                raw.Sort(); List<double> merged=new List<double>();
                foreach (double point in raw)
                    if (merged.Count==0 || point-merged[merged.Count-1]>Roundoff(point,merged[merged.Count-1])) merged.Add(point);
                return merged.ToArray();
            }

            public DelaySolution Solve() {
                double t=start; double[] y=values[0];
                double[] k=Evaluate(t,y);
                // The first derivative pairs with the constructor's initial knot, which restores
                // the equal lengths of the three knot lists.
                derivatives.Add(k); Save(t,y);
                double[] previous=new double[events.Length];
                for (int i=0;i<events.Length;i++) {
                    previous[i]=EventValue(i,t,y,k);
                    // A nondirectional event that is exactly zero at start is recorded at once. A
                    // terminal one sets stopped, which skips the whole stepping loop.
                    if (previous[i]==0.0 && events[i].Direction==0) {
                        Record(new EventHit(events[i].Name,i,t,y,k,events[i].Terminal));
                        stopped=stopped || events[i].Terminal;
                    }
                }
                // The initial step is at most the smallest delay and half an output interval. For
                // an interval of 10, 5 outputs and a smallest delay of 1, h=min(1, 1)=1.
                double interval=end-start, h=Math.Min(minDelay, interval/(2*intervals));
                int bp=0;
                for (int outIndex=1; outIndex<=intervals && !stopped; outIndex++) {
                    // The last grid point is set to end exactly, so the run cannot stop short of
                    // end by rounding.
                    double next = outIndex==intervals ? end : start+interval*((double)outIndex/intervals);
                    if (!(next>t)) throw Failure("STEP_UNDERFLOW", t, "Выходные точки DDE неразличимы.");
                    while(true) {
                        CheckCancellation();
                        if (accepted+rejected>=maxSteps) throw Failure("STEP_LIMIT", t, "Достигнут лимит шагов DDE; проверьте масштаб задержек и допуски.");
                        while(bp<breakpoints.Length && breakpoints[bp]<=t) bp++;
                        double target = bp<breakpoints.Length ? Math.Min(next, breakpoints[bp]) : next;
                        // Capping at minDelay keeps every delayed argument t+h-tau at or before
                        // the current time t. It therefore lies in the history or the existing
                        // knots.
                        double candidate=Math.Min(target,t+Math.Min(h,minDelay));
                        // A leftover gap that is mere roundoff is absorbed, so the step lands
                        // exactly on the target rather than leaving a sliver step.
                        if (target-candidate<=Roundoff(target,candidate) && target-t<=minDelay) candidate=target;
                        double stepWithinSegment=candidate-t;
                        // Stops when the step is so small that its midpoint cannot be told apart
                        // from its ends in double precision.
                        if (!(stepWithinSegment>0.0 && t+stepWithinSegment/2.0>t && t+stepWithinSegment/2.0<candidate))
                            throw Failure("STEP_UNDERFLOW", t, "Шаг DDE неразличим с точностью double.");
                        // A step ending on a derivative break evaluates its last stage on the left
                        // side, so the error estimate sees one smooth piece.
                        bool leftLimit=derivativeBreaks!=null && derivativeBreaks.Contains(candidate);
                        double[] candidateState, candidateFsal;
                        double ratio=Advance(t,y,k,candidate,leftLimit,out candidateState,out candidateFsal);
                        // !(ratio<=1) also rejects NaN. The shrink factor is 0.85*ratio^(-1/3),
                        // floored at 0.1. For ratio 8 this gives 0.85*0.5=0.425. A non-finite
                        // ratio shrinks by 0.2.
                        if (!(ratio <= 1.0)) { rejected++; h=stepWithinSegment*(Expr.Finite(ratio)?Math.Max(0.1,0.85*Math.Pow(ratio,-1.0/3.0)):0.2); continue; }
                        accepted++;
                        // At a break the right-side slope is recomputed without the left-limit
                        // shift. Elsewhere the last stage is reused as the next first stage.
                        double[] candidateSlope=leftLimit ? Evaluate(candidate,candidateState) : candidateFsal;
                        EventHit detected=DetectEvents(t,y,k,candidate,candidateState,candidateFsal,candidateSlope,previous);
                        // A detected event ends the run. When it lies past the current time, its
                        // state becomes the final knot and the final output sample.
                        if (detected!=null) { stopped=true; if(detected.Time>t) { Knot(detected.Time,detected.Values,detected.Derivatives); Save(detected.Time,detected.Values); } break; }
                        // The knot stores the left-limit slope. At a break a second knot with the
                        // same time and state stores the right slope, which At relies on.
                        t=candidate; y=candidateState; k=candidateSlope; Knot(t,y,candidateFsal);
                        if(leftLimit) Knot(t,y,k);
                        // Growth is 0.9*ratio^(-1/3), clamped to [0.2, 4], and exactly 4 for a
                        // zero error. For ratio 0.125 this gives 0.9*2=1.8.
                        h=stepWithinSegment*(ratio==0.0?4.0:Math.Min(4.0,Math.Max(0.2,0.9*Math.Pow(ratio,-1.0/3.0))));
                        if (t>=next || stopped) break;
                    }
                    if (!stopped) Save(t,y);
                }
                return new DelaySolution(outputTimes,outputValues,knots,values,derivatives,hits,
                    accepted,rejected,evaluations,breakpoints.Length,stopped);
            }

            private double Advance(double t, double[] y, double[] k1, double next, bool leftLimit,
                                   out double[] result, out double[] k4) {
                // Stages sit at t, t+h/2, t+3h/4 and next. The fourth stage is evaluated at the
                // new state and serves as both the error stage and the next first slope.
                double h=next-t;
                double[] argument=new double[size];
                for (int i=0;i<size;i++) argument[i]=y[i]+h/2.0*k1[i];
                double[] k2=Evaluate(t+h/2.0,argument);
                for (int i=0;i<size;i++) argument[i]=y[i]+0.75*h*k2[i];
                double[] k3=Evaluate(t+0.75*h,argument);
                result=new double[size];
                for (int i=0;i<size;i++)
                    result[i]=y[i]+h*(0.2222222222222222*k1[i]+0.3333333333333333*k2[i]+0.4444444444444444*k3[i]);
                k4=Evaluate(next,result,leftLimit);
                double norm=0.0;
                for (int i=0;i<size;i++) {
                    // This is the difference between the third- and second-order solutions, with
                    // coefficients -5/72, 1/12, 1/9 and -1/8.
                    double err=h*(-0.06944444444444445*k1[i]+0.08333333333333333*k2[i]+
                                  0.1111111111111111*k3[i]-k4[i]/8.0);
                    // Returns the largest error relative to atol+rtol*max(|y|,|result|) over all
                    // components. A value of 1 or less means the step is accepted.
                    norm=Math.Max(norm,Math.Abs(err)/(atol[i]+rtol*Math.Max(Math.Abs(y[i]),Math.Abs(result[i]))));
                }
                return norm;
            }

            private double[] Evaluate(double t, double[] y, bool leftLimit=false) {
                CheckCancellation();
                // delayed[i,d] is component i taken at time t minus delay d.
                double[,] delayed=new double[size,delays.Length];
                double lastKnot=knots[knots.Count-1];
                for (int d=0;d<delays.Length;d++) {
                    double argument=t-delays[d];
                    // The breakpoint time start+delay is forced to read exactly start, because
                    // t-delay could round to a neighbouring double.
                    if (t==start+delays[d]) argument=start;
                    // A left-limit call reads one double earlier, which at a break is the history
                    // just before start.
                    if (leftLimit) argument=PreviousDouble(argument);
                    // An argument past the last knot by no more than the combined roundoff of
                    // t-delay is clamped, so At does not reject it.
                    if (argument>lastKnot && argument-lastKnot<=Roundoff(t,delays[d])+Roundoff(argument,lastKnot)) argument=lastKnot;
                    // Arguments before start use the history. Later ones use Hermite interpolation
                    // on knots already accepted.
                    double[] delayedState=argument<start?history(argument):
                        DelayProcesses.At(knots,values,derivatives,argument);
                    Validate(delayedState,"предыстория или история задержки",argument);
                    for(int i=0;i<size;i++) delayed[i,d]=delayedState[i];
                }
                Validate(y,"промежуточное состояние",t);
                evaluations++;
                // The state and the result are copied, so the callback and the stored knots do not
                // share arrays.
                double[] state=(double[])y.Clone();
                // The callback gets a time one double earlier too, so it sees one consistent
                // left-limit point.
                double evaluationTime=leftLimit?PreviousDouble(t):t;
                double[] value=rhs(evaluationTime,state,delayed);
                Validate(value,"правая часть",t);
                return (double[])value.Clone();
            }

            private EventHit DetectEvents(double left, double[] first, double[] firstSlope,
                                          double right, double[] last, double[] lastSlope, double[] rightSlope,
                                          double[] previousValues) {
                if (events.Length==0) return null;
                // Directional events that were exactly zero at start are not treated as crossings.
                // Instead, the first nonzero sample on the event's side records a hit at start.
                bool[] ignoreInitial = left==start ? new bool[events.Length] : null;
                if (left==start)
                    for (int i=0;i<events.Length;i++) ignoreInitial[i]=previousValues[i]==0.0 && events[i].Direction!=0;
                double spacing=Roundoff(left,right); double scanLeft=left;
                List<EventHit> batch=new List<EventHit>();
                for (int step=1; step<=8; step++) {
                    // Scans the step in eight equal slices. The previous values live in the
                    // caller's array and carry over between steps.
                    double point=step==8?right:left+(right-left)*(step/8.0);
                    if (!(point>scanLeft)) continue;
                    // Inner samples use the step's Hermite cubic with the left-limit end slope,
                    // and the event sees the right-hand side evaluated there.
                    double[] y = point==right ? last : DelayProcesses.Interpolate(left,right,first,last,firstSlope,lastSlope,point);
                    double[] f = point==right ? rightSlope : Evaluate(point,y);
                    batch.Clear();
                    for (int i=0;i<events.Length;i++) {
                        double before=previousValues[i];
                        double after=EventValue(i,point,y,f);
                        previousValues[i]=after;
                        if (ignoreInitial!=null && ignoreInitial[i] && after!=0.0) {
                            ignoreInitial[i]=false;
                            if (events[i].Direction*after>0.0) batch.Add(new EventHit(events[i].Name,i,left,first,firstSlope,events[i].Terminal));
                        }
                        if (!Crosses(before,after,events[i].Direction)) continue;
                        // An exact zero at the sample needs no search. Otherwise the sign change
                        // is bisected within the current slice.
                        if (after==0.0) batch.Add(new EventHit(events[i].Name,i,point,y,f,events[i].Terminal));
                        else batch.Add(FindEvent(i,scanLeft,point,before,after,spacing,left,first,firstSlope,right,last,lastSlope,rightSlope));
                    }
                    // Hits are ordered by time, then by event index, so simultaneous events are
                    // ordered the same way each run.
                    batch.Sort(delegate(EventHit a,EventHit b){ int c=a.Time.CompareTo(b.Time); return c!=0?c:a.EventIndex.CompareTo(b.EventIndex); });
                    EventHit terminal=null;
                    // Hits are recorded up to the first terminal one and any others within
                    // roundoff of it. Later hits in the slice are dropped once a terminal hit
                    // exists.
                    foreach(EventHit hit in batch) { if(terminal!=null && hit.Time-terminal.Time>spacing) break; Record(hit); if(hit.Terminal && terminal==null) terminal=hit; }
                    if (terminal!=null) return terminal;
                    scanLeft=point;
                }
                return null;
            }

            /// <summary>
            /// Bisects the slice using interpolated states, while timeScale, the roundoff spacing
            /// of the step, sets the bracket width to stop at.
            /// </summary>
            private EventHit FindEvent(int i,double left,double right,double fa,double fb,double timeScale,
                                       double stepLeft,double[] leftY,double[] leftSlope,double stepRight,
                                       double[] rightY,double[] lastSlope,double[] rightSlope) {
                double magnitude=Math.Max(Math.Abs(fa),Math.Abs(fb));
                // Up to 64 halvings are made, stopping earlier once the bracket is within roundoff
                // or its midpoint is no longer strictly inside.
                for (int iteration=0;iteration<64 && right-left>timeScale;iteration++) {
                    double m=left+(right-left)/2.0;
                    if (!(m>left && m<right)) break;
                    double[] y=DelayProcesses.Interpolate(stepLeft,stepRight,leftY,rightY,leftSlope,lastSlope,m);
                    double[] slope=Evaluate(m,y);
                    double value=EventValue(i,m,y,slope);
                    if (value==0.0) return new EventHit(events[i].Name,i,m,y,slope,events[i].Terminal);
                    // Keeps the half whose left end shares the sign of fa, so the sign change
                    // stays bracketed.
                    if (value<0.0==fa<0.0) { left=m; fa=value; } else { right=m; fb=value; }
                }
                // If the smaller endpoint value is still more than a millionth of the starting
                // magnitude, the event is treated as jumping rather than passing through zero.
                if (Math.Min(Math.Abs(fa),Math.Abs(fb))/magnitude>1e-6)
                    throw Failure("EVENT_DISCONTINUOUS", left, "Смена знака события DDE не приблизилась к нулю; проверьте непрерывность функции.");
                // The endpoint with the smaller event magnitude is reported. The stored state and
                // slope are reused when it is a step end.
                double time=Math.Abs(fa)<=Math.Abs(fb)?left:right;
                double[] hit=time==stepLeft?leftY:time==stepRight?rightY:
                    DelayProcesses.Interpolate(stepLeft,stepRight,leftY,rightY,leftSlope,lastSlope,time);
                double[] rate=time==stepLeft?leftSlope:time==stepRight?rightSlope:Evaluate(time,hit);
                return new EventHit(events[i].Name,i,time,hit,rate,events[i].Terminal);
            }

            /// <summary>
            /// Stops the run with EVENT_LIMIT once 10000 hits are stored.
            /// </summary>
            private void Record(EventHit hit) { if(hits.Count==10000) throw Failure("EVENT_LIMIT",hit.Time,"Достигнут лимит событий DDE."); hits.Add(hit); }
            private double EventValue(int i,double t,double[] y,double[] slope) {
                CheckCancellation();
                // The event function gets copies, so it cannot alter solver state.
                double value=events[i].Evaluate(t,(double[])y.Clone(),(double[])slope.Clone());
                if (!Expr.Finite(value)) throw Failure("EVENT_NONFINITE",t,"Неконечное значение события DDE.");
                return value;
            }
            /// <summary>
            /// Direction 1 counts only rises from negative to zero or above, and -1 only falls from
            /// positive. Direction 0 counts both. A start exactly at zero never counts.
            /// </summary>
            private static bool Crosses(double a,double b,int direction) {
                return (direction>=0 && a<0 && b>=0) || (direction<=0 && a>0 && b<=0);
            }
            /// <summary>
            /// Every right-hand side and event evaluation calls this, so cancellation takes effect
            /// between callbacks.
            /// </summary>
            private void CheckCancellation() { if (cancelled!=null && cancelled()) throw new OperationCanceledException(); }
            /// <summary>
            /// A wrong length is reported as an argument error, and a non-finite entry as a
            /// NONFINITE solve failure at the given time.
            /// </summary>
            private void Validate(double[] values,string field,double at) {
                if (values==null || values.Length!=size) throw new ArgumentException("Неверный размер вектора DDE: "+field+".");
                if (Array.Exists(values,value=>!Expr.Finite(value))) throw Failure("NONFINITE",at,"Неконечная величина DDE: "+field+".");
            }
            private void Knot(double t,double[] state,double[] slope) { knots.Add(t); values.Add(state); derivatives.Add(slope); }
            private void Save(double t,double[] state) { outputTimes.Add(t); outputValues.Add(state); }
            /// <summary>
            /// Roundoff is eight units of Machine relative to the larger magnitude, and 2e-323
            /// keeps it positive when both values are zero.
            /// </summary>
            private static double Roundoff(double a, double b) { return Math.Max(2e-323,8.0*Machine*Math.Max(Math.Abs(a),Math.Abs(b))); }
            private static double PreviousDouble(double value) {
                if (value==0.0) return -double.Epsilon;
                // Moving the bit pattern one unit toward zero for a positive value, or away from
                // zero for a negative one, gives the next smaller double. If that overflows to
                // infinity, the input is returned unchanged.
                double x=BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value)+(value>0.0?-1:1));
                return Expr.Finite(x)?x:value;
            }
            /// <summary>
            /// Every failure passes 0 as the last constructor argument.
            /// </summary>
            private static DaeSolveException Failure(string code,double t,string reason) {
                return new DaeSolveException(code,t,reason,0);
            }
        }
    }
}
