using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MonitoringAgent.Contracts;
using Brarovo.Front.Api.MonitoringAgent.Core;

namespace Brarovo.Front.Api.MonitoringAgent.Ui
{
    internal sealed class KiosksPanelWindow : Window
    {
        private static readonly Color CBgDeep = Color.FromRgb(28, 30, 29);
        private static readonly Color CSurface = Color.FromRgb(42, 44, 43);
        private static readonly Color CSurfaceRaised = Color.FromRgb(52, 55, 53);
        private static readonly Color CAccent = Color.FromRgb(228, 232, 122);
        private static readonly Color CAccentSoft = Color.FromRgb(58, 61, 42);
        private static readonly Color CText = Color.FromRgb(242, 242, 236);
        private static readonly Color CMuted = Color.FromRgb(154, 158, 150);
        private static readonly Color CLine = Color.FromRgb(72, 76, 70);

        private readonly MonitoringAgentHost _host;
        private readonly StackPanel _kioskCards;
        private readonly TextBlock _status;
        private readonly TextBlock _agentIdText;
        private readonly TextBlock _agentVersionText;
        private readonly TextBlock _detailTitle;
        private readonly TextBlock _detailSub;
        private readonly TextBlock _detailBadge;
        private readonly TextBlock _blockStatusText;
        private readonly System.Windows.Controls.Image _detailQr;
        private readonly Border _detailQrFrame;
        private string? _detailQrPayload;
        private readonly StackPanel _commands;
        private readonly Border _emptyHint;
        private Border? _busyOverlay;
        private TextBlock? _busyText;
        private bool _busy;
        private Button? _blockActionBtn;
        private DispatcherTimer? _blockPollTimer;
        private int _blockPollGen;
        private bool _blockActionUnblock;

        private List<PeerKioskCollector.CollectedKiosk> _kiosks = new List<PeerKioskCollector.CollectedKiosk>();
        private int _selected = -1;
        private readonly List<Border> _cardBorders = new List<Border>();
        private readonly Dictionary<string, KioskLiveness.Result> _liveness = new Dictionary<string, KioskLiveness.Result>(StringComparer.OrdinalIgnoreCase);
        private string _agentUniqueId = string.Empty;

        public KiosksPanelWindow(MonitoringAgentHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            Title = "Управление киосками";
            Width = 960;
            Height = 640;
            MinWidth = 720;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF allows AllowsTransparency only with WindowStyle.None. The chrome, dragging and
            // Esc-to-close are handled by this window itself.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 15;

            // The outer margin leaves transparent room for the drop shadow inside the window
            // bounds.
            var shell = new Border
            {
                Background = Solid(CBgDeep),
                CornerRadius = new CornerRadius(14),
                BorderBrush = Solid(CLine),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10),
                Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.55, Color = Colors.Black },
            };

            var root = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var agentIdBox = BuildAgentIdBox(out var headerAgentId, out var headerAgentVersion);
            _agentIdText = headerAgentId;
            _agentVersionText = headerAgentVersion;
            DockPanel.SetDock(agentIdBox, Dock.Right);
            header.Children.Add(agentIdBox);

