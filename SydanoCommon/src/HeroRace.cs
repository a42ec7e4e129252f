/*
 * Hero faction values, with None as -1, outside the numbered factions.
 */
namespace Sydano.Common
{
    public enum HeroRace
    {
        None = -1,
        Empire = 0,
        Union
    }
}
