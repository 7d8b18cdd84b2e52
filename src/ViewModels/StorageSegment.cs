/*
 * Immutable pair of a chart type and its byte count.
 */
using DorroRen.Models;

namespace DorroRen.ViewModels;

public sealed class StorageSegment
{
    public ChartType Type { get; init; }
    public long Bytes { get; init; }
}
