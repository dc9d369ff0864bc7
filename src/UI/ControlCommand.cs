using System.Collections.Generic;

namespace CrowdControl.UI
{
    // A labelled entry for the Control menu: a plain action, an action shown
    // with a check mark, or a submenu of further commands.
    public sealed class ControlCommand
    {
        /// <summary>
        /// A plain action: Ticked stays null and Children stays null.
        /// </summary>
        public ControlCommand(string label, System.Action run)
        {
            Label = label;
            Run = run;
        }

        // An action shown with a check mark reflecting the given state.
        public ControlCommand(string label, bool ticked, System.Action run)
        {
            Label = label;
            Run = run;
            Ticked = ticked;
        }

        // A submenu, for a setting with too many values to lay flat.
        public ControlCommand(string label, IReadOnlyList<ControlCommand> children)
        {
            Label = label;
            Children = children;
        }

        public string Label { get; }
        public System.Action Run { get; }

        // Null when the command carries no check mark.
        public bool? Ticked { get; }

        public IReadOnlyList<ControlCommand> Children { get; }
    }
}
