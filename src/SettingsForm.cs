/*
 * Shows a fixed-size dialog, in English or Swedish per AppLanguage, with four numeric fields for
 * the savings parameters. Construction loads the store's snapshot into the fields and adds a
 * warning line when stored values were invalid or unreadable. Save commits any typed text, builds
 * a SavingsSettings and passes it to SettingsStore, closing with OK only if the write succeeds.
 * Restore defaults only refills the fields from the store's defaults and writes nothing.
 */
namespace Sparresan.ScreenSaver;

using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

internal sealed class SettingsForm : Form
{
    private SettingsStore store; private AppLanguage language; private Icon applicationIcon;
    /// <summary>
    /// Exposes the protected ValidateEditText so that Save can push text still being typed into
    /// Value before reading it. Without this, an edit made without leaving the field could be lost.
    /// </summary>
    private sealed class SettingsNumber : NumericUpDown { internal void Commit() => ValidateEditText(); }
    /// <summary>
    /// Each minimum, maximum and decimal count mirrors the limits in SavingsSettings.Validate, so
    /// control values normally pass it. Name keeps the JSON key, while AddField later overwrites
    /// AccessibleName with the visible label.
    /// </summary>
    private SettingsNumber monthly = Field("monthly", 0, 100000, 2, 100);
    private SettingsNumber initial = Field("initial", 0, 10000000, 2, 1000);
    private SettingsNumber startAge = Field("start_age", 0, 80, 0, 1);
    /// <summary>
    /// Annual may be negative and steps by half a percent.
    /// </summary>
    private SettingsNumber annual = Field("annual", -20, 20, 2, 0.5m);

