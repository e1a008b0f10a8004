/*
 * Records of a deep verification pass: per-file problems and a summary of whether the archive
 * structure and every checked payload passed.
 */
using System;
using System.Collections.Generic;

namespace Ton.Core.Archive;

public sealed class DeepVerifyIssue
{
    public string RelativePath { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class DeepVerifyReport
{
    public bool StructureOk { get; init; }
    public int FilesChecked { get; init; }
    public IReadOnlyList<DeepVerifyIssue> Issues { get; init; } = Array.Empty<DeepVerifyIssue>();
    /// <summary>
    /// Both conditions are needed; a failed structure check fails the report even with no issues
    /// listed.
    /// </summary>
    public bool AllPayloadsOk => StructureOk && Issues.Count == 0;
}
