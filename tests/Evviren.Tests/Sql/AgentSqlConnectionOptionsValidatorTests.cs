/*
 * Checks that the SQL connection options validator reports every problem it finds in one result,
 * rather than stopping at the first.
 */
using Evviren.Agent.Worker.Configuration;

namespace Evviren.Tests.Sql;

public sealed class AgentSqlConnectionOptionsValidatorTests
{
    [Fact]
    public void Fails_naming_a_connection_without_a_connection_string_and_a_default_that_names_none()
    {
        var options = new AgentSqlConnectionOptions { DefaultConnectionName = "missing" };
        // A whitespace-only connection string counts as missing. The failures come in this order:
        // connection entries first, then the default name. The valid main entry adds no failure.
        options.Connections["empty"] = new AgentSqlConnection { ConnectionString = " " };
        options.Connections["main"] = new AgentSqlConnection { ConnectionString = "Host=db" };

        var result = new AgentSqlConnectionOptionsValidator().Validate(null, options);

        Assert.True(result.Failed);
        Assert.Equal(
            [
                "AgentSql:Connections:empty:ConnectionString is missing.",
                "AgentSql:DefaultConnectionName 'missing' names no connection in AgentSql:Connections."
            ],
            result.Failures);
    }
}
