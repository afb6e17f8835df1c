/*
 * Holds two job type strings for executing SQL, one for Postgres and one for MsSql.
 */
namespace Evviren.Contracts.Processes.ExecuteSql;

public static class ExecuteSqlJobTypes
{
    public const string Postgres = "Sql.Postgres.Execute";
    public const string MsSql = "Sql.MsSql.Execute";
}
