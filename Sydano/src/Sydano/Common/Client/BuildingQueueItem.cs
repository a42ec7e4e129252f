/*
 * Holds one queued building upgrade read from XML (city, building type, target level, start time)
 * and tells whether it has finished. bFinished and RemainingTime both compare the time elapsed
 * since buildTime with UpgradeTime. UpgradeTime depends only on the level: 30 minutes, doubled
 * once per level.
 */
using System;
using System.Xml;

namespace Sydano.Common.Client
{
    public class BuildingQueueItem
    {
        public long cityId;
        public BuildingType bt;
        public int level;
        public DateTime buildTime;

        public BuildingQueueItem() { }

        public BuildingQueueItem(XmlNode node)
            : this()
        {
            cityId = long.Parse(node.SelectSingleNode("cityid").InnerText);
            bt = (BuildingType)int.Parse(node.SelectSingleNode("bid").InnerText);
            level = int.Parse(node.SelectSingleNode("level").InnerText);
            // Parsed with the invariant culture, so the date text is read the same way whatever
            // the device locale is.
            buildTime = DateTime.Parse(node.SelectSingleNode("buildtime").InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool bFinished
        {
            get
            {
                if (DateTime.Now.Subtract(buildTime) >= UpgradeTime(bt, level))
                    return true;
                else
                    return false;
            }
        }

        public TimeSpan RemainingTime
        {
            get
            {
                // Once the full duration has passed, zero is returned instead of a negative
                // remainder.
                if (DateTime.Now.Subtract(buildTime) >= UpgradeTime(bt, level))
                    return new TimeSpan(0);

                TimeSpan remaining = UpgradeTime(bt, level) - DateTime.Now.Subtract(buildTime);
                // Keeps the days, hours, minutes and seconds of the remainder.
                return new TimeSpan(remaining.Days, remaining.Hours, remaining.Minutes, remaining.Seconds);
            }
        }

        //建造时间函数
        public static TimeSpan UpgradeTime(BuildingType bt, int level)
        {
            // Level 3 gives 30→60→120→240 minutes, which is 4 hours. Level 6 gives 1920 minutes,
            // which is 1 day 8 hours. Level 0 or below stays at 30 minutes, and the type argument
            // plays no part.
            int minutes = 30;
            for (int i = 0; i < level; i++)
            {
                minutes *= 2;
            }
            int hours = minutes / 60;
            minutes = minutes % 60;
            int days = hours / 24;
            hours = hours % 24;
            return new TimeSpan(days, hours, minutes, 0);
        }

    }
}