    public SettingsForm(SettingsStore store, AppLanguage language, string iconPath)
    {
        // The form owns this icon and disposes it in Dispose.
        this.store = store; this.language = language; applicationIcon = new(iconPath); Icon = applicationIcon;
        Text = language.English ? "Sparresan – savings settings" : "Sparresan – sparinställningar";
        AutoScaleMode = AutoScaleMode.Dpi; Font = new("Segoe UI", 10); ClientSize = new(620, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Row 0 is the title, row 1 the subtitle, rows 2–5 the fields, row 6 the message and row 7
        // the buttons. Labels take 63 percent of the width and inputs 37.
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 2, RowCount = 8 };
        panel.ColumnStyles.Add(new(SizeType.Percent, 63)); panel.ColumnStyles.Add(new(SizeType.Percent, 37));
        Controls.Add(panel);
        AddWide(panel, new Label { AutoSize = true, Text = language.English ? "Shape your savings journey" : "Forma din sparresa", Font = new(Font.FontFamily, 16, FontStyle.Bold) }, 0);
        AddWide(panel, new Label { AutoSize = true, Text = "Exempelförlaget · Sparresan", Margin = new(0,3,0,20) }, 1);
        AddField(panel, language.English ? "Monthly savings (SEK/month)" : "Månadssparande (kr/månad)", monthly, 2);
        AddField(panel, language.English ? "Starting capital (SEK)" : "Startkapital (kr)", initial, 3);
        AddField(panel, language.English ? "Start saving at age (0–80)" : "Börja spara vid (0–80 år)", startAge, 4);
        AddField(panel, language.English ? "Assumed annual return (%)" : "Antagen avkastning (% per år)", annual, 5);
        // Load reports a missing, malformed or inaccessible file as defaults plus a status rather
        // than throwing. The fields therefore always start with valid values.
        SettingsSnapshot snapshot = store.Load(); SetValues(snapshot.Values);
        string message = language.English
            ? "Saved for your Windows account. Applied next time the screensaver starts.\nSimulation only: fees, tax and inflation excluded. No forecast or guarantee."
            : "Sparas för ditt Windows-konto. Används nästa gång skärmsläckaren startar.\nEndast simulering: avgifter, skatt och inflation ingår inte. Ingen prognos eller garanti.";
        // A status of Defaults, meaning no file was found, needs no warning. Only Invalid and
        // Unreadable add one.
        if (snapshot.Status is SettingsStatus.Invalid or SettingsStatus.Unreadable)
            message = (language.English ? "Saved settings could not be read. Defaults are shown; Save replaces them.\n" : "Sparade inställningar kunde inte läsas. Grundvärden visas; Spara ersätter dem.\n") + message;
        // A maximum width of 570 with height 0 makes the auto-sized label wrap instead of growing
        // wider than the dialog.
        AddWide(panel, new Label { AutoSize = true, MaximumSize = new(570,0), Text = message, Margin = new(0,16,0,14) }, 6);
        // Right-to-left flow puts Save at the far right, Cancel next to it and Restore defaults on
        // the left.
        FlowLayoutPanel buttons = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        Button save = new() { Name = "save", Text = language.English ? "Save" : "Spara", AutoSize = true, MinimumSize = new(86,34) };
        Button cancel = new() { Name = "cancel", Text = language.English ? "Cancel" : "Avbryt", AutoSize = true, MinimumSize = new(86,34), DialogResult = DialogResult.Cancel };
        Button reset = new() { Name = "reset", Text = language.English ? "Restore defaults" : "Återställ grundvärden", AutoSize = true, MinimumSize = new(150,34) };
        save.Click += (_, _) => Save(); reset.Click += (_, _) => SetValues(store.Defaults);
        buttons.Controls.AddRange(new Control[] { save, cancel, reset }); AddWide(panel, buttons, 7);
        // Enter triggers Save through AcceptButton. Escape or Cancel closes the dialog via its
        // DialogResult without saving. Focus starts on the monthly field.
        AcceptButton = save; CancelButton = cancel; Shown += (_, _) => monthly.Select();
    }
    private static SettingsNumber Field(string name, decimal minimum, decimal maximum, int decimals, decimal increment) =>
        new() { Name=name, AccessibleName=name, Minimum=minimum, Maximum=maximum, DecimalPlaces=decimals,
            Increment=increment, ThousandsSeparator=true, Dock=DockStyle.Fill, Margin=new(3,3,0,9) };
    private static void AddWide(TableLayoutPanel panel, Control control, int row) { panel.Controls.Add(control,0,row); panel.SetColumnSpan(control,2); }
    private static void AddField(TableLayoutPanel panel, string label, NumericUpDown control, int row)
    {
        // Label association for screen readers.
        control.AccessibleName = label;
        panel.Controls.Add(new Label { Text=label, AutoSize=true, Anchor=AnchorStyles.Left, Margin=new(0,0,12,6) }, 0, row);
        panel.Controls.Add(control,1,row);
    }
    /// <summary>
    /// Values come from Validate, whose limits equal each control's Minimum and Maximum, so these
    /// Value setters stay within range.
    /// </summary>
    private void SetValues(SavingsSettings values)
    { monthly.Value=(decimal)values.Monthly; initial.Value=(decimal)values.Initial; startAge.Value=values.StartAge; annual.Value=(decimal)values.Annual; }
    /// <summary>
    /// Commits every field first, then converts the decimals back to double and int. If the write
    /// fails with one of the three caught exception types, the dialog stays open with the user's
    /// entries intact. Any other exception propagates.
    /// </summary>
    private void Save()
    {
        foreach (SettingsNumber control in new[] { monthly, initial, startAge, annual }) control.Commit();
        // Collect, validate and atomically save.
        try { store.Save(new(decimal.ToDouble(monthly.Value), decimal.ToDouble(initial.Value), decimal.ToInt32(startAge.Value), decimal.ToDouble(annual.Value))); DialogResult = DialogResult.OK; Close(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            { MessageBox.Show(this, language.English ? "Settings could not be saved. Previous settings are kept. Check access to your local application-data folder and try again." : "Inställningarna kunde inte sparas. Tidigare inställningar behålls. Kontrollera åtkomsten till din lokala appdatamapp och försök igen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Releases the icon loaded in the constructor before the base form disposes.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) applicationIcon.Dispose(); base.Dispose(disposing); }
}
