/*
 * Holds one job type string for provisioning a data flow during shop setup.
 */
namespace Evviren.Contracts.Processes.WaproToEvvirenShopSetup;

public static class WaproToEvvirenShopSetupJobTypes
{
    public const string ProvisionDataFlow = "WaproToEvvirenShop.Setup.ProvisionDataFlow";
}
