/*
 * A session whose stock other players can change; RemoteChange tells whether the latest outcome
 * came from such a change rather than from this player's own action.
 */
namespace RunicStorage.UI;

internal interface ISharedView
{
    bool RemoteChange { get; }
}
