/*
 * Provides the updater's base dialog. Derived forms attach handlers for the main and secondary
 * actions, then move the dialog through states with SetMode and the text setters. Each change runs
 * UpdateState, which picks the texts, visibility, the button's enabled state and a client height.
 * OnLayout then places every control from coordinates written for 96 DPI and scaled through S. A
 * link toggles an advanced view that shows the detail and warning labels and makes the main button
 * fire the secondary action.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Updater;

internal partial class UpdatePromptForm : Form
{
    private readonly PictureBox logo = new() { SizeMode = PictureBoxSizeMode.Zoom, TabStop = false };
    private readonly Label title = CreateLabel(22, FontStyle.Bold, Color.FromArgb(23, 23, 23)), subtitle = CreateLabel(11), codeCaption = CreateLabel(9);
    private readonly Panel tokenSet = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox token = new() { BorderStyle = BorderStyle.None, MaxLength = 64, CharacterCasing = CharacterCasing.Upper, Font = new(Resources.Labels.F(), 14), PlaceholderText = Resources.Labels.f(), AccessibleName = Resources.Labels.G(), TabIndex = 0 };
    private readonly RoundedButton primary = new();
    private readonly LinkLabel toggle = CreateLinkLabel(Resources.Labels.g());
    private readonly Label footer = CreateLabel(9, color: Color.FromArgb(130, 130, 130)), details = CreateLabel(10, color: Color.FromArgb(100, 100, 100)), message = CreateLabel(10, color: Color.FromArgb(100, 100, 100));
    private Level state;
    /// <summary>
    /// Heading, line and button text are stored for the normal view so they return after the
    /// advanced view has replaced them on screen.
    /// </summary>
    private string heading = Resources.Labels.H(), line = Resources.Labels.H(), button = Resources.Labels.H();
    private bool advanced;
    /// <summary>
    /// Shown as the subtitle of the advanced view, and chosen once from whether cancelling is
    /// allowed.
    /// </summary>
    private readonly string installMode;
    /// <summary>
    /// Submit invokes the primary handlers in the normal view and the secondary handlers in the
    /// advanced view.
    /// </summary>
    private EventHandler? primaryAction, secondaryAction;
    private readonly bool allowsCancel;

    protected void AddPrimaryAction(EventHandler handler) => primaryAction += handler;
    protected void RemovePrimaryAction(EventHandler handler) => primaryAction -= handler;
    protected void AddSecondaryAction(EventHandler handler) => secondaryAction += handler;
    protected void RemoveSecondaryAction(EventHandler handler) => secondaryAction -= handler;
    protected bool AllowsCancel => allowsCancel;
    protected UpdatePromptForm(bool showVersion, string version, bool allowCancel)
    {
        SuspendLayout();
        Text = Resources.Labels.h();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new(Resources.Labels.F(), 11);
        ClientSize = new(560, 340);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        DoubleBuffered = true;
        allowsCancel = allowCancel;
        installMode = allowCancel ? Resources.Labels.i() : Resources.Labels.I();
        using Stream resource = typeof(UpdatePromptForm).Assembly.GetManifestResourceStream(Resources.Labels.J())!;
        using Image source = Image.FromStream(resource);
        // Image.FromStream needs its stream kept open for the image's lifetime, so a Bitmap copy
        // is kept, letting the stream and the source image be disposed here.
        logo.Image = new Bitmap(source);
        logo.AccessibleName = Resources.Labels.B();
        codeCaption.Text = Resources.Labels.G();
        tokenSet.TabIndex = 0;
        tokenSet.Controls.Add(token);
        // Typing re-evaluates whether the main button may be used, since EnterCode and
        // CodeRejected need a non-blank code.
        token.TextChanged += OnCodeChanged;
        footer.Text = showVersion ? Resources.Labels.j() + version : Resources.Labels.H();
        primary.TabIndex = 1;
        toggle.TabIndex = 2;
        primary.Click += Submit;
        toggle.LinkClicked += ToggleAdvanced;
        Controls.AddRange([logo, title, subtitle, codeCaption, tokenSet, primary, toggle, footer, details, message]);
        // Pressing Enter clicks the main button, which routes to Submit.
        AcceptButton = primary;
        // The dialog starts in Checking, where the primary button is disabled.
        SetMode(Level.Checking, Resources.Labels.K(), Resources.Labels.k(), Resources.Labels.L());
        ResumeLayout(true);
    }

    /// <summary>
    /// Connected clears the entered code. EnterCode and CodeRejected move focus to the code box, but only in
    /// the normal view.
    /// </summary>
    protected void SetMode(Level state, string heading, string line, string button)
    {
        this.state = state;
        this.heading = heading;
        this.line = line;
        this.button = button;
        if (state == Level.Connected)
            token.Clear();
        // UpdateState runs first so the code box is already visible when it is asked to take
        // focus.
        UpdateState();
        if ((state == Level.EnterCode || state == Level.CodeRejected) && !advanced)
            token.Focus();
    }

    protected string InputText => token.Text;
    protected void SetPrimaryText(string text)
    {
        // In the advanced view the new text is only stored, and UpdateState shows it once the
        // normal view returns.
        button = text;
        if (!advanced)
            primary.Text = text;
    }

    protected void SetWarningText(string text) => message.Text = text;
    protected void SetDetailText(string text) => details.Text = text;
    protected void SetStatusText(string text) => footer.Text = text;

    private void UpdateState()
    {
        // State changes that arrive after the form is disposed are ignored.
        if (IsDisposed)
            return;
        SuspendLayout();
        title.Text = advanced ? Resources.Labels.l() : heading;
        subtitle.Text = advanced ? installMode : line;
        primary.Text = advanced ? Resources.Labels.M() : button;
        UpdatePrimaryEnabled();
        // The code box shows only in the normal view and in EnterCode, Activating or CodeRejected. In
        // Activating it is visible but read-only.
        bool showCode = !advanced && state is Level.EnterCode or Level.Activating or Level.CodeRejected;
        tokenSet.Visible = codeCaption.Visible = showCode;
        token.ReadOnly = state == Level.Activating;
        // The detail and warning labels appear only in the advanced view, where the code box is
        // hidden.
        details.Visible = message.Visible = advanced;
        toggle.Text = advanced ? Resources.Labels.m() : Resources.Labels.g();
        // The height depends on the view and state. For example, CodeRejected at 120 DPI is S(440) =
        // 550 pixels.
        ClientSize = new(S(560), S(advanced ? 500 : state == Level.CodeRejected ? 440 : state is Level.EnterCode or Level.Activating ? 400 : state == Level.NeedsRepair ? 380 : 340));
        ResumeLayout(true);
    }

    /// <summary>
    /// In the advanced view the button works only when cancelling is allowed. Otherwise EnterCode and
    /// CodeRejected need a non-blank code, Checking, Activating and Unavailable stay disabled, and every other
    /// state is enabled.
    /// </summary>
    private void UpdatePrimaryEnabled() => primary.Enabled = advanced ? AllowsCancel : state switch { Level.EnterCode or Level.CodeRejected => !string.IsNullOrWhiteSpace(token.Text), Level.Checking or Level.Activating or Level.Unavailable => false, _ => true };
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (logo is null)
            return;
        // Coordinates are in 96-DPI units, and Place scales each one through S.
        Place(logo, 36, 28, 84, 24);
        Place(title, 36, 98, 488, 44);
        // The subtitle gets 84 units instead of 52 in Connected, CodeRejected and NeedsRepair, and
        // 32 in the advanced view, where it holds the install mode.
        Place(subtitle, 36, 148, 488, advanced ? 32 : state is Level.Connected or Level.CodeRejected or Level.NeedsRepair ? 84 : 52);
        // In CodeRejected the code box sits 40 units lower to make room for the taller subtitle.
        int topY = state == Level.CodeRejected ? 236 : 196;
        Place(codeCaption, 36, topY, 488, 22);
        Place(tokenSet, 36, topY + 24, 488, 44);
        // The code box is a child of tokenSet, so these coordinates are relative to that bordered
        // panel, with a 12-unit inset.
        Place(token, 12, 8, 460, 28);
        Place(details, 36, 188, 488, 112);
        Place(message, 36, 308, 488, 80);
        // Each button position sits below its state's content; in CodeRejected, 334 follows the
        // code box, which ends at 236 + 24 + 44 = 304.
        int buttonY = advanced ? 400 : state == Level.CodeRejected ? 334 : state is Level.EnterCode or Level.Activating ? 294 : state == Level.NeedsRepair ? 284 : 244;
        Place(primary, 36, buttonY, 488, 40);
        // The current height is turned back into 96-DPI units so the footer sits 37 units above
        // the bottom; for the 340-unit Checking view at 120 DPI, 425 pixels give 303, placed at
        // S(303) = 379.
        int footerY = (int)(ClientSize.Height / (DeviceDpi / 96F) - 37F);
        Place(footer, 36, footerY, 365, 24);
        Place(toggle, 425, footerY, 99, 24);
        toggle.TextAlign = ContentAlignment.MiddleRight;
    }

    /// <summary>
    /// Rounds to the nearest pixel: at 120 DPI, 560 becomes 700 and 37 becomes 46.
    /// </summary>
    private int S(int value) => (int)Math.Round(value * DeviceDpi / 96F);
    private void Place(Control control, int x, int y, int width, int height) => control.SetBounds(S(x), S(y), S(width), S(height));
    /// <summary>
    /// UseMnemonic off keeps an ampersand literal, and AutoEllipsis makes EllipsisLabel cut
    /// overflowing text with an ellipsis.
    /// </summary>
    private static Label CreateLabel(float size, FontStyle style = FontStyle.Regular, Color? color = null) => new EllipsisLabel { Font = new(Resources.Labels.F(), size, style), ForeColor = color ?? Color.FromArgb(100, 100, 100), UseMnemonic = false, AutoEllipsis = true };
    private static LinkLabel CreateLinkLabel(string text) => new() { Text = text, Font = new(Resources.Labels.F(), 9), LinkColor = Color.FromArgb(100, 100, 100), ActiveLinkColor = Color.Black, VisitedLinkColor = Color.FromArgb(100, 100, 100), LinkBehavior = LinkBehavior.HoverUnderline, TabStop = true };
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The logo Bitmap and the icon were created by this form in its constructor, so the
            // form disposes them here.
            logo.Image?.Dispose();
            Icon?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnCodeChanged(object? sender, EventArgs e)
    {
        UpdatePrimaryEnabled();
    }
    private void Submit(object? sender, EventArgs e)
    {
        if (advanced)
        {
            secondaryAction?.Invoke(this, EventArgs.Empty);
            return;
        }
        // With no handler attached, a click does nothing.
        primaryAction?.Invoke(this, EventArgs.Empty);
    }

    private void ToggleAdvanced(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        advanced = !advanced;
        UpdateState();
        // Focus moves to the main button because the code box may just have been hidden.
        primary.Focus();
    }
}

/// <summary>
/// Replaces Label drawing only for top-left text, painting wrapped lines with an end ellipsis when
/// AutoEllipsis is on and grey system text when disabled; other alignments use the base painting.
/// </summary>
internal sealed class EllipsisLabel : Label
{
    protected override void OnPaint(PaintEventArgs e)
    {
        if (TextAlign != ContentAlignment.TopLeft)
        {
            base.OnPaint(e);
            return;
        }
        // NoPrefix matches UseMnemonic being off, and PreserveGraphicsClipping keeps the drawing
        // within the clip region given by the paint event.
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        if (AutoEllipsis)
            flags |= TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText, flags);
    }
}
