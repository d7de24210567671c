// Stand-in for the host program's API (menu extension and worksheet regions); the host itself is not available.
using System;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    public interface IPluginMenuExtender : IPlugin { MenuButton[] GetMenuItem(SessionProfile sessionProfile); }

    [Flags] public enum MenuButtonLocation { Context = 1, Tools = 2 }
    [Flags] public enum MenuButtonBehavior { Enabled = 1, View = 2, Edit = 4 }

    public sealed class MenuButtonArgs
    {
        public RegionBase CurrentRegion { get; set; }
        public SessionProfile SessionProfile { get; set; }
    }

    public sealed class MenuButton
    {
        /// <summary>
        /// This stub drops the text argument; in SMath that text is the caption the menu item
        /// shows.
        /// </summary>
        public MenuButton(string text, Action<MenuButtonArgs> action) { Action = action; }
        public Action<MenuButtonArgs> Action { get; }
        public string Name { get; set; }
        public MenuButtonLocation Location { get; set; }
        public MenuButtonBehavior Behavior { get; set; }
    }

    public abstract class RegionBase { }
    public sealed class RegionEvaluable : RegionBase { public Term[] Terms { get; set; } }
}
