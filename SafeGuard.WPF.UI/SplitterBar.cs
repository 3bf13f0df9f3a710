/*
 * Builds a horizontal strip of buttons inside the given Grid and turns each click into a
 * SplitterBarSelection event that carries the button's action string. Split buttons are
 * ToggleButtons, kept in a dictionary by their label so that Select can leave exactly one of them
 * pressed. The two action buttons are plain Buttons outside that dictionary, so they never stay
 * pressed. Both kinds share one click handler, which reads the action from the button's Tag and
 * calls Select with notify on. A host can also call Select itself with notify off to set the
 * pressed split without raising the event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// A row of buttons added to a Grid: the splits "1", "4", "9", "16", "32" (the current one stays
    /// pressed) and the actions "setup" and "newconnection". A click reports its action through
    /// SplitterBarSelection.
    /// </summary>
    public class SplitterBar
    {
        #region Delegates and Event Arguments
        public delegate void SplitterBarSelectionDelegate(object sender, SplitterBarSelectionEventArgs e);

        public class SplitterBarSelectionEventArgs : EventArgs
        {
            public string Action { get; set; }
        }
        #endregion

        public event SplitterBarSelectionDelegate SplitterBarSelection;

        #region Private Data Members
        /// <summary>
        /// The order here is the left-to-right button order, and each label is also the action
        /// string and the dictionary key.
        /// </summary>
        private static readonly string[] SPLITS = { "1", "4", "9", "16", "32" };
        /// <summary>
        /// Holds only the split buttons; Select uses it both to recognise a split action and to set
        /// the state of every toggle.
        /// </summary>
        private Dictionary<string, ToggleButton> _split_buttons = new Dictionary<string, ToggleButton>();
        #endregion

        #region Constructors
        public SplitterBar(Grid parent, int height)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.Height = height;

            foreach (string split in SPLITS)
            {
                ToggleButton tb = new ToggleButton();
                tb.Content = split;
                _InitButton(tb, split, height, panel);
                _split_buttons[split] = tb;
            }
            _InitButton(new Button { Content = "Setup" }, "setup", height, panel);
            _InitButton(new Button { Content = "New Connection" }, "newconnection", height, panel);

            parent.Children.Add(panel);
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Marks a split as current; raises SplitterBarSelection only when notify is true.
        /// </summary>
        public void Select(string action, bool notify)
        {
            // An action that is not a split, such as "setup", or a null action leaves the toggles
            // untouched but still reaches the event below. A ToggleButton flips itself before its
            // Click fires, so clicking the already pressed "4" unpresses it and this loop presses
            // it again.
            if ((action != null) && _split_buttons.ContainsKey(action))
            {
                foreach (KeyValuePair<string, ToggleButton> pair in _split_buttons)
                {
                    pair.Value.IsChecked = (pair.Key == action);
                }
            }

            if (notify && (SplitterBarSelection != null))
            {
                SplitterBarSelectionEventArgs args = new SplitterBarSelectionEventArgs();
                args.Action = action;
                SplitterBarSelection(this, args);
            }
        }
        #endregion

        #region Private Members
        private void _InitButton(ButtonBase button, string action, int height, Panel panel)
        {
            button.Tag = action;
            // MinWidth equals the bar height, so a one-character label such as "1" still gives a
            // button at least as wide as it is tall.
            button.MinWidth = height;
            button.Margin = new Thickness(2);
            button.Padding = new Thickness(6, 0, 6, 0);
            button.Click += new RoutedEventHandler(_Button_Click);
            panel.Children.Add(button);
        }

        private void _Button_Click(object sender, RoutedEventArgs e)
        {
            // The Tag set in _InitButton is the action string, so a split button reports its label
            // and the others report "setup" or "newconnection".
            Select((string)((ButtonBase)sender).Tag, true);
        }
        #endregion
    }
}
