using System.Windows;

namespace SakatsukuLauncher
{
    // 옆으로 밀리는 영역(패널)의 계약: 보여질 때/사라질 때 할 일을 알린다.
    public interface IPage
    {
        FrameworkElement View { get; }
        /// <summary>
        /// Called when the panel comes into view, and Hidden is called when it leaves.
        /// </summary>
        void Shown();
        void Hidden();
    }
}
