/*
 * Opens MainForm under Xvfb on its own STA thread the way Program.Main does, runs a test's steps
 * once it is shown, answers every message box with Yes or OK while recording its caption, reads
 * what the window shows and closes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace MyWinPref.Tests
{
    /// <summary>
    /// Holds what one test saw in the window. Only the form's thread fills these fields, and the
    /// test reads them after Run has joined that thread, so no lock is used.
    /// </summary>
    internal sealed class Window
    {
        /// <summary>
        /// Captions of the visible non-main forms found on each timer tick, in order. A dialog that
        /// stays open across two ticks is recorded twice.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();
        public readonly List<string> Labels = new List<string>();
        /// <summary>
        /// Keyed by each row's check box text. The value is the text of each direct Label child of
        /// the row, each followed by "\n". A later row with the same title overwrites an earlier
        /// one.
        /// </summary>
        public readonly Dictionary<string, string> Rows = new Dictionary<string, string>();
        /// <summary>
        /// Text of the last read-only TextBox met in traversal order.
        /// </summary>
        public string Log = "";

        /// <summary>
        /// Blocks the caller until the form's thread ends or 120 seconds pass. An exception thrown
        /// while building the form or while running steps is carried back and rethrown, wrapped, on
        /// the caller's thread.
        /// </summary>
        public static Window Run(Action<MainForm> steps)
        {
            Window seen = new Window();
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    MainForm form = new MainForm();
                    // This Windows Forms timer ticks on the form thread's message loop. It
                    // therefore also fires inside the nested loop of a modal dialog that steps
                    // opened, and that is how the dialog gets answered while steps is blocked.
                    System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer();
                    answer.Interval = 100;
                    answer.Tick += delegate
                    {
                        seen.Answer(form);
                    };
                    form.Shown += delegate
                    {
                        // BeginInvoke defers steps until the Shown handler has returned, so the
                        // form is already on screen and its message loop is pumping.
                        form.BeginInvoke((MethodInvoker)delegate
                        {
                            try
                            {
                                answer.Start();
                                steps(form);
                                seen.Read(form);
                            }
                            catch (Exception ex)
                            {
                                failure = ex;
                            }
                            finally
                            {
                                // The timer stops before Close so no tick runs against a closing
                                // form. Close ends Application.Run, which lets the thread finish
                                // and Join return.
                                answer.Stop();
                                form.Close();
                            }
                        });
                    };
                    Application.Run(form);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            // Windows Forms needs a single-threaded apartment for its dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // On timeout the thread is left running and only the caller gets the exception.
            if (!thread.Join(120000))
            {
                throw new TimeoutException("The window did not close.");
            }
            if (failure != null)
            {
                throw new InvalidOperationException("The window failed: " + failure.Message, failure);
            }
            return seen;
        }

        /// <summary>
        /// Searches depth first and clicks the first Button whose text matches exactly.
        /// PerformClick runs the handler synchronously, so any modal dialog it opens must be
        /// answered by the timer before Click returns.
        /// </summary>
        public static void Click(Control parent, string text)
        {
            foreach (Control control in All(parent))
            {
                if (control is Button && control.Text == text)
                {
                    ((Button)control).PerformClick();
                    return;
                }
            }
            throw new InvalidOperationException("No button " + text);
        }

        public static PreferenceRow Row(Control parent, string title)
        {
            foreach (Control control in All(parent))
            {
                PreferenceRow row = control as PreferenceRow;
                if (row != null && row.Check.Text == title)
                {
                    return row;
                }
            }
            throw new InvalidOperationException("No row " + title);
        }

        /// <summary>
        /// OpenForms is copied first because clicking a button can close a form, which would change
        /// the collection during enumeration.
        /// </summary>
        private void Answer(MainForm main)
        {
            List<Form> open = new List<Form>();
            foreach (Form form in Application.OpenForms)
            {
                open.Add(form);
            }
            foreach (Form form in open)
            {
                if (form == main || !form.Visible)
                {
                    continue;
                }
                Dialogs.Add(form.Text);
                foreach (Control control in All(form))
                {
                    Button button = control as Button;
                    // At most one Yes or OK button is clicked per tick. Any other dialog waits for
                    // the next tick, 100 ms later.
                    if (button != null && (button.Text == "Yes" || button.Text == "OK"))
                    {
                        button.PerformClick();
                        return;
                    }
                }
                // A form without such a button is closed by setting its DialogResult to Yes, which
                // ends a modal ShowDialog.
                form.DialogResult = DialogResult.Yes;
            }
        }

        /// <summary>
        /// Runs once, after steps, while the form is still open.
        /// </summary>
        private void Read(MainForm form)
        {
            foreach (Control control in All(form))
            {
                if (control is Label)
                {
                    Labels.Add(control.Text);
                }
                TextBox box = control as TextBox;
                if (box != null && box.ReadOnly)
                {
                    Log = box.Text;
                }
                PreferenceRow row = control as PreferenceRow;
                if (row != null)
                {
                    string state = "";
                    foreach (Control part in row.Controls)
                    {
                        if (part is Label)
                        {
                            state += part.Text + "\n";
                        }
                    }
                    Rows[row.Check.Text] = state;
                }
            }
        }

        /// <summary>
        /// Lists descendants in preorder, parent excluded, by recursing into each child's Controls.
        /// </summary>
        private static List<Control> All(Control parent)
        {
            List<Control> found = new List<Control>();
            foreach (Control child in parent.Controls)
            {
                found.Add(child);
                found.AddRange(All(child));
            }
            return found;
        }
    }
}
