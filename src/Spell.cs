/*
 * The rune effects Runes.Cast can play on a node: waking, linking and unlinking a piece, a deposit
 * or withdrawal on a shrine, and a shrine's upgrade.
 */
namespace RunicStorage
{
    internal enum Spell { Wake, Link, Unlink, Deposit, Withdraw, Upgrade }
}
