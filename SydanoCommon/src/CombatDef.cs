/*
 * Combat enumerations: participant roles, card categories, card effect kinds, combatant kinds and
 * battle kinds.
 */
namespace Sydano.Common
{
    public enum CombatRole
    {
        Zhugong,
        Zhongchen,
        Fanzhei,
        Neijian,
    }

    public enum CardType
    {
        Skill = 0,
        Armor = 1,
        Tools = 2,
        /// <summary>
        /// END holds 3 but TBox and Magic follow with 4 and 5, so END is not an upper bound; ANY is
        /// -1, outside every other value.
        /// </summary>
        END = 3,
        TBox = 4,
        Magic = 5,
        ANY = -1,
    }

    public enum CombatCardType
    {
        Attack = 0,     //攻击类
        AttrOthers,     //对他人属性造成影响
        AttrMe,         //对自己属性造成影响
        Heal,           //恢复HP
        Others          //其他类
    }

    public enum CombatHeroType
    {
        Hero = 0,
        City,
        Monster,
        FortifiedPoint,//工事
        MagicMaterial
    }

    public enum CombatType//战斗类型
    {
        AttackCity = 0, //攻城战
        AttackMonster, //攻怪物
        AttackMaterial, //扔箱子
        AttackFortifiedPoint,//攻击工事
        AttackHero, //攻击英雄
        Compete, //竞跑
        BOSS,
        ROB,
        Arena,
        NEWPLAYER,
    }
}
