/*
 * Builds modal WPF message windows entirely in code. Info, Warn and Error show a single
 * acknowledge button, while Confirm shows a No/Yes pair. All four differ only in the small heading
 * above the title and go through Show, which blocks in ShowDialog and reports how the window was
 * closed. Colours come from the palette fields, each turned into a new frozen brush. Windows must
 * be created on an STA thread with a running dispatcher, which UiDispatcher.Invoke provides.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brarovo.Front.Api.MonitoringAgent.Ui
{
    /// <summary>
    /// Простые тёмные окна (Info / Warn / Error / Confirm).
    /// </summary>
    internal static class PanelDialog
    {
        private static readonly Color CBgDeep = Color.FromRgb(0x1C, 0x1E, 0x1D);
        private static readonly Color CSurface = Color.FromRgb(0x2A, 0x2C, 0x2B);
        private static readonly Color CSurfaceRaised = Color.FromRgb(0x34, 0x37, 0x35);
        private static readonly Color CAccent = Color.FromRgb(0xE4, 0xE8, 0x7A);
        private static readonly Color CText = Color.FromRgb(0xF2, 0xF2, 0xEC);
        private static readonly Color CMuted = Color.FromRgb(0x9A, 0x9E, 0x96);
        private static readonly Color CLine = Color.FromRgb(0x48, 0x4C, 0x46);

        /// <summary>
        /// Notice windows ignore Show's result; Escape and the button both just close them.
        /// </summary>
        public static void Info(Window owner, string title, string message)
        {
            Show(owner, "СООБЩЕНИЕ", title, message, okOnly: true);
        }

        public static void Warn(Window owner, string title, string message)
        {
            Show(owner, "ВНИМАНИЕ", title, message, okOnly: true);
        }

        public static void Error(Window owner, string title, string message)
        {
            Show(owner, "НЕ УДАЛОСЬ", title, message, okOnly: true);
        }

        public static bool Confirm(Window owner, string title, string message)
        {
            // True only after a click on "Да"; "Нет", Escape and closing through the window frame
            // all give false.
            return Show(owner, "ПОДТВЕРДИТЕ", title, message, okOnly: false);
        }

        private static bool Show(Window owner, string eyebrow, string title, string message, bool okOnly)
        {
            // Captured by the click and key handlers; it stays false when the window is closed any
            // other way, such as through the title-bar button.
            bool result = false;
            // With no owner the window is centred on screen. SizeToContent with MinWidth 380 and
            // MaxWidth 500 keeps the width in that range and lets long text wrap, and Topmost
            // keeps the window above other windows.
            var win = new Window
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Сообщение" : title.Trim(),
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 380,
                MaxWidth = 500,
                Background = Brush(CBgDeep),
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true,
                FontFamily = new FontFamily("Segoe UI"),
                ShowInTaskbar = false
            };

            var root = new StackPanel { Margin = new Thickness(22) };
            // Small muted heading line above the title, holding the word chosen by the public
            // method.
            root.Children.Add(new TextBlock
            {
                Text = eyebrow ?? "СООБЩЕНИЕ",
                Foreground = Brush(CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            // A blank title falls back to the same text as the window Title.
            root.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(title) ? "Сообщение" : title.Trim(),
                Foreground = Brush(CText),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            var card = new Border
            {
                Background = Brush(CSurface),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new TextBlock
                {
                    Text = message ?? string.Empty,
                    Foreground = Brush(CText),
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22
                }
            };
            root.Children.Add(card);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            if (okOnly)
            {
                var ok = MakeButton("Понятно", primary: true);
                // Setting result before Close matters: ShowDialog returns as soon as the window
                // closes, and Show then reads the flag.
                ok.Click += delegate
                {
                    result = true;
                    win.Close();
                };
                buttons.Children.Add(ok);
            }
            else
            {
                var no = MakeButton("Нет", primary: false);
                no.Margin = new Thickness(0, 0, 10, 0);
                no.Click += delegate
                {
                    result = false;
                    win.Close();
                };
                buttons.Children.Add(no);

                var yes = MakeButton("Да", primary: true);
                yes.Click += delegate
                {
                    result = true;
                    win.Close();
                };
                buttons.Children.Add(yes);
            }

            root.Children.Add(buttons);
            win.Content = root;

            // PreviewKeyDown tunnels from the window before child controls see the key, so Escape
            // closes the window wherever focus is. Escape always means false; the Enter shortcut
            // applies only to okOnly windows, where it means true.
            win.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    result = false;
                    win.Close();
                    e.Handled = true;
                }
                else if (okOnly && e.Key == Key.Return)
                {
                    result = true;
                    win.Close();
                    e.Handled = true;
                }
            };

            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Кнопка на обычном Button + ControlTemplate со скруглённой рамкой.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            // Primary buttons get the accent background, dark text and no border; secondary ones
            // get the raised surface with a one-pixel line border.
            var btn = new Button
            {
                Content = text,
                Height = 40,
                MinWidth = 120,
                Foreground = Brush(primary ? CBgDeep : CText),
                Background = Brush(primary ? CAccent : CSurfaceRaised),
                BorderBrush = primary ? Brushes.Transparent : Brush(CLine),
                BorderThickness = new Thickness(primary ? 0 : 1),
                FontSize = 15,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(18, 0, 18, 0)
            };

            // Replacing the Template drops the default button chrome, including its hover and
            // pressed looks. The rounded Border takes Background, BorderBrush, BorderThickness and
            // Padding from the button through TemplateBinding, so the values set above still
            // apply.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

            // The ContentPresenter centres the caption inside the padded border.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;
            btn.Template = template;
            return btn;
        }

        private static System.Windows.Media.SolidColorBrush Brush(Color c)
        {
            // Freezing makes each brush immutable, cheaper to render and usable from any thread.
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
