/*
 * Holds a calendar duration as six independent integer fields, converts it from and to the ISO
 * 8601 "PnYnMnDTnHnMnS" form and a German long text, and applies it to DateTime values. Ordering,
 * equality and hashing all go through AddToDateTime from one fixed anchor date, so two durations
 * compare by the instant they reach rather than field by field. The arithmetic operators combine
 * fields without normalising them, and ToTimeSpan approximates years and months with fixed day
 * counts.
 */
using System;
using System.Text;

namespace SolviDor
{
    [Serializable()]
    public class Iso8601Duration
    {
        public Int32 year { get; set; }
        public Int32 month { get; set; }
        public Int32 day { get; set; }
        public Int32 hour { get; set; }
        public Int32 minute { get; set; }
        public Int32 second { get; set; }

        public Iso8601Duration()
        {
            this.year = 0;
            this.month = 0;
            this.day = 0;
            this.hour = 0;
            this.minute = 0;
            this.second = 0;
        }

        public Iso8601Duration(Int32 year, Int32 month, Int32 day, Int32 hour, Int32 minute, Int32 second)
        {
            this.year = year;
            this.month = month;
            this.day = day;
            this.hour = hour;
            this.minute = minute;
            this.second = second;
        }

        public Iso8601Duration(Int32 year, Int32 month, Int32 day)
        {
            this.year = year;
            this.month = month;
            this.day = day;
            this.hour = 0;
            this.minute = 0;
            this.second = 0;
        }
        /// <summary>
        /// This is one shared instance. The properties have setters and Reset mutates the fields,
        /// so changing it affects every reader of Empty.
        /// </summary>
        public static readonly Iso8601Duration Empty = new Iso8601Duration();

        public void Reset()
        {
            this.year = 0;
            this.month = 0;
            this.day = 0;
            this.hour = 0;
            this.minute = 0;
            this.second = 0;
        }
        /// <summary>
        /// All six comparison operators delegate to Comparison, which also accepts null operands.
        /// </summary>
        public static bool operator <(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) < 0;
        }

