/*
 * Defines chat scope values and whether a message is voice or text.
 */
namespace Sydano.Common
{
    public enum ChatRange
    {
        World = 0,
        Map,
        Personal,
        Combat,
        System,
    }

    public enum ChatType
    {
        Voice = 0,
        Text,
    }
}
