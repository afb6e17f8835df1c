/*
 * Drives the Wapro product image preparation job against the fixture's PostgreSQL schema. The
 * tests expect the job to run the initialize statement for a source index, then repeat the
 * prepare-chunk statement with each run's nextCursor until hasMore is false or MaxIterations is
 * hit, then reconcile. The result combines the source index, summed chunk metrics, the last
 * chunk's metadata, the reconcile counts and progress.
 */
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Agent.Jobs.Wapro;
using Evviren.ControlService;
using Evviren.Tests.Sql;

namespace Evviren.Tests.Wapro;

public sealed class WaproProductImagePreparationJobTests : IClassFixture<SqlWorkerFixture>
{
    private readonly SqlWorkerFixture Fixture;
    private readonly string Schema;

    public WaproProductImagePreparationJobTests(SqlWorkerFixture fixture)
    {
        Fixture = fixture;
        Schema = fixture.Schema.Name;
    }

    [Fact]
    public async Task Prepares_images_chunk_by_chunk_and_reconciles()
    {
        // Three products, two of them with images (3 + 2), and one prepared row left by an older run.
        Fixture.Schema.Execute(
            $"CREATE TABLE {Schema}.products (id int PRIMARY KEY); INSERT INTO {Schema}.products VALUES (1), (2), (3); "
            + $"CREATE TABLE {Schema}.images (id int PRIMARY KEY, product_id int); "
            + $"INSERT INTO {Schema}.images VALUES (1, 1), (2, 1), (3, 1), (4, 2), (5, 2); "
            + $"CREATE TABLE {Schema}.prepared (run_id uuid, image_id int); INSERT INTO {Schema}.prepared VALUES (gen_random_uuid(), 99)");
        // This row becomes SourceIndex. uncachedContentCount is bound to @ChunkSize, so it reads
        // back as 2.
        var initializeSql = "SELECT json_build_object('scopeKey', 'shop', 'sourceKey', 'products', 'sourceMode', 'full', 'streamKey', 'images', "
            + "'phase', 'baseline', 'baselineCompleted', false, 'lastCommittedChangeVersion', NULL, "
            + $"'productCount', (SELECT count(*) FROM {Schema}.products), 'productWithImagesCount', (SELECT count(DISTINCT product_id) FROM {Schema}.images), "
            + $"'imageCount', (SELECT count(*) FROM {Schema}.images), 'cachedContentCount', 0, 'uncachedContentCount', @ChunkSize, 'runUpperChangeVersion', 1)";
        // Each run pages two images and records them under @RunId, giving pages of ids 1-2, 3-4
        // and 5. The products figure counts distinct product ids per page: 1, then 2 (images 3 and
        // 4 belong to products 1 and 2), then 1.
        var prepareChunkSql = $"WITH page AS (SELECT id, product_id FROM {Schema}.images WHERE id > COALESCE(@Cursor::int, 0) ORDER BY id LIMIT @ChunkSize), "
            + $"done AS (INSERT INTO {Schema}.prepared SELECT @RunId, id FROM page RETURNING image_id) "
            + "SELECT json_build_object('chunkIndex', @ChunkIndex, 'nextCursor', (SELECT max(id)::text FROM page), "
            + $"'hasMore', EXISTS (SELECT 1 FROM {Schema}.images WHERE id > (SELECT COALESCE(max(id), 0) FROM page)), "
            + "'processedCount', (SELECT count(*) FROM done), "
            + "'summary', json_build_object('prepared', (SELECT count(*) FROM done), 'products', (SELECT count(DISTINCT product_id) FROM page), 'note', 'x'), "
            + "'metadata', json_build_object('lastImageId', (SELECT max(id) FROM page), 'phase', 'prepare'))";
        // Only the older row for image 99 has a different run id, so removed is 1.
        var reconcileSql = $"WITH removed AS (DELETE FROM {Schema}.prepared WHERE run_id <> @RunId RETURNING 1) "
            + "SELECT json_build_object('scopeKey', 'shop', 'sourceMode', 'full', 'removed', (SELECT count(*) FROM removed), "
            + $"'sourceProductCount', (SELECT count(*) FROM {Schema}.products), 'sourceImageCount', (SELECT count(*) FROM {Schema}.images))";

        // A null connection name falls back to the default connection, main.
        var job = await Fixture.RunJob(WaproProductImagePreparationJobTypes.Prepare, new WaproProductImagePreparationJobPayload(
            ExecuteSqlServerType.Postgres, null, initializeSql, prepareChunkSql, reconcileSql, ChunkSize: 2, CommandTimeoutSeconds: 30));

        Assert.True(job.State == StubWorkState.Completed, job.ErrorMessage);
        var result = Fixture.Read<WaproProductImagePreparationJobResult>(job.ResultJson!);
        Assert.Equal((3, 2, 5, 2), (result.SourceIndex.ProductCount, result.SourceIndex.ProductWithImagesCount, result.SourceIndex.ImageCount, result.SourceIndex.UncachedContentCount));
        Assert.Equal((3, 5), (result.IterationCount, result.TotalRowsRead));
        // Metrics sum the numeric summary values across chunks: prepared is 2+2+1 = 5 and products
        // is 1+2+1 = 4. The string note must not appear in Metrics.
        Assert.Equal(new Dictionary<string, long> { ["prepared"] = 5, ["products"] = 4 }, result.Metrics);
        // LastMetadata keeps the last chunk's metadata, with every value held as text.
        Assert.Equal(new Dictionary<string, string> { ["lastImageId"] = "5", ["phase"] = "prepare" }, result.LastMetadata);
        Assert.Equal((1, 3, 5), (result.Reconcile.Removed, result.Reconcile.SourceProductCount, result.Reconcile.SourceImageCount));
        Assert.Equal((AgentJobProgressSnapshot.SchemaV1, 5L, 5L), (result.Progress.Schema, result.Progress.Current, result.Progress.Total));

        var progress = job.Observations.Select(o => Fixture.Read<AgentJobProgressSnapshot>(o.DataJson!)).ToList();
        // There is one progress observation per chunk. Current and the prepared metric are both
        // cumulative.
        Assert.Equal([2L, 4L, 5L], progress.Select(p => p.Current));
        Assert.Equal([2L, 4L, 5L], progress.Select(p => p.Metrics["prepared"]));
    }

    [Fact]
    public async Task Fails_at_MaxIterations_while_the_chunk_sql_keeps_answering_HasMore()
    {
        var initializeSql = "SELECT json_build_object('scopeKey', 's', 'sourceKey', 's', 'sourceMode', 'full', 'streamKey', 's', 'phase', 'p', "
            + "'baselineCompleted', true, 'productCount', 0, 'productWithImagesCount', 0, 'imageCount', 0, 'cachedContentCount', 0, "
            + "'uncachedContentCount', 0, 'runUpperChangeVersion', 0)";

        // The chunk statement always answers hasMore true, so only MaxIterations 3 can end the
        // loop.
        var job = await Fixture.RunJob(WaproProductImagePreparationJobTypes.Prepare, new WaproProductImagePreparationJobPayload(
            ExecuteSqlServerType.Postgres, "main", initializeSql,
            "SELECT json_build_object('hasMore', true, 'processedCount', 1, 'nextCursor', @ChunkIndex::text)", "SELECT 1",
            ChunkSize: 1, MaxIterations: 3));

        Assert.Equal(StubWorkState.Failed, job.State);
        Assert.Contains("reached MaxIterations (3 runs)", job.ErrorMessage);
        // Each of the three runs still reports its progress observation before the job fails.
        Assert.Equal(3, job.Observations.Count);
    }
}
