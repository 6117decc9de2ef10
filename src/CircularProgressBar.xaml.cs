/*
 * Animates a spinner of nine ellipses, C0 to C8, set on a circle. The load handler places the
 * ellipses once. The visibility handler starts a DispatcherTimer when the control becomes visible
 * and stops it when hidden, and unloading stops it too. Each tick turns SpinnerRotate's Angle by
 * 36 degrees, backwards when CounterClockwise is true. Start subscribes the tick handler and Stop
 * unsubscribes it, so the two must alternate or the handler runs more than once per tick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Cyteza.Ets4.Setup
{
    public partial class CircularProgressBar
    {
         public bool CounterClockwise
        {
            get { return (bool)GetValue(CounterClockwiseProperty); }
            set { SetValue(CounterClockwiseProperty, value); }
        }
        #region Animation

        /// <summary>
        /// Bound to this control's Dispatcher, so ticks run on the UI thread and can set
        /// SpinnerRotate directly.
        /// </summary>
        private readonly DispatcherTimer _animationTimer;

        private void Start()
        {
            _animationTimer.Tick += HandleAnimationTick;
            _animationTimer.Start();
        }

        private void Stop()
        {
            _animationTimer.Stop();
            _animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            if (CounterClockwise)
            {
                // Adding 360 before the modulo keeps the angle non-negative: from 0 it gives (0 -
                // 36 + 360) % 360 = 324, not -36.
                SpinnerRotate.Angle = (SpinnerRotate.Angle - 36.0 + 360) % 360;
            }
            else
            {
                SpinnerRotate.Angle = (SpinnerRotate.Angle + 36.0) % 360;
            }
        }
        #endregion

        public static readonly DependencyProperty CounterClockwiseProperty =
            DependencyProperty.Register("CounterClockwise", typeof(bool), typeof(CircularProgressBar), new PropertyMetadata(false));

        public CircularProgressBar()
        {
            InitializeComponent();
            _animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
            // At 75 ms per 36-degree step, a full turn takes ten ticks, or 750 ms.
            _animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }
        #region circle on positions
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // The nth ellipse sits at angle pi + n * 0.628 radians. For C0, sin(pi) = 0 and
            // cos(pi) = -1, which gives Left 50 and Top 0.
            SetPosition(C0, (Math.PI), 0, 0.62831853071795862);
            SetPosition(C1, (Math.PI), 1, 0.62831853071795862);
            SetPosition(C2, (Math.PI), 2, 0.62831853071795862);
            SetPosition(C3, (Math.PI), 3, 0.62831853071795862);
            SetPosition(C4, (Math.PI), 4, 0.62831853071795862);
            SetPosition(C5, (Math.PI), 5, 0.62831853071795862);
            SetPosition(C6, (Math.PI), 6, 0.62831853071795862);
            SetPosition(C7, (Math.PI), 7, 0.62831853071795862);
            SetPosition(C8, (Math.PI), 8, 0.62831853071795862);
        }

        private void SetPosition(System.Windows.Shapes.Ellipse ellipse, double offset, double posOffSet, double step)
        {
            // The circle is centred at (50, 50) with radius 50; sine drives Left and cosine drives
            // Top.
            ellipse.SetValue(Canvas.LeftProperty,
                             (50 + Math.Sin(offset + (posOffSet * step)) * 50));

            ellipse.SetValue(Canvas.TopProperty,
                             (50 + Math.Cos(offset + (posOffSet * step)) * 50));
        }
        #endregion

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }
        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var visible = (bool) e.NewValue;
            
            if (visible)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
    }
}
