/*
 * What a storage session offers the dialog: whether it is still usable, a fresh snapshot, and the
 * changes made from the dialog. TerminalSession implements it.
 */
namespace RunicStorage
{
    public interface ITerminal
    {
        bool IsValid { get; }
        Snapshot Read();
        Result Move(string stackId, bool deposit, int amount);
        Result AutoStore(Core.DepositMode mode, string[] pinnedPrefabs);
        Result Upgrade(string moduleId);
    }
}
