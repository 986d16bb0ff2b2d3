/*
 * Models a serializable job schedule and computes its next UTC run time. PmSchedule holds a start
 * time and one settings object per schedule kind, and NextRunTime reads ScheduleType to decide
 * which of them applies; the others are kept but ignored. Each call rounds the current UTC time to
 * the nearest minute and projects forward from StartDateTime. It returns null when the schedule is
 * disabled, its settings are invalid, or a one-time run has passed. The monthly path relies on the
 * static month-mask helpers and GetDay_InThisMonth_ByScheduleDay, which treat PmMonthEnum as one
 * bit per month with January in the lowest bit.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager
{
	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmSchedule
	{
		//================================================================

		private DateTime _startDateTime = DateTime.UtcNow;

		//================================================================

		/// <summary>
		/// Constructor. Sets initial value such that schedule is empty (disabled state).
		/// </summary>
		public PmSchedule()
		{
			// Strips seconds and milliseconds from the UtcNow default so a fresh schedule starts
			// on a minute boundary, in line with what the StartDateTime setter does for assigned
			// values.
			Normalize_StartDateTime();
			//
			this.IsDisabled = true;
			// A new schedule is disabled, so NextRunTime returns null until IsDisabled is cleared;
			// Daily is only the type it will use once enabled.
			this.ScheduleType = PmScheduleType.Daily;
			//
			this.Hourly = new PmHourlySchedule();
			// All four sub-schedules are created up front because IsEqual reads every one of them
			// and NextRunTime reads the selected one, neither checking for null.
			this.Daily = new PmDailySchedule();
			this.Weekly = new PmWeeklySchedule();
			this.Monthly = new PmMonthlySchedule();
		}

		[DataMember()]
		[XmlAttribute("isDisabled")]
		public bool IsDisabled { get; set; }

		/// <summary>
		/// Holds one of the PmScheduleType strings; a value matching none of them makes NextRunTime
		/// fall through every branch and return null.
		/// </summary>
		[XmlAttribute("type")]
		[DataMember()]
		public string ScheduleType { get; set; }

		[XmlAttribute("startDateTime")]
		[DataMember()]
		public DateTime StartDateTime   //UTC datetime
		{
			get
			{
				return this._startDateTime;
			}
			set
			{
				// Only UTC values are accepted, so comparisons with the UTC-based current time in
				// NextRunTime refer to the same instant.
				if (value.Kind != DateTimeKind.Utc)
					throw new ArgumentException();
				// Rebuilding from the parts drops seconds and sub-second ticks, e.g. 09:05:42.7 is
				// stored as 09:05:00.
				this._startDateTime = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 
					0, DateTimeKind.Utc);
				//ignore seconds when setting start time!
			}
		}

		[XmlElement("Hourly")]
		[DataMember()]
		public PmHourlySchedule Hourly { get; set; }

		[XmlElement("Daily")]
		[DataMember()]
		public PmDailySchedule Daily { get; set; }
		
		[XmlElement("Weekly")]
		[DataMember()]
		public PmWeeklySchedule Weekly { get; set; }

		[XmlElement("Monthly")]
		[DataMember()]
		public PmMonthlySchedule Monthly { get; set; }

		//================================================================

		public static bool IsEqual(PmSchedule obj1, PmSchedule obj2)
		{
			// Compares field by field rather than by reference; both arguments and all their
			// sub-schedules must be non-null, and the monthly part is compared through
			// PmMonthlySchedule.IsEqual, which also compares its Days.
			return obj1.StartDateTime == obj2.StartDateTime
				&& obj1.IsDisabled == obj2.IsDisabled
				&& obj1.ScheduleType == obj2.ScheduleType
				&& obj1.Hourly.EveryHours == obj2.Hourly.EveryHours
				&& obj1.Hourly.EveryMinutes == obj2.Hourly.EveryMinutes
				&& obj1.Daily.EveryDays == obj2.Daily.EveryDays
				&& obj1.Weekly.EveryWeeks == obj2.Weekly.EveryWeeks
				&& obj1.Weekly.WeekDays == obj2.Weekly.WeekDays
				&& PmMonthlySchedule.IsEqual(obj1.Monthly, obj2.Monthly);
		}

		//================================================================

		[XmlIgnore()]
		public DateTime? NextRunTime   //UTC datetime
		{
			get
			{
				if (this.IsDisabled)
				{
					Trace.TraceInformation("[PmSchedule.NextRunTime]: Scheduler is disabled.");
					return null;
				}

				DateTime? result = null;

				//new behavior - adjust current time to nearest minute.
				try
				{
					// Rounding lines now up with the minute-aligned StartDateTime, so a check made
					// at 09:59:45 for a 10:00 start treats now as 10:00 and no longer reports
					// 10:00 as upcoming.
					DateTime now = Round_OffTime(DateTime.UtcNow);

					Trace.TraceInformation("[PmSchedule.NextRunTime]: Schedule type '{0}', StartDateTime={1}, Now={2}",
						this.ScheduleType, this.StartDateTime.ToString("o"), now.ToString("o"));

					//.......................................................

					if (this.ScheduleType == PmScheduleType.OneTime)
					{
						// A one-time schedule yields its start only while that start is still
						// ahead; once now reaches it the result stays null.
						if (now < this.StartDateTime)
							result = this.StartDateTime;
					}

					//.......................................................

					else if (this.ScheduleType == PmScheduleType.Hourly)
					{
						// Neither count may be negative and at least one must be positive,
						// otherwise the interval would be zero or run backwards.
						if (this.Hourly.EveryHours < 0 || this.Hourly.EveryMinutes < 0
							|| this.Hourly.EveryHours == 0 && this.Hourly.EveryMinutes == 0)
						{
							Trace.TraceWarning(
								"[PmSchedule.NextRunTime]: Error in values: EveryHours = {0}, EveryMinutes = {1}",
								this.Hourly.EveryHours, this.Hourly.EveryMinutes);
							return null;
						}

						if (now < this.StartDateTime)
						{
							result = this.StartDateTime;
						}
						else
						{
							TimeSpan diff = now - this.StartDateTime;
							TimeSpan span = new TimeSpan(this.Hourly.EveryHours, this.Hourly.EveryMinutes, 0);
							// Integer division counts the whole intervals already elapsed, and one
							// more gives the first run strictly after now. E.g. start 09:00, every
							// 1h30m, now 12:10: diff 3h10m, factor 2, result 09:00 + 3 × 1h30m =
							// 13:30; at exactly 12:00 factor is still 2 and the result is also
							// 13:30.
							long factor = diff.Ticks / span.Ticks;
							result = this.StartDateTime.AddTicks(span.Ticks * (factor + 1));
						}
					}

					//.......................................................

					else if (this.ScheduleType == PmScheduleType.Daily)
					{
						if (this.Daily.EveryDays <= 0)
						{
							Trace.TraceWarning(
								"[PmSchedule.NextRunTime]: Error in value: EveryDays = {0}",
								this.Daily.EveryDays);
							return null;
						}

						if (now < this.StartDateTime)
						{
							result = this.StartDateTime;
						}
						else
						{
							TimeSpan diff = now - this.StartDateTime;
							// diff.Days counts only whole days, so the time of day comes from
							// StartDateTime. E.g. start Monday 08:00, every 2 days: now Wednesday
							// 07:00 gives Days 1, factor 0, result Wednesday 08:00; now Wednesday
							// 09:00 gives Days 2, factor 1, result Friday 08:00.
							int factor = diff.Days / this.Daily.EveryDays;
							result = this.StartDateTime.AddDays(this.Daily.EveryDays * (factor + 1));
						}
					}

					//.......................................................

					else if (this.ScheduleType == PmScheduleType.Weekly)
					{
						if (this.Weekly.EveryWeeks <= 0 || this.Weekly.WeekDays == PmWeekDayEnum.Undefined)
						{
							Trace.TraceWarning(
								"[PmSchedule.NextRunTime]: Error in values: EveryWeeks = {0}, WeekDays = {1}",
								this.Weekly.EveryWeeks, this.Weekly.WeekDays);
							return null;
						}

						// Weeks are 7-day blocks counted from StartDateTime, not calendar weeks,
						// each block starting on the start's weekday at its time of day; before
						// the start both stay 0 so the search begins at the start itself.
						int weeks = 0;
						int days = 0;
						if (now >= this.StartDateTime)
						{
							TimeSpan diff = now - this.StartDateTime;
							weeks = diff.Days / 7;
							days = diff.Days % 7;
						}

						// An off week is skipped by jumping to the start of the next active block
						// and searching it from its first day. E.g. every 2 weeks, now 9 days
						// after start: weeks 1, days 2, dwMod 1, so weeks becomes 2 and days 0.
						int dwMod = weeks % this.Weekly.EveryWeeks;
						if (dwMod > 0)
						{
							weeks += this.Weekly.EveryWeeks - dwMod;
							days = 0;
						}

						DateTime weekStart = this.StartDateTime.AddDays(7 * weeks);

						//.................................................

						for (int i = days; i < 7; i++)
						{
							// Scans from today's offset in the block; the strict now < next test
							// passes over a slot at the current minute, and the bit test keeps
							// only days whose flag is set in WeekDays.
							DateTime next = weekStart.AddDays(i);
							PmWeekDayEnum weekDay = PmWeeklySchedule.FromDayOfWeek(next.DayOfWeek);
							if (now < next && (weekDay & this.Weekly.WeekDays) == weekDay)
							{
								result = next;
								break;
							}
						}

						//if failed, try days in next active week
						if (result == null)
						{
							// When no selected day remains in this block, the following active
							// block is searched from its first day.
							DateTime nextWeekStart = weekStart.AddDays(7 * this.Weekly.EveryWeeks);
							for (int i = 0; i < 7; i++)
							{
								DateTime next = nextWeekStart.AddDays(i);
								PmWeekDayEnum nextWeekDay = PmWeeklySchedule.FromDayOfWeek(next.DayOfWeek);
								if (now < next && (nextWeekDay & this.Weekly.WeekDays) == nextWeekDay)
								{
									result = next;
									break;
								}
							}
						}
					}

					//.......................................................

					else if (this.ScheduleType == PmScheduleType.Monthly)
					{
						bool addCurrentTime = false;
						bool addNow = false;
						bool nextYear = false;

						int day = 0;
						int month = 0;
						int year = 0;

						// Monthly runs take only the hour and minute of StartDateTime; its date
						// plays no part in this branch.
						int h = StartDateTime.Hour;
						int m = StartDateTime.Minute;

						//start time of day has already passed (or is now) today
						if (h < now.Hour || h == now.Hour && m <= now.Minute)
						{
							// Marks that today's run time has already been reached, so a run
							// falling on today's date counts as past.
							addCurrentTime = true;
						}

						//...............................................

						if (Monthly.Days.Type == PmMonthDayType.Number)
						{
							// A DayNumber of 0 or an empty month set cannot produce a date, so the
							// schedule is reported as having no next run.
							if (Monthly.Days.DayNumber == 0 || Monthly.MonthNumbers == PmMonthEnum.Undefined)
							{
								Trace.TraceWarning(
									"[PmSchedule.NextRunTime]: Error in values: DayNumber = {0}, MonthNumbers = {1}",
									Monthly.Days.DayNumber, Monthly.MonthNumbers);
								return null;
							}

							day = Monthly.Days.DayNumber;

							// addNow marks that this month's target day is already behind us,
							// which forces a move to the next selected month.
							if (day < now.Day || (day == now.Day && addCurrentTime != false))
								addNow = true;

							// The current month is kept only if it is selected and its run is
							// still ahead; otherwise Get_NextMonth picks the next selected month
							// and sets nextYear when it wraps past December.
							if (Monthly != null && IsCurrent_Month(now, Monthly.MonthNumbers) && addNow == false)
							{
								month = now.Month; //current month is next
							}
							else
								month = Get_NextMonth(now.Month, Monthly.MonthNumbers, out nextYear);

							// ALGORITHM: we increase the month (and year if needed) until we find
							// that the date is valid (e.g. February 31st is not a valid date)
							bool validDate = false;
							// Bounds the search for a month that has this day number; the loop
							// returns null on its twelfth pass, so at most eleven candidate months
							// are built. E.g. day 31, months February and March, now in January:
							// February 31 throws, Get_NextMonth moves to March, and March 31 is
							// accepted.
							int attempts = 0;
							while (!validDate)
							{
								attempts++;
								if (attempts >= 12)
								{
									// NOTE: if a valid date cannot be found in the next 12 months, no need to try anymore,
									// return null to indicate we cannot decide anything:
									return null;
								}
								
								try
								{
									new DateTime(nextYear ? now.Year + 1 : now.Year, month, day);

									// if we don't fail, exit out of the loop:
									validDate = true;
								}
								catch (Exception)
								{
									// use different month:
									int oldMonth = month;
									bool wrapped;
									month = Get_NextMonth(month, Monthly.MonthNumbers, out wrapped);
									nextYear = nextYear || wrapped;
									// Get_NextMonth returns the same month when it is the only
									// selected one, so the search could not make progress.
									if (oldMonth == month)
									{
										// This means we cannot find any month that has a valid date with that day.
										// No need to do any further searches. Just return null which is
										// the same as an undetermined time.
										return null;
									}
								}
							}
						}
							//...............................................
						else if (Monthly.Days.Type == PmMonthDayType.WeekDay)
						{
							if (Monthly.MonthNumbers == PmMonthEnum.Undefined)
							{
								Trace.TraceWarning(
									"[PmSchedule.NextRunTime]: Error in value: MonthNumbers = {0}",
									Monthly.MonthNumbers);
								return null;
							}

							// Finds the date of the chosen weekday occurrence in the current month
							// so it can be compared with today.
							day = GetDay_InThisMonth_ByScheduleDay(now, Monthly.Days);
							// Same keep-or-advance rule as the day-number case, but a later month
							// needs its own date computed because the nth weekday falls on a
							// different day number each month.
							if (Monthly != null && IsCurrent_Month(now, Monthly.MonthNumbers)
								&& ((day > now.Day) || (day == now.Day && !addCurrentTime)))
							{
								month = now.Month;    //current month is next
							}
							else
							{
								month = Get_NextMonth(now.Month, Monthly.MonthNumbers, out nextYear);

								// The first of the target month only fixes the year and month for
								// the weekday lookup.
								DateTime next = new DateTime(nextYear ? now.Year + 1 : now.Year, month, 1);
								day = GetDay_InThisMonth_ByScheduleDay(next, Monthly.Days);
							}
						}
							//...............................................
						else
						{
							// With an unsupported type, month and day stay 0, so the DateTime
							// built below throws and the catch leaves the result null.
							Trace.TraceWarning(
								"[PmSchedule.NextRunTime]: Unsupported type of Days");
						}

						//................................................

						if (nextYear == true)
							year = now.Year + 1;
						else
							year = now.Year;

						// The result carries UTC Kind. A day of 0, as
						// GetDay_InThisMonth_ByScheduleDay returns for an Undefined week number,
						// also makes this constructor throw and ends in a null result.
						result = new DateTime(year, month, day, h, m, 0, DateTimeKind.Utc);
					}
				}
				catch (Exception ex)
				{
					// Exceptions from any branch are logged instead of reaching the caller; result
					// keeps whatever it held at the throw, which is null wherever the throw comes
					// before assignment.
					Trace.TraceError("[PmSchedule.NextRunTime]: {0}", ex.Message);
				}

				Trace.TraceInformation("[PmSchedule.NextRunTime]: NextRunTime:{0}", result);
				return result;
			}//get
		}//NextRunTime

		//================================================================

		/// <summary>
		/// Normalize StartDateTime of schedule object. 
		/// Make sure that schedule always start at exactly at minute boundary (seconds equal 0).
		/// E.g. '09:05:30' turns into '09:05:00'
		/// </summary>
		private void Normalize_StartDateTime()
		{
			//NOTE: Using AddSeconds to handle wrap-around seconds correctly.
			_startDateTime = _startDateTime.AddSeconds(-1 * _startDateTime.Second);
			_startDateTime = _startDateTime.AddMilliseconds(-1 * _startDateTime.Millisecond);
		}

		//................................................................

		public static DateTime Round_OffTime(DateTime time)
		{
			TimeSpan HalfMinute = new TimeSpan(0, 0, 30);
			// Truncates to the minute and adds one when the dropped part is at least 30 seconds,
			// so 10:04:29 becomes 10:04 and 10:04:30 becomes 10:05. The result has Kind
			// Unspecified, but DateTime comparison and subtraction use ticks alone, so NextRunTime
			// can still compare it with the UTC start.
			DateTime roundedTime = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
			if ((time - roundedTime) >= HalfMinute)
				roundedTime = roundedTime.AddMinutes(1);
			return roundedTime;
		}

		//................................................................

		/// <summary>
		/// Calculates day number in current month from 'PmMonthlyDays' object values.
		/// For example: [Tuesday, second week]
		/// </summary>
		internal static int GetDay_InThisMonth_ByScheduleDay(DateTime date, PmMonthlyScheduleDays scheduleDay)
		{
			int day = 0;

			//...................................

			if (scheduleDay.WeekDayInMonth >= PmMonthWeekNumberEnum.First
				&& scheduleDay.WeekDayInMonth <= PmMonthWeekNumberEnum.Fourth)
			{
				DateTime monthStart = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc);

				// Offset from the 1st to the first occurrence of the weekday, wrapped into 0..6
				// since DayOfWeek runs from Sunday 0 to Saturday 6. E.g. a month starting on
				// Wednesday (3) with Tuesday (2) wanted: -1 becomes 6, so the first Tuesday is the
				// 7th and the second the 14th.
				int weekDayDiff = (int)(scheduleDay.WeekDay) - (int)(monthStart.DayOfWeek);
				if (weekDayDiff < 0)
					weekDayDiff = 7 + weekDayDiff;
				DateTime next = monthStart.AddDays(weekDayDiff);
				// The largest offset is 6 + 21 = 27 days, so the fourth occurrence is at most the
				// 28th and never leaves the month.
				next = next.AddDays(7 * ((int)scheduleDay.WeekDayInMonth - 1));

				day = next.Day;
			}
			else if (scheduleDay.WeekDayInMonth == PmMonthWeekNumberEnum.Last)
			{
				DateTime monthStart = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc);
				DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

				// Steps back from the last day to the latest matching weekday. E.g. a 30-day month
				// ending on Monday (1) with Friday (5) wanted: 4 becomes -3, giving the 27th.
				int weekDayDiff = (int)(scheduleDay.WeekDay) - (int)(monthEnd.DayOfWeek);
				if (weekDayDiff > 0)
					weekDayDiff = weekDayDiff - 7;

				day = monthEnd.AddDays(weekDayDiff).Day;
			}

			// Returns 0 when WeekDayInMonth is Undefined or any value other than First through
			// Fourth and Last.
			return day;
		}//GetDayInThisMonth

		//................................................................

		internal static bool IsCurrent_Month(DateTime date, PmMonthEnum monthNumbers)
		{
			if (monthNumbers == PmMonthEnum.Undefined)
				return false;

			int Fl = 1;
			// Month n maps to bit n-1 of PmMonthEnum, e.g. March shifts 1 left by 2 to get 4, the
			// March flag.
			Fl <<= date.Month - 1;

			return ((monthNumbers & (PmMonthEnum)Fl) != 0);
		}//IsCurrentMonth

		//................................................................

		internal static int Get_NextMonth(int currentMonth, PmMonthEnum monthNumbers, out bool nextYear)
		{
			// nextYear stays false unless the search wraps; 0 means no month was found, as for an
			// empty set or one without any of the twelve month bits.
			nextYear = false;

			//...........................
			if (monthNumbers == PmMonthEnum.Undefined)
				return 0;

			//...........................
			int Fl = 1;
			Fl <<= (currentMonth - 1);

			//...........................
			int nMask = Fl;

			int i;
			// Scans the months after currentMonth up to December, shifting the mask one bit per
			// month.
			for (i = currentMonth + 1; i <= 12; i++)
			{
				nMask <<= 1;
				if ((nMask & (int)monthNumbers) != 0)
					return i;
			}

			// With no later month this year the search wraps to January and runs up to and
			// including currentMonth, so a set holding only the current month returns that month
			// with nextYear true. E.g. currentMonth 11 with February and November selected returns
			// 2 and sets nextYear.
			nextYear = true;

			//...........................
			nMask = 1;
			for (i = 1; i <= currentMonth; i++)
			{
				if ((nMask & (int)monthNumbers) != 0)
					return i;
				nMask <<= 1;
			}

			//...........................
			return 0;//Error

		}//Get_NextMonth

		//................................................................

		internal static int Get_PreviousMonth(int currentMonth, PmMonthEnum monthNumbers, out bool previousYear)
		{
			previousYear = false;

			//...........................
			if (monthNumbers == PmMonthEnum.Undefined)
				return 0;

			//...........................
			int Fl = 1;
			Fl <<= (currentMonth - 1);

			//...........................
			int nMask = Fl;

			int i;
			// Mirrors Get_NextMonth: scans earlier months of this year, then wraps from December,
			// whose bit is 2048, down to currentMonth inclusive with previousYear set.
			for (i = currentMonth - 1; i >= 1; i--)
			{
				nMask >>= 1;
				if ((nMask & (int)monthNumbers) != 0)
					return i;
			}

			previousYear = true;

			//...........................
			nMask = 2048;
			for (i = 12; i >= currentMonth; i--)
			{
				if ((nMask & (int)monthNumbers) != 0)
					return i;
				nMask >>= 1;
			}

			//...........................
			return 0;//Error

		}//Get_PreviousMonth

	}//class PmSchedule

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmScheduleType
	{
		/// <summary>
		/// Plain string constants matched by value against PmSchedule.ScheduleType; Undefined
		/// selects no branch in NextRunTime.
		/// </summary>
		[DataMember()]
		public const string Undefined = "Undefined";
		[DataMember()]
		public const string OneTime = "OneTime";
		[DataMember()]
		public const string Monthly = "Monthly";
		[DataMember()]
		public const string Weekly = "Weekly";
		[DataMember()]
		public const string Daily = "Daily";
		[DataMember()]
		public const string Hourly = "Hourly";
	}

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmHourlySchedule
	{
		[XmlAttribute("everyHourCount")]
		[DataMember()]
		public int EveryHours { get; set; }

		[XmlAttribute("everyMinuteCount")]
		[DataMember()]
		public int EveryMinutes { get; set; }

		public PmHourlySchedule()
		{
			// Defaults to a one-hour interval, which passes the NextRunTime check that at least
			// one count is positive.
			EveryHours = 1;
			EveryMinutes = 0;
		}

		public PmHourlySchedule(PmHourlySchedule value)
		{
			// Copies both counts into a separate instance, so later edits to either object leave
			// the other unchanged.
			EveryHours = value.EveryHours;
			EveryMinutes = value.EveryMinutes;
		}
	}

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmDailySchedule
	{
		[XmlAttribute("everyDayCount")]
		[DataMember()]
		public int EveryDays { get; set; }

		public PmDailySchedule()
		{
			// Defaults to running every day.
			EveryDays = 1;
		}

		public PmDailySchedule(PmDailySchedule value)
		{
			EveryDays = value.EveryDays;
		}
	}

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmWeeklySchedule
	{
		[XmlAttribute("everyWeekCount")]
		[DataMember()]
		public int EveryWeeks { get; set; }

		[XmlAttribute("weekDays")]
		[DataMember()]
		public PmWeekDayEnum WeekDays { get; set; }

		public PmWeeklySchedule()
		{
			EveryWeeks = 1;
			// Defaults to every week on all seven days.
			WeekDays = PmWeekDayEnum.All;
		}

		public PmWeeklySchedule(PmWeeklySchedule value)
		{
			EveryWeeks = value.EveryWeeks;
			WeekDays = value.WeekDays;
		}

		//====================================================
		public static PmWeekDayEnum FromDayOfWeek(DayOfWeek dayOfWeek)
		{
			// Maps each value by hand because DayOfWeek numbers Sunday as 0 while PmWeekDayEnum
			// gives Monday the lowest bit, so no single shift relates the two.
			switch (dayOfWeek)
			{
				case DayOfWeek.Monday:
					return PmWeekDayEnum.Monday;
				case DayOfWeek.Tuesday:
					return PmWeekDayEnum.Tuesday;
				case DayOfWeek.Wednesday:
					return PmWeekDayEnum.Wednesday;
				case DayOfWeek.Thursday:
					return PmWeekDayEnum.Thursday;
				case DayOfWeek.Friday:
					return PmWeekDayEnum.Friday;
				case DayOfWeek.Saturday:
					return PmWeekDayEnum.Saturday;
				case DayOfWeek.Sunday:
					return PmWeekDayEnum.Sunday;
				default:
					return PmWeekDayEnum.Undefined;
			}
		}
	}

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmMonthlySchedule
	{
		[DataMember()]
		[XmlAttribute("monthNumbers")]
		public PmMonthEnum MonthNumbers { get; set; }

		[DataMember()]
		[XmlElement("Days")]
		public PmMonthlyScheduleDays Days { get; set; }

		public PmMonthlySchedule()
		{
			// MonthNumbers is left at Undefined, so a new monthly schedule gets null from
			// NextRunTime until months are chosen.
			Days = new PmMonthlyScheduleDays();
		}

		public PmMonthlySchedule(PmMonthlySchedule value)
		{
			MonthNumbers = value.MonthNumbers;
			// Days is copied into a new object so the two schedules do not share it.
			Days = new PmMonthlyScheduleDays(value.Days);
		}

		public static bool IsEqual(PmMonthlySchedule obj1, PmMonthlySchedule obj2)
		{
			return obj1.MonthNumbers == obj2.MonthNumbers
				&& PmMonthlyScheduleDays.IsEqual(obj1.Days, obj2.Days);
		}
	}//class PmMonthlySchedule

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public class PmMonthlyScheduleDays
	{
		[XmlAttribute("type")]
		[DataMember()]
		public PmMonthDayType Type { get; set; }

		[XmlAttribute("dayNumber")]
		[DataMember()]
		public int DayNumber { get; set; }

		[DataMember()]
		[XmlAttribute("weekDay")]
		public DayOfWeek WeekDay { get; set; }

		[XmlAttribute("weekDayInMonth")]
		[DataMember()]
		public PmMonthWeekNumberEnum WeekDayInMonth { get; set; }

		public PmMonthlyScheduleDays()
		{
			// Defaults to the 1st of the month; WeekDay keeps the enum default, Sunday.
			Type = PmMonthDayType.Number;
			DayNumber = 1;
			WeekDayInMonth = PmMonthWeekNumberEnum.First;
		}

		public PmMonthlyScheduleDays(PmMonthlyScheduleDays value)
		{
			Type = value.Type;
			DayNumber = value.DayNumber;
			WeekDay = value.WeekDay;
			WeekDayInMonth = value.WeekDayInMonth;
		}

		public static bool IsEqual(PmMonthlyScheduleDays obj1, PmMonthlyScheduleDays obj2)
		{
			return obj1.Type == obj2.Type
				&& obj1.DayNumber == obj2.DayNumber
				&& obj1.WeekDay == obj2.WeekDay
				&& obj1.WeekDayInMonth == obj2.WeekDayInMonth;
		}
	}

	//================================================================
	//================================================================
	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public enum PmMonthDayType
	{
		/// <summary>
		/// Undefined, or any value other than Number and WeekDay, reaches the unsupported branch of
		/// NextRunTime and gives a null run time.
		/// </summary>
		[EnumMember()]
		Undefined = 0,
		[EnumMember()]
		Number = 1,
		[EnumMember()]
		WeekDay = 2
	}

	//================================================================

	[Flags]
	[DataContract(Namespace = PmContract.XmlNamespace)]
	public enum PmMonthEnum
	{
		[EnumMember()]
		Undefined = 0,
		/// <summary>
		/// One bit per month with January lowest, which IsCurrent_Month and the next and previous
		/// month helpers rely on; All is the twelve bits together.
		/// </summary>
		[EnumMember()]
		January = 1,
		[EnumMember()]
		February = 2,
		[EnumMember()]
		March = 4,
		[EnumMember()]
		April = 8,
		[EnumMember()]
		May = 16,
		[EnumMember()]
		June = 32,
		[EnumMember()]
		July = 64,
		[EnumMember()]
		August = 128,
		[EnumMember()]
		September = 256,
		[EnumMember()]
		October = 512,
		[EnumMember()]
		November = 1024,
		[EnumMember()]
		December = 2048,
		[EnumMember()]
		All = 4095
	}

	//================================================================

	[DataContract(Namespace = PmContract.XmlNamespace)]
	public enum PmMonthWeekNumberEnum
	{
		[EnumMember()]
		Undefined = 0,
		/// <summary>
		/// Values 1 to 4 are used directly as occurrence counts in
		/// GetDay_InThisMonth_ByScheduleDay; Last is -1 so it falls outside the First..Fourth range
		/// test.
		/// </summary>
		[EnumMember()]
		First = 1,
		[EnumMember()]
		Second = 2,
		[EnumMember()]
		Third = 3,
		[EnumMember()]
		Fourth = 4,
		[EnumMember()]
		Last = -1
	}

	//================================================================

	[Flags]
	[DataContract(Namespace = PmContract.XmlNamespace)]
	public enum PmWeekDayEnum
	{
		[EnumMember()]
		Undefined = 0,
		/// <summary>
		/// Monday takes the lowest bit here, unlike in DayOfWeek; All is the seven day bits
		/// together.
		/// </summary>
		[EnumMember()]
		Monday = 1,
		[EnumMember()]
		Tuesday = 2,
		[EnumMember()]
		Wednesday = 4,
		[EnumMember()]
		Thursday = 8,
		[EnumMember()]
		Friday = 16,
		[EnumMember()]
		Saturday = 32,
		[EnumMember()]
		Sunday = 64,
		[EnumMember()]
		All = 127
	}

	//================================================================

	public enum SchedulerConcurrencyMode
	{
		Serial = 0,
		Parallel = 1
	}

}//ns
