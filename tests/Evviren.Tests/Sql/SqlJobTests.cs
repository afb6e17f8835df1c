/*
 * Runs the SQL job type end to end through the worker and control service shared by
 * SqlWorkerFixture, whose items table holds ids 1 to 5 named "item 1" to "item 5". Each test
 * queues named statements and waits for the job or transient command to end. It then reads each
 * statement's result from ResultJson and downloads attachments by the uuid that result carries.
 */
using System.Text;
using System.Text.Json;
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Processes.ExecuteSql;
using Evviren.ControlService;

namespace Evviren.Tests.Sql;

public sealed class SqlJobTests : IClassFixture<SqlWorkerFixture>
{
    private readonly SqlWorkerFixture Fixture;
    private readonly string Items;

    public SqlJobTests(SqlWorkerFixture fixture)
    {
        Fixture = fixture;
        // Every statement is schema-qualified so it hits this fixture's table. All tests share the
        // table, and the counts asserted below assume its five rows stay unchanged.
        Items = fixture.Schema.Name + ".items";
    }

    [Fact]
    public async Task Single_run_modes_give_text_json_and_attachments_on_the_default_connection()
    {
        // An empty connection name selects the configured default, main. The notice raised before
        // the query must not disturb the text result; it lands in the job log instead.
        var job = await Fixture.RunJob(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "",
        [
            new("text", $"DO $$ BEGIN RAISE NOTICE 'counting items'; END $$; SELECT id, name FROM {Items} WHERE id <= 2 ORDER BY id",
                ExecuteSqlResultMode.InlineText),
            new("json", $"SELECT id, name FROM {Items} WHERE id <= 2 ORDER BY id", ExecuteSqlResultMode.InlineJson),
            new("textFile", $"SELECT id FROM {Items} WHERE id <= 2 ORDER BY id", ExecuteSqlResultMode.TextAttachment),
            new("jsonFile", $"SELECT name FROM {Items} WHERE id = 5", ExecuteSqlResultMode.JsonAttachment, "Export", "five.json")
        ]));

        Assert.Equal(StubWorkState.Completed, job.State);
        var results = Fixture.Read<ExecuteSqlJobResult>(job.ResultJson!).Results;
        // InlineText gives a header line, then one line per row, with tab-separated columns and
        // each line ended by a newline. Line endings are normalized so the check holds on any
        // platform.
        Assert.Equal("id\tname\n1\titem 1\n2\titem 2\n", results["text"].Text!.ReplaceLineEndings("\n"));
        Assert.Equal("""[{"id":1,"name":"item 1"},{"id":2,"name":"item 2"}]""", results["json"].Text);

        // With no explicit name, the text attachment is named after the statement key plus .txt
        // and gets the role Result.
        var textFile = job.Attachments.Single(a => a.Id == results["textFile"].AttachmentUuid);
        Assert.Equal(("textFile.txt", "Result"), (textFile.FileName, textFile.Role));
        Assert.Equal("id\n1\n2\n", Encoding.UTF8.GetString(await Fixture.Control.DownloadAttachment(textFile.Id)).ReplaceLineEndings("\n"));

        var jsonFile = job.Attachments.Single(a => a.Id == results["jsonFile"].AttachmentUuid);
        Assert.Equal(("five.json", "Export", "application/json; charset=utf-8"), (jsonFile.FileName, jsonFile.Role, results["jsonFile"].ContentType));
        Assert.Equal("""[{"name":"item 5"}]""", Encoding.UTF8.GetString(await Fixture.Control.DownloadAttachment(jsonFile.Id)));

