/*
 * Observe returns true only when it adopts a new revision, and marks the frame of every change
 * after the first, so Locked stays true for that frame.
 */
namespace RunicStorage.UI;

// Tracks the last observed stock revision. Transfers stay locked before the
// first revision, while a reply is pending, when the revision differs and
// during the frame in which a revision changed.
internal sealed class StockRevision
{
    private bool bound;
    private int changedAt = -1;
    internal int Revision { get; private set; }
    internal bool Waiting { get; private set; }
    internal bool Locked(int current, bool pending, int frame) =>
        !bound || Waiting || pending || Revision != current || changedAt == frame;

    internal bool Observe(int current, bool pending, int frame)
    {
        Waiting = pending;
        // A pending reply delays adoption; the first revision adopted only binds and does not mark
        // a change frame.
        if (pending || bound && Revision == current) return false;
        if (bound) changedAt = frame;
        Revision = current;
        bound = true;
        return true;
    }
}
