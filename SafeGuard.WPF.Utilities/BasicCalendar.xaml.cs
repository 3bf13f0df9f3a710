using System.Windows.Controls;

namespace SafeGuard.WPF.Utilities
{
    /// <summary>
    /// A calendar with its own previous and next month controls. It has no logic of its own:
    /// the search view wraps the three parts in a CalendarExtender, which marks the recorded days
    /// and moves between months.
    /// </summary>
    public partial class BasicCalendar : UserControl
    {
        public BasicCalendar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The calendar whose selected dates mark the days with recordings.
        /// </summary>
        public Calendar InnerCalendar
        {
            get { return calendarInner; }
        }

        /// <summary>
        /// Moves to the previous month (the CalendarExtender listens to its mouse-down).
        /// </summary>
        public Control PreviousButton
        {
            get { return labelPrevious; }
        }

        /// <summary>
        /// Moves to the next month (the CalendarExtender listens to its mouse-down).
        /// </summary>
        public Control NextButton
        {
            get { return labelNext; }
        }
    }
}
