namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// Text is the result shaped by the result mode; LogText is the server's messages, one a line.
/// </summary>
public sealed record SqlExecutionResult(string Text, string LogText);