        // Exactly one log file must end in the job uuid in N format, which is 32 hex digits with
        // no dashes.
        var log = File.ReadAllText(Directory.GetFiles(Fixture.Worker.JobLogsPath, $"*{job.Uuid:N}.log").Single());
        Assert.Contains("NOTICE: counting items", log);
    }

    [Fact]
    public async Task Chunked_and_iterative_statements_run_until_HasMore_is_false()
    {
        // Keyset paging: @Cursor is null on the first run, so COALESCE starts after id 0. Later
        // runs receive the previous nextCursor, which is the page's highest id as text.
        var page = $"WITH page AS (SELECT id, name FROM {Items} WHERE id > COALESCE(@Cursor::int, 0) ORDER BY id LIMIT @ChunkSize) ";
        // hasMore stays true while rows exist beyond the page's highest id. For an empty page,
        // max(id) is null and becomes 0.
        var position = $"'chunkIndex', @ChunkIndex, 'cursor', @Cursor, 'nextCursor', (SELECT max(id)::text FROM page), "
                       + $"'hasMore', EXISTS (SELECT 1 FROM {Items} WHERE id > (SELECT COALESCE(max(id), 0) FROM page))";
        // json_agg over an empty page yields null, so COALESCE substitutes an empty array.
        var chunkSql = page + $"SELECT json_build_object('schema', 'evviren.sql.chunk.v1', 'runId', @RunId, {position}, "
                            + "'rowCount', (SELECT count(*) FROM page), 'rows', COALESCE((SELECT json_agg(page) FROM page), '[]'))";
        var iterationSql = page + $"SELECT json_build_object({position}, 'processedCount', (SELECT count(*) FROM page), "
                                + "'metadata', json_build_object('lastId', (SELECT max(id) FROM page)))";

        // With ChunkSize 2 over five rows, the pages are ids 1-2, 3-4 and 5. Both statements
        // therefore run three times, stopping when the third page reports hasMore false.
        var job = await Fixture.RunJob(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "main",
        [
            new("chunks", chunkSql, ExecuteSqlResultMode.ChunkedJsonAttachments,
                ChunkOptions: new(ChunkSize: 2, FileNamePrefix: "items", TotalCountSql: $"SELECT count(*) FROM {Items}")),
            new("iterations", iterationSql, ExecuteSqlResultMode.IterativeJson, ChunkOptions: new(ChunkSize: 2))
        ]));

        Assert.True(job.State == StubWorkState.Completed, job.ErrorMessage);
        var results = Fixture.Read<ExecuteSqlJobResult>(job.ResultJson!).Results;
        var manifest = Fixture.Read<ExecuteSqlChunkManifest>(
            Encoding.UTF8.GetString(await Fixture.Control.DownloadAttachment(results["chunks"].AttachmentUuid!.Value)));
        Assert.Equal((3, 5), (manifest.ChunkCount, manifest.TotalRowCount));
        // Chunk files are numbered from 00000 after the prefix, and the manifest comes after them.
        Assert.Equal(["items-00000.json", "items-00001.json", "items-00002.json", "items-manifest.json"], job.Attachments.Select(a => a.FileName));
        var rows = 0;
        foreach (var part in manifest.Parts)
        {
            var chunk = Fixture.Read<ExecuteSqlChunkEnvelope>(Encoding.UTF8.GetString(await Fixture.Control.DownloadAttachment(part.AttachmentUuid)));
            Assert.Equal((part.RowCount, part.Index), (chunk.Rows.GetArrayLength(), chunk.ChunkIndex));
            rows += chunk.RowCount;
        }

        Assert.Equal(5, rows);
        // There is one observation per chunk. Current is the running row count (2, 4, 5) and Total
        // is 5 from TotalCountSql.
        Assert.Equal([(2L, 5L), (4L, 5L), (5L, 5L)], job.Observations.Where(o => o.Key == "chunks").Select(o => (o.Current!.Value, o.Total!.Value)));

        var iterations = Fixture.Read<ExecuteSqlIterationResult>(results["iterations"].Text!);
        // LastMetadata comes from the final page, whose highest id is 5. GetRawText yields the
        // JSON number unquoted.
        Assert.Equal((3, 5, "5"), (iterations.IterationCount, iterations.TotalProcessedCount, iterations.LastMetadata!.Value.GetProperty("lastId").GetRawText()));
    }

    [Fact]
    public async Task An_sql_error_fails_the_job_with_the_notices_before_it()
    {
        var job = await Fixture.RunJob(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "main",
        [
            new("broken", "DO $$ BEGIN RAISE NOTICE 'step one done'; RAISE EXCEPTION 'step two broke'; END $$", ExecuteSqlResultMode.InlineText)
        ]));

        Assert.Equal(StubWorkState.Failed, job.State);
        Assert.Contains("step two broke", job.ErrorMessage);
        // The notice raised before the exception must appear in the error message alongside the
        // exception text.
        Assert.Contains("NOTICE: step one done", job.ErrorMessage);
    }

    [Fact]
    public async Task An_unknown_connection_name_fails_the_job_naming_it()
    {
        // The worker's configuration holds only main, so warehouse matches no connection.
        var job = await Fixture.RunJob(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "warehouse",
            [new("any", "SELECT 1", ExecuteSqlResultMode.InlineText)]));

        Assert.Equal(StubWorkState.Failed, job.State);
        Assert.Contains("'warehouse'", job.ErrorMessage);
    }

    [Fact]
    public async Task A_transient_command_returns_inline_results_and_refuses_a_mode_that_needs_a_lease()
    {
        var inline = await Fixture.RunCommand(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "",
        [
            new("text", $"SELECT name FROM {Items} WHERE id = 3", ExecuteSqlResultMode.InlineText),
            new("json", $"SELECT count(*) AS n FROM {Items}", ExecuteSqlResultMode.InlineJson)
        ]));
        // A transient command has no job lease, so an attachment mode fails the whole command. The
        // error names the statement key and the mode.
        var leased = await Fixture.RunCommand(ExecuteSqlJobTypes.Postgres, new ExecuteSqlJobPayload(ExecuteSqlServerType.Postgres, "",
            [new("file", "SELECT 1", ExecuteSqlResultMode.TextAttachment)]));

        Assert.Equal(StubWorkState.Completed, inline.State);
        var results = Fixture.Read<ExecuteSqlJobResult>(inline.ResultJson!).Results;
        Assert.Equal(("name\nitem 3\n", """[{"n":5}]"""), (results["text"].Text!.ReplaceLineEndings("\n"), results["json"].Text));
        Assert.Equal(StubWorkState.Failed, leased.State);
        Assert.Contains("'file' uses result mode TextAttachment, which needs a job lease", leased.ErrorMessage);
    }
}
