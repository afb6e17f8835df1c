/*
 * Wraps the cause of a failed SQL run with a message and its captured log text.
 */
namespace Evviren.Agent.Worker.Jobs.Sql;

internal sealed class ExecuteSqlFailedException : Exception
{
	public string LogText { get; }

	public ExecuteSqlFailedException(string message, string logText, Exception innerException)
		: base(message, innerException)
	{
		LogText = logText;
	}
}
