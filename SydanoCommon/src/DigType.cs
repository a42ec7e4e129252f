/*
 * Enumerations for material kinds and dig outcomes, both numbered implicitly from 0 in declaration
 * order.
 */
namespace Sydano.Common
{
    public enum MaterialType
    {
        wood,
        stone,
        iron,
        crystal,
        gold,

        woodKuang,
        stoneKuang,
        ironKuang,
        crystalKuang,
        goldKuang,

        /// <summary>
        /// END is followed by FOOD and resource, so it is not the last value.
        /// </summary>
        END,
        FOOD,
        resource,
    }

    public enum DigType
    {
        Wood,
        Stone,
        Iron,
        Crystal,
        Gold,

        WoodBox,
        IronBox,
        CuprumBox,
        SilverBox,
        GoldBox,

        None,
        food,
    }
}
