/*
 * Wraps a run history record for WPF binding, exposing formatted times, counts, a status colour
 * and a command that opens its report. Most properties read the wrapped record on each access;
 * ExecTime is worked out once and then cached. IsSelected raises change notification through the
 * base class, and the two brushes are static, so every wrapper shares them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

// ReSharper disable CheckNamespace

namespace Cyverex.PolicyManagerUI
	{
		public class RunHistoryRecordWrapper : VMBase
		{
			private bool _isSelected;
			private RunHistoryRecord _rec;
			private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a: 255, r: 0, g: 176, b: 80));
			private static readonly SolidColorBrush RedBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a: 255, r: 255, g: 0, b: 0));

			/// <summary>
			/// Reads both static brushes, so calling it makes sure the static initializers have
			/// run; it returns true when both exist.
			/// </summary>
			public static bool InitBrush()
				{
				return GreenBrush != null && RedBrush != null;
				}

			public Brush RecordBrush
				{
				get
					{
					// Green needs both a non-Error result and no object errors, so a successful
					// run with 2 object errors still shows red.
					if (_rec.Result != RunHistoryResultEnum.Error && _rec.ObjectsErrors <= 0)
						{
						return GreenBrush;
						}

					return RedBrush;
					}
				}

			/// <summary>
			/// Local start date and time followed by found/errors counts, for example "… 12/3" for
			/// 12 objects found and 3 errors.
			/// </summary>
			public string ShortHistoryInfo => $"{_rec.StartDateUtc.ToLocalTime().ToString("d")} {_rec.StartDateUtc.ToLocalTime().ToString("HH:mm:ss")}  {ObjectsFound}/{ObjectsErrors}";

			public bool IsSelected
				{
				get
					{
						return _isSelected;
					}

					set
					{
						_isSelected = value;
						Notify(nameof(IsSelected));
					}
				}
			public ConfigWindowViewModel ParentVM { get; set; }

		public System.Windows.Input.ICommand OpenHistoryItem
			{
			get
				{
				// Each get builds a new command that can always execute; it does nothing when
				// ParentVM is null or the generated HTML is blank.
				return new RCommand(() =>
					{
					if (ParentVM != null)
						{
						var html = ExecutionHistory.GetHTML(ParentVM, this.Record);
						if (!string.IsNullOrWhiteSpace(html))
							{
								ReportGenerator.ShowReport(html, out var _);
							}
						}
					}, () =>
					{
					return true;
					}
					);
				}
			}

			// cache for execution time. returns wrong duration for running rules, so need to cache it once rule execution completed to prevent ui flicker.
			private string _execTime = string.Empty;

			public RunHistoryRecord Record => _rec;

			/// <summary>
			/// The record is stored as given, and every other member reads from it.
			/// </summary>
			public RunHistoryRecordWrapper(RunHistoryRecord o)
				{
				this._rec = o;
				}

			public string StartDateUtc => _rec.StartDateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
			public long RecId => _rec.Id;
			public string RuleName => _rec.RuleName;

			/// <summary>
			/// Picks a unit by total length: 90 seconds gives "1 m 30 sec", and 500 ms gives "500
			/// ms".
			/// </summary>
			public string FormatTotalEexecutionTime(DateTime startDate, DateTime endDate)
				{
				TimeSpan r = endDate - startDate;

				if (r.TotalMinutes > 60)
					{
					return $"{(r.Hours == 0 ? "0" : r.Hours.ToString())} h {(r.Minutes == 0 ? "0" : r.Minutes.ToString())} m {(r.Seconds == 0 ? "0" : r.Seconds.ToString())} sec";
					}
				else if (r.TotalSeconds > 60)
					{
					return $"{(r.Minutes == 0 ? "0" : r.Minutes.ToString())} m {(r.Seconds == 0 ? "0" : r.Seconds.ToString())} sec";
					}
				else if (r.TotalSeconds > 1)
					{
					return $"{(r.Seconds == 0 ? "0" : r.Seconds.ToString())} sec";
					}
				else
					{
					return $"{(r.Milliseconds == 0 ? "0" : r.Milliseconds.ToString())} ms";
					}
				}

			public string ExecTime
				{
				get
					{
					// The formatter never returns a blank string, so the value from the first read
					// is kept for this wrapper's lifetime.
					if (!string.IsNullOrWhiteSpace(_execTime))
						{
						return _execTime;
						}

					_execTime = FormatTotalEexecutionTime(_rec.StartDateUtc, _rec.EndDateUtc);

					return _execTime;
					}
				}

			public string ObjectsFound
				{
				get
					{
					// GPR takes precedence over FGRP if both flags are set; other records use the
					// stored ObjectsFound.
					if (_rec.IsGPR)
						{
						return (_rec.MembersAdded + _rec.MembersRemoved).ToString();
						}
					if (_rec.IsFGRP)
						{
						return (_rec.MembersAdded + _rec.MembersRemoved + _rec.GroupsAdded + _rec.GroupsRemoved + _rec.GroupsUpdated).ToString();
						}

					return this._rec.ObjectsFound.ToString();
					}
				}

			// If executed as scheduled enforcement task, add additional indicator after actual name of initiartor
			public string Owner
				{
				get
					{
					if (_rec.ExecutionType == ExecutionTypeEnum.ScheduledEnforcement)
						{
						return $"{_rec.Initiator} (Scheduled Enforcement)";
						}
					return _rec.Initiator;
					}
				}

			public string ObjectsErrors => this._rec.ObjectsErrors.ToString();
		}
	}
