/*
 * Shows menu entries in a modal window and returns the Selection object of the entry the user
 * confirms with OK or a double-click. Each visible entry becomes a ListBoxItem whose Tag holds the
 * original item, and _Pick reads that item back to decide whether the pick is allowed and what to
 * return.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Lists menu items and returns the picked item's selection object. Hidden items are not listed;
    /// an item whose selection reads "MenuTitle" is a bold header that cannot be picked.
    /// </summary>
    public partial class WindowConfiguration : Window
    {
        public class ConfigurationMenuiItem
        {
            public object Selection { get; private set; }
            public string Header { get; private set; }
            public bool Hidden { get; private set; }

            public ConfigurationMenuiItem(object selection, string header)
                : this(selection, header, false)
            {
            }

            public ConfigurationMenuiItem(object selection, string header, bool hidden)
            {
                Selection = selection;
                Header = header;
                Hidden = hidden;
            }

            public bool IsTitle()
            {
                // Compares by ToString, so the string "MenuTitle", or any object whose ToString
                // yields it, marks a header; a null selection never does.
                return (Selection != null) && (Selection.ToString() == "MenuTitle");
            }
        }

        /// <summary>
        /// The picked item's selection object; valid when ShowDialog returned true.
        /// </summary>
        public object Selection { get; private set; }

        public WindowConfiguration(List<ConfigurationMenuiItem> items)
        {
            InitializeComponent();

            foreach (ConfigurationMenuiItem item in items)
            {
                if (item.Hidden)
                {
                    // Hidden items are left out of the list entirely, so they can never be picked.
                    continue;
                }
                ListBoxItem li = new ListBoxItem();
                li.Content = item.Header;
                li.Tag = item;
                if (item.IsTitle())
                {
                    li.FontWeight = FontWeights.Bold;
                    // A header is neither focusable nor hit-testable, so it can't be clicked or
                    // given keyboard focus. _Pick still checks IsTitle in case a header becomes
                    // selected anyway.
                    li.Focusable = false;
                    li.IsHitTestVisible = false;
                    li.Margin = new Thickness(0, 6, 0, 0);
                }
                listBoxMenu.Items.Add(li);
            }
        }

        private void _Pick()
        {
            // With nothing selected, or a header selected, the window stays open and Selection
            // keeps its old value. Setting DialogResult closes the modal window with true.
            ListBoxItem li = listBoxMenu.SelectedItem as ListBoxItem;
            if (li == null)
            {
                return;
            }
            ConfigurationMenuiItem item = (ConfigurationMenuiItem)li.Tag;
            if (item.IsTitle())
            {
                return;
            }
            Selection = item.Selection;
            DialogResult = true;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            _Pick();
        }

        private void listBoxMenu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _Pick();
        }
    }
}
