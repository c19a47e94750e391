/*
 * A session that withdraws several stored stacks of one item at once, optionally into a chosen bag
 * cell; x and y of -1 mean no cell.
 */
namespace RunicStorage
{
    public interface IWithdrawal
    {
        Result Withdraw(string[] stackIds, int amount, int x = -1, int y = -1);
    }
}
