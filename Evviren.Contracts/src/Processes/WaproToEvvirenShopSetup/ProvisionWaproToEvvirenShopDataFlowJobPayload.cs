/*
 * Job payload naming a Wapro system and scope by their UUIDs.
 */
namespace Evviren.Contracts.Processes.WaproToEvvirenShopSetup;

public sealed record ProvisionWaproToEvvirenShopDataFlowJobPayload(
    Guid WaproSystemUuid,
    Guid WaproScopeUuid);