        public static bool operator >(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) > 0;
        }

        public static bool operator <=(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) <= 0;
        }

        public static bool operator >=(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) >= 0;
        }

        public static bool operator ==(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) == 0;
        }

        public static bool operator !=(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            return Comparison(lhs, rhs) != 0;
        }
        /// <summary>
        /// Requires exactly the same runtime type. Equality is then the same date-based comparison
        /// as ==, so P1M and P31D are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null or not the right type, return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (Comparison(this, (Iso8601Duration)obj) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the instant reached from the same anchor that Comparison uses. Durations that
        /// compare equal, such as P1M and P31D, therefore get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.AddToDateTime(new DateTime(2001, 1, 1)).GetHashCode();
        }

        /// <summary>
        /// Null sorts before any instance, and two nulls are equal. The (object) casts keep these
        /// checks from calling the overloaded == recursively. Otherwise both durations are added to
        /// the same anchor and the resulting instants are compared, so the month lengths after the
        /// anchor decide mixed cases: P2M and P59D land on the same day and compare equal.
        /// Durations that overflow both become DateTime.MaxValue and so compare equal.
        /// </summary>
        public static int Comparison(Iso8601Duration lhs, Iso8601Duration rhs)
        {
            if ((object)lhs == null && (object)rhs != null)
                return -1;
            if ((object)lhs != null && (object)rhs == null)
                return 1;
            if ((object)lhs == null && (object)rhs == null)
                return 0;
            // 400 years after DateTime.MinValue: the same calendar, with room for negative durations
            DateTime dtl = new DateTime(2001, 1, 1);
            DateTime dtr = new DateTime(2001, 1, 1);

            dtl = lhs.AddToDateTime(dtl);
            dtr = rhs.AddToDateTime(dtr);
            return DateTime.Compare(dtl, dtr);
        }
        /// <summary>
        /// Lists only positive fields, from years down to seconds, each with a singular or plural
        /// German unit followed by ", ". The final separator is cut off, so year 1 and day 3 give
        /// "1 Jahr, 3 Tage". An all-zero or all-negative duration gives an empty string.
        /// </summary>
        public string ToLongString()
        {
            StringBuilder sb = new StringBuilder();
            if (this.year > 0)
            {
                sb.Append(this.year);
                if (1 == this.year)
                {
                    sb.Append(" Jahr, ");
                }
                else
                {
                    sb.Append(" Jahre, ");
                }
            }
            if (this.month > 0)
            {
                sb.Append(this.month);
                if (1 == this.month)
                {
                    sb.Append(" Monat, ");
                }
                else
                {
                    sb.Append(" Monate, ");
                }
            }
            if (this.day > 0)
            {
                sb.Append(this.day);
                if (1 == this.day)
                {
                    sb.Append(" Tag, ");
                }
                else
                {
                    sb.Append(" Tage, ");
                }
            }
            if (this.hour > 0)
            {
                sb.Append(this.hour);
                if (1 == this.hour)
                {
                    sb.Append(" Stunde, ");
                }
                else
                {
                    sb.Append(" Stunden, ");
                }
            }
            if (this.minute > 0)
            {
                sb.Append(this.minute);
                if (1 == this.minute)
                {
                    sb.Append(" Minute, ");
                }
                else
                {
                    sb.Append(" Minuten, ");
                }
            }
            if (this.second > 0)
            {
                sb.Append(this.second);
                if (1 == this.second)
                {
                    sb.Append(" Sekunde, ");
                }
                else
                {
                    sb.Append(" Sekunden, ");
                }
            }
            string erg = sb.ToString();
            if (erg.Length > 2)
                erg = erg.Substring(0, erg.Length - 2);
            return erg;
        }
        /// <summary>
        /// Fields are reset first. A later false return leaves in place any fields that were
        /// already assigned.
        /// </summary>
        public bool FromIso8601(string input)
        {
            this.Reset();
            try
            {
                // The shortest accepted form is a designator with one digit, such as "P1D". A null
                // input throws here, and the outer handler turns that into false.
                if(input.Length < 3)
                    return false;

                if(input[0] != 'P')
                    return false;
                char[] strTrim = { ' ' };
                // Puts a space after each designator letter so that Split yields one token per
                // component. After the leading P is dropped, "P1Y2M3DT4H5M6S" gives the tokens
                // "1Y", "2M", "3D", "T", "4H", "5M", "6S" and a trailing empty token, which is
                // skipped.
                input = input.Replace("Y", "Y ").Replace("M", "M ").Replace("D", "D ").Replace("T", "T ").Replace("H", "H ").Replace("S", "S ");
                string[] val = input.Substring(1).Split(strTrim);

                bool bTime = false;

                foreach(string s in val)
                {
                    if(s.Length < 1)
                        continue;

                    // Once the lone "T" token is seen, every following "M" means minutes instead
                    // of months.
                    if(s.Equals("T"))
                    {
                        bTime = true;
                        continue;
                    }

                    char c = s[s.Length - 1];
                    int i = 0;
                    try
                    {
                        // The number is every character except the last. A token with no digits,
                        // such as "Y", or a non-integer value makes the whole parse fail.
                        i = int.Parse(s.Substring(0, s.Length - 1));
                    }
                    catch(Exception)
                    {
                        return false;
                    }
                    // Any other letter, such as a week "W" or a lowercase designator, is parsed as
                    // a number but then ignored, and the parse still succeeds.
                    switch(c)
                    {
                        case 'Y':
                            this.year = i;
                            break;

                        case 'M':
                            if (bTime)
                                this.minute = i;
                            else 
                                this.month = i;
                            break;

                        case 'D':
                            this.day = i;
                            break;

                        case 'H':
                            this.hour = i;
                            break;

                        case 'S':
                            this.second = i;
                            break;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes only positive fields, and adds "T" only when some time field is positive. Years 1
        /// and minutes 5 give "P1YT5M", and an all-zero duration gives just "P".
        /// </summary>
        public String ToIso8601Duration()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("P");
            if(this.year > 0)
            {
                sb.Append(this.year);
                sb.Append("Y");
            }
            if(this.month > 0)
            {
                sb.Append(this.month);
                sb.Append("M");
            }
            if(this.day > 0)
            {
                sb.Append(this.day);
                sb.Append("D");
            }
            if(this.hour > 0 || this.minute > 0 || this.second > 0)
            {
                sb.Append("T");
            }
            if(this.hour > 0)
            {
                sb.Append(this.hour);
                sb.Append("H");
            }
            if(this.minute > 0)
            {
                sb.Append(this.minute);
                sb.Append("M");
            }
            if(this.second > 0)
            {
                sb.Append(this.second);
                sb.Append("S");
            }
            return sb.ToString();
        }

        /// <summary>
        /// DateTime.MinValue is returned unchanged instead of being shifted back.
        /// </summary>
        public DateTime SubtractFromDateTime(DateTime InDate)
        {
            if (InDate == DateTime.MinValue)
                return DateTime.MinValue;
            return this.AddToDateTime(InDate, -1);
        }
        /// <summary>
        /// DateTime.MaxValue is returned unchanged instead of being shifted forward.
        /// </summary>
        public DateTime AddToDateTime(DateTime InDate)
        {
            if(InDate == DateTime.MaxValue)
                return DateTime.MaxValue;
            return this.AddToDateTime(InDate, 1);
        }

        /// <summary>
        /// Applies each field multiplied by times (1 to add, -1 to subtract), from the largest unit
        /// to the smallest. The order matters because AddMonths clamps to the last day of the
        /// month: in a non-leap year, January 31 plus P1M1D first becomes February 28 and then
        /// March 1. Any out-of-range result is caught and returned as DateTime.MaxValue, even when
        /// subtracting.
        /// </summary>
        public DateTime AddToDateTime(DateTime InDate, Int32 times)
        {
            try
            {
                DateTime outDate = InDate;
                outDate = outDate.AddYears(this.year * times);
                outDate = outDate.AddMonths(this.month * times);
                outDate = outDate.AddDays(this.day * times);
                outDate = outDate.AddHours(this.hour * times);
                outDate = outDate.AddMinutes(this.minute * times);
                outDate = outDate.AddSeconds(this.second * times);
                return outDate;
            }
            catch(Exception)
            {
                return DateTime.MaxValue;
            }
        }
        public override string ToString()
        {
            return $"{year}Years {month}Months {day}Days {hour}Hours {minute}Minutes {second}Seconds";
        }

        /// <summary>
        /// Approximates a year as 365 days and a month as 30 days, so P1Y1M is always 395 days.
        /// Comparison, by contrast, uses real month lengths.
        /// </summary>
        public TimeSpan ToTimeSpan()
        {
            Int32 d = this.year * 365 + this.month * 30 + this.day;
            return new TimeSpan(d, this.hour, this.minute, this.second);
        }

        /// <summary>
        /// Built on ToTimeSpan, so P1M counts as 720 hours.
        /// </summary>
        public double TotalHours()
        {
            var val = this.ToTimeSpan();
            return val.TotalHours;
        }
        /// <summary>
        /// Subtracts field by field with no borrowing, so fields can become negative. P1M minus
        /// P31D keeps month 1 and day -31, which compares equal to Empty, yet IsSet still reports
        /// true because month is positive.
        /// </summary>
        public static Iso8601Duration operator -(Iso8601Duration left, Iso8601Duration right)
        {
            Iso8601Duration ret = new Iso8601Duration()
            {
                year = left.year - right.year,
                month = left.month - right.month,
                day = left.day - right.day,
                hour = left.hour - right.hour,
                minute = left.minute - right.minute,
                second = left.second - right.second,
            };
            return ret;
        }
        /// <summary>
        /// Adds field by field without carrying, so 50 minutes plus 20 minutes stays 70 minutes.
        /// </summary>
        public static Iso8601Duration operator +(Iso8601Duration left, Iso8601Duration right)
        {
            Iso8601Duration ret = new Iso8601Duration()
            {
                year = left.year + right.year,
                month = left.month + right.month,
                day = left.day + right.day,
                hour = left.hour + right.hour,
                minute = left.minute + right.minute,
                second = left.second + right.second,
            };
            return ret;
        }

        /// <summary>
        /// True when any field is positive. Negative fields on their own do not count as set.
        /// </summary>
        public bool IsSet()
        {
            if(year > 0 || month > 0 || day > 0 || minute > 0 || hour > 0 || second > 0)
            {
                return true;
            }
            return false;
        }

        public bool IsEmpty()
        {
            return !IsSet();
        }
    }
}
