using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Squirrel.Update;
using Xunit;

/// <summary>
/// Needs a display (xvfb-run); the dialog tests stay in this one class so that they never run at
/// the same time.
/// </summary>
public class CheckedMessageBoxTests
{
    static IEnumerable<Control> All(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Shows an OKCancel dialog; a timer on this thread waits for it, notes whether each button lies
    /// inside its panel, then ticks the box or not and clicks the named button.
    /// </summary>
    static (CheckedMessageBoxResult, bool) ShowAndAnswer(bool tick, string buttonText)
    {
        bool buttonsInside = false;
        using var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.OfType<CheckedMessageBox>().FirstOrDefault();
            if (form == null || !form.Visible)
            {
                return;
            }
            timer.Stop();
            var buttons = All(form).OfType<Button>().ToList();
            buttonsInside = buttons.Count == 2 && buttons.All(b => b.Parent.ClientRectangle.Contains(b.Bounds));
            All(form).OfType<CheckBox>().Single().Checked = tick;
            buttons.Single(b => b.Text == buttonText).PerformClick();
        };
        timer.Start();
        var result = CheckedMessageBox.Show("发现新版本，是否更新？", "更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        return (result, buttonsInside);
    }

    [Fact]
    public void OkWithTheBoxTickedGivesOkAndTicked()
    {
        var (result, buttonsInside) = ShowAndAnswer(true, "确定");
        Assert.Equal(DialogResult.OK, result.Result);
        Assert.True(result.IsChecked);
        Assert.True(buttonsInside);
    }

    [Fact]
    public void CancelWithTheBoxLeftAloneGivesCancelAndNotTicked()
    {
        var (result, buttonsInside) = ShowAndAnswer(false, "取消");
        Assert.Equal(DialogResult.Cancel, result.Result);
        Assert.False(result.IsChecked);
        Assert.True(buttonsInside);
    }
}
