/*
 * Four states a client installation can be in, from NotInstalled to Ready.
 */
namespace DalvaRio.Launcher.Core.Services;

public enum ClientStatusState
{
    NotInstalled, InvalidPath, Corrupted, Ready
}
