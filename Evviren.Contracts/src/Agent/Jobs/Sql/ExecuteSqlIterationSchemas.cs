/*
 * Holds two fixed schema identifier strings, one for SQL iteration payloads and one for their
 * results.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public static class ExecuteSqlIterationSchemas
{
    public const string IterationV1 = "evviren.sql.iteration.v1";
    public const string ResultV1 = "evviren.sql.iteration-result.v1";
}
