/*
 * CommandResult records the outcome of applying a Command to one target: the target key, effect,
 * result type, affected field, value, status and a text note, along with the Command it came from.
 * ToString writes these into a result element.
 */
namespace Sydano.Common
{
    public class CommandResult //应用技能结果
    {
        public string targetKey;
        public CommandEffect effect;
        public ResultType type;
        public CommandField commandField; //应用属性
        public object commandValue; //应用数值
        public HeroStatus status; //应用状态
        public string info;

        public Command referencedCmd;

        /// <summary>
        /// Reached from the public constructor and from Clone.
        /// </summary>
        private CommandResult()
        {

        }

        public CommandResult(Command cmd)
            : this()
        {
            referencedCmd = cmd;
        }

        public CommandResult Clone()
        {
            // Every field except referencedCmd is copied, so the copy's referencedCmd stays null;
            // commandValue shares the same object reference.
            CommandResult result = new CommandResult();
            result.targetKey = this.targetKey;
            result.effect = this.effect;
            result.type = this.type;
            result.commandField = this.commandField;
            result.commandValue = this.commandValue;
            result.status = this.status;
            result.info = this.info;
            return result;
        }

        public override string ToString()
        {
            string szCmd = "<result>";
            // Enums are concatenated by name, so Success is written rather than 0, unlike
            // Command.ToString, which writes integer codes.
            szCmd += "<type>" + type + "</type>";
            szCmd += "<targetkey>" + targetKey + "</targetkey>";
            szCmd += "<effect>" + effect + "</effect>";
            szCmd += "<field>" + commandField + "</field>";
            szCmd += "<value>" + commandValue + "</value>";
            szCmd += "<status>" + status + "</status>";
            szCmd += "<info>" + info + "</info>";
            szCmd += "</result>";

            return szCmd;
        }

        /// <summary>
        /// Same bool, int, float order as Command's parser, but floats above 1 are clamped, so
        /// "1.5" gives float 1 while "2" stays int 2.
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
                if (fOut > 1f)
                    fOut = 1f;

                return fOut;
            }
            return 0;
        }
    }

    public enum ResultType
    {
        Success = 0, //命令成功
        NotPossible,//失败
        Expired,//过期
        RunLater,//暂缓
        Transfer,//转移
        Immune,//免疫
        ImmuneDeath,//免疫死亡判定
        Reflect, //反馈
        HitMiss,//miss
        resultdodge,
    }
}
