namespace LansarelTray;

/// <summary>Enter or change the licence key.</summary>
public sealed class LicenseDialog : Form
{
    readonly TextBox keyBox = new() { Dock = DockStyle.Top };

    /// <summary>What the user entered, trimmed.</summary>
    public string EnteredKey => keyBox.Text.Trim();

    public LicenseDialog(string? currentKey)
    {
        Text = "Lansarel — License";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        // A tray program has no window of its own to come up in front of.
        TopMost = true;
        ClientSize = new Size(460, 96);
        Padding = new Padding(10);
        keyBox.Text = currentKey ?? "";

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(buttons);
        Controls.Add(keyBox);
        Controls.Add(new Label { Text = "License key:", Dock = DockStyle.Top, Height = 22 });
    }
}
