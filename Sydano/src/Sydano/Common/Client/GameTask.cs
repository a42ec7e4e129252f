/*
 * Serves a fixed table of system tasks parsed from embedded XML. The constructor turns every task
 * node into a name-keyed lookup and a list that keeps table order. IsSystemTask and NextTask walk
 * that order to find the next listed task that the local player has not completed. TaskGoal and
 * Awards read a node's goal attribute and its children, and two methods record in memory which
 * task fingers have been shown.
 */
using System;
using System.Collections;
using System.Xml;

namespace Sydano.Common.Client
{
    /// <summary>
    /// The system tasks of a race: one &lt;task&gt; per TaskName in the order they follow each other,
    /// with its goal (the number its digit in the tasks string must reach) and its awards as
    /// GameAward nodes. system="0" marks the hints (warnings, a lost fight) that are not listed.
    /// Brief and description are the loc keys "Task&lt;name&gt;Brief" and "Task&lt;name&gt;Desc".
    /// Task progress lives in GamePlayer (getachievements); the fingers shown live here.
    /// </summary>
    public class GameTask
    {
        /// <summary>
        /// Row order is the order NextTask walks, and each child element of a task becomes one
        /// GameAward. Every name must parse as a TaskName and appear once, or the constructor
        /// throws.
        /// </summary>
        private const string xmlSysTasks =
            "<systasks>" +
            "<task name='CombatInDream' goal='1'><wood>1000</wood><stone>1000</stone></task>" +
            "<task name='BuildCity' goal='1'><wood>2000</wood><stone>2000</stone><iron>1000</iron><crystal>1000</crystal></task>" +
            "<task name='RecruitHero' goal='1'><gold>2000</gold><money>5</money></task>" +
            "<task name='RecruitTroop' goal='1'><crystal>2000</crystal></task>" +
            "<task name='DefendCity' goal='1'><iron>1000</iron><money>5</money></task>" +
            "<task name='Combat' goal='1'><gold>2000</gold><tbox>0#1</tbox></task>" +
            "<task name='ArmCard' goal='1'><stone>2000</stone></task>" +
            "<task name='OccupyFortified' goal='1'><gold>3000</gold><money>10</money></task>" +
            "<task name='CityManagement' goal='1'><wood>2000</wood></task>" +
            "<task name='RecruitFortifiedTroop' goal='1'><crystal>2000</crystal></task>" +
            "<task name='Dig' goal='1'><tbox>1#1</tbox></task>" +
            "<task name='BuildCityHall2' goal='1'><wood>3000</wood><stone>3000</stone></task>" +
            "<task name='BuildcrystalKuang2' goal='1'><crystal>3000</crystal></task>" +
            "<task name='BuildwoodKuang5' goal='1'><wood>10000</wood></task>" +
            "<task name='BuildstoneKuang5' goal='1'><stone>10000</stone></task>" +
            "<task name='BuildironKuang5' goal='1'><iron>10000</iron></task>" +
            "<task name='RepoCard' goal='1'><money>5</money></task>" +
            "<task name='MergePiece' goal='1'><tbox>2#1</tbox></task>" +
            "<task name='ReturnCity' goal='1'><gold>2000</gold></task>" +
            "<task name='BuildWall5' goal='1'><stone>10000</stone></task>" +
            "<task name='BuildTower5' goal='1'><iron>10000</iron></task>" +
            "<task name='FoodWarning' goal='1' system='0'></task>" +
            "<task name='TroopHungry' goal='1' system='0'></task>" +
            "<task name='Kill5Spider' goal='5'><gold>5000</gold></task>" +
            "<task name='RecruitBetterTroop' goal='1' system='0'></task>" +
            "<task name='OpenTBox' goal='1'><money>10</money></task>" +
            "<task name='MergeHero' goal='1'><tbox>3#1</tbox></task>" +
            "<task name='MergeCard' goal='1'><tbox>3#1</tbox></task>" +
            "<task name='BecomeKnight' goal='1'><money>20</money></task>" +
            "<task name='AttackCity' goal='1'></task>" +
            "<task name='DefendFortified' goal='1'><gold>3000</gold></task>" +
            "<task name='ProduceTroopAll' goal='1'><crystal>3000</crystal></task>" +
            "<task name='ZoomPalace' goal='1'><money>5</money></task>" +
            "<task name='ZoomNearby' goal='1'><money>5</money></task>" +
            "</systasks>";

