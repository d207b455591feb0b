/*
 * Shows a dialog that lists the calendars of the given search nodes and reports which ones the
 * user checked, as pairs of account e-mail and calendar id. The constructor fills two collections
 * in the same order: the visible list of "account - calendar" labels and _items, which holds the
 * matching keys. GetSelectedItems maps checked indices back to keys through that shared order. OK
 * and Cancel close the dialog with their DialogResult, and the caller reads the selection
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Jallavik.Client.GoogleConnector
{
    /// <summary>
    /// Lets the user check the calendars of every signed-in account that are read for appointments.
    /// </summary>
    public class CalendarPicker : Form
    {
        /// <summary>
        /// CheckOnClick lets one click toggle a box, without first selecting the row.
        /// </summary>
        private CheckedListBox _list = new CheckedListBox() { Dock = DockStyle.Fill, CheckOnClick = true };
        /// <summary>
        /// Index i here and index i in _list.Items are the same calendar, so every add must go to
        /// both collections.
        /// </summary>
        private List<Tuple<string, string>> _items = new List<Tuple<string, string>>();

        /// <summary>
        /// Lists each node's calendars as "account - calendar"; those in enabled start checked.
        /// </summary>
        internal CalendarPicker(List<SearchNode> nodes, List<Tuple<string, string>> enabled)
        {
            Text = Translations.IDS_GOOGLE_CALENDARPICKER_TITLE;
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button() { Text = Translations.ID_CANCEL, DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var buttons = new Panel() { Dock = DockStyle.Bottom, Height = 28 };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            // The Fill list is added first so that it is docked last and gets only the space left
            // by the label and the button panel.
            Controls.Add(_list);
            Controls.Add(new Label() { Text = Translations.IDS_GOOGLE_CALENDARPICKER_TEXT, Dock = DockStyle.Top });
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            // Nodes without a calendar service are skipped. A node whose calendars cannot be read
            // gives an empty list and adds no rows.
            foreach (var node in nodes.Where(x => x.GetCalendarSvc() != null))
            {
                foreach (var cal in node.GetCalendarSvc().GetCalendarList())
                {
                    // Tuple compares by value, so enabled.Contains finds a stored pair that equals
                    // this newly built one.
                    var item = new Tuple<string, string>(node._email, cal.Id);
                    _items.Add(item);
                    _list.Items.Add(node._email + " - " + cal.Summary, enabled.Contains(item));
                }
            }
        }

        public IEnumerable<Tuple<string, string>> GetSelectedItems()
        {
            // The query is lazy, so it reads the check state when the caller enumerates it, not
            // when this method is called.
            return _list.CheckedIndices.Cast<int>().Select(i => _items[i]);
        }
    }
}
