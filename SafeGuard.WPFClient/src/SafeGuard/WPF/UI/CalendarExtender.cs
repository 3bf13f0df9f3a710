/*
 * Drives a WPF Calendar as a one-month view whose highlighted days are the days that have data,
 * using the selection itself as the highlight. UpdateDates, callable from any thread, stores the
 * data days and highlights them. The custom previous and next controls move the month and
 * re-highlight it. A user click is reported as DateSelected or DateWithNoDataSelected, and the
 * highlight is then restored. _trigger_dateselected gates the selection handler so the code's own
 * changes to SelectedDates are not taken for user clicks, and _current_month decides whether the
 * stored days belong to the month on screen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace SafeGuard.WPF.UI
{
    public class CalendarExtender
    {
        public bool TriggerDateSelectedEvent
        {
            get
            {
                return _trigger_dateselected;
            }
            set
            {
                _trigger_dateselected = value;
            }
        }
        /// <summary>
        /// False while the code itself edits SelectedDates. It starts false, so no date event is
        /// raised until an update or a month change reopens it.
        /// </summary>
        private bool _trigger_dateselected = false;
        /// <summary>
        /// Month number only, without the year, compared against the month of the stored data
        /// dates.
        /// </summary>
        private int _current_month = 0;
        public delegate void DateSelectionChangedDelegate(object sender, DateSelectionChangedEventArgs e);
        
        private delegate void _UpdateDatesDelegate(DateTime date, bool[] days, bool trigger_selected_event);

        public class DateSelectionChangedEventArgs : EventArgs
        {
            public DateTime Date
            {
                get;
                set;
            }
        }

        private Calendar _calendar;
        public event DateSelectionChangedDelegate DateSelected;
        public event DateSelectionChangedDelegate MonthChanged;
        public event DateSelectionChangedDelegate DateWithNoDataSelected;
        /// <summary>
        /// All entries share one year and month, because they are rebuilt in full from one year,
        /// one month and a list of day numbers.
        /// </summary>
        private List<DateTime> _dates_with_data = new List<DateTime>();

        public CalendarExtender(Calendar calendar, Control prev_button, Control next_button)
        {
            _calendar = calendar;
            // MultipleRange lets several non-adjacent data days be highlighted at once.
            _calendar.SelectionMode = CalendarSelectionMode.MultipleRange;
            _calendar.DisplayDate = DateTime.Now;
            _current_month = _calendar.DisplayDate.Month;        
            // The start and end clamp the calendar to a single month, so its own navigation cannot
            // leave it; months change only through the previous and next controls.
            _calendar.DisplayDateStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            _calendar.DisplayDateEnd = GetLastDayOfMonth(DateTime.Now); 
            _calendar.SelectedDatesChanged += new EventHandler<SelectionChangedEventArgs>(_calendar_SelectedDatesChanged);
            _calendar.DisplayModeChanged += new EventHandler<CalendarModeChangedEventArgs>(_calendar_DisplayModeChanged);
            // The Tag carries the month step that the shared click handler reads back.
            next_button.Tag = 1;
            prev_button.Tag = -1;
            prev_button.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(labelPrevNext_MouseLeftButtonDown);
            next_button.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(labelPrevNext_MouseLeftButtonDown);
        }

        public bool IsHighlighted(DateTime date)
        {
            // date.Date drops the time, so a timestamp matches its highlighted day.
            return _calendar.SelectedDates.Contains(date.Date);
        }

        public bool GetFirstHighlightedDate(out DateTime date)
        {
            bool found = false;
            // With nothing highlighted, returns false and leaves date as default(DateTime).
            date = new DateTime();
            if (_calendar.SelectedDates.Count > 0)
            {
                date = _calendar.SelectedDates[0];
                found = true;
            }
            return found;
        }

        public bool GetLastHighlightedDate(out DateTime date)
        {
            bool found = false;
            date = new DateTime();
            if (_calendar.SelectedDates.Count > 0)
            {
                date = _calendar.SelectedDates[_calendar.SelectedDates.Count - 1];
                found = true;   
            }
            return found;
        }

        void _calendar_DisplayModeChanged(object sender, CalendarModeChangedEventArgs e)
        {
            // Forces the view back to Month whenever it switches, so the year and decade views are
            // never left open.
            _calendar.DisplayMode = CalendarMode.Month;
        }

        void labelPrevNext_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The gate is closed below so that clearing and re-highlighting raise no date events;
            // MonthChanged is raised once with the new DisplayDate.
            _calendar.SelectedDates.Clear();
            if (_calendar.DisplayMode == CalendarMode.Month)
            {
                _trigger_dateselected = false;
                _calendar.DisplayDate = _calendar.DisplayDate.AddMonths((int)((Control)sender).Tag);
                
                // The start is always day 1, so shifting it by the Tag gives day 1 of the new
                // month; from day 1 of January, a Tag of -1 gives day 1 of the previous December
                // and an end of December 31.
                DateTime start = _calendar.DisplayDateStart.Value.AddMonths((int)((Control)sender).Tag);
                DateTime end = GetLastDayOfMonth(_calendar.DisplayDateStart.Value.AddMonths((int)((Control)sender).Tag));
                _calendar.DisplayDateEnd = end;
                _calendar.DisplayDateStart = start;
                _current_month = _calendar.DisplayDate.Month;
                // Re-highlights the stored data dates, only if they belong to the month now shown.
                _UpdateDates();
                if (MonthChanged != null)
                    MonthChanged(this, new DateSelectionChangedEventArgs() { Date = _calendar.DisplayDate });
                _trigger_dateselected = true;
            }
        }

        void _calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only additions made with the gate open count as user picks; a clear (no added items)
            // is ignored.
            if (e.AddedItems.Count > 0 && _trigger_dateselected)
            {
                _trigger_dateselected = false;
                DateTime selected_date = (DateTime)e.AddedItems[0];               
                // Closes the gate and restores the highlight to exactly the data days, replacing
                // whatever the click selected, before the event is raised.
                _UpdateDates();
                DateSelectionChangedEventArgs args = new DateSelectionChangedEventArgs() { Date = selected_date };
                // Stored dates are at midnight, matching the day values the Calendar reports.
                if (_dates_with_data.Contains(selected_date))
                {
                    if (DateSelected != null)
                        DateSelected(this, args);
                }
                else
                {
                    if (DateWithNoDataSelected != null)
                        DateWithNoDataSelected(this, args);
                }
                _trigger_dateselected = true;
            }
        }

        private DateTime GetLastDayOfMonth(DateTime date)
        {
                // Day 1 of the following month minus one day; a February date in a leap year gives
                // day 29.
                DateTime next_month = date.AddMonths(1);
                DateTime last_day_of_month = new DateTime(next_month.Year, next_month.Month, 1);
                last_day_of_month = last_day_of_month.Subtract(new TimeSpan(1, 0, 0, 0));                
            return last_day_of_month;
        }

        public void UpdateDates(DateTime date, bool[] days, bool trigger_selected_event)
        {            
            // BeginInvoke queues the same call on the UI thread and returns at once, so the update
            // runs later.
            if (!_calendar.Dispatcher.CheckAccess())
            {
                _calendar.Dispatcher.BeginInvoke(new _UpdateDatesDelegate(UpdateDates), date, days, trigger_selected_event);
                return;
            }
            List<int> true_days = new List<int>();
            // Index i stands for day i + 1, e.g. {false, true, true} gives days 2 and 3. A true
            // entry past the month's last day makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            for (int i = 0; i < days.Length; i++)
            {
                if (days[i])
                {
                    true_days.Add(i + 1);
                }
            }
            int[] true_days_array = new int[true_days.Count];
            true_days.CopyTo(true_days_array);
            _UpdateDates(date.Year, date.Month, true_days_array, trigger_selected_event);
        }

        private void _UpdateDates()
        {
            _calendar.SelectedDates.Clear();
            // Highlights only when the stored dates' month matches the displayed month, so day
            // numbers from one month are not shown in another.
            if (_dates_with_data.Count > 0 && _dates_with_data[0].Month == _current_month)
            {//This is only really important, when you display a month that has a day you dont want.  February would have 30 days highlighted weird
                for (int i = 0; i < _dates_with_data.Count; i++)
                {
                    _calendar.SelectedDates.Add(_dates_with_data[i]);
                }
            }
        }

        private void _UpdateDates(int year, int month, int[] days, bool trigger_selected_event)
        {
            // With false, the highlighting below raises no date events; with true, each added date
            // reaches the selection handler as if picked. The gate is reopened at the end either
            // way.
            _trigger_dateselected = trigger_selected_event;
            //Clear out any days that were selected. 
            _calendar.SelectedDates.Clear();

            _dates_with_data.Clear();
            for (int d = 0; d < days.Length; d++)
            {
                DateTime date = new DateTime(year, month, days[d]);
                _dates_with_data.Add(date);
                // Dates for a month other than the one shown are stored but not highlighted until
                // that month is displayed.
                if (month == _current_month)
                {//This is only really important, when you display a month that has a day you dont want.  February would have 30 days highlighted weird
                    _calendar.SelectedDates.Add(date);
                }
            }
            _trigger_dateselected = true;
        }

        public void SetDisplayedDate(DateTime date)
        {
            if (!_calendar.Dispatcher.CheckAccess())
            {
                _calendar.Dispatcher.BeginInvoke(new _SetDisplayedDateDelegate(SetDisplayedDate), date);
                return;
            }
            _calendar.DisplayDate = date;
            // Clamps the range to the given date's month and updates _current_month, but does not
            // re-highlight the stored data dates.
            _calendar.DisplayDateStart = new DateTime(date.Year, date.Month,1);
            _calendar.DisplayDateEnd = GetLastDayOfMonth(date);
            _current_month = _calendar.DisplayDate.Month;
        }

        private delegate void _SetDisplayedDateDelegate(DateTime date);
    }
}
