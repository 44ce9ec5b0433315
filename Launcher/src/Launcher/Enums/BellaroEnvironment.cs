/*
 * Enumerates named environments; Unknown is the final member, at ordinal eleven.
 */
namespace Bellaro.Launcher.Enums
{
public enum BellaroEnvironment
{
    Origin,
    Local,
    Dev1,
    Dev2,
    Dev3,
    Dev4,
    Pln1,
    Stg1,
    Sbx1,
    Prd,
    Prd2,
    Unknown
}
}
