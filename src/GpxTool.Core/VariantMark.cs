/*
 * Defines a marker compared by the order and equality of its junction entries, plus enums for
 * junction ends and states.
 */
namespace GpxTool.Core;

public sealed record VariantMark(IReadOnlyList<JunctionMark> Junctions)
{
    public bool Equals(VariantMark? other) =>
        other is not null && Junctions.SequenceEqual(other.Junctions);

    public override int GetHashCode() => Junctions.Count;
}

public enum JunctionEnd { Start, Finish }

public enum JunctionState
{
    Attached,
    VariantEndMoved,
    SpineLacksPoint
}
