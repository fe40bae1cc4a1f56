// Stand-in for the maker's framework TELTATRO.TaskSchedulerKit (outside code that cannot be had): the schedule
// triggers of manifest tasks, read back from the XML kept in ManifestTasks.TaskTrigger. Only the members the project
// calls. The shapes follow the public .NET Task Scheduler 1.0 wrapper (short intervals, short-backed flag enums).
//
// Trigger XML: one element per trigger, its values as attributes. Flag values are written as enum names
// ("Monday, Friday") or as numbers ("34"); Months may be left out (every month).
//   <DailyTrigger DaysInterval="1"/>
//   <WeeklyTrigger WeekDays="Monday, Thursday" WeeksInterval="2"/>
//   <MonthlyDOWTrigger WeekDays="Friday" WhichWeeks="LastWeek" Months="January, July"/>
//   <MonthlyTrigger Days="1,15" Months="March"/>
// Other attributes (e.g. a start time) are ignored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace TELTATRO.TaskSchedulerKit
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }

    [Flags]
    public enum MonthsOfTheYear : short
    {
        January = 1,
        February = 2,
        March = 4,
        April = 8,
        May = 16,
        June = 32,
        July = 64,
        August = 128,
        September = 256,
        October = 512,
        November = 1024,
        December = 2048,
    }

    public enum WhichWeek : short
    {
        FirstWeek = 1,
        SecondWeek = 2,
        ThirdWeek = 3,
        FourthWeek = 4,
        LastWeek = 5,
    }

    /// <summary>A trigger that starts a task on a schedule.</summary>
    public abstract class StartableTrigger
    {
        private const MonthsOfTheYear AllMonths = (MonthsOfTheYear)0xFFF;

        internal StartableTrigger()
        {
        }

        /// <summary>Reads a trigger from its XML (see the top of this file).</summary>
        /// <returns>The trigger, or null when xml holds no element.</returns>
        /// <exception cref="FormatException">The XML is not a known trigger or a value is missing or wrong.</exception>
        public static StartableTrigger Deserialize(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml("<Triggers>" + xml + "</Triggers>");
            }
            catch (XmlException ex)
            {
                throw new FormatException("The trigger XML is not well formed: " + ex.Message, ex);
            }

            XmlElement element = null;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement)
                {
                    element = (XmlElement)node;
                    break;
                }
            }
            if (element == null)
            {
                return null;
            }

            switch (element.Name)
            {
                case "DailyTrigger":
                    return new DailyTrigger(ReadShort(element, "DaysInterval", 1));
                case "WeeklyTrigger":
                    return new WeeklyTrigger(ReadFlags<DaysOfTheWeek>(element, "WeekDays", null), ReadShort(element, "WeeksInterval", 1));
                case "MonthlyDOWTrigger":
                    return new MonthlyDOWTrigger(ReadFlags<DaysOfTheWeek>(element, "WeekDays", null), ReadWhichWeeks(element),
                        ReadFlags<MonthsOfTheYear>(element, "Months", AllMonths));
                case "MonthlyTrigger":
                    return new MonthlyTrigger(ReadDays(element), ReadFlags<MonthsOfTheYear>(element, "Months", AllMonths));
                default:
                    throw new FormatException("Unknown trigger <" + element.Name + ">.");
            }
        }

        private static string ReadRequired(XmlElement element, string name)
        {
            string value = element.GetAttribute(name).Trim();
            if (value.Length == 0)
            {
                throw new FormatException("<" + element.Name + "> has no " + name + ".");
            }
            return value;
        }

        private static short ReadShort(XmlElement element, string name, short defaultValue)
        {
            if (!element.HasAttribute(name))
            {
                return defaultValue;
            }

            short value;
            if (!short.TryParse(element.GetAttribute(name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1)
            {
                throw new FormatException("<" + element.Name + "> has a wrong " + name + ".");
            }
            return value;
        }

        private static T ReadFlags<T>(XmlElement element, string name, T? defaultValue) where T : struct
        {
            if (defaultValue.HasValue && !element.HasAttribute(name))
            {
                return defaultValue.Value;
            }

            int all = 0;
            foreach (object flag in Enum.GetValues(typeof(T)))
            {
                all |= Convert.ToInt32(flag);
            }

            string text = ReadRequired(element, name);
            T value;
            if (!Enum.TryParse(text, true, out value) || Convert.ToInt32(value) <= 0 || (Convert.ToInt32(value) & ~all) != 0)
            {
                throw new FormatException("<" + element.Name + "> has a wrong " + name + ".");
            }
            return value;
        }

        private static short ReadWhichWeeks(XmlElement element)
        {
            string text = ReadRequired(element, "WhichWeeks");
            WhichWeek value;
            if (!Enum.TryParse(text, true, out value) || !Enum.IsDefined(typeof(WhichWeek), value))
            {
                throw new FormatException("<" + element.Name + "> has a wrong WhichWeeks.");
            }
            return (short)value;
        }

        private static int[] ReadDays(XmlElement element)
        {
            List<int> days = new List<int>();
            foreach (string part in ReadRequired(element, "Days").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int day;
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out day) || day < 1 || day > 31)
                {
                    throw new FormatException("<" + element.Name + "> has a wrong day \"" + part + "\".");
                }
                days.Add(day);
            }
            return days.ToArray();
        }
    }

    /// <summary>Runs a task every DaysInterval days.</summary>
    public class DailyTrigger : StartableTrigger
    {
        internal DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; private set; }
    }

    /// <summary>Runs a task on WeekDays, every WeeksInterval weeks.</summary>
    public class WeeklyTrigger : StartableTrigger
    {
        internal WeeklyTrigger(DaysOfTheWeek weekDays, short weeksInterval)
        {
            WeekDays = weekDays;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek WeekDays { get; private set; }

        public short WeeksInterval { get; private set; }
    }

    /// <summary>Runs a task on WeekDays of one week (a WhichWeek value) of Months.</summary>
    public class MonthlyDOWTrigger : StartableTrigger
    {
        internal MonthlyDOWTrigger(DaysOfTheWeek weekDays, short whichWeeks, MonthsOfTheYear months)
        {
            WeekDays = weekDays;
            WhichWeeks = whichWeeks;
            Months = months;
        }

        public DaysOfTheWeek WeekDays { get; private set; }

        public short WhichWeeks { get; private set; }

        public MonthsOfTheYear Months { get; private set; }
    }

    /// <summary>Runs a task on Days (days of the month) of Months.</summary>
    public class MonthlyTrigger : StartableTrigger
    {
        internal MonthlyTrigger(int[] days, MonthsOfTheYear months)
        {
            Days = days;
            Months = months;
        }

        public int[] Days { get; private set; }

        public MonthsOfTheYear Months { get; private set; }
    }
}
