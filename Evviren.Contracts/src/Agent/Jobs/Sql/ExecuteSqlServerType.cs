/*
 * Names two SQL server kinds; Postgres is zero, so it is the enum's default value.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public enum ExecuteSqlServerType
{
    Postgres = 0,
    MsSql = 1
}
