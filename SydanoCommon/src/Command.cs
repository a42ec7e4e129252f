/*
 * Command holds one skill effect parsed from an XML snippet with a cmd root whose child elements
 * carry integer enum codes and typed values. ToString writes the current fields back into that
 * layout and stores the text, and Clone builds a new Command by parsing the stored text and then
 * copies fromHero by reference. So field changes reach a clone only after ToString has run, and a
 * Command made with the parameterless constructor has no stored text until then.
 */
using System;
using System.Xml;

namespace Sydano.Common
{
    public class Command : IDisposable//动态技能
    {
        /// <summary>
        /// Last snippet parsed or written; Clone reads only this.
        /// </summary>
        string cmd;
        public CommandEffect effect = CommandEffect.Normal;
        public int afterTurns = 0;
        public CommandTarget cmdTarget = CommandTarget.All;
        public CommandField cmdField = CommandField.Strength;
        /// <summary>
        /// After XML parsing this is a boxed bool, int or float, or int 0 if nothing matched.
        /// </summary>
        public object cmdValue = null;
        public object cmdRange = null; //不同范围情况不一样，比如我方+10 对方-10 (-10~10)
        public object cmdType = null; //影响某种类别属性, 可能是HeroStatus, AttackType
        public CommandMode cmdMode = CommandMode.Once;
        public float cmdPosibility = 0f;

        public int executeTurns = 0; //执行多少回合，之后消失
        public CombatHero fromHero = null;

        public  Command(){}
        public Command(string xml)
            : this()
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(xml);
            // Every element is required: a missing node gives null from SelectSingleNode and the
            // InnerText access throws, as does int.Parse on non-numeric text.
            effect = (CommandEffect)(int.Parse(xd.SelectSingleNode("cmd/effect").InnerText));
            afterTurns = int.Parse(xd.SelectSingleNode("cmd/after").InnerText);
            cmdTarget = (CommandTarget)(int.Parse(xd.SelectSingleNode("cmd/target").InnerText));
            cmdField = (CommandField)(int.Parse(xd.SelectSingleNode("cmd/field").InnerText));
            cmdValue = GetCmdValue(xd.SelectSingleNode("cmd/value").InnerText);
            cmdRange = GetCmdRange(xd.SelectSingleNode("cmd/range").InnerText);
            // type is read as an AttackType for Damage and as a HeroStatus for Status; any other
            // field ignores it and stores int 0.
            if (cmdField == CommandField.Damage)
                cmdType = (AttackType)(int.Parse(xd.SelectSingleNode("cmd/type").InnerText));
            else if (cmdField == CommandField.Status)
                cmdType = (HeroStatus)(int.Parse(xd.SelectSingleNode("cmd/type").InnerText));
            else
                cmdType = 0;
            cmdMode = (CommandMode)(int.Parse(xd.SelectSingleNode("cmd/mode").InnerText));
            cmdPosibility = float.Parse(xd.SelectSingleNode("cmd/possibility").InnerText);
            executeTurns = int.Parse(xd.SelectSingleNode("cmd/turns").InnerText);

            cmd = xml;
        }

        public void Dispose()
        {
            // Only drops the hero reference; nothing else is released.
            fromHero = null;
        }

        private object GetCmdRange(string sValue)
        {
            return GetCmdValue(sValue);
        }

        /// <summary>
        /// Tries bool, then int, then float, returning the first success: "true" gives bool true,
        /// "-10" gives int -10, "0.5" gives float 0.5 under a culture using a point, and text
        /// matching none gives int 0.
        /// </summary>
        private object GetCmdValue(string sValue)
        {
            bool bOut;
            if (bool.TryParse(sValue, out bOut))
                return bOut;
            int nOut;
            if (int.TryParse(sValue, out nOut))
                return nOut;
            float fOut;
            if (float.TryParse(sValue, out fOut))
            {
                return fOut;
            }
            return 0;
        }

        public string CmdObj2String(object obj)
        {
            // Floats get two decimals, so 0.3333 is written as 0.33; "2.00" then fails int parsing
            // and reads back as float 2.
            if (obj is float)
            {
                return ((float)obj).ToString("0.00");
            }

            // Null becomes an empty string, which reads back as int 0.
            return Convert.ToString(obj);
        }

