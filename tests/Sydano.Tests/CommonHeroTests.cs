/*
 * Combat heroes and heroes from the shared library are checked against hand-worked numbers. Combat
 * heroes are built from XML records, cast cards at each other, and the tests check damage, misses,
 * armor, immunity, damage transfer and how names round-trip through ToString. Heroes are parsed
 * from records, re-ranked on a clone, fed from food and troop, and loaded and saved through a
 * local Web server set in the global server router. Every test calls CommonData.Init first.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Sydano.Common;
using Xunit;

namespace Sydano.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time, which keeps them from racing on
    /// CommonGlobals.serverRouter, which the last test replaces.
    /// </summary>
    [Collection("CommonGlobals")]
    public class CommonHeroTests
    {
        /// <summary>
        /// Every record has strength 10, magic power 20 and base HP 1000. The current hp matters
        /// because damage scales with the attacker's hp divided by 100.
        /// </summary>
        static string CombatHeroXml(int id, CombatRole role, int hp, string cards, int agile = 0) =>
            $"<combathero><seed>1</seed><id>{id}</id><name>h{id}</name><ismain>False</ismain><ownerid>o{id}</ownerid>" +
            $"<ownername>n</ownername><imgpath>heros/3</imgpath><herotype>{(int)CombatHeroType.Hero}</herotype>" +
            $"<combatrole>{(int)role}</combatrole><combatid>c</combatid><combattype>{(int)CombatType.AttackMonster}</combattype>" +
            $"<strength>10</strength><intelligence>0</intelligence><agile>{agile}</agile><luck>0</luck><magicpower>20</magicpower>" +
            $"<rank>1</rank><exp>0</exp><basehp>1000</basehp><hp>{hp}</hp><isready>True</isready><trooptype>10</trooptype>" +
            $"<talentmask>0</talentmask><raceid>0</raceid><cards>{cards}</cards></combathero>";

        [Fact]
        public void CombatHeroFromXmlExecutesCardCommandsOnTarget()
        {
            CommonData.Init();
            CombatHero me = new CombatHero(CombatHeroXml(1, CombatRole.Zhugong, 200, ""));
            // the foe wears armor card 2 (+5 defence); its skill card is not kept from the XML
            CombatHero foe = new CombatHero(CombatHeroXml(2, CombatRole.Fanzhei, 400, CommonData.Card(3, 2, 1) + CommonData.Card(4, 1, 1)));
            // Only one card element is written back, the armor.
            Assert.Single(Regex.Matches(foe.ToString(), "<card>"));
            // Defence is 15: a base of 10 plus the armor's 5.
            Assert.Equal((15, 1000), (foe.PhysicalDefend, foe.MaxHP));

            // Worked: 50 * 2 * 15 / 15 = 100, so the foe's HP goes from 400 to 300.
            Assert.True(me.ExecuteCard(new Card(1), foe, new ArrayList { me, foe }));
            // 50 damage * attacker HP/100 (2) * attack (10 strength + 5 troop) / defence 15
            Assert.Equal(300, foe.HP);
            // The cast costs 5 MP (20 to 15). The caster's HP is untouched.
            Assert.Equal((15, 15, 200), (me.Strength, me.MagicPower, me.HP));

            // a missed blow (agile 200 misses every one) leaves the HP as it was
            CombatHero quick = new CombatHero(CombatHeroXml(3, CombatRole.Fanzhei, 400, "", 200));
            Assert.True(me.ExecuteCard(new Card(1), quick, new ArrayList { me, quick }));
            Assert.Equal(400, quick.HP);

            // armor on the caster acts once per cast and leaves the card's commands as they are
            CombatHero armed = new CombatHero(CombatHeroXml(5, CombatRole.Zhugong, 200, CommonData.Card(6, 6, 1)));
            Card c = new Card(1);
            // The same Card object is cast twice, so any command the armor added would pile up in
            // it.
            armed.ExecuteCard(c, foe, new ArrayList { armed, foe });
            armed.ExecuteCard(c, foe, new ArrayList { armed, foe });
            // Two commands after two casts shows the armor never appends to the shared card.
            Assert.Equal((8, 2), (foe.Strength, c.arrayCommands.Count));
            // the AI's order: two cards of one kind rank level
            Assert.Equal(0, armed.Compare(new Card(1), new Card(1)));

            // immune to bleeding: a bleeding card adds no status
            foe.ExecuteCard(new Card(4), null, new ArrayList { me, foe });
            // The foe cast card 4 on itself just above, with no target; that is what makes it
            // immune here.
            me.ExecuteCard(new Card(3), foe, new ArrayList { me, foe });
            Assert.False(foe.hashHeroStatus.ContainsKey(HeroStatus.BloodFlow));

            // damage passed on goes to the one who cast the transfer, scored against that one:
            // 50 * the guarded's HP/100 (4) * attack 15 / the ally's defence 10
            CombatHero guarded = new CombatHero(CombatHeroXml(6, CombatRole.Fanzhei, 400, ""));
            CombatHero ally = new CombatHero(CombatHeroXml(4, CombatRole.Fanzhei, 400, ""));
            // The ally casts the transfer card 5 on the guarded hero before the blow lands.
            ally.ExecuteCard(new Card(5), guarded, new ArrayList { me, guarded, ally });
            me.ExecuteCard(new Card(1), guarded, new ArrayList { me, guarded, ally });
            // Worked: 50 * 4 * 15 / 10 = 300, so the ally drops from 400 to 100 while the guarded
            // hero keeps 400.
            Assert.Equal((400, 100), (guarded.HP, ally.HP));

            // names with markup come back from the record as they were
            me.name = "Tom<Jo&";
            me.ownerName = "<O'Neil>";
            // The record goes through ToString and back, so the markup in the names must survive
            // the round trip.
            CombatHero copy = new CombatHero(me.ToString());
            Assert.Equal(("Tom<Jo&", "<O'Neil>"), (copy.name, copy.ownerName));
        }

        [Fact]
        public void HeroParsedFromXmlAndInitByTypeRank()
        {
            CommonData.Init();
            Hero h = new Hero(CommonData.HeroXml(5));
            // stats from the XML win; limits come from type 3 at rank 2 (growrate 50%)
            Assert.Equal(("Bob", HeroRace.Union, 17, 60, 300, 150, 8, 3),
                (h.name, h.raceId, h.strength, h.magicPower, h.maxTroopNum, h.maxFoodNum, h.maxInvBox, h.maxArmedBox));
            Assert.Equal((10, 120, 3, "heros/3/card"), (h.Troop.monid, h.Troop.num, h.level, h.cardPic));
            Assert.Equal((2, 1, 2), (h.CardsInHeroPacket.Count, h.CardsInHeroUnarmed.Count, ((Card)h.CardsInHeroArmed[0]).cardId));

            // The asserts on h below show the clone shares neither stats nor card lists with it.
            Hero next = (Hero)h.Clone();
            next.rank++;
            // The stats are recomputed from type and the new rank, while the name is kept.
            next.InitByTypeRank();
            next.RemoveCard((Card)next.CardsInHeroPacket[0]);
            Assert.Equal((20, 40, 100, 400, "Bob"), (next.strength, next.intelligence, next.magicPower, next.maxTroopNum, next.name));
            Assert.Equal((17, 300, 2), (h.strength, h.maxTroopNum, h.CardsInHeroPacket.Count));

            h.ConsumeFoodOrTroop();
            h.ConsumeFoodOrTroop();
            // After the two calls the food is empty and the troop has lost one (120 to 119).
            Assert.Equal((0, 119), (h.food, h.Troop.num));
            // 900 is the first exp of level 4, so 899 still reads as level 3.
            Assert.Equal((900, 3, 4), (Hero.Level2Exp(4), Hero.Exp2Level(899), Hero.Exp2Level(900)));
            Assert.Equal(Hero.Level2MaxHP(3), new CombatHero(h).MaxHP);
        }

        [Fact]
        public void HeroLoadsFromGameCenterAndPostsItsXp()
        {
            CommonData.Init();
            // The server answers getheroinfo with record 7 and every other path with ok. Requests
            // keeps each path with its query.
            using (Web web = new Web(path => path == "getheroinfo" ? CommonData.HeroXml(7) : "ok"))
            {
                // Hero(long) and UpdateXP read their URLs from this global router.
                CommonGlobals.serverRouter = new ServerRouter { getHeroInfo_Url = web.Url + "getheroinfo", updateHeroXP_Url = web.Url + "updateheroxp" };
                Hero h = new Hero(7L);
                h.exp += 50;
                h.UpdateXP();
                Assert.Equal((7L, "Bob"), (h.id, h.name));
                Assert.StartsWith("getheroinfo?id=7&key=", web.Requests[0]);
                // The posted exp is the total after the +50, not the 50 added.
                Assert.StartsWith("updateheroxp?heroid=7&exp=500&key=", web.Requests[1]);
            }
            using (Web web = new Web(path => "invalid id"))
            {
                CommonGlobals.serverRouter.getHeroInfo_Url = web.Url + "getheroinfo";
                // A reply that is not a hero record must make the constructor throw.
                Assert.ThrowsAny<Exception>(() => new Hero(8L));
            }
        }
    }
}
