/*
 * Exposes a PmWeekDayEnum flag value as seven check items and keeps the two in sync in both
 * directions. Setting Value ticks each day whose flag it contains. Ticking a day calls
 * OnSelectionChange, which ORs the ticked flags back into Value. BlockUpdate is held during the
 * first direction so the item callbacks do not recompute Value halfway through the loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;


namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class WeekDaysViewModel : VMBase, INotifyRootOnSelectionChange
    {
        private MTObservableCollection<DaysInfoEx> _days;
        private PmWeekDayEnum _value;

        public WeekDaysViewModel()
        {
            _days = new MTObservableCollection<DaysInfoEx>()
            {
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Monday), Value = PmWeekDayEnum.Monday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Tuesday), Value = PmWeekDayEnum.Tuesday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Wednesday), Value = PmWeekDayEnum.Wednesday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Thursday), Value = PmWeekDayEnum.Thursday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Friday), Value = PmWeekDayEnum.Friday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Saturday), Value = PmWeekDayEnum.Saturday},
                new DaysInfoEx(this, RootUpdateType.Days) {Name = nameof(DayOfWeek.Sunday), Value = PmWeekDayEnum.Sunday},
            };
        }

        private void SetSelected(PmWeekDayEnum value)
        {
            foreach (var d in _days)
            {
                d.Selected = value.HasFlag(d.Value);
            }
        }

        /// <summary>
        /// Example: Monday and Friday ticked gives Monday | Friday, and nothing ticked gives 0.
        /// </summary>
        private PmWeekDayEnum GetSelected()
        {
            PmWeekDayEnum value = 0;
            foreach (var d in _days)
            {
                if (d.Selected)
                {
                    value |= d.Value;
                }
            }
            return value;
        }

        private bool BlockUpdate { get; set; }

        /// <summary>
        /// The type argument is not read; every callback outside a blocked update recomputes the
        /// whole value.
        /// </summary>
        public void OnSelectionChange(RootUpdateType type)
        {
            if (!BlockUpdate)
            {
                _value = GetSelected();
                Notify(nameof(Value));
            }
        }

        public Window Hwnd { get; set; }

        public PmWeekDayEnum Value
        {
            get => _value;
            set
            {
                _value = value;
                Notify(nameof(Value));

                // Without this flag, each item that SetSelected changes would call
                // OnSelectionChange and overwrite _value from a partly updated set of ticks.
                BlockUpdate = true;
                SetSelected(_value);
                BlockUpdate = false;
            }
        }

        public ObservableCollection<DaysInfoEx> Days => _days;
    }
}
