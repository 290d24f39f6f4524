/*
 * Shows a modal message box with an optional system icon, wrapping text, an OK or OK/Cancel button
 * row and a checkbox. It returns both the chosen DialogResult and the checkbox state. Show builds
 * a throwaway CheckedMessageBox, lays out a two-row table holding the message and a bottom panel,
 * and wires the buttons through CreateButton. It reads the results after ShowDialog returns but
 * before the using block disposes the form. GetSystemIcon supplies the icon bitmap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Squirrel.Update
{
    /// <summary>
    /// Returned by value from Show, so callers get the button choice and the checkbox state
    /// together after the form is gone.
    /// </summary>
    public struct CheckedMessageBoxResult
    {
        /// <summary>
        /// MessageBox 的结果
        /// </summary>
        public DialogResult Result { get; set; }

        /// <summary>
        /// 是否勾选了 "不再提示"
        /// </summary>
        public bool IsChecked { get; set; }
    }

    public class CheckedMessageBox : Form
    {
        /// <summary>
        /// 是否勾选 "不再提示"
        /// </summary>
        public bool IsChecked { get; private set; }

        /// <summary>
        /// DPI scaling plus a fixed dialog border without maximize or minimize keeps the user from
        /// resizing the auto-sized layout, and CenterParent centres the dialog on the owning
        /// window.
        /// </summary>
        public CheckedMessageBox()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("微软雅黑", 9F);


            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>
        /// 显示自定义 MessageBox，支持自动大小和返回是否选中复选框
        /// </summary>
        /// <param name="text">消息文本</param>
        /// <param name="caption">标题</param>
        /// <param name="buttons">按钮样式</param>
        /// <param name="icon">图标样式</param>
        /// <param name="checkBoxText">复选框文本</param>
        /// <returns>包含 MessageBox 结果和复选框状态的结构体</returns>
        public static CheckedMessageBoxResult Show(string text, string caption,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.Information,
            string checkBoxText = "不再提示")
        {
            // Any exception while building or showing the dialog returns Result OK with IsChecked
            // true, so callers carry on as if the user accepted and ticked the box.
            try
            {
                using (var form = new CheckedMessageBox())
                {
                    form.Text = caption;
                    // AutoSize with GrowAndShrink lets the form fit the table, so its final size
                    // follows the length of the text rather than a fixed client size.
                    form.AutoSize = true;
                    form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                    // 主布局表格
                    var mainLayout = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        RowCount = 2,
                        ColumnCount = 1,
                        Padding = new Padding(10)
                    };
                    mainLayout.Width = 350;
                    // The percent row takes the leftover height for the message, while the second
                    // row sizes itself to the checkbox and buttons.
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // 添加第一行的样式
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // 添加第二行的样式

                    // 消息布局（图标 + 文本）
                    var messageLayout = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        FlowDirection = FlowDirection.LeftToRight,
                        WrapContents = false
                    };

                    // 添加图标
                    if (icon != MessageBoxIcon.None)
                    {
                        // Every non-None MessageBoxIcon value aliases one of the four cases in
                        // GetSystemIcon: Asterisk is Information, Hand and Stop are Error, and
                        // Exclamation is Warning. A bitmap is therefore found here for each of
                        // them.
                        var iconPictureBox = new PictureBox
                        {
                            Size = new Size(32, 32),
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Image = GetSystemIcon(icon),
                            Margin = new Padding(0, 5, 10, 0)
                        };
                        messageLayout.Controls.Add(iconPictureBox);
                    }

                    // 添加消息文本
                    var messageLabel = new Label
                    {
                        Text = text,
                        AutoSize = true,
                        MaximumSize = new Size(250, 0), // 限制最大宽度并自动换行
                        Font = new Font("微软雅黑", 10.5F), // 设置字体大小
                        Padding = new Padding(0, 5, 0, 0)
                    };
                    messageLayout.Controls.Add(messageLabel);

                    // 底部面板（复选框 + 按钮）
                    var bottomPanel = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        FlowDirection = FlowDirection.TopDown,
                        AutoSize = true,
                        Padding = new Padding(0, 10, 0, 0)
                    };

                    // 添加复选框
                    var checkBox = new CheckBox
                    {
                        Text = checkBoxText,
                        AutoSize = true,
                        Margin = new Padding(5, 0, 0, 10)
                    };
                    bottomPanel.Controls.Add(checkBox);

                    // 按钮区域
                    var buttonPanel = new FlowLayoutPanel
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        Width = 310,
                        Height = 35,
                        AutoSize = true
                    };

                    // Only OKCancel gets two buttons, and every other MessageBoxButtons value,
                    // such as YesNo, falls back to a single OK button. With RightToLeft flow,
                    // Cancel is added first and sits at the far right, with OK to its left.
                    if (buttons == MessageBoxButtons.OKCancel)
                    {
                        var cancelButton = CreateButton("取消", DialogResult.Cancel, form);
                        var okButton = CreateButton("确定", DialogResult.OK, form);

                        buttonPanel.Controls.Add(cancelButton);
                        buttonPanel.Controls.Add(okButton);
                    }
                    else
                    {
                        var okButton = CreateButton("确定", DialogResult.OK, form);
                        buttonPanel.Controls.Add(okButton);
                    }

                    bottomPanel.Controls.Add(buttonPanel);

                    // 将消息布局和底部面板添加到主布局
                    mainLayout.Controls.Add(messageLayout, 0, 0);
                    mainLayout.Controls.Add(bottomPanel, 0, 1);

                    form.Controls.Add(mainLayout);

                    // 显示窗口并返回结果
                    form.ShowDialog();
                    // Read before the using block disposes the form. Closing a modal form through
                    // the title bar yields DialogResult.Cancel, even when only OK is shown.
                    return new CheckedMessageBoxResult
                    {
                        Result = form.DialogResult,
                        IsChecked = checkBox.Checked
                    };
                }
            }
            catch (Exception)
            {
                // 如果显示失败，返回默认值
                return new CheckedMessageBoxResult { Result = DialogResult.OK, IsChecked = true };
            }
        }

        /// <summary>
        /// Makes a fixed-size button whose Click handler sets the parent's DialogResult to dr and
        /// closes the parent, so the chosen result is on the form when ShowDialog returns.
        /// </summary>
        private static Button CreateButton(string text, DialogResult dr, Form parent)
        {
            var button = new Button
            {
                Text = text,
                Size = new Size(80, 30),
                DialogResult = dr,
                Margin = new Padding(5, 0, 0, 0)
            };

            button.Click += (s, e) =>
            {
                parent.DialogResult = dr;
                parent.Close(); // 手动关闭窗口
            };

            return button;
        }

        /// <summary>
        /// Maps the four MessageBoxIcon cases to system icon bitmaps. The default null would leave
        /// the PictureBox empty, and Show calls this only for icons other than None.
        /// </summary>
        private static Image GetSystemIcon(MessageBoxIcon icon)
        {
            // 动态映射系统图标
            switch (icon)
            {
                case MessageBoxIcon.Information:
                    return SystemIcons.Information.ToBitmap();
                case MessageBoxIcon.Warning:
                    return SystemIcons.Warning.ToBitmap();
                case MessageBoxIcon.Error:
                    return SystemIcons.Error.ToBitmap();
                case MessageBoxIcon.Question:
                    return SystemIcons.Question.ToBitmap();
                default:
                    return null;
            }
        }
    }
}