        /// <summary>
        /// TaskName to its task XmlNode; a name outside the table gives null.
        /// </summary>
        private Hashtable hashTasks = new Hashtable();
        /// <summary>
        /// TaskNames in table order; NextTask uses positions in this list.
        /// </summary>
        private ArrayList order = new ArrayList();
        /// <summary>
        /// Keys have the form task name, underscore, finger name; the values are always true.
        /// </summary>
        private Hashtable hashFingersShown = new Hashtable();

        /// <summary>
        /// Both races follow the same table.
        /// </summary>
        public GameTask(HeroRace race)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xmlSysTasks);
            // Enum.Parse throws ArgumentException for a name that is not in TaskName, and
            // Hashtable.Add throws on a repeated name, so a bad row stops construction.
            foreach (XmlNode node in document.SelectNodes("systasks/task"))
            {
                TaskName tn = (TaskName)Enum.Parse(typeof(TaskName), node.Attributes["name"].Value);
                this.hashTasks.Add(tn, node);
                this.order.Add(tn);
            }
        }

        public bool IsSystemTask(TaskName tn)
        {
            XmlNode node = (XmlNode)this.hashTasks[tn];
            // Names outside the table, and tasks carrying any system attribute (FoodWarning,
            // TroopHungry, RecruitBetterTroop), give false; the attribute's value is not checked.
            return node != null && node.Attributes["system"] == null;
        }

        /// <summary>
        /// The first system task after tn in the table's order that is not completed yet; END
        /// after the last.
        /// </summary>
        public TaskName NextTask(TaskName tn)
        {
            // IndexOf gives -1 for a name outside the table, so the scan then starts at 0 and
            // returns the first open task. From Combat, with ArmCard completed and OccupyFortified
            // not, the result is OccupyFortified; rows with a system attribute are always skipped.
            for (int i = this.order.IndexOf(tn) + 1; i < this.order.Count; i++)
            {
                TaskName next = (TaskName)this.order[i];
                // Completion is read from Globals.Me, so the result changes as that player
                // completes tasks.
                if (this.IsSystemTask(next) && !Globals.Me.IsTaskCompleted(next))
                {
                    return next;
                }
            }
            return TaskName.END;
        }

        public int TaskGoal(TaskName tn)
        {
            XmlNode node = (XmlNode)this.hashTasks[tn];
            if (node == null)
            {
                // An unlisted task counts as reached after one step; in the table, only
                // Kill5Spider has a goal other than 1, namely 5.
                return 1;
            }
            // int.Parse throws if a goal attribute is missing or not a number.
            return int.Parse(node.Attributes["goal"].Value);
        }

        public string TaskBrief(TaskName tn)
        {
            // TaskName.Combat gives the key "TaskCombatBrief".
            return Globals.locHelper.ToLoc("Task" + tn.ToString() + "Brief");
        }

        public string TaskDesc(TaskName tn)
        {
            return Globals.locHelper.ToLoc("Task" + tn.ToString() + "Desc");
        }

        /// <summary>
        /// GameAward of each award node of the task, in table order.
        /// </summary>
        public ArrayList Awards(TaskName tn)
        {
            ArrayList list = new ArrayList();
            XmlNode node = (XmlNode)this.hashTasks[tn];
            if (node != null)
            {
                // One award per child element in document order: BuildCity yields four, while
                // AttackCity and the rows with a system attribute yield an empty list.
                foreach (XmlNode award in node.ChildNodes)
                {
                    list.Add(new GameAward(award));
                }
            }
            return list;
        }

        public bool IsTaskFingerShown(TaskName tn, TaskTipFinger finger)
        {
            // Both finger methods take the same lock, so a mark made on another thread is seen
            // here.
            lock (this.hashFingersShown.SyncRoot)
            {
                return this.hashFingersShown.ContainsKey(tn.ToString() + "_" + finger.ToString());
            }
        }

        public void MarkTaskFingerShown(TaskName tn, TaskTipFinger finger)
        {
            lock (this.hashFingersShown.SyncRoot)
            {
                // Marks are never cleared here and last only as long as this object.
                this.hashFingersShown[tn.ToString() + "_" + finger.ToString()] = true;
            }
        }
    }
}
