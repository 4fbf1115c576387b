namespace GPC_Overlay
{
    /// <summary>
    /// The overlay operations; a job names one in text that Enum.Parse reads.
    /// </summary>
    public enum GpcOperation
    {
        Difference,
        Intersection,
        XOr,
        Union
    }
}
