/*
 * A shared session whose actions wait for the host. Pending is true while one is in flight, and
 * every outcome raises Revision together with its Message and LastSuccess. RequestRefresh asks for
 * the latest stock, and Closed tells the session the dialog has gone.
 */
namespace RunicStorage.UI;

internal interface IFriendTerminal : ITerminal, IWithdrawal, ISharedView
{
    bool Pending { get; }
    string Message { get; }
    bool LastSuccess { get; }
    int Revision { get; }
    void RequestRefresh();
    void Closed();
}
