/*
 * One entry per track of a scanned file: name, point count, figures.
 */
using GpxTool.Core;

namespace GpxTool.Providers.Library;

public sealed record TrackSummary(string Name, int Points, TrackFigures Figures);
