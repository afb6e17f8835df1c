/*
 * Holds one job type string for the product image preparation job.
 */
namespace Evviren.Contracts.Agent.Jobs.Wapro;

public static class WaproProductImagePreparationJobTypes
{
    public const string Prepare = "Wapro.ProductImages.Prepare";
}
