/*
 * Builds WPF elements in code for the screens. Each helper creates a control, applies a style or
 * brush looked up by key in the application's resources, attaches the caller's callback, and
 * returns the element for the caller to nest. Res, Brush and Style form the shared lookup path, so
 * every key named here must be defined in Application.Current.Resources before any builder runs.
 * Page, Card, Setting and ToggleRow compose the smaller helpers, and the callbacks are attached
 * only after the initial value is set, so constructing a control never reports a change. Two
 * helpers go outside WPF, to a Windows Forms folder picker and to Explorer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SakatsukuLauncher
{
    // 화면들이 함께 쓰는 화면 부품 도구. 색과 스타일은 앱 리소스에서 가져오고,
    // 여기서는 "어떤 부품을 놓을지"를 정한다.
    public static class Ui
    {
        public static T Res<T>(string key)
        {
            // A key holding some other type throws InvalidCastException here, while a key that is
            // not defined comes back as null for Brush and Style.
            return (T)Application.Current.Resources[key];
        }

        public static Brush Brush(string key)   { return Res<Brush>(key); }
        public static Style Style(string key)   { return Res<Style>(key); }

        // 글씨. 모양은 스타일 이름으로 고른다.
        public static TextBlock Text(string text, string style = "Body")
        {
            return new TextBlock { Text = text, Style = Style(style) };
        }

        public static TextBlock Icon(string glyph, double size = 16, Brush brush = null)
        {
            // The local FontSize overrides any size set by the Icon style, and the Foreground is
            // replaced only when a brush is passed, so a null brush keeps the style's colour.
            var t = new TextBlock { Text = glyph, Style = Style("Icon"), FontSize = size };
            if (brush != null) t.Foreground = brush;
            return t;
        }

        // 화면 하나의 껍데기: 큰 제목, 설명, 그 아래 내용. 높이가 넘치면
        // 세로로 굴러가게 감싼다.
        public static FrameworkElement Page(string title, string subtitle, params UIElement[] content)
        {
            var page = new StackPanel { Margin = new Thickness(16, 8, 16, 24) };
            page.Children.Add(Text(title, "H1"));
            // The title is always added, but a null subtitle leaves out the caption and its
            // 20-pixel gap, so the content sits directly under the heading.
            if (subtitle != null)
            {
                var sub = Text(subtitle, "Caption");
                sub.Margin = new Thickness(0, 4, 0, 20);
                page.Children.Add(sub);
            }
            foreach (var element in content) page.Children.Add(element);
            // With Auto, the scroll bar appears only when the stacked content is taller than the
            // space the page is given.
            return new ScrollViewer
            {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
        }

        // 카드: 제목과 그 아래 내용을 둥근 상자 하나로 묶는다.
        public static Border Card(string title, params UIElement[] children)
        {
            var panel = new StackPanel();
            // With a null title, the card holds only the children.
            if (title != null) panel.Children.Add(Text(title, "H2"));
            foreach (var child in children) panel.Children.Add(child);
            return new Border { Style = Style("Card"), Child = panel };
        }

        // 줄 하나: 왼쪽에 이름과 설명, 오른쪽에 값을 놓은 가로 배치.
        public static FrameworkElement Setting(string label, string hint, UIElement control)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // The first column is star-sized and takes the remaining width, while the Auto column
            // fits the control, which pushes the control to the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            var name = Text(label, "Body");
            name.FontWeight = FontWeights.SemiBold;
            text.Children.Add(name);
            if (hint != null)
            {
                var sub = Text(hint, "Caption");
                sub.Margin = new Thickness(0, 2, 0, 0);
                text.Children.Add(sub);
            }
            grid.Children.Add(text);

            // Only a FrameworkElement has VerticalAlignment, so a plain UIElement keeps its
            // default alignment.
            var element = control as FrameworkElement;
            if (element != null) element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        // 줄 통째가 버튼인 스위치: 줄 어디를 누르든 토글되고, 상태는 켜짐/꺼짐 글씨로 보인다.
        public static FrameworkElement ToggleRow(string label, string hint, bool on, Action<bool> changed)
        {
            // Delegates with no extra element, so the label and hint are the only things under the
            // switch.
            return ToggleRow(label, hint, on, changed, null);
        }

        // 이름, 설명, 스위치에 더해 덧붙일 요소(슬라이더, 버튼 등)를 받는 가로 줄
        public static FrameworkElement ToggleRow(string label, string hint, bool on, Action<bool> changed, UIElement extra)
        {
            // 줄 통째가 버튼: 켜면 둥근 틀과 바탕 색이 바뀐다.
            var tile = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
            };
            var grid = new Grid();
            // Column 0 holds the switch, column 1 holds the state text at a fixed 44-pixel width
            // so on and off take the same space, and the star column takes the label.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // IsChecked is set before the Checked and Unchecked handlers are attached, so building
            // the row does not call changed.
            var box = new CheckBox { Style = Style("Switch"), IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
            var state = new TextBlock
            {
                Width = 44, FontSize = 13, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0),
            };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = Text(label, "Body");
            name.FontWeight = FontWeights.SemiBold;
            text.Children.Add(name);
            if (hint != null)
            {
                var sub = Text(hint, "Caption");
                sub.Margin = new Thickness(0, 2, 0, 0);
                text.Children.Add(sub);
            }

            // 추가 요소(예: 슬라이더)는 이름/힌트 아래에 놓는다.
            if (extra != null) text.Children.Add(extra);

            Action paint = () =>
            {
                // Colours are derived only from box.IsChecked, so a null (indeterminate) state
                // paints as off.
                var isOn = box.IsChecked == true;
                tile.Background = isOn ? Brush("AccentSoft") : Brushes.Transparent;
                tile.BorderBrush = isOn ? Brush("Accent") : Brush("Line");
                state.Text = isOn ? "켜짐" : "꺼짐";
                state.Foreground = isOn ? Brush("Accent") : Brush("Muted");
                name.Foreground = isOn ? Brush("Accent") : Brush("Text");
            };
            // Paints once at construction, so the initial state is shown before any event fires.
            paint();
            // 켜고 끌 때마다 색을 갱신하고 알린다.
            box.Checked += (s, e) => { paint(); changed(true); };
            box.Unchecked += (s, e) => { paint(); changed(false); };

            // 줄의 빈 자리를 누르면 켜고 끈다. 스위치나 덧붙인 요소를 누른 경우는 넘긴다(box를 직접 누르면 이미 토글됨)
            tile.MouseLeftButtonUp += (s, e) =>
            {
                // Walks up the visual tree from the clicked element until it reaches the tile; for
                // example, a click on a slider thumb inside extra passes through extra and
                // returns, so the slider keeps the click and the row does not toggle.
                for (DependencyObject node = e.OriginalSource as DependencyObject; node != null && node != tile; node = VisualTreeHelper.GetParent(node))
                {
                    if (node == box || (extra != null && node == extra)) return;
                }
                // Setting IsChecked raises Checked or Unchecked, so a click on the row runs the
                // same paint and changed handlers as a click on the switch.
                box.IsChecked = !(box.IsChecked == true);
            };

            // The box has no column set, so it stays in column 0.
            Grid.SetColumn(state, 1);
            Grid.SetColumn(text, 2);
            grid.Children.Add(box);
            grid.Children.Add(state);
            grid.Children.Add(text);
            tile.Child = grid;
            return tile;
        }

        public static CheckBox Switch(bool on, Action<bool> changed, string text = null)
        {
            // Unlike ToggleRow, this switch has no state text or colour painting, and the optional
            // text becomes the CheckBox content.
            var box = new CheckBox { Style = Style("Switch"), IsChecked = on, Content = text };
            box.Checked += (s, e) => changed(true);
            box.Unchecked += (s, e) => changed(false);
            return box;
        }

        // 값·보여줄 이름 짝으로 이루어진 선택상자. 저장된 값이 목록 밖이면
        // 이름을 붙여 목록에 끼워 넣는다 — 손으로 쓴 값도 보이게.
        public static ComboBox Choices(string value, Action<string> changed, params string[] valueLabelPairs)
        {
            var box = new ComboBox { MinWidth = 300 };
            // Entries are read in value and label pairs; an odd final value has no label and is
            // dropped, so five strings give two choices.
            for (int i = 0; i + 1 < valueLabelPairs.Length; i += 2)
                box.Items.Add(new Choice { Value = valueLabelPairs[i], Label = valueLabelPairs[i + 1] });
            // Values are compared by string equality, and if a value appears twice the first entry
            // wins.
            var now = box.Items.Cast<Choice>().FirstOrDefault(c => c.Value == value);
            // A value that is not in the list, including null, is appended with a marked label
            // built from the value and then selected.
            if (now == null) box.Items.Add(now = new Choice { Value = value, Label = value + " (직접 쓴 값)" });
            // The selection is set before the handler is attached, so changed is not called at
            // construction.
            box.SelectedItem = now;
            // The callback receives the stored Value and not the displayed Label.
            box.SelectionChanged += (s, e) => { var c = box.SelectedItem as Choice; if (c != null) changed(c.Value); };
            return box;
        }

        private class Choice
        {
            public string Value;
            public string Label;
            /// <summary>
            /// The ComboBox has no item template, so it shows each item through ToString, which
            /// returns the label.
            /// </summary>
            public override string ToString() { return Label; }
        }

        public static FrameworkElement Slider(double min, double max, double value,
            double step, Func<double, string> format, Action<double> changed)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Snapping with TickFrequency equal to step limits the value to steps counted from
            // Minimum; for example, min 0 with step 0.5 allows 0, 0.5, 1.0 and so on.
            var slider = new Slider
            {
                Minimum = min, Maximum = max, Value = value, Width = 240,
                IsSnapToTickEnabled = true, TickFrequency = step, SmallChange = step,
                LargeChange = step * 5, VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Text = format(value), Width = 56, Foreground = Brush("SubText"),
                TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            };
            // 끄는 동안 매 눈금마다 저장하지 않도록, 멈춘 뒤 400ms에 한 번 알린다
            var save = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // The timer stops itself on the first tick, so changed fires once per pause, and it
            // reads slider.Value at that moment, which is the latest position.
            save.Tick += (s, e) => { save.Stop(); changed(slider.Value); };
            slider.ValueChanged += (s, e) =>
            {
                label.Text = format(slider.Value);
                // Restarting the timer pushes the deadline back with each move; for example, moves
                // at 0, 300 and 600 ms produce a single save at 1000 ms.
                save.Stop();
                save.Start();
            };
            panel.Children.Add(slider);
            panel.Children.Add(label);
            return panel;
        }

        public static Button Button(string text, Action click, string style = null,
            string glyph = null, Thickness? margin = null)
        {
            // The content stays a plain string unless a glyph is given, in which case it becomes
            // an icon-and-text panel.
            object content = text;
            if (glyph != null)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new TextBlock
                {
                    Text = glyph, Style = Style("Icon"), FontSize = 14,
                    Margin = new Thickness(0, 0, 8, 0),
                });
                panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                content = panel;
            }
            var button = new Button { Content = content };
            // A null style leaves the default button look in place.
            if (style != null) button.Style = Style(style);
            if (margin != null) button.Margin = margin.Value;
            // The click handler ignores sender and arguments and just runs the action.
            button.Click += (s, e) => click();
            return button;
        }

        // 알림 조각: 색을 입힌 아이콘과 본문 글씨
        public static Border Chip(string glyph, string text, Brush color)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = glyph, Style = Style("Icon"), FontSize = 12,
                Foreground = color, Margin = new Thickness(0, 0, 7, 0),
            });
            panel.Children.Add(new TextBlock
            {
                Text = text, FontSize = 12, Foreground = Brush("Text"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Left alignment keeps the chip as wide as its content inside a parent that would
            // otherwise stretch it.
            return new Border { Style = Style("Chip"), Child = panel, HorizontalAlignment = HorizontalAlignment.Left };
        }

        // 그림 파일을 메모리로 읽어 둔다 — 파일을 잠그지 않는다.
        public static Image Picture(string path, double width)
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // The Uri constructor throws UriFormatException for a relative path, so the path must
            // be absolute.
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Uniform keeps the image's aspect ratio, so the height follows from the given width.
            return new Image { Source = bitmap, Width = width, Stretch = Stretch.Uniform };
        }

        public static StackPanel Row(params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        // 자식들을 같은 폭의 count 칸에 나눠 놓는다.
        public static UniformGrid Columns(int count, params UIElement[] children)
        {
            // UniformGrid fills row by row; for example, count 3 with five children gives two
            // rows, and the second row has two filled cells.
            var grid = new UniformGrid { Columns = count };
            foreach (var child in children) grid.Children.Add(child);
            return grid;
        }

        public static string FolderDialog(string description, string start)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                // The start folder is used only if it exists; otherwise the dialog opens at its
                // own default location.
                if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start))
                    dialog.SelectedPath = start;
                // Cancelling returns null, so callers must check for null before using the path.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dialog.SelectedPath : null;
            }
        }

        public static void OpenFolder(string path)
        {
            // Creating the folder first, which does nothing if it already exists, gives Explorer a
            // folder to open even if none existed before.
            System.IO.Directory.CreateDirectory(path);
            // The path is wrapped in quotes so that Explorer receives a path containing spaces as
            // a single argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
        }
    }
}
