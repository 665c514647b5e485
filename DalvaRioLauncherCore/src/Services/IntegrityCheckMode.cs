/*
 * Two integrity check modes, Fast and Full, as enum values.
 */
namespace DalvaRio.Launcher.Core.Services;

public enum IntegrityCheckMode
{
    Fast,
    Full
}