        /// <summary>
        /// Rebuilds and stores the snippet, so Clone afterwards reflects the current fields.
        /// </summary>
        public override string ToString()
        {
            // The constructor finds elements by path, so their order here is not what parsing
            // relies on.
            cmd = "<cmd>";

            cmd += "<effect>" + ((int)effect).ToString() + "</effect>";
            cmd += "<after>" + (afterTurns).ToString() + "</after>";
            cmd += "<target>" + ((int)cmdTarget).ToString() + "</target>";
            cmd += "<field>" + ((int)cmdField).ToString() + "</field>";
            cmd += "<value>" + CmdObj2String(cmdValue) + "</value>";
            cmd += "<range>" + CmdObj2String(cmdRange) + "</range>";
            // Convert.ToInt32 turns an AttackType, a HeroStatus or int 0 into its integer code.
            cmd += "<type>" + Convert.ToInt32(cmdType).ToString() + "</type>";
            cmd += "<mode>" + ((int)cmdMode).ToString() + "</mode>";
            cmd += "<possibility>" + cmdPosibility.ToString() + "</possibility>";
            cmd += "<turns>" + executeTurns.ToString() + "</turns>";

            cmd += "</cmd>";

            return cmd;
        }

        public Command Clone()
        {
            // fromHero is not part of the XML, so it is copied after parsing.
            Command cmdClone = new Command(cmd);
            cmdClone.fromHero = fromHero;
            return cmdClone;
        }
    }
    public enum CommandField //应用特殊技能/道具/卡牌后的作用属性
    {
        Strength = 0,//力量
        Intelligence,
        Agile,
        Luck,
        PhysicalAttack,//物理攻击力
        PhysicalDefend,
        MagicAttack, //魔法攻击力
        MagicDefend,
        MagicPower, //魔力 释放技能需要的
        MaxMagicPower,
        HP,
        Speed, //速度 受攻击速度影响
        HitMissRate, //命中率
        StrongHitRate, //暴击率
        ExtraBenefitRate, //额外收益率
        Status,
        Commands,
        Damage,
        Exp,
        effect,
    }

    public enum CommandEffect //技能作用 
    {
        Normal = 0,
        Fire,
        Ice,
        Poison,
        Thunder,
        Heal,
        Firewall,
        Dark,
        Gain, //增益
        Light
    }

    public enum CommandMode//技能作用方式 
    {
        Once = 0,
        Each, //针对每个
    }

    public enum CommandTarget//技能作用目标
    {
        All,
        Friends, //以释放者为目标，友方
        Enemies, //以释放者为目标，敌方
        Others, //以释放者为目标，除自己以外
        Any, //随机一个目标
        Me
    }

    public enum HeroStatus// 角色状态
    {
        IceFreeze = 0,//冰冻
        Sleepy,//沉睡
        Chaos,//混乱
        Bound, //束缚
        Stoned, //石化
        Fear, //恐惧
        BloodFlow, //流血
        Poison, //中毒
        FearSomeone, //恐惧某人
        HateSomeone,//仇恨某人
        Runaway,//逃跑
        Hidden,//隐身
        PhoenixFire,//凤凰神火
        FateConnected,//定情缘
        ReflectPhysicalAttack,//忠贞盾后的效果
        ReflectMagicAttack,//惩戒盾后的效果
        DamageTransfer,//惩戒盾后的效果
        FireWallDefend,//火墙防御
        DamageReduce,//附加了减速的防御(比如法师技)
        ImmuneMagicAttack,//免疫魔法攻击
        ImmuneDeathAttack,//免疫有死亡判定的法术
        EvilBallBless, //不动如山状态
        UnBloodPoison,//少女不
        Icewall,//芜菁挡掉一次物理攻击
    }

    public enum AttackType//属性攻击类别
    {
        Magic = 0,
        Physical,
        Intelligence,
        Assassinate,//暗杀 非攻击
        NonAttack,//非属性攻击，根据英雄当前属性决断
    }
}
