using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SakatsukuLauncher
{
    // 모든 화면의 바탕. 보일 때마다 Build()로 화면을 통째로 새로 만든다.
    public abstract class PageBase : IPage
    {
        protected readonly MainWindow Window;
        protected readonly Launcher Launcher;
        readonly ContentControl view = new ContentControl();

        protected PageBase(MainWindow window)
        {
            Window = window;
            Launcher = window.Launcher;
        }

        /// <summary>
        /// One element for the page's whole life; each Shown puts a fresh Build into it.
        /// </summary>
        public FrameworkElement View { get { return view; } }

        public virtual void Shown() { view.Content = Build(); }

        public virtual void Hidden() { }

        protected abstract FrameworkElement Build();

        /// <summary>
        /// One row: the label, then the value, coloured by brush when one is given.
        /// </summary>
        protected static FrameworkElement Line(string label, string value, Brush brush)
        {
            var name = Ui.Text(label, "Body");
            name.Width = 150;
            var text = Ui.Text(value, "Body");
            if (brush != null) text.Foreground = brush;
            var row = Ui.Row(name, text);
            row.Margin = new Thickness(0, 0, 0, 6);
            return row;
        }
    }
}