            var titleStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "Управление киосками",
                Foreground = Solid(CAccent),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold
            });
            _status = new TextBlock
            {
                Text = "Загрузка…",
                Foreground = Solid(CMuted),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0)
            };
            titleStack.Children.Add(_status);
            header.Children.Add(titleStack);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // The header text blocks are assigned just above, so the label can be filled before
            // the first reload.
            RefreshAgentIdLabel();

            var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            footer.Children.Add(BuildNotifyIikoCheckBox());
            var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var refresh = MakeButton("Обновить", primary: false, width: 130, height: 40);
            refresh.Click += delegate { Reload(); };
            DockPanel.SetDock(refresh, Dock.Left);
            actions.Children.Add(refresh);

            var close = MakeButton("Закрыть", primary: true, width: 140, height: 40);
            close.Click += delegate { Close(); };
            DockPanel.SetDock(close, Dock.Right);
            actions.Children.Add(close);
            footer.Children.Add(actions);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var listSurface = MakeSurface();
            var listDock = new DockPanel { Margin = new Thickness(14) };
            listDock.Children.Add(SectionLabel("Киоски точки"));
            DockPanel.SetDock(listDock.Children[0], Dock.Top);

            _kioskCards = new StackPanel();
            var kioskScroll = MakeDarkScrollViewer(_kioskCards, margin: new Thickness(0, 10, 0, 0));
            _emptyHint = new Border
            {
                Background = Solid(CSurfaceRaised),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = "Пока нет подключённых киосков.\nКогда киоск зарегистрируется на кассе — он появится здесь.",
                    Foreground = Solid(CMuted),
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 22
                }
            };
            var listGrid = new Grid();
            listGrid.Children.Add(kioskScroll);
            listGrid.Children.Add(_emptyHint);
            listDock.Children.Add(listGrid);
            listSurface.Child = listDock;
            Grid.SetColumn(listSurface, 0);
            grid.Children.Add(listSurface);

            var detailSurface = MakeSurface();
            var detailDock = new DockPanel { Margin = new Thickness(18) };

            _detailBadge = new TextBlock
            {
                Text = "КИОСК",
                Foreground = Solid(CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _detailTitle = new TextBlock
            {
                Text = "Выберите киоск",
                Foreground = Solid(CText),
                FontSize = 22,
                FontWeight = FontWeights.SemiBold
            };
            _detailSub = new TextBlock
            {
                Text = "Список слева — выберите киоск, чтобы увидеть команды.",
                Foreground = Solid(CMuted),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 8, 0, 0)
            };
            _blockStatusText = new TextBlock
            {
                Text = string.Empty,
                Foreground = Solid(CMuted),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _detailQr = new System.Windows.Controls.Image
            {
                Width = 88,
                Height = 88,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            _detailQrFrame = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                ToolTip = "На планшете: Подключение → Сканировать QR\nНажмите, чтобы увеличить",
                Child = _detailQr
            };
            _detailQrFrame.MouseLeftButtonUp += delegate { ShowQrZoom(); };

            var detailHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(_detailQrFrame, Dock.Right);
            detailHeader.Children.Add(_detailQrFrame);
            var detailText = new StackPanel();
            detailText.Children.Add(_detailBadge);
            detailText.Children.Add(_detailTitle);
            detailText.Children.Add(_detailSub);
            detailText.Children.Add(_blockStatusText);
            detailHeader.Children.Add(detailText);
            var detailTop = new StackPanel();
            detailTop.Children.Add(detailHeader);
            detailTop.Children.Add(new Border
            {
                Height = 1,
                Background = Solid(CLine),
                Margin = new Thickness(0, 0, 0, 16),
                Opacity = 0.7
            });
            detailTop.Children.Add(SectionLabel("Команды"));
            DockPanel.SetDock(detailTop, Dock.Top);
            detailDock.Children.Add(detailTop);

            _commands = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            detailDock.Children.Add(MakeDarkScrollViewer(_commands));
            detailSurface.Child = detailDock;
            Grid.SetColumn(detailSurface, 2);
            grid.Children.Add(detailSurface);

            root.Children.Add(grid);
            shell.Child = root;

            _busyOverlay = BuildBusyOverlay(out _busyText);
            var layers = new Grid();
            layers.Children.Add(shell);
            layers.Children.Add(_busyOverlay);
            Content = layers;

            MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
            {
                if (_busy)
                    return;
                var source = e.OriginalSource as DependencyObject;
                if (source != null)
                {
                    if (FindAncestor<ButtonBase>(source) != null)
                        return;
                    // Kiosk cards are the only Borders tagged with an int index. Clicks on them, on
                    // the QR frame (it opens the zoom on release) or on any button must not start a
                    // window drag.
                    var border = FindAncestor<Border>(source);
                    if (border is { Tag: int } || ReferenceEquals(border, _detailQrFrame))
                        return;
                }

                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws if the left button is no longer down when it runs. Failing
                    // to drag is ignored.
                    try
                    {
                        DragMove();
                    }
                    catch
                    {
                    }
                }
            };
            Loaded += delegate { Reload(); };
            // Stops the status timer and invalidates any poll in flight once the window is gone.
            Closed += delegate { StopBlockStatusPoll(); };
            PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                // Escape is ignored while busy so the window cannot close under a running
                // operation.
                if (e.Key == Key.Escape && !_busy)
                    Close();
            };

            ShowDetailEmpty();
        }

        private Border BuildBusyOverlay(out TextBlock messageText)
        {
            messageText = new TextBlock
            {
                Text = "Подождите…",
                Foreground = Solid(CText),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };

            var card = new Border
            {
                Background = Solid(CSurface),
                CornerRadius = new CornerRadius(12),
                BorderBrush = Solid(CLine),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(28, 22, 28, 22),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 260,
                Child = new StackPanel
                {
                    Children =
                    {
                        messageText,
                        new ProgressBar
                        {
                            IsIndeterminate = true,
                            Height = 4,
                            Width = 200,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Foreground = Solid(CAccent),
                            Background = Solid(CSurfaceRaised),
                            BorderThickness = new Thickness(0)
                        }
                    }
                }
            };

            // The overlay sits in the same grid cell above the shell and stays hit-test visible,
            // so it swallows clicks on everything beneath while busy.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 28, 30, 29)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = true,
                Child = card
            };
        }

        /// <summary>
        /// Turning busy off keeps the last message text. A blank message when turning on leaves the
        /// previous text in place.
        /// </summary>
        private void SetBusy(bool on, string? message)
        {
            _busy = on;
            if (_busyOverlay == null)
                return;

            if (on && !string.IsNullOrWhiteSpace(message) && _busyText != null)
                _busyText.Text = message!.Trim();

            _busyOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            Cursor = on ? Cursors.Wait : Cursors.Arrow;
        }

        private void RunBusy<T>(string message, Func<T> work, Action<T> onSuccess, Action? onFinished = null)
        {
            // Only one background operation at a time. A second request while busy is dropped
            // silently, not queued.
            if (_busy || work == null)
                return;

            SetBusy(true, message ?? "Подождите…");
            Task.Run(delegate
            {
                T? result = default;
                Exception? error = null;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                Dispatcher.BeginInvoke((Action)delegate
                {
                    // Busy is cleared before any callback runs. Callbacks such as the one after
                    // registry removal call Reload, and Reload returns at once while _busy is
                    // still set.
                    SetBusy(false, null);
                    try
                    {
                        // The window may have closed while the work ran. Success and error
                        // handling are skipped then, but the finally block still runs onFinished.
                        if (!IsLoaded)
                            return;
                        if (error != null)
                        {
                            PluginContext.Log.Warn("MonitoringAgent: panel busy: " + error);
                            ShowUserError(message ?? "Ошибка", error);
                            return;
                        }

                        try
                        {
                            onSuccess?.Invoke(result!);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn("MonitoringAgent: panel UI: " + ex);
                            ShowUserError(message ?? "Ошибка", ex);
                        }
                    }
                    finally
                    {
                        try
                        {
                            onFinished?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn("MonitoringAgent: panel finish: " + ex);
                        }
                    }
                });
            });
        }

        private void ShowUserError(string actionTitle, Exception error)
        {
            // Busy messages end in an ellipsis. That and trailing dots are stripped so "Обновление
            // списка…" becomes the dialog title "Обновление списка".
            var title = string.IsNullOrWhiteSpace(actionTitle) ? "Ошибка" : actionTitle.Trim().TrimEnd('…', '.');
            PanelDialog.Error(this, title, PanelUserMessages.Format(error));
        }

        private void Reload()
        {
            if (_busy)
                return;

            RefreshAgentIdLabel();

            // Leadership is checked on the UI thread before the busy overlay appears, because it
            // may show a warning dialog. When it fails the list is emptied and no background work
            // starts.
            if (!EnsureManaging())
            {
                _status.Text = "Управление с этой кассы не включено";
                _kiosks = new List<PeerKioskCollector.CollectedKiosk>();
                BindList();
                return;
            }

            RunBusy(
                "Обновление списка…",
                delegate
                {
                    // Collection and liveness probing both run on the worker thread. They go back
                    // to the UI thread as one tuple so list and dots update together.
                    var list = _host.CollectEnterpriseKiosks()?.Kiosks ?? new List<PeerKioskCollector.CollectedKiosk>();
                    var liveness = ProbeLivenessMap(list);
                    return Tuple.Create(list, liveness);
                },
                delegate(Tuple<List<PeerKioskCollector.CollectedKiosk>, Dictionary<string, KioskLiveness.Result>> data)
                {
                    _kiosks = data.Item1 ?? new List<PeerKioskCollector.CollectedKiosk>();
                    _liveness.Clear();
                    if (data.Item2 != null)
                    {
                        foreach (var kv in data.Item2)
                            _liveness[kv.Key] = kv.Value;
                    }
                    _status.Text = FormatStatusLine();
                    BindList();
                });
        }

        /// <summary>
        /// Managing kiosks needs the leader role. A follower state is reconciled first, then this
        /// terminal tries to claim leadership. The user is warned only when both fail.
        /// </summary>
        private bool EnsureManaging()
        {
            ReconcileFollowerQuietly();
            if (string.Equals(_host.GetLeadershipSnapshot().Role, "leader", StringComparison.OrdinalIgnoreCase))
                return true;

            var claimResult = _host.ClaimSelfAsMainAgent();
            if (IsSuccess(claimResult))
                return true;

            var detail = TryClaimMessage(claimResult);
            PanelDialog.Warn(this, "Подключение",
                string.IsNullOrWhiteSpace(detail)
                    ? "Не удалось подключиться к киоскам. Попробуйте ещё раз."
                    : "Не удалось подключиться к киоскам:\n" + detail);
            return false;
        }

        /// <summary>
        /// Returns the server's "message" text for the warning dialog, or null if the response is
        /// blank or not a JSON object.
        /// </summary>
        private static string? TryClaimMessage(string responseJson)
        {
            try
            {
                var obj = string.IsNullOrWhiteSpace(responseJson) ? null : JObject.Parse(responseJson);
                return obj?.Value<string>("message");
            }
            catch
            {
                return null;
            }
        }

        private void BindList()
        {
            _kioskCards.Children.Clear();
            _cardBorders.Clear();

            var labels = BuildLabels(_kiosks);
            _emptyHint.Visibility = _kiosks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            for (var i = 0; i < _kiosks.Count; i++)
            {
                var card = BuildKioskCard(labels[i], _kiosks[i], i);
                _cardBorders.Add(card);
                _kioskCards.Children.Add(card);
            }

            if (_kiosks.Count > 0)
                SelectIndex(Math.Min(Math.Max(_selected, 0), _kiosks.Count - 1));
            else
            {
                _selected = -1;
                ShowDetailEmpty();
            }
        }

        private Border BuildKioskCard(string label, PeerKioskCollector.CollectedKiosk k, int index)
        {
            var title = new TextBlock
            {
                Text = label,
                Foreground = Solid(CText),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            };

            var subParts = new List<string>();
            subParts.Add(k.Local ? "На этой кассе" : "Касса: " + (k.SourceTerminalName ?? "—"));
            var kioskUuid = (k.KioskId ?? string.Empty).Trim();
            if (kioskUuid.Length > 0)
                subParts.Add(kioskUuid);
            var pluginFolder = PluginFolderName(k.PluginPath);
            if (pluginFolder != null)
                subParts.Add(pluginFolder);
            var uiPlatform = FormatUiPlatform(k.UiPlatform);
            if (uiPlatform != null)
                subParts.Add(uiPlatform);

            var sub = new TextBlock
            {
                Text = string.Join(" · ", subParts),
                Foreground = Solid(CMuted),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };

            var text = new StackPanel();
            text.Children.Add(title);
            text.Children.Add(sub);

            var dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Solid(LivenessDotColor(k)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Opacity = 0.9,
                ToolTip = LivenessTooltip(k)
            };

            var row = new DockPanel();
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(text);

            var card = new Border
            {
                Background = Solid(CSurfaceRaised),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1.5),
                Cursor = Cursors.Hand,
                Child = row,
                Tag = index
            };

            card.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
            {
                // Marking the press handled keeps it from reaching the window-level drag handler.
                e.Handled = true;
                SelectIndex(index);
            };
            card.MouseEnter += delegate
            {
                // Hover never replaces the selected card's highlight.
                if (_selected != index)
                    card.Background = Solid(Color.FromRgb(60, 64, 60));
            };
            card.MouseLeave += delegate
            {
                if (_selected != index)
                    card.Background = Solid(CSurfaceRaised);
            };

            return card;
        }

        /// <summary>
        /// Every card is restyled, not only the old and new ones. An out-of-range index clears all
        /// highlights and empties the detail pane.
        /// </summary>
        private void SelectIndex(int index)
        {
            _selected = index;
            for (var i = 0; i < _cardBorders.Count; i++)
            {
                var card = _cardBorders[i];
                var on = i == index;
                card.Background = Solid(on ? CAccentSoft : CSurfaceRaised);
                card.BorderBrush = on ? Solid(CAccent) : Brushes.Transparent;
            }

            if (index < 0 || index >= _kiosks.Count)
            {
                ShowDetailEmpty();
                return;
            }

            var k = _kiosks[index];
            _detailBadge.Text = k.Local ? "НА ЭТОЙ КАССЕ" : "НА ДРУГОЙ КАССЕ";
            _detailTitle.Text = string.IsNullOrWhiteSpace(k.Name) ? "Киоск" : k.Name.Trim();

            var parts = new List<string>();
            var terminal = (k.SourceTerminalName ?? string.Empty).Trim();
            if (terminal.Length > 0)
                parts.Add(terminal);
            var kioskUuid = (k.KioskId ?? string.Empty).Trim();
            if (kioskUuid.Length > 0)
                parts.Add(kioskUuid);
            var pluginFolder = PluginFolderName(k.PluginPath);
            if (pluginFolder != null)
                parts.Add(pluginFolder);
            var uiPlatform = FormatUiPlatform(k.UiPlatform);
            if (uiPlatform != null)
                parts.Add(uiPlatform);
            var monShort = ShortMonitoringId(k.MonitoringId);
            if (monShort != null)
                parts.Add(monShort);

            _detailSub.Text = parts.Count == 0 ? "Готов к командам" : string.Join(" · ", parts);
            // Shows "updating" until the poll started by FillCommands returns a status for this
            // kiosk.
            ResetBlockStatusUi(loading: true);
            UpdateDetailQr(k);
            FillCommands(enabled: true);
        }

        /// <summary>
        /// Stops polling and returns the detail pane to its placeholder with every command
        /// disabled.
        /// </summary>
        private void ShowDetailEmpty()
        {
            StopBlockStatusPoll();
            _detailBadge.Text = "КИОСК";
            _detailTitle.Text = "Выберите киоск";
            _detailSub.Text = "Список слева — выберите киоск, чтобы увидеть команды.";
            ResetBlockStatusUi(loading: false);
            ClearDetailQr();
            FillCommands(enabled: false);
        }

        private void ClearDetailQr()
        {
            _detailQrPayload = null;
            _detailQr.Source = null;
            _detailQrFrame.Visibility = Visibility.Collapsed;
        }

        private void UpdateDetailQr(PeerKioskCollector.CollectedKiosk k)
        {
            ClearDetailQr();
            // Pairing QR codes are shown only for kiosks on this terminal. Remote kiosks always
            // have the QR frame hidden.
            if (k == null || !k.Local)
                return;

            var payload = BuildUiBootstrapQrPayload(k);
            if (string.IsNullOrWhiteSpace(payload))
                return;

            try
            {
                _detailQr.Source = CompactQrEncoder.ToBitmapSource(payload, 3, 2);
                _detailQrPayload = payload;
                _detailQrFrame.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                _detailQrPayload = null;
                _detailQrFrame.Visibility = Visibility.Collapsed;
                PluginContext.Log.Warn("MonitoringAgent: QR UI: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the compact JSON scanned by the tablet: version 1, the API base URL and the kiosk
        /// id. Returns null when the kiosk has no id or no SSP base URL can be found.
        /// </summary>
        private string? BuildUiBootstrapQrPayload(PeerKioskCollector.CollectedKiosk k)
        {
            var kioskUuid = (k.KioskId ?? string.Empty).Trim();
            if (kioskUuid.Length == 0)
                return null;

            var sspBase = string.Empty;
            try
            {
                var local = _host.TryGetLocalKiosk(k.MonitoringId);
                sspBase = (local?.Endpoints?.SspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            }
            catch
            {
            }

            // Falls back to the first local kiosk that reports an SSP base URL when the selected
            // kiosk's own snapshot has none or its lookup threw.
            if (sspBase.Length == 0)
            {
                foreach (var snap in _host.ListLocalKiosks())
                {
                    sspBase = (snap?.Endpoints?.SspBaseUrl ?? string.Empty).Trim().TrimEnd('/');
                    if (sspBase.Length > 0)
                        break;
                }
            }

            if (sspBase.Length == 0)
                return null;

            var apiBase = RewriteLoopbackHost(sspBase, ApkLocalServer.TryGetLanIpv4());
            var obj = new JObject
            {
                ["v"] = 1,
                ["apiBaseUrl"] = apiBase,
                ["kioskId"] = kioskUuid
            };
            return obj.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A loopback base URL is unreachable from a tablet, so the host is swapped for this
        /// machine's LAN IPv4. With no LAN address the URL is returned unchanged apart from
        /// trimming.
        /// </summary>
        private static string RewriteLoopbackHost(string url, string? lanIpv4)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url ?? string.Empty;

            var host = uri.Host ?? string.Empty;
            var isLoopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase)
                             || (IPAddress.TryParse(host, out var addr) && IPAddress.IsLoopback(addr));
            if (!isLoopback)
                return url.Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(lanIpv4))
                return url.Trim().TrimEnd('/');

            var builder = new UriBuilder(uri) { Host = lanIpv4!.Trim() };
            return builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        private void ShowQrZoom()
        {
            if (string.IsNullOrWhiteSpace(_detailQrPayload))
                return;

            System.Windows.Media.Imaging.BitmapSource qr;
            try
            {
                // The zoom view encodes the stored payload again rather than scaling the small
                // image, so modules stay sharp. Stretch.None shows the bitmap at its generated
                // size.
                qr = CompactQrEncoder.ToBitmapSource(_detailQrPayload!, 7, 4);
            }
            catch (Exception ex)
            {
                PanelDialog.Warn(this, "QR-код", "Не удалось построить QR:\n" + ex.Message);
                return;
            }

            var win = new Window
            {
                Title = "Подключить",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = Solid(CSurface),
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Center };
            var qrFrame = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Child = new System.Windows.Controls.Image
                {
                    Source = qr,
                    Stretch = System.Windows.Media.Stretch.None,
                    SnapsToDevicePixels = true
                }
            };
            panel.Children.Add(qrFrame);
            panel.Children.Add(new TextBlock
            {
                Text = "На планшете: Подключение → Сканировать QR",
                Foreground = Solid(CMuted),
                FontSize = 13,
                Margin = new Thickness(0, 14, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            var ok = MakeButton("OK", primary: true, width: 120, height: 40);
            ok.HorizontalAlignment = HorizontalAlignment.Center;
            ok.Click += delegate { win.Close(); };
            panel.Children.Add(ok);

            win.Content = panel;
            win.ShowDialog();
        }

        private void FillCommands(bool enabled)
        {
            _commands.Children.Clear();

            var diag = MakeCommandButton("\uE90F", "Диагностика");
            diag.Margin = new Thickness(0, 0, 0, 8);
            diag.IsEnabled = enabled;
            diag.Opacity = enabled ? 1 : 0.45;
            diag.Click += delegate { ShowDiagnostics(); };
            _commands.Children.Add(diag);

            var reboot = MakeCommandButton("\uE72C", "Перезагрузка");
            reboot.Margin = new Thickness(0, 0, 0, 8);
            reboot.IsEnabled = enabled;
            reboot.Opacity = enabled ? 1 : 0.45;
            reboot.Click += delegate { RequestReboot(); };
            _commands.Children.Add(reboot);

            var incidents = MakeCommandButton("\uE81C", "История инцидентов");
            incidents.Margin = new Thickness(0, 0, 0, 8);
            incidents.IsEnabled = enabled;
            incidents.Opacity = enabled ? 1 : 0.45;
            incidents.Click += delegate { ShowIncidentHistory(); };
            _commands.Children.Add(incidents);

            _blockActionBtn = MakeCommandButton("\uE72E", "Заблокировать");
            _blockActionBtn.Margin = new Thickness(0, 0, 0, 8);
            // Disabled until the first status poll returns and sets the button to block or
            // unblock.
            _blockActionBtn.IsEnabled = false;
            _blockActionBtn.Opacity = 0.45;
            _blockActionUnblock = false;
            // The flag is read at click time. When it is true the kiosk currently carries a block,
            // so the call passes false and unblocks.
            _blockActionBtn.Click += delegate { RequestManualBlock(!_blockActionUnblock); };
            _commands.Children.Add(_blockActionBtn);

            var remove = MakeCommandButton("\uE74D", "Удалить из реестра");
            remove.IsEnabled = enabled;
            remove.Opacity = enabled ? 1 : 0.45;
            remove.Click += delegate { RemoveSelectedFromRegistry(); };
            _commands.Children.Add(remove);

            _commands.Children.Add(new TextBlock
            {
                Text = enabled
                    ? "Разблокировать снимает ручной и инцидент-блок. QR — планшет."
                    : string.Empty,
                Foreground = Solid(CMuted),
                FontSize = 12,
                Margin = new Thickness(2, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = enabled ? Visibility.Visible : Visibility.Collapsed
            });

            if (enabled)
                StartBlockStatusPoll();
            else
                StopBlockStatusPoll();
        }

        /// <summary>
        /// Polls immediately, then every 5 seconds on the UI thread. Any earlier timer is stopped
        /// first so only one runs, and the new generation number is captured for this run.
        /// </summary>
        private void StartBlockStatusPoll()
        {
            StopBlockStatusPoll();
            if (_selected < 0 || _selected >= _kiosks.Count)
                return;

            var gen = _blockPollGen;
            _blockPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _blockPollTimer.Tick += delegate { PollBlockStatus(gen); };
            _blockPollTimer.Start();
            PollBlockStatus(gen);
        }

        private void StopBlockStatusPoll()
        {
            // Bumping the generation makes any timer tick or background poll already in flight
            // drop its result. This holds even when no timer exists yet.
            _blockPollGen++;
            if (_blockPollTimer == null)
                return;

            _blockPollTimer.Stop();
            _blockPollTimer = null;
        }

        /// <summary>
        /// onFinished hook for block commands. It restarts polling only if the window is still
        /// open, nothing else is busy and a kiosk is still selected.
        /// </summary>
        private void ResumeBlockStatusPollIfSelected()
        {
            if (!IsLoaded || _busy)
                return;
            if (_selected < 0 || _selected >= _kiosks.Count)
                return;

            StartBlockStatusPoll();
        }

        /// <summary>
        /// The selected row is captured before the host call so the worker never reads _kiosks.
        /// Host exceptions become a failed status instead of escaping the task.
        /// </summary>
        private void PollBlockStatus(int gen)
        {
            if (gen != _blockPollGen || _busy)
                return;
            if (_selected < 0 || _selected >= _kiosks.Count)
                return;

            var row = _kiosks[_selected];
            var expectedId = row.MonitoringId ?? string.Empty;
            Task.Run(delegate
            {
                KioskBlockStatusDto status;
                // Checked again on the worker thread so a poll that was stopped while queued skips
                // the host call.
                if (gen != _blockPollGen)
                    return;

                try
                {
                    status = _host.GetBlockStatusForKiosk(row);
                }
                catch (Exception ex)
                {
                    status = KioskBlockStatusDto.Fail(ex.Message);
                }

                Dispatcher.BeginInvoke((Action)delegate
                {
                    // Re-checked on the UI thread. A command or a newer poll may have started
                    // while the host call ran, and the status it shows must not be overwritten.
                    if (gen != _blockPollGen || _busy)
                        return;
                    if (_selected < 0 || _selected >= _kiosks.Count)
                        return;
                    // The list may have been reloaded or the selection moved while the request
                    // ran. A status is shown only if it still belongs to the kiosk that is
                    // selected now.
                    if (!string.Equals(_kiosks[_selected].MonitoringId ?? string.Empty, expectedId, StringComparison.OrdinalIgnoreCase))
                        return;
                    ApplyBlockStatusUi(status);
                });
            });
        }

        private void ResetBlockStatusUi(bool loading)
        {
            if (loading)
            {
                _blockStatusText.Text = "Статус: обновление…";
                _blockStatusText.Foreground = Solid(CMuted);
                _blockStatusText.Visibility = Visibility.Visible;
            }
            else
            {
                _blockStatusText.Text = string.Empty;
                _blockStatusText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A null or failed status disables the block button, since whether to block or unblock is
        /// then unknown.
        /// </summary>
        private void ApplyBlockStatusUi(KioskBlockStatusDto status)
        {
            if (status == null || !status.Success)
            {
                _blockStatusText.Text = "Статус: не удалось получить" + (string.IsNullOrWhiteSpace(status?.Message) ? "." : " — " + status!.Message!.Trim());
                _blockStatusText.Foreground = Solid(CMuted);
                _blockStatusText.Visibility = Visibility.Visible;
                if (_blockActionBtn != null)
                {
                    _blockActionBtn.IsEnabled = false;
                    _blockActionBtn.Opacity = 0.45;
                }
                return;
            }

            if (_blockActionBtn != null)
            {
                // The button offers "unblock" only for a manual or incident block. Blocked can be
                // true while neither flag is set; the button then still offers "block" and only
                // the status line shows the block.
                SetBlockActionContent(status.ManualBlocked || status.IncidentBlocked);
                _blockActionBtn.IsEnabled = true;
                _blockActionBtn.Opacity = 1;
            }

            if (status.Blocked)
            {
                var summary = string.IsNullOrWhiteSpace(status.Summary) ? "заблокирован" : status.Summary!.Trim();
                _blockStatusText.Text = "Статус: " + summary;
                _blockStatusText.Foreground = Solid(CAccent);
                _blockStatusText.Visibility = Visibility.Visible;
            }
            else
            {
                _blockStatusText.Text = "Статус: активен";
                _blockStatusText.Foreground = Solid(CMuted);
                _blockStatusText.Visibility = Visibility.Visible;
            }
        }

        private void RequestManualBlock(bool blocked)
        {
            if (_busy || _selected < 0 || _selected >= _kiosks.Count)
                return;

            var row = _kiosks[_selected];
            var name = string.IsNullOrWhiteSpace(row.Name) ? "Киоск" : row.Name.Trim();

            if (blocked)
            {
                if (!PanelDialog.Confirm(this, "Заблокировать киоск?",
                        "Заблокировать «" + name + "» вручную?\n\n" +
                        "Гости не смогут оформлять заказы, пока не разблокируете."))
                    return;

                // Polling stops before the command so a periodic poll cannot overwrite the result.
                // ResumeBlockStatusPollIfSelected restarts it from onFinished, which runs after
                // onSuccess.
                StopBlockStatusPoll();
                RunBusy(
                    "Блокировка…",
                    () => _host.SetManualBlockForKiosk(row, true, "Заблокирован с панели мониторинга.", true),
                    delegate(KioskBlockStatusDto status) { ShowBlockActionResult(true, status); },
                    ResumeBlockStatusPollIfSelected);
                return;
            }

            if (!PanelDialog.Confirm(this, "Разблокировать киоск?",
                    "Разблокировать «" + name + "»?\n\n" +
                    "Снимется ручная блокировка и инцидент-блок (если был).\n" +
                    "Если киоск всё ещё «красный» из‑за ККТ/смены/плагина — в статусе это будет видно."))
                return;

            StopBlockStatusPoll();
            RunBusy(
                "Разблокировка…",
                () => _host.SetManualBlockForKiosk(row, false, null, true),
                delegate(KioskBlockStatusDto status) { ShowBlockActionResult(false, status); },
                ResumeBlockStatusPollIfSelected);
        }

        private void ShowBlockActionResult(bool blocked, KioskBlockStatusDto status)
        {
            var title = blocked ? "Блокировка" : "Разблокировка";
            if (status == null || !status.Success)
            {
                PanelDialog.Warn(this, title, status?.Message ?? "Команда не выполнена.");
                return;
            }

            ApplyBlockStatusUi(status);
            var detail = blocked
                ? "Киоск заблокирован.\n\n" + (status.Summary ?? "—")
                : "Команда разблокировки выполнена.\n\nСейчас: " + (status.Summary ?? "—");
            PanelDialog.Info(this, title, detail);
        }

        private void ShowIncidentHistory()
        {
            if (_busy || _selected < 0 || _selected >= _kiosks.Count)
                return;

            var kiosk = _kiosks[_selected];
            var title = string.IsNullOrWhiteSpace(kiosk.Name)
                ? (kiosk.KioskId ?? "Киоск")
                : kiosk.Name!.Trim();

            RunBusy(
                "История инцидентов…",
                () => FilterIncidentsForKiosk(
                    _host.CollectEnterpriseIncidents(500, false, kiosk.KioskId, kiosk.MonitoringId),
                    kiosk),
                delegate(List<IncidentDto> list) { ShowIncidentHistoryWindow(list ?? new List<IncidentDto>(), title); });
        }

        /// <summary>
        /// Keeps incidents whose kiosk id or monitoring id matches the kiosk, trimmed and
        /// case-insensitive. Empty ids never match. A null kiosk returns all non-null incidents,
        /// and a null or empty input returns a new empty list.
        /// </summary>
        internal static List<IncidentDto> FilterIncidentsForKiosk(IReadOnlyList<IncidentDto> all, PeerKioskCollector.CollectedKiosk kiosk)
        {
            if (all == null || all.Count == 0)
                return new List<IncidentDto>();
            if (kiosk == null)
                return all.Where(i => i != null).ToList();

            var kid = (kiosk.KioskId ?? string.Empty).Trim();
            var mid = (kiosk.MonitoringId ?? string.Empty).Trim();
            return all.Where(i => i != null && IncidentMatchesKiosk(i, kid, mid)).ToList();
        }

        private static bool IncidentMatchesKiosk(IncidentDto incident, string kioskId, string monitoringId)
        {
            var incKid = (incident.KioskId ?? string.Empty).Trim();
            if (kioskId.Length > 0 && incKid.Length > 0
                && string.Equals(incKid, kioskId, StringComparison.OrdinalIgnoreCase))
                return true;

            var incMid = (incident.MonitoringId ?? string.Empty).Trim();
            if (monitoringId.Length > 0 && incMid.Length > 0
                && string.Equals(incMid, monitoringId, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private void ShowIncidentHistoryWindow(IReadOnlyList<IncidentDto> incidents, string kioskTitle)
        {
            var heading = string.IsNullOrWhiteSpace(kioskTitle) ? "Киоск" : kioskTitle.Trim();
            var win = new Window
            {
                Title = "История инцидентов — " + heading,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Width = 560,
                Height = 520,
                MinWidth = 420,
                MinHeight = 360,
                Background = Solid(CBgDeep),
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true,
                FontFamily = new FontFamily("Segoe UI")
            };

            var root = new DockPanel { Margin = new Thickness(18) };
            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            header.Children.Add(new TextBlock
            {
                Text = "ИСТОРИЯ ИНЦИДЕНТОВ",
                Foreground = Solid(CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            header.Children.Add(new TextBlock
            {
                Text = heading,
                Foreground = Solid(CText),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = incidents.Count == 0
                    ? "Пока нет записей по этому киоску"
                    : "Записей: " + incidents.Count,
                Foreground = Solid(CMuted),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var close = MakeButton("Закрыть", primary: true, width: 140, height: 40);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += delegate { win.Close(); };
            actions.Children.Add(close);
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);

            var listStack = new StackPanel();
            var scroll = MakeDarkScrollViewer(listStack);

            if (incidents.Count == 0)
            {
                listStack.Children.Add(new TextBlock
                {
                    Text = "Инцидентов пока нет. Ошибки киосков появятся здесь автоматически.",
                    Foreground = Solid(CMuted),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4)
                });
            }
            else
            {
                foreach (var item in incidents)
                {
                    if (item == null)
                        continue;
                    listStack.Children.Add(BuildIncidentRow(item));
                }
            }

            root.Children.Add(scroll);
            win.Content = root;
            win.ShowDialog();
        }

        private Border BuildIncidentRow(IncidentDto item)
        {
            // Any severity other than "warning" or "info" after normalisation is drawn in the
            // failure red.
            var sev = Core.IncidentSeverity.Normalize(item.Severity);
            var dotColor = sev == "warning"
                ? Color.FromRgb(224, 192, 90)
                : sev == "info"
                    ? CMuted
                    : Color.FromRgb(224, 108, 108);

            var card = MakeSurface();
            card.Margin = new Thickness(0, 0, 0, 8);
            card.Padding = new Thickness(12, 10, 12, 10);

            var row = new DockPanel();
            var dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Solid(dotColor),
                Margin = new Thickness(0, 5, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);

            var status = new TextBlock
            {
                Text = item.Active ? "активен" : "снят",
                Foreground = Solid(item.Active ? Color.FromRgb(240, 154, 154) : CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(status, Dock.Right);
            row.Children.Add(status);

            var text = new StackPanel();
            var who = string.IsNullOrWhiteSpace(item.KioskName)
                ? (item.KioskId ?? "Киоск")
                : item.KioskName!.Trim();
            if (!string.IsNullOrWhiteSpace(item.SourceTerminalName))
                who += " · " + item.SourceTerminalName!.Trim();

            text.Children.Add(new TextBlock
            {
                Text = who,
                Foreground = Solid(CText),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            text.Children.Add(new TextBlock
            {
                Text = item.Message ?? "—",
                Foreground = Solid(CText),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            var meta = FormatIncidentWhen(item.At);
            if (!string.IsNullOrWhiteSpace(item.EventType))
                meta += " · " + item.EventType!.Trim();
            text.Children.Add(new TextBlock
            {
                Text = meta,
                Foreground = Solid(CMuted),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0)
            });

            row.Children.Add(text);
            card.Child = row;
            return card;
        }

        /// <summary>
        /// Parsable timestamps are shown in local time as "dd.MM.yyyy HH:mm". Anything else is
        /// shown as given, trimmed.
        /// </summary>
        private static string FormatIncidentWhen(string? at)
        {
            if (string.IsNullOrWhiteSpace(at))
                return "—";
            if (DateTimeOffset.TryParse(at, out var when))
                return when.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            return at!.Trim();
        }

        private void RequestReboot()
        {
            if (_busy || _selected < 0 || _selected >= _kiosks.Count)
                return;

            var k = _kiosks[_selected];
            var name = string.IsNullOrWhiteSpace(k.Name) ? "Киоск" : k.Name.Trim();
            var terminal = string.IsNullOrWhiteSpace(k.SourceTerminalName)
                ? (k.Local ? "эта касса" : "касса киоска")
                : k.SourceTerminalName!.Trim();

            var warn = k.Local
                ? "Открытые заказы на этой кассе могут прерваться."
                : "Открытые заказы на кассе «" + terminal + "» могут прерваться.";

            if (!PanelDialog.Confirm(this, "Перезагрузить кассу?",
                    "Перезагрузить Windows на кассе «" + terminal + "» (киоск «" + name + "»)?\n\n" +
                    "Компьютер кассы выключится и включится снова примерно через 15 секунд.\n" +
                    warn))
                return;

            RunBusy(
                "Перезагрузка…",
                () => _host.RequestRebootForKiosk(k, 15),
                delegate(Core.RebootTerminalCommand.Result result)
                {
                    if (result == null || !result.Success)
                    {
                        PanelDialog.Warn(this, "Перезагрузка",
                            result?.Message ?? "Касса отклонила команду перезагрузки.");
                        return;
                    }

                    PanelDialog.Info(this, "Перезагрузка",
                        result.Message ?? ("Касса «" + terminal + "» перезагрузится через " + result.DelaySeconds + " сек."));
                });
        }

        private void RefreshLiveness()
        {
            _liveness.Clear();
            var map = ProbeLivenessMap(_kiosks);
            foreach (var kv in map)
                _liveness[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Only local kiosks with a monitoring id are probed, keyed by that id case-insensitively.
        /// A probe that throws is stored as dead, so one failure does not stop the rest.
        /// </summary>
        private Dictionary<string, KioskLiveness.Result> ProbeLivenessMap(IReadOnlyList<PeerKioskCollector.CollectedKiosk> kiosks)
        {
            var map = new Dictionary<string, KioskLiveness.Result>(StringComparer.OrdinalIgnoreCase);
            if (kiosks == null)
                return map;

            foreach (var k in kiosks)
            {
                if (k == null || !k.Local)
                    continue;
                var monId = (k.MonitoringId ?? string.Empty).Trim();
                if (monId.Length == 0)
                    continue;
                try
                {
                    map[monId] = _host.ProbeLocalKiosk(monId, 600);
                }
                catch (Exception ex)
                {
                    map[monId] = KioskLiveness.Result.Dead(ex.Message, false, false);
                }
            }
            return map;
        }

        /// <summary>
        /// Online and offline counts cover local kiosks only. A local kiosk with no liveness entry
        /// counts as offline here, even though its dot shows "unknown".
        /// </summary>
        private string FormatStatusLine()
        {
            if (_kiosks.Count == 0)
                return "Киосков пока нет";

            var local = 0;
            int online = 0;
            int offline = 0;
            foreach (var k in _kiosks)
            {
                if (k == null || !k.Local)
                    continue;
                local++;
                if (_liveness.TryGetValue(k.MonitoringId ?? "", out var r) && r.Alive)
                    online++;
                else
                    offline++;
            }

            var total = FormatKioskCount(_kiosks.Count);
            if (local == 0)
                return total;

            return total + " · локально: " + online + " online / " + offline + " offline";
        }

        /// <summary>
        /// Remote kiosks are always muted because they are never probed from here. A local kiosk
        /// without a probe result gets the accent colour, a dead one red and an alive one green.
        /// </summary>
        private Color LivenessDotColor(PeerKioskCollector.CollectedKiosk k)
        {
            if (k == null || !k.Local)
                return CMuted;
            if (!_liveness.TryGetValue(k.MonitoringId ?? "", out var r))
                return CAccent;
            if (!r.Alive)
                return Color.FromRgb(224, 108, 108);
            return Color.FromRgb(107, 196, 107);
        }

        private void ShowDiagnostics()
        {
            if (_busy || _selected < 0 || _selected >= _kiosks.Count)
                return;

            var k = _kiosks[_selected];
            var name = string.IsNullOrWhiteSpace(k.Name) ? "Киоск" : k.Name.Trim();
            var monitoringId = k.MonitoringId;

            RunBusy(
                "Диагностика…",
                () => _host.GetDeviceStatusForKiosk(k, true),
                delegate(DeviceStatusResponse status)
                {
                    // The diagnostics response may list several kiosks. Only the entry whose
                    // monitoring id matches the selected row, case-insensitively, is used.
                    var kiosk = status?.Kiosks?.FirstOrDefault(x =>
                        string.Equals(x.MonitoringId, monitoringId, StringComparison.OrdinalIgnoreCase));
                    if (kiosk != null)
                    {
                        // The kiosk counts as alive if either the UI or the TCP check is up. The
                        // device's own UI message, when present, replaces the generic text.
                        var alive = kiosk.UiUp == true || kiosk.TcpUp == true;
                        var message = alive ? "device_status OK" : "device_status: нет ответа UI/TCP";
                        if (!string.IsNullOrWhiteSpace(kiosk.UiMessage))
                            message = kiosk.UiMessage!.Trim();
                        _liveness[monitoringId ?? ""] = alive
                            ? KioskLiveness.Result.Ok(message, kiosk.UiLatencyMs)
                            : KioskLiveness.Result.Dead(message, false, false);
                        _status.Text = FormatStatusLine();
                        // Rebinding rebuilds the cards with the new liveness colour. It re-selects
                        // the same index and so restarts block polling.
                        BindList();
                    }

                    ShowDiagnosticsWindow(name, status, kiosk);
                });
        }

        private void ShowDiagnosticsWindow(string? kioskName, DeviceStatusResponse? status, DeviceKioskStatus? kiosk)
        {
            var summary = EvaluateDiagnosticsSummary(status, kiosk);

            var win = new Window
            {
                Title = "Диагностика",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 420,
                MaxWidth = 520,
                Background = Solid(CBgDeep),
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(22) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            header.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Background = Solid(DiagBadgeBackground(summary)),
                Child = new TextBlock
                {
                    Text = DiagBadgeText(summary),
                    Foreground = Solid(DiagTextColor(summary)),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                }
            });
            DockPanel.SetDock(header.Children[0], Dock.Right);

            var titles = new StackPanel();
            titles.Children.Add(new TextBlock
            {
                Text = "ДИАГНОСТИКА",
                Foreground = Solid(CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            titles.Children.Add(new TextBlock
            {
                Text = kioskName ?? "Киоск",
                Foreground = Solid(CText),
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 12, 0)
            });
            var metaParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(kiosk?.PluginVersion))
                metaParts.Add("плагин " + kiosk!.PluginVersion!.Trim());
            if (!string.IsNullOrWhiteSpace(kiosk?.KioskId))
                metaParts.Add(kiosk!.KioskId!.Trim());
            if (metaParts.Count > 0)
            {
                titles.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", metaParts),
                    Foreground = Solid(CMuted),
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 12, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            header.Children.Add(titles);
            panel.Children.Add(header);

            panel.Children.Add(SectionLabel("На этой кассе"));
            var localSurface = MakeSurface();
            localSurface.Margin = new Thickness(0, 8, 0, 16);
            var localStack = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            var serviceRows = 0;
            if (status?.Services != null)
            {
                foreach (var svc in status.Services)
                {
                    if (svc == null || string.Equals(svc.Id, "ui", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var level = ServiceDiagLevel(svc);
                    localStack.Children.Add(BuildStatusRow(
                        ServiceTitle(svc.Id),
                        FormatDiagLevel(level, optional: IsOptionalService(svc.Id)),
                        level,
                        ServiceHint(svc.Id, level)));
                    serviceRows++;
                }
            }
            if (serviceRows == 0)
            {
                localStack.Children.Add(new TextBlock
                {
                    Text = "Нет данных по сервисам",
                    Foreground = Solid(CMuted),
                    FontSize = 13
                });
            }
            localSurface.Child = localStack;
            panel.Children.Add(localSurface);

            panel.Children.Add(SectionLabel("Планшет"));
            var netSurface = MakeSurface();
            netSurface.Margin = new Thickness(0, 8, 0, 18);
            var netStack = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            if (kiosk == null)
            {
                netStack.Children.Add(new TextBlock
                {
                    Text = "Киоск не найден в ответе диагностики",
                    Foreground = Solid(CMuted),
                    FontSize = 13
                });
            }
            else
            {
                var pluginLevel = UpToLevel(kiosk.TcpUp, optional: false);
                netStack.Children.Add(BuildStatusRow(
                    "Плагин на кассе",
                    FormatDiagLevel(pluginLevel, optional: false),
                    pluginLevel,
                    "связь кассы с модулем киоска"));
                var uiLevel = UpToLevel(kiosk.UiUp, optional: false);
                var uiHint = uiLevel != DiagLevel.Ok
                    ? (!string.IsNullOrWhiteSpace(kiosk.UiMessage)
                        ? kiosk.UiMessage!.Trim()
                        : "приложение на планшете не ответило")
                    : (kiosk.UiLatencyMs.HasValue
                        ? "ответ за " + kiosk.UiLatencyMs.Value + " мс"
                        : "экран киоска отвечает");
                netStack.Children.Add(BuildStatusRow(
                    "Экран планшета",
                    FormatDiagLevel(uiLevel, optional: false),
                    uiLevel,
                    uiHint));
            }
            netSurface.Child = netStack;
            panel.Children.Add(netSurface);

            var close = MakeButton("OK", primary: true, width: 140, height: 40);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += delegate { win.Close(); };
            panel.Children.Add(close);

            win.Content = panel;
            win.ShowDialog();
        }

        /// <summary>
        /// The summary badge shows the worst level across every service except "ui", plus the
        /// kiosk's TCP and UI checks. The tablet screen is rated from the kiosk row, not from the
        /// "ui" service entry.
        /// </summary>
        private static DiagLevel EvaluateDiagnosticsSummary(DeviceStatusResponse? status, DeviceKioskStatus? kiosk)
        {
            var worst = DiagLevel.Ok;
            if (status?.Services != null)
            {
                foreach (var svc in status.Services)
                {
                    if (svc == null || string.Equals(svc.Id, "ui", StringComparison.OrdinalIgnoreCase))
                        continue;
                    worst = Worse(worst, ServiceDiagLevel(svc));
                }
            }

            if (kiosk != null)
            {
                worst = Worse(worst, UpToLevel(kiosk.TcpUp, optional: false));
                worst = Worse(worst, UpToLevel(kiosk.UiUp, optional: false));
            }

            return worst;
        }

        /// <summary>
        /// On equal rank the first argument is kept, so the fold in EvaluateDiagnosticsSummary
        /// stays stable.
        /// </summary>
        private static DiagLevel Worse(DiagLevel a, DiagLevel b)
            => Rank(a) >= Rank(b) ? a : b;

        /// <summary>
        /// Order is Fail &gt; Warn &gt; Unknown &gt; Ok. One unchecked item with nothing worse
        /// gives the "Частично" badge, never "all OK".
        /// </summary>
        private static int Rank(DiagLevel level)
        {
            switch (level)
            {
                case DiagLevel.Fail: return 3;
                case DiagLevel.Warn: return 2;
                case DiagLevel.Unknown: return 1;
                default: return 0;
            }
        }

        private static DiagLevel ServiceDiagLevel(DeviceServiceStatus? svc)
        {
            if (svc == null)
                return DiagLevel.Unknown;
            return UpToLevel(svc.Up, IsOptionalService(svc.Id));
        }

        /// <summary>
        /// Null means the check was not run (Unknown). False is only a warning for optional
        /// services and a failure otherwise.
        /// </summary>
        private static DiagLevel UpToLevel(bool? up, bool optional)
        {
            if (up == null)
                return DiagLevel.Unknown;
            if (up == true)
                return DiagLevel.Ok;
            return optional ? DiagLevel.Warn : DiagLevel.Fail;
        }

        /// <summary>
        /// "scanner" is the only optional service. Its absence is reported as "not used" instead of
        /// a failure.
        /// </summary>
        private static bool IsOptionalService(string? id)
            => string.Equals(id, "scanner", StringComparison.OrdinalIgnoreCase);

        private static UIElement BuildStatusRow(string title, string statusText, DiagLevel level, string? detail)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var dot = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 4, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Background = Solid(DiagDotColor(level))
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);

            var statusTb = new TextBlock
            {
                Text = statusText ?? "—",
                Foreground = Solid(DiagTextColor(level)),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(statusTb, Dock.Right);
            row.Children.Add(statusTb);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = title ?? "—",
                Foreground = Solid(CText),
                FontSize = 14
            });
            if (!string.IsNullOrWhiteSpace(detail))
            {
                text.Children.Add(new TextBlock
                {
                    Text = detail!.Trim(),
                    Foreground = Solid(CMuted),
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            row.Children.Add(text);
            return row;
        }

        private static string ServiceTitle(string? id)
        {
            switch ((id ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "ssp":
                    return "Сервис киоска";
                case "iiko":
                    return "Сервис iiko";
                case "scanner":
                    return "Сканер";
                case "ui":
                    return "Экран планшета";
                case "host":
                    return "Касса iikoFront";
                case "agent":
                    return "Мониторинг";
                default:
                    return string.IsNullOrWhiteSpace(id) ? "Сервис" : id!;
            }
        }

        private static string? ServiceHint(string? id, DiagLevel level)
        {
            switch ((id ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "ssp":
                    return "приём заказов и API для планшета";
                case "iiko":
                    return "обновление меню";
                case "scanner":
                    return level == DiagLevel.Warn || level == DiagLevel.Fail
                        ? "необязательно — если сканера нет, это нормально"
                        : "сканер штрихкодов / QR";
                case "host":
                    return "программа кассы запущена";
                case "agent":
                    return "этот плагин мониторинга";
                default:
                    return null;
            }
        }

        private static string FormatDiagLevel(DiagLevel level, bool optional)
        {
            switch (level)
            {
                case DiagLevel.Ok:
                    return "OK";
                case DiagLevel.Warn:
                    return optional ? "не используется" : "внимание";
                case DiagLevel.Fail:
                    return "нет ответа";
                default:
                    return "не проверялось";
            }
        }

        private static string DiagBadgeText(DiagLevel level)
        {
            switch (level)
            {
                case DiagLevel.Ok:
                    return "Всё в порядке";
                case DiagLevel.Warn:
                    return "Есть замечания";
                case DiagLevel.Fail:
                    return "Есть проблемы";
                default:
                    return "Частично";
            }
        }

        private static Color DiagBadgeBackground(DiagLevel level)
        {
            switch (level)
            {
                case DiagLevel.Ok:
                    return Color.FromRgb(46, 74, 50);
                case DiagLevel.Warn:
                    return Color.FromRgb(74, 66, 46);
                case DiagLevel.Fail:
                    return Color.FromRgb(74, 46, 46);
                default:
                    return Color.FromRgb(58, 60, 58);
            }
        }

        private static Color DiagDotColor(DiagLevel level)
        {
            switch (level)
            {
                case DiagLevel.Ok:
                    return Color.FromRgb(107, 196, 107);
                case DiagLevel.Warn:
                    return Color.FromRgb(224, 192, 90);
                case DiagLevel.Fail:
                    return Color.FromRgb(224, 108, 108);
                default:
                    return CMuted;
            }
        }

        private static Color DiagTextColor(DiagLevel level)
        {
            switch (level)
            {
                case DiagLevel.Ok:
                    return Color.FromRgb(143, 217, 143);
                case DiagLevel.Warn:
                    return Color.FromRgb(232, 208, 122);
                case DiagLevel.Fail:
                    return Color.FromRgb(240, 154, 154);
                default:
                    return CMuted;
            }
        }

        private void RemoveSelectedFromRegistry()
        {
            if (_busy || _selected < 0 || _selected >= _kiosks.Count)
                return;

            var k = _kiosks[_selected];
            var name = string.IsNullOrWhiteSpace(k.Name) ? "Киоск" : k.Name.Trim();
            var scope = k.Local ? "локального реестра этой кассы" : "реестра кассы «" + (k.SourceTerminalName ?? "?") + "»";

            if (!PanelDialog.Confirm(this, "Удалить из реестра?",
                    "Удалить «" + name + "» (" + k.KioskId + ") из " + scope + "?\n\n" +
                    "Плагин на диске не трогаем — только запись в БД агента.\n" +
                    "Если киоск жив, он зарегистрируется снова при старте."))
            {
                return;
            }

            RunBusy(
                "Удаление из реестра…",
                () => _host.TryRemoveKiosk(k),
                delegate(bool ok)
                {
                    // False from the host is reported as the record already being gone from the
                    // registry. Success reloads the whole list.
                    if (!ok)
                    {
                        PanelDialog.Warn(this, "Удаление", "Не удалось удалить — записи уже нет в реестре.");
                        return;
                    }
                    Reload();
                });
        }

        /// <summary>
        /// Runs only when this terminal is not the leader. Every exception is logged and swallowed
        /// so opening or refreshing the panel never fails on it.
        /// </summary>
        private void ReconcileFollowerQuietly()
        {
            try
            {
                var snap = _host.GetLeadershipSnapshot();
                if (string.Equals(snap.Role, "leader", StringComparison.OrdinalIgnoreCase))
                    return;

                var self = HostIdentity.Capture();
                var follower = PeerKioskCollector.TryReconcileFollowerState(_host.UniqueId, self.TerminalId, snap);
                if (follower != null)
                    _host.TryApplyLeadership(follower);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: panel leader probe: " + ex.Message);
            }
        }

        /// <summary>
        /// Only a literal JSON true in "success" counts. Blank, unparsable or missing responses are
        /// treated as failure.
        /// </summary>
        private static bool IsSuccess(string responseJson)
        {
            try
            {
                var obj = string.IsNullOrWhiteSpace(responseJson) ? null : JObject.Parse(responseJson);
                return obj?.Value<bool?>("success") == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives each list entry a distinct label. Base labels that collide (case-insensitively)
        /// get a running number in list order, and unique ones stay bare. ["A", "a", "B"] becomes
        /// "A (1)", "a (2)", "B".
        /// </summary>
        private static List<string> BuildLabels(IReadOnlyList<PeerKioskCollector.CollectedKiosk> kiosks)
        {
            var bases = kiosks.Select(FormatLabel).ToList();
            var baseCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in bases)
            {
                baseCounts.TryGetValue(b, out var n);
                baseCounts[b] = n + 1;
            }

            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var labels = new List<string>(bases.Count);
            foreach (var b in bases)
            {
                baseCounts.TryGetValue(b, out var n);
                if (n <= 1)
                {
                    labels.Add(b);
                    continue;
                }

                seen.TryGetValue(b, out var dup);
                dup++;
                seen[b] = dup;
                labels.Add(b + " (" + dup + ")");
            }

            return labels;
        }

        /// <summary>
        /// Remote kiosks are not probed from here; their tooltip points to the agent on their own
        /// terminal.
        /// </summary>
        private string LivenessTooltip(PeerKioskCollector.CollectedKiosk k)
        {
            if (k == null || !k.Local)
                return "На другой кассе — диагностика через агент той кассы";
            if (!_liveness.TryGetValue(k.MonitoringId ?? "", out var r))
                return "Статус неизвестен";
            return (r.Alive ? "Online: " : "Offline: ") + r.Message;
        }

        private CheckBox BuildNotifyIikoCheckBox()
        {
            var cb = new CheckBox
            {
                Content = "Получать уведомления об ошибках киосков в iiko",
                IsChecked = _host.IsNotifyIikoEnabled(),
                Foreground = Solid(CText),
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Each toggle writes the setting through to the host immediately. There is no separate
            // save step.
            cb.Checked += delegate { _host.SetNotifyIikoEnabled(true); };
            cb.Unchecked += delegate { _host.SetNotifyIikoEnabled(false); };
            return cb;
        }

        /// <summary>
        /// Russian plural forms. A last digit of 1, outside 11, uses the singular (1, 21 → "21 киоск").
        /// A last digit of 2–4, outside 12–14, takes "киоска" (3 → "3 киоска", 22 → "22 киоска", 13 →
        /// "13 киосков"). Everything else takes "киосков".
        /// </summary>
        private static string FormatKioskCount(int n)
        {
            if (n % 10 == 1 && n % 100 != 11)
                return n + " киоск на точке";

            var mod10 = n % 10;
            var mod100 = n % 100;
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20))
                return n + " киоска на точке";

            return n + " киосков на точке";
        }

        private static string? FormatUiPlatform(string? uiPlatform)
        {
            var key = (uiPlatform ?? string.Empty).Trim().ToLowerInvariant();
            if (key == "android")
                return "Android";
            if (key == "windows")
                return "Windows";
            return null;
        }

        /// <summary>
        /// Label precedence: name plus kiosk id, else name plus plugin folder, else name plus
        /// terminal name. The terminal name is left out when it and the name contain one another.
        /// Parts equal to the name are never repeated.
        /// </summary>
        private static string FormatLabel(PeerKioskCollector.CollectedKiosk k)
        {
            var name = string.IsNullOrWhiteSpace(k.Name) ? "Киоск" : k.Name.Trim();
            var kioskUuid = (k.KioskId ?? string.Empty).Trim();
            if (kioskUuid.Length > 0 && !string.Equals(name, kioskUuid, StringComparison.OrdinalIgnoreCase))
                return name + " · " + kioskUuid;

            var plugin = PluginFolderName(k.PluginPath);
            if (plugin != null && !string.Equals(name, plugin, StringComparison.OrdinalIgnoreCase))
                return name + " · " + plugin;

            var source = (k.SourceTerminalName ?? string.Empty).Trim();
            if (source.Length == 0
                || string.Equals(name, source, StringComparison.OrdinalIgnoreCase)
                || name.IndexOf(source, StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return name;
            }

            return name + " · " + source;
        }

        /// <summary>
        /// Trailing separators are trimmed first so "C:\Plugins\Kiosk\" yields "Kiosk". Paths that
        /// Path.GetFileName rejects give null instead of throwing.
        /// </summary>
        private static string? PluginFolderName(string? pluginPath)
        {
            var raw = (pluginPath ?? string.Empty).Trim().TrimEnd('\\', '/');
            if (raw.Length == 0)
                return null;
            try
            {
                var folder = Path.GetFileName(raw);
                return string.IsNullOrWhiteSpace(folder) ? null : folder;
            }
            catch
            {
                return null;
            }
        }

        private static string? ShortMonitoringId(string? monitoringId)
        {
            var id = (monitoringId ?? string.Empty).Trim();
            if (id.Length == 0)
                return null;
            if (id.Length <= 12)
                return id;
            // Ids longer than 12 characters become the first 8, an ellipsis and the last 4. A
            // 36-character id shrinks to 13 characters.
            return id.Substring(0, 8) + "…" + id.Substring(id.Length - 4);
        }

        private void RefreshAgentIdLabel()
        {
            try
            {
                _agentUniqueId = _host.UniqueId ?? string.Empty;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: uniqueId for panel: " + ex.Message);
                _agentUniqueId = string.Empty;
            }

            if (_agentIdText != null)
                _agentIdText.Text = string.IsNullOrEmpty(_agentUniqueId) ? "—" : _agentUniqueId;

            if (_agentVersionText != null)
            {
                // A blank version is shown as "v—".
                var version = CloudAgentClient.AgentVersion();
                _agentVersionText.Text = string.IsNullOrWhiteSpace(version)
                    ? "v—"
                    : "v" + version!.Trim();
            }

            // The id text is trimmed at its maximum width, so the tooltip carries the full value.
            if (_agentIdText != null && !string.IsNullOrEmpty(_agentUniqueId))
                _agentIdText.ToolTip = _agentUniqueId;
        }

        private Border BuildAgentIdBox(out TextBlock idText, out TextBlock versionText)
        {
            versionText = new TextBlock
            {
                Text = "—",
                Foreground = Solid(CAccent),
                FontSize = 12,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Версия агента"
            };
            idText = new TextBlock
            {
                Text = "—",
                Foreground = Solid(CMuted),
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
                ToolTip = "ID агента"
            };

            var copy = MakeButton("Копировать", primary: false, width: double.NaN, height: 28);
            copy.FontSize = 11;
            copy.Padding = new Thickness(12, 0, 12, 0);
            copy.MinWidth = 0;
            copy.Margin = new Thickness(10, 0, 0, 0);
            copy.VerticalAlignment = VerticalAlignment.Center;
            copy.Click += delegate { CopyAgentId(); };

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(versionText);
            row.Children.Add(new TextBlock
            {
                Text = "·",
                Foreground = Solid(CMuted),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            row.Children.Add(idText);
            row.Children.Add(copy);

            return new Border
            {
                Background = Solid(CSurface),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Child = row,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// An empty id is refreshed once before giving up, since the host may not have had it when
        /// the window opened.
        /// </summary>
        private void CopyAgentId()
        {
            var id = (_agentUniqueId ?? string.Empty).Trim();
            if (id.Length == 0)
            {
                RefreshAgentIdLabel();
                id = (_agentUniqueId ?? string.Empty).Trim();
            }

            if (id.Length == 0)
            {
                PanelDialog.Info(this, "ID агента", "ID агента пока недоступен.");
                return;
            }

            try
            {
                Clipboard.SetText(id);
                _status.Text = "ID скопирован";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("MonitoringAgent: clipboard: " + ex.Message);
                PanelDialog.Warn(this, "Копирование", "Не удалось скопировать ID.\n" + id);
            }
        }

        private static Border MakeSurface()
        {
            return new Border
            {
                Background = Solid(CSurface),
                CornerRadius = new CornerRadius(12)
            };
        }

        private static ScrollViewer MakeDarkScrollViewer(UIElement content, Thickness? margin = null)
        {
            var scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Brushes.Transparent,
                Padding = new Thickness(0, 0, 2, 0),
                Focusable = false
            };
            if (margin.HasValue)
                scroll.Margin = margin.Value;
            // Keyed by type, so the style applies implicitly to every scroll bar inside this
            // viewer only.
            scroll.Resources[typeof(ScrollBar)] = BuildDarkScrollBarStyle();
            return scroll;
        }

        private static Style BuildDarkScrollBarStyle()
        {
            // A template holding only a Track with a thin thumb. Reversed direction puts the
            // minimum at the top of a vertical bar.
            const string trackXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                    TargetType='{x:Type ScrollBar}'>
                <Grid Background='Transparent'>
                  <Track x:Name='PART_Track' IsDirectionReversed='True' Focusable='False'>
                    <Track.Thumb>
                      <Thumb Focusable='False' IsTabStop='False' MinHeight='28'>
                        <Thumb.Template>
                          <ControlTemplate TargetType='{x:Type Thumb}'>
                            <Border CornerRadius='3' Margin='1,0' Background='#889A9E96'/>
                          </ControlTemplate>
                        </Thumb.Template>
                      </Thumb>
                    </Track.Thumb>
                  </Track>
                </Grid>
              </ControlTemplate>";
            var template = (ControlTemplate)XamlReader.Parse(trackXaml);

            var style = new Style(typeof(ScrollBar))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(FrameworkElement.WidthProperty, 7.0),
                    new Setter(Control.TemplateProperty, template)
                }
            };

            // The base style fixes a 7-pixel width for vertical bars. Horizontal bars swap that
            // for a 7-pixel height with automatic width.
            var horizontal = new Trigger
            {
                Property = ScrollBar.OrientationProperty,
                Value = Orientation.Horizontal
            };
            horizontal.Setters.Add(new Setter(FrameworkElement.WidthProperty, double.NaN));
            horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, 7.0));
            style.Triggers.Add(horizontal);

            return style;
        }

        private static TextBlock SectionLabel(string text)
        {
            return new TextBlock
            {
                Text = text.ToUpperInvariant(),
                Foreground = Solid(CMuted),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
        }

        private static Button MakeButton(string text, bool primary, double width, double height)
        {
            var b = new Button
            {
                Content = text,
                Height = height,
                Foreground = Solid(primary ? CBgDeep : CText),
                Background = Solid(primary ? CAccent : CSurfaceRaised),
                BorderBrush = Solid(primary ? Brushes.Transparent.Color : CLine),
                BorderThickness = new Thickness(primary ? 0 : 1),
                FontSize = 15,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand,
                Padding = new Thickness(18, 0, 18, 0)
            };
            // NaN width leaves the button sized to its content.
            if (!double.IsNaN(width))
                b.Width = width;
            b.Template = BuildButtonTemplate(primary);
            return b;
        }

        private static Button MakeCommandButton(string glyph, string text)
        {
            var b = MakeButton(text, primary: false, width: double.NaN, height: 40);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Padding = new Thickness(16, 0, 16, 0);
            b.Content = BuildCommandContent(glyph, text);
            return b;
        }

        private void SetBlockActionContent(bool unblock)
        {
            _blockActionUnblock = unblock;
            if (_blockActionBtn == null)
                return;

            _blockActionBtn.Content = BuildCommandContent(unblock ? "\uE785" : "\uE72E", unblock ? "Разблокировать" : "Заблокировать");
        }

        private static FrameworkElement BuildCommandContent(string glyph, string text)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(new TextBlock
            {
                Text = glyph ?? string.Empty,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Opacity = 0.92
            });
            stack.Children.Add(new TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center
            });
            return stack;
        }

        private static ControlTemplate BuildButtonTemplate(bool primary)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Targets the template border by name so hover changes only the drawn background, not
            // the button's Background value.
            hover.Setters.Add(new Setter
            {
                TargetName = "bd",
                Property = Border.BackgroundProperty,
                Value = primary
                    ? Solid(Color.FromRgb(238, 241, 154))
                    : Solid(Color.FromRgb(64, 68, 64))
            });
            template.Triggers.Add(hover);

            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);

            return template;
        }

        /// <summary>
        /// Walks the visual tree upward from the click source, including the source itself. Returns
        /// null when no ancestor of that type exists.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : class
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Brushes are frozen so they can be shared between elements and threads and need no change
        /// tracking.
        /// </summary>
        private static SolidColorBrush Solid(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        private enum DiagLevel
        {
            Ok,
            Warn,
            Fail,
            Unknown
        }
    }
}
