// Stand-in for the host program's API (evaluation scopes, definitions and errors); the host itself is not available.
using System;
using System.Collections.Generic;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Math
{
    public enum OptimizationType { None }
    public enum Errors { UnknownError }

    public class GeneralException : Exception
    {
        public GeneralException(Errors error) : base("Calculation error: " + error + ".") { }
        internal GeneralException(string text) : base(text) { }
        public virtual string GetErrorText(SessionProfile profile) => Message;
    }

    public class InterruptCalculationException : Exception
    {
        public InterruptCalculationException() : base("The calculation was interrupted.") { }
    }

    public class ActionContext
    {
        readonly ActionContext parent;
        bool cancel, aborted;
        internal ActionContext(SessionProfile profile, ActionContext parent) { SessionProfile = profile; this.parent = parent; }
        public bool Cancel { get => cancel || (parent != null && parent.Cancel); set => cancel = value; }
        public bool ActionAborted { get => aborted || (parent != null && parent.ActionAborted); set => aborted = value; }
        public SessionProfile SessionProfile { get; }
        public void ProcessAbort() { if (Cancel || ActionAborted) throw new InterruptCalculationException(); }
    }

    public sealed class Definition
    {
        Entry result;
        internal readonly BaseEntry Value;
        internal Definition(Entry result, Entry[] variables, BaseEntry value) { this.result = result; Variables = variables; Value = value; }
        public bool IsDeleted => false;
        public bool IsTerminator => false;
        public bool IsProgram => false;
        public bool IsFunction => Variables != null;
        public Entry Result => result ?? (result = Entry.Create(Value.ToTerms()));
        /// <summary>The parameters of a function; null for a variable.</summary>
        public Entry[] Variables { get; }
    }

    /// <summary>A scope of definitions; lookups fall through to the parent scope.</summary>
    public sealed class Store : ActionContext, IDisposable
    {
        readonly Dictionary<string, Definition> definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        readonly Store parent;
        internal Store(SessionProfile profile, Store parent) : base(profile, parent) { this.parent = parent; }
        public Store(Store parent) : this(parent?.SessionProfile, parent)
        {
            if (parent != null) { IgnoreUnits = parent.IgnoreUnits; Optimization = parent.Optimization; }
        }
        public bool IgnoreUnits { get; set; }
        public OptimizationType Optimization { get; set; }
        public List<string> RegionDependencies { get; } = new List<string>();

        /// <summary>Defines a variable, or with variables a function of them.</summary>
        public void AddDefinition(string name, Entry value, params Entry[] variables) =>
            definitions[name + "/" + variables.Length] = new Definition(value, variables.Length == 0 ? null : variables, null);
        internal void Bind(string name, BaseEntry value) => definitions[name + "/0"] = new Definition(null, null, value);

        /// <summary>Finds a definition by name and arity: an operand has arity 0, a call its argument count.</summary>
        public bool Contains(Entry e, out Definition d)
        {
            d = null;
            if (e == null || (e.Type != TermType.Operand && e.Type != TermType.Function)) return false;
            string key = e.Text + "/" + (e.Type == TermType.Function ? e.ArgsCount : 0);
            for (Store s = this; s != null; s = s.parent) if (s.definitions.TryGetValue(key, out d)) return true;
            return false;
        }
        public void Dispose() => definitions.Clear();
    }

    public sealed class EvaluationContext
    {
        readonly SessionProfile profile;
        public EvaluationContext(SessionProfile profile) { this.profile = profile; }
        public Store CreateStore() => new Store(profile, null);
    }
}
