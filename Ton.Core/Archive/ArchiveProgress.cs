using System;

namespace Ton.Core.Archive;

/// <summary>Progress report for archive operations: a status text with optional step and overall fractions.</summary>
public readonly record struct ArchiveProgress(
    string Status,
    double? FractionComplete = null,
    double? OverallFraction = null);
