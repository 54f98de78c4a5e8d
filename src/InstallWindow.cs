/*
 * Shows install progress in a fixed dialog with a status label and a 0 to 100 progress bar, both
 * set through Report. ReportScan rewrites only the label while a scan runs. ConfirmInstallation
 * asks a yes/no question owned by the window, and FinishAndClose closes it.
 */
using System;
using System.Windows.Forms;

internal sealed class InstallWindow : Form
{
    readonly Label status;
    readonly ProgressBar progress;
    internal InstallWindow(Version version)
    {
        // With ControlBox off, the title bar has no close button, so the window ends only through
        // FinishAndClose.
        Text = "Mix 控制台 " + version + " · 正在安装"; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false; ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Microsoft YaHei UI", 9.25f);
        ClientSize = new System.Drawing.Size(438, 130); BackColor = System.Drawing.Color.FromArgb(27,34,44); ForeColor = System.Drawing.Color.FromArgb(235,243,252);
        status = new Label { Text = "正在准备安装，请稍候…", Left = 22, Top = 23, Width = 393, Height = 30 };
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Left = 22, Top = 70, Width = 393, Height = 18 };
        Controls.Add(status); Controls.Add(progress);
    }
    /// <summary>
    /// The bar's range is 0 to 100, so a percent outside it makes the ProgressBar throw.
    /// </summary>
    internal void Report(string message, int percent) { status.Text = message; progress.Value = percent; }
    internal void ReportScan(int finished, int total, string path, int visited, int racks) { status.Text = "正在扫描 " + finished + "/" + total + "：" + path + "（已检查 " + visited + " 项，机架 " + racks + " 个）"; }
    // The dialog is owned by the window so it stays in front of it and blocks only this thread.
    internal bool ConfirmInstallation(string message) { return MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    internal void FinishAndClose() { Close(); }
}
