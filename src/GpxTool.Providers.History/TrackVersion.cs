using System;

namespace GpxTool.Providers.History;

/// <summary>
/// One version of one track, in the order they were made: the first entry is
/// the oldest and the last may be the working copy itself.
/// </summary>
public sealed record TrackVersion(
    string Id,
    DateTimeOffset When,
    string Description,
    bool Named,
    bool Moved = false,
    bool Unsaved = false);
