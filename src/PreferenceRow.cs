/*
 * Displays one PreferenceItem as a row: a bold checkbox with the title, a colored state label on
 * the right and a gray detail label below. The row's height follows the number of lines in Detail.
 * After Bind, toggling the checkbox writes Selected back into the bound item object, so the
 * caller's item list reflects the user's choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MyWinPref
{
    public class PreferenceRow : UserControl
    {
        public CheckBox Check;

        private readonly Label _status;
        private readonly Label _detail;
        private PreferenceItem _item;

        public PreferenceRow()
        {
            BackColor = Color.White;
            Padding = new Padding(8, 6, 8, 6);

            Check = new CheckBox();
            Check.AutoSize = true;
            Check.Location = new Point(4, 10);
            Check.Font = new Font(Font, FontStyle.Bold);
            Check.UseVisualStyleBackColor = true;
            // Has no effect until Bind has attached an item.
            Check.CheckedChanged += delegate
            {
                if (_item != null) _item.Selected = Check.Checked;
            };

            _status = new Label();
            _status.AutoSize = true;
            _status.Location = new Point(520, 11);
            _status.TextAlign = ContentAlignment.MiddleRight;
            _status.Font = new Font(Font.FontFamily, 9f, FontStyle.Bold);

            _detail = new Label();
            _detail.AutoSize = false;
            _detail.Location = new Point(22, 34);
            _detail.Size = new Size(600, 20);
            _detail.ForeColor = Color.FromArgb(100, 100, 100);
            _detail.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);

            Controls.Add(Check);
            Controls.Add(_status);
            Controls.Add(_detail);
        }

        public void Bind(PreferenceItem item)
        {
            _item = item;
            Check.Text = item.Title;
            Check.Checked = item.Selected;
            // Unsupported items are shown disabled, but their Selected value is still displayed.
            Check.Enabled = item.Supported;
            _status.Text = item.StateText;
            _status.ForeColor = StateColor(item.State);
            _detail.Text = item.Detail;
            // The line count is the number of newlines plus one; each line gets 18 pixels plus 4,
            // with a minimum of 20. Example: a Detail with 2 newlines gives 3 lines, a detail
            // height of 58 and a row height of 38 + 58 + 6 = 102.
            int lines = 1;
            if (!string.IsNullOrEmpty(item.Detail))
            {
                foreach (char ch in item.Detail)
                {
                    if (ch == '\n') lines++;
                }
            }
            int height = Math.Max(20, lines * 18 + 4);
            Height = 38 + height + 6;
            _detail.Height = height;
            UpdateLayout();
        }

        /// <summary>
        /// Picks a color for each known state; any other value, including Unknown, falls to the
        /// default color.
        /// </summary>
        private static Color StateColor(TweakState state)
        {
            switch (state)
            {
                case TweakState.Applied: return Color.FromArgb(22, 138, 62);
                case TweakState.Partial: return Color.FromArgb(196, 116, 0);
                case TweakState.NotApplied: return Color.FromArgb(190, 50, 50);
                case TweakState.NotApplicable: return Color.FromArgb(120, 120, 120);
                default: return Color.FromArgb(80, 80, 160);
            }
        }

        private void UpdateLayout()
        {
            // OnResize can run from the base constructor, before these label fields are assigned.
            if (_status == null || _detail == null) return;
            // Keeps the status label 12 pixels from the right edge but never left of x = 220, and
            // stretches the detail label to the remaining width with a floor of 100.
            _status.Left = Math.Max(220, Width - _status.Width - 12);
            _status.Top = 11;
            _detail.Left = 24;
            _detail.Width = Math.Max(100, Width - _detail.Left - 12);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateLayout();
        }

        /// <summary>
        /// Draws a light separator along the bottom edge of the row.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Color.FromArgb(232, 232, 232)))
            {
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}
