/*
 * The one window that InstallerFlow drives: a heading, a message, a progress bar, a link, a
 * footnote and two buttons. It holds no steps of its own; each screen of the flow sets its texts
 * and handles its clicks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SquadHarborSetup {
  internal sealed class SetupWindow : Form {
    private readonly Label heading = new Label { Location = new Point(24, 20), Size = new Size(512, 32) };
    private readonly Label message = new Label { Location = new Point(24, 64), Size = new Size(512, 150) };
    private readonly ProgressBar bar = new ProgressBar { Location = new Point(24, 222), Size = new Size(512, 20), Maximum = 1000, Visible = false };
    private readonly LinkLabel link = new LinkLabel { Location = new Point(24, 254), Size = new Size(512, 20) };
    private readonly Label footnote = new Label { Location = new Point(24, 280), Size = new Size(512, 40) };
    private readonly Button primary = new Button { Location = new Point(336, 332), Size = new Size(96, 28) };
    private readonly Button secondary = new Button { Location = new Point(440, 332), Size = new Size(96, 28) };
    private double progress = double.NaN;
    private bool busy;

    internal event EventHandler PrimaryClicked;
    internal event EventHandler SecondaryClicked;
    internal event EventHandler LinkClicked;

    internal SetupWindow() {
      Text = "SquadHarbor Setup";
      ClientSize = new Size(560, 376);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      heading.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
      footnote.Font = new Font(Font.FontFamily, 7.5f);
      primary.Click += delegate { if (PrimaryClicked != null) PrimaryClicked(this, EventArgs.Empty); };
      secondary.Click += delegate { if (SecondaryClicked != null) SecondaryClicked(this, EventArgs.Empty); };
      link.LinkClicked += delegate { if (LinkClicked != null) LinkClicked(this, EventArgs.Empty); };
      Controls.AddRange(new Control[] { heading, message, bar, link, footnote, primary, secondary });
    }

    /// <summary>
    /// Process-wide Windows Forms set-up; must run before the first window is made.
    /// </summary>
    internal static void Prepare() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
    }

    internal string Heading { get { return heading.Text; } set { heading.Text = value; } }
    internal string Message { get { return message.Text; } set { message.Text = value; } }
    internal string Footnote { get { return footnote.Text; } set { footnote.Text = value; } }

    /// <summary>
    /// An empty text hides the link.
    /// </summary>
    internal string LinkText {
      get { return link.Text; }
      set { link.Text = value; link.Visible = value.Length > 0; }
    }

    /// <summary>
    /// A null text hides that button.
    /// </summary>
    internal void SetButtons(string primaryText, string secondaryText) {
      primary.Text = primaryText;
      primary.Visible = primaryText != null;
      secondary.Text = secondaryText;
      secondary.Visible = secondaryText != null;
    }

    /// <summary>
    /// A fraction from 0 to 1 shows the bar at that value. NaN means no fraction is known: the bar
    /// moves without one while Busy and is hidden otherwise.
    /// </summary>
    internal double Progress {
      get { return progress; }
      set { progress = value; ShowProgress(); }
    }

    /// <summary>
    /// True while an install or check runs; the user can't close the window then.
    /// </summary>
    internal bool Busy {
      get { return busy; }
      set { busy = value; ShowProgress(); }
    }

    /// <summary>
    /// Setup has handed over to the script's own window, so this one leaves the busy state and closes.
    /// </summary>
    internal void Finish() {
      Busy = false;
      Close();
    }

    private void ShowProgress() {
      bool known = !double.IsNaN(progress);
      bar.Style = known ? ProgressBarStyle.Blocks : ProgressBarStyle.Marquee;
      if (known) bar.Value = (int)(progress * bar.Maximum);
      bar.Visible = known || busy;
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
      base.OnFormClosing(e);
    }
  }
}
