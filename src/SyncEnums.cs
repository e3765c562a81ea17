/*
 * Enumerations naming portal kinds, sync modes and transfer directions.
 */
namespace FENVIVEX.BitrixDataSync;

public enum PortalKind
{
    Cloud,
    Boxed
}

public enum SyncMode
{
    Merge,
    Replace
}

public enum TransferMode
{
    Export,

    Import
}
