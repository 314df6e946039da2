namespace Emds.Data;

/// <summary>
/// Product service availability derived from the shared Emd handshake.
/// Missing/forward schema state is read-only or repair-required, while busy is retryable.
/// </summary>
public enum SharedSchemaCapability
{
    Available,
    ReadOnlyNewerContract,
    RepairRequired,
    /// <summary>
    /// Of these states, only this one is described as retryable.
    /// </summary>
    DatabaseBusy,
    DatabaseCorrupt
}
