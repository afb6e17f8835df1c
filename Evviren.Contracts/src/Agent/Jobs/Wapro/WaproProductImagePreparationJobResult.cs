/*
 * Immutable positional records hold the result of one image preparation run, where the top-level
 * record nests a source index summary, a reconcile summary and a progress snapshot with counters
 * and string-keyed maps.
 */
using System;
using System.Collections.Generic;

namespace Evviren.Contracts.Agent.Jobs.Wapro;

/// <summary>
/// Record equality compares Metrics and LastMetadata by reference, so equal contents in different
/// dictionary instances make two results unequal.
/// </summary>
public sealed record WaproProductImagePreparationJobResult(
    Guid RunId,
    WaproProductImagePreparationSourceIndexResult SourceIndex,
    int IterationCount,
    int TotalRowsRead,
    IReadOnlyDictionary<string, long> Metrics,
    IReadOnlyDictionary<string, string> LastMetadata,
    WaproProductImagePreparationReconcileResult Reconcile,
    AgentJobProgressSnapshot Progress);

/// <summary>
/// LastCommittedChangeVersion may be null, while RunUpperChangeVersion always holds a value.
/// </summary>
public sealed record WaproProductImagePreparationSourceIndexResult(
    string ScopeKey,
    string SourceKey,
    string SourceMode,
    string StreamKey,
    string Phase,
    bool BaselineCompleted,
    long? LastCommittedChangeVersion,
    int ProductCount,
    int ProductWithImagesCount,
    int ImageCount,
    int CachedContentCount,
    int UncachedContentCount,
    long RunUpperChangeVersion);

/// <summary>
/// Every field is a string or int, so record equality compares all of them by value.
/// </summary>
public sealed record WaproProductImagePreparationReconcileResult(
    string ScopeKey,
    string SourceMode,
    int Removed,
    int SourceProductCount,
    int SourceImageCount);
