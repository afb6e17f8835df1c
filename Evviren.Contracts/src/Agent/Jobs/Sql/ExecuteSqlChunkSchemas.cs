/*
 * Holds two fixed schema identifier strings, one for SQL chunk payloads and one for their
 * manifest.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public static class ExecuteSqlChunkSchemas
{
    public const string ChunkV1 = "evviren.sql.chunk.v1";
    public const string ManifestV1 = "evviren.sql.chunk-manifest.v1";
}
