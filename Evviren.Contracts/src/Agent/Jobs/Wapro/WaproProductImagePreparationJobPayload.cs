/*
 * Immutable record holding a server type, an optional connection name, three SQL texts and limits
 * that default to 100, 100000 and null.
 */
using Evviren.Contracts.Agent.Jobs.Sql;

namespace Evviren.Contracts.Agent.Jobs.Wapro;

public sealed record WaproProductImagePreparationJobPayload(
    ExecuteSqlServerType ServerType,
    string? ConnectionName,
    string InitializeSql,
    string PrepareChunkSql,
    string ReconcileSql,
    int ChunkSize = 100,
    int MaxIterations = 100000,
    int? CommandTimeoutSeconds = null);
