namespace GPC_Overlay
{
    // The overlay operations; a job names one in text that Enum.Parse reads.
    public enum GpcOperation
    {
        Difference,
        Intersection,
        XOr,
        Union
    }
}
