// Stand-in for the tray-icon library (NuGet Hardcodet.NotifyIcon.Wpf, not served here), with only
// the members the client uses. There is no tray icon: a custom balloon is shown in a popup at the
// bottom right of the work area until it is clicked, closed or its time runs out.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        readonly Popup popup = new Popup { Placement = PlacementMode.AbsolutePoint, AllowsTransparency = true };
        readonly DispatcherTimer timer = new DispatcherTimer();

        public event RoutedEventHandler TrayMouseDoubleClick;
        public event RoutedEventHandler TrayBalloonTipClicked;

        public TaskbarIcon()
        {
            timer.Tick += (s, e) => CloseBalloon();
            popup.MouseLeftButtonUp += (s, e) =>
            {
                TrayBalloonTipClicked?.Invoke(this, new RoutedEventArgs());
                TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
            };
        }

        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            popup.Child = balloon;
            popup.PopupAnimation = animation;
            balloon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            popup.HorizontalOffset = SystemParameters.WorkArea.Right - balloon.DesiredSize.Width;
            popup.VerticalOffset = SystemParameters.WorkArea.Bottom - balloon.DesiredSize.Height;
            popup.IsOpen = true;
            if (timeout.HasValue)
            {
                timer.Interval = TimeSpan.FromMilliseconds(timeout.Value);
                timer.Start();
            }
        }

        public void CloseBalloon()
        {
            timer.Stop();
            popup.IsOpen = false;
            popup.Child = null;
        }

        public void Dispose()
        {
            CloseBalloon();
        }
    }
}
