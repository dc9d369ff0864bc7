namespace CrowdControl.UI
{
    /// <summary>
    /// The six crowd values the viewport handles and the panel adjust. The names form plug-in
    /// setting keys, so renaming one loses its saved colour and step.
    /// </summary>
    public enum ControlHandle
    {
        SpacingX,
        SpacingY,
        Offset,
        Scale,
        Depth,
        Rotation,
    }

    /// <summary>The bridge the viewport handles read and write a crowd's values through.</summary>
    public interface ICrowdValues
    {
        /// <summary>The current value: model units, a scale factor, or degrees for Rotation.</summary>
        double Get(ControlHandle handle);

        /// <summary>Writes a value; <paramref name="live"/> is true for the steps of a drag.</summary>
        void Set(ControlHandle handle, double value, bool live);

        /// <summary>The snap step; 1e-12 or less means free.</summary>
        double Step(ControlHandle handle);

        void SetStep(ControlHandle handle, double step);

        /// <summary>A drag has started.</summary>
        void Track(ControlHandle handle);

        /// <summary>The drag has ended.</summary>
        void Commit(ControlHandle handle);
    }
}
