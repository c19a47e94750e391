/*
 * The three rune pieces: the core that networks bind to, the lectern that opens storage, and the
 * shrine that holds the stored items.
 */
namespace RunicStorage
{
    public enum NodeKind { Core, Terminal, Module }
}
