// Stand-in for the host program's API (plug-in interfaces, session profile, term hints); the host itself is not available.
using System;
using System.Collections.Generic;
using SMath.Math;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable { void Initialize(); }
    public interface IPluginHandleEvaluation : IPlugin { TermInfo[] GetTermsHandled(SessionProfile sessionProfile); }
    public interface IPluginLowLevelEvaluationFast : IPlugin { bool TryEvaluateExpression(Entry value, Store context, out Entry result); }

    /// <summary>The stand-in's list of loaded plug-ins; unknown function calls are offered to them in order.</summary>
    public static class PluginHost { public static readonly List<IPlugin> Plugins = new List<IPlugin>(); }

    public sealed class SessionProfile { public LanguageInfo CurrentLanguage { get; set; } }
    public sealed class LanguageInfo { public string Abbr { get; set; } }

    public enum FunctionSections { Unknown, IndependentVariable }

    public sealed class ArgumentInfo
    {
        public ArgumentInfo(string text, bool isUndefinedArgumentSupported) { Text = text; IsUndefinedArgumentSupported = isUndefinedArgumentSupported; }
        public string Text { get; }
        public bool IsUndefinedArgumentSupported { get; }
        public FunctionSections Section { get; set; }
    }

    public sealed class TermInfo
    {
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, params ArgumentInfo[] args)
        { Text = text; Type = type; Description = description; Section = section; Visible = visible; Arguments = args ?? new ArgumentInfo[0]; }
        public string Text { get; }
        public TermType Type { get; }
        public string Description { get; }
        public FunctionSections Section { get; }
        public bool Visible { get; }
        public ArgumentInfo[] Arguments { get; }
    }
}
