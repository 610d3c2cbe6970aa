using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common.NHibernate;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
    [Ignore]
    public class DiscountScheduleWeekDay
    {
        public virtual DayOfWeek Day { get; set; }
        public virtual string Name { get; set; }
    }

    public class DiscountSchedule : BaseNotify
    {
        public DiscountSchedule()
        {}

        public DiscountSchedule(DiscountType discountType, DayOfWeek dayOfWeek, string fromTime, string toTime)
            : this()
        {
            DiscountType = discountType;
            DayOfWeek = dayOfWeek;
            FromTime = fromTime;
            ToTime = toTime;
        }

        public virtual Guid Id { get; set; }
        public virtual DiscountType DiscountType { get; set; }

        /// <summary>
        /// A new array is built on every access, and name lookups against it are exact,
        /// case-sensitive string matches.
        /// </summary>
        [Ignore]
        public static DiscountScheduleWeekDay[] DaysOfWeekName =>
            new[]
            {
                new DiscountScheduleWeekDay { Day = DayOfWeek.Monday, Name = "Понедельник"},
                new DiscountScheduleWeekDay { Day = DayOfWeek.Tuesday, Name = "Вторник"},
                new DiscountScheduleWeekDay { Day =DayOfWeek.Wednesday, Name = "Среда"},
                new DiscountScheduleWeekDay { Day =DayOfWeek.Thursday, Name = "Четверг"},
                new DiscountScheduleWeekDay { Day =DayOfWeek.Friday, Name = "Пятница"},
                new DiscountScheduleWeekDay { Day =DayOfWeek.Saturday, Name = "Суббота"},
                new DiscountScheduleWeekDay { Day=DayOfWeek.Sunday, Name = "Воскресенье"}
            };

        [Ignore]
        public virtual string DayOfWeekName
        {
            // The getter always finds an entry because the table covers all seven days; the setter
            // throws from First when given a name not in the table.
            get => DaysOfWeekName.First(x => x.Day == _dayOfWeek).Name;
            set => DayOfWeek = DaysOfWeekName.First(x => x.Name == value).Day;
        }

        private DayOfWeek _dayOfWeek;
        public virtual DayOfWeek DayOfWeek
        {
            get => _dayOfWeek;
            set
            {
                // Both properties are raised because DayOfWeekName is derived from the same field.
                if (_dayOfWeek == value)
                    return;
                _dayOfWeek = value;
                OnPropertyChanged(nameof(DayOfWeek));
                OnPropertyChanged(nameof(DayOfWeekName));
            }
        }

        /// <summary>
        /// The pattern is unanchored, so the first "dd:dd" pair anywhere in the input is used. For
        /// example, "9:05" fails to match, "24:00" throws on the range check, and "7:30" is
        /// rejected rather than padded.
        /// </summary>
        private string ValidateTime(string value)
        {
            var m = _parseTime.Match(value);
            if (!m.Success)
            {
                throw new Exception("Неудалось распознать время в формате xx:xx - " + value);
            }
            var h = UInt32.Parse(m.Groups[1].Value);
            var min = uint.Parse(m.Groups[2].Value);

            if ((h > 23) || (min > 59))
            {
                throw new Exception("Неверно указано время");
            }

            return String.Format("{0:00}:{1:00}", h, min);
        }

        private string _fromTime = "00:00";
        public virtual string FromTime
        {
            get => _fromTime;
            set
            {
                // The raw input is compared before normalization, so repeating the stored string
                // is a no-op.
                if (_fromTime == value)
                    return;
                _fromTime = ValidateTime(value);
                OnPropertyChanged(nameof(FromTime));
            }
        }

        private string _toTime = "00:00";
        public virtual string ToTime
        {
            get => _toTime;
            set
            {
                if (_toTime == value)
                    return;
                _toTime = ValidateTime(value);
                OnPropertyChanged(nameof(ToTime));
            }
        }

        static Regex _parseTime = new Regex(@"(\d{2}):(\d{2})", RegexOptions.Compiled);

        public static double ToDouble(string value)
        {
            var m = _parseTime.Match(value);
            if (!m.Success)
            {
                throw new Exception("Неудалось распознать время в формате xx:xx - " + value);
            }
            var h = UInt32.Parse(m.Groups[1].Value);
            var min = uint.Parse(m.Groups[2].Value);

            if ((h > 23) || (min > 59))
            {
                throw new Exception("Неверно указано время");
            }

            // Hours plus minutes/100, e.g. "09:30" gives 9.30 and "10:05" gives 10.05. Because
            // minutes are at most 59, the values sort in clock order.
            return (h + ((double)min) / 100);
        }

        public static List<string> Validate(ISet<DiscountSchedule> source)
        {
            var error = new List<string>();

            // Normalized two-digit strings sort correctly as text. The ordering only fixes the
            // order of the messages, and an empty set yields an empty list.
            var data = source.OrderBy(m => m.DayOfWeek).ThenBy(x => x.FromTime).ThenBy(x => x.ToTime).ToArray();
            foreach (var discountSchedule in data)
            {
                // Equal times count as an error, as does a window crossing midnight, e.g.
                // "22:00"–"00:00" gives 22.0 >= 0.0.
                if (ToDouble(discountSchedule.FromTime) >= ToDouble(discountSchedule.ToTime))
                {
                    error.Add(
                        "Некорректное последовательность интервалов времени с " + discountSchedule.FromTime +
                        " по " + discountSchedule.ToTime);
                }
            }

            return error;
        }
    }
}
