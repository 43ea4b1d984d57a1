/*
 * Draws a Lottie animation inside a WPF element by rendering each frame with SkiaSharp into a
 * WriteableBitmap sized in device pixels. Source is turned into a LottieAnimation, and IsPlaying
 * starts or stops a DispatcherTimer. Each tick turns elapsed wall-clock time into a Position
 * between 0 and 1. Because Position affects render, each change leads to OnRender, which seeks the
 * animation and draws it scaled according to Stretch. Loaded and Unloaded restart and stop the
 * timer as the element enters and leaves the tree.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace LorveDor.Installer.Controls
{
    public class LottiePlayer : FrameworkElement
    {
        /// <summary>
        /// Typed as object so any source form can be assigned; OnSourceChanged wraps whatever is
        /// not already a LottieAnimation.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(
                "Source",
                typeof(object),
                typeof(LottiePlayer),
                new FrameworkPropertyMetadata(
                    default(object),
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnSourceChanged));

        /// <summary>
        /// A fraction of the animation's duration, kept between 0 and 1 by the timer; AffectsRender
        /// makes every change schedule OnRender, which is how playback advances on screen.
        /// </summary>
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(
                "Position",
                typeof(double),
                typeof(LottiePlayer),
                new FrameworkPropertyMetadata(
                    default(double),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Changes are routed to StartPlaying or StopPlaying through OnIsPlayingChanged.
        /// </summary>
        public static readonly DependencyProperty IsPlayingProperty =
            DependencyProperty.Register(
                "IsPlaying",
                typeof(bool),
                typeof(LottiePlayer),
                new PropertyMetadata(default(bool), OnIsPlayingChanged));

        /// <summary>
        /// Read on every tick, so changing it during playback takes effect on the next tick.
        /// </summary>
        public static readonly DependencyProperty IsLoopedProperty =
            DependencyProperty.Register(
                "IsLooped",
                typeof(bool),
                typeof(LottiePlayer),
                new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register(
                "Stretch",
                typeof(Stretch),
                typeof(LottiePlayer),
                new PropertyMetadata(Stretch.Uniform));

        /// <summary>
        /// WPF's device-independent unit is 1/96 inch, so 96 times the display scale gives a bitmap
        /// whose pixels map one to one onto device pixels while it keeps the element's logical
        /// size.
        /// </summary>
        private const double BitmapDpi = 96;

        private readonly bool designMode;

        private DispatcherTimer timer;
        /// <summary>
        /// startedTime and startPosition anchor playback: each tick adds the seconds elapsed since
        /// startedTime, taken as a fraction of the duration, to startPosition.
        /// </summary>
        private DateTime startedTime;
        private double startPosition;

        private LottieAnimation animation;
        /// <summary>
        /// Reused across renders as long as the device-pixel size is unchanged.
        /// </summary>
        private WriteableBitmap bitmap;

        public LottiePlayer()
        {
            // In the designer, OnRender returns before drawing anything.
            designMode = DesignerProperties.GetIsInDesignMode(this);
            timer = new DispatcherTimer();
            timer.Tick += OnTimerTick;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public object Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public double Position
        {
            get => (double)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public bool IsPlaying
        {
            get => (bool)GetValue(IsPlayingProperty);
            set => SetValue(IsPlayingProperty, value);
        }

        public bool IsLooped
        {
            get => (bool)GetValue(IsLoopedProperty);
            set => SetValue(IsLoopedProperty, value);
        }

        public Stretch Stretch
        {
            get => (Stretch)GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        public bool IsAnimationValid => animation?.IsValid ?? false;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Takes all the space offered; an infinite dimension, as inside a StackPanel or
            // ScrollViewer, becomes 0 because the element has no natural size of its own.
            return new Size(
                double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            // Besides skipping hidden and designer frames, the PresentationSource check protects
            // CreateSize, which reads PresentationSource.FromVisual(this).CompositionTarget and
            // would fail on a null source.
            if (designMode || Visibility != Visibility.Visible || PresentationSource.FromVisual(this) == null)
            {
                return;
            }
            SKSizeI skSize = CreateSize(out SKSizeI skUnscaledSize, out double scaleX, out double scaleY);
            // An element that is not laid out, or is smaller than one device pixel, gives a zero
            // size and draws nothing.
            if (skSize.Width <= 0 || skSize.Height <= 0)
            {
                return;
            }
            var imageInfo = new SKImageInfo(
                skSize.Width,
                skSize.Height,
                SKImageInfo.PlatformColorType,
                SKAlphaType.Premul);
            // A new bitmap is allocated only when the device-pixel size changes; otherwise the
            // same back buffer is drawn over, which is why the canvas is cleared below.
            if (bitmap == null || imageInfo.Width != bitmap.PixelWidth || imageInfo.Height != bitmap.PixelHeight)
            {
                bitmap = new WriteableBitmap(
                    imageInfo.Width,
                    skSize.Height,
                    BitmapDpi * scaleX,
                    BitmapDpi * scaleY,
                    PixelFormats.Pbgra32,
                    null);
            }
            // scaleX and scaleY now change meaning, from DPI scale to animation-to-pixel scale.
            // From this point they hold the stretch factors for the animation, no longer the DPI
            // factors used for the bitmap.
            ComputeStretchScale(imageInfo.Width, imageInfo.Height, out scaleX, out scaleY);
            // WriteableBitmap requires Lock before writing to BackBuffer, and AddDirtyRect before
            // Unlock, so that WPF copies the written region to the displayed image.
            bitmap.Lock();
            using (SKSurface skSurface = SKSurface.Create(
                imageInfo,
                bitmap.BackBuffer,
                bitmap.BackBufferStride))
            {
                SKCanvas canvas = skSurface.Canvas;
                // The Skia surface wraps the bitmap's memory directly, so its color type and
                // premultiplied alpha must match Pbgra32 for the bytes to read correctly.
                // Clearing to transparent means a missing or invalid animation leaves an empty
                // frame instead of the previous one.
                canvas.Clear();
                // Scaling first lets the animation draw in its own units, anchored at the top-left
                // with no centering; for example, a 200x200 animation on a 400x300 surface with
                // Uniform is scaled by 1.5 and covers 300x300 from the left edge.
                canvas.Scale((float)scaleX, (float)scaleY);
                canvas.Save();
                if (animation?.IsValid == true)
                {
                    // Position is applied just before drawing, so each frame reflects the latest
                    // Position, whether the timer or a binding set it.
                    animation.Seek(Position);
                    animation.Render(canvas, new SKRect(
                        0,
                        0,
                        (int)animation.Size.Width,
                        (int)animation.Size.Height));
                }
            }
            bitmap.AddDirtyRect(new Int32Rect(
                0, 0,
                imageInfo.Width,
                skSize.Height));
            bitmap.Unlock();
            // The rectangle is in logical units; because the bitmap's DPI was set from the display
            // scale, its pixels land one per device pixel.
            context.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is LottiePlayer player))
            {
                return;
            }
            // Any value other than a LottieAnimation, including null, is wrapped in a new
            // LottieAnimation, so animation is non-null after any Source change.
            // Replacing Source does not reset timing; only StartPlaying sets startPosition and
            // startedTime.
            player.animation = e.NewValue as LottieAnimation ?? new LottieAnimation
            {
                Source = e.NewValue
            };
            player.InvalidateVisual();
        }

        private static void OnIsPlayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is LottiePlayer player) || !(e.NewValue is bool value))
            {
                return;
            }
            if (value)
            {
                player.StartPlaying();
            }
            else
            {
                player.StopPlaying();
            }
        }

        /// <summary>
        /// Converts animation units to bitmap pixels according to Stretch; a null animation or None
        /// gives 1. For a 300x150 view over a 100x100 animation, Uniform gives 1.5, UniformToFill
        /// gives 3, and Fill gives 3 and 1.5. Example: a 200x100 animation
        /// in a 400x400 view gives Fill 2x4, Uniform 2x2, UniformToFill 4x4.
        /// </summary>
        private void ComputeStretchScale(int viewWidth, int viewHeight, out double sx, out double sy)
        {
            // Without an animation there is nothing to fit, so no scaling is applied.
            if (animation == null)
            {
                sx = 1;
                sy = 1;
                return;
            }
            switch (Stretch)
            {
                case Stretch.Fill:
                    sx = viewWidth / animation.Size.Width;
                    sy = viewHeight / animation.Size.Height;
                    break;
                case Stretch.Uniform:
                    double scale = Math.Min(
                        viewWidth / animation.Size.Width,
                        viewHeight / animation.Size.Height);
                    sx = scale;
                    sy = scale;
                    break;
                case Stretch.UniformToFill:
                    double zoom = Math.Max(
                        viewWidth / animation.Size.Width,
                        viewHeight / animation.Size.Height);
                    sx = zoom;
                    sy = zoom;
                    break;
                case Stretch.None:
                default:
                    sx = 1;
                    sy = 1;
                    break;
            }
        }

        /// <summary>
        /// Returns the render size in device pixels: ActualWidth and ActualHeight times the display
        /// transform's scale, truncated. For 200.6x100 logical units at 150% scaling the result is
        /// 300x150, with both scales at 1.5. A non-positive, NaN or infinite dimension returns an
        /// empty size, which OnRender treats as nothing to draw.
        /// </summary>
        private SKSizeI CreateSize(out SKSizeI unscaledSize, out double scaleX, out double scaleY)
        {
            unscaledSize = SKSizeI.Empty;
            scaleX = 1;
            scaleY = 1;

            double actualWidth = ActualWidth;
            double actualHeight = ActualHeight;
            if (double.IsNaN(actualWidth) || double.IsInfinity(actualWidth) || actualWidth <= 0 ||
                double.IsNaN(actualHeight) || double.IsInfinity(actualHeight) || actualHeight <= 0)
            {
                return SKSizeI.Empty;
            }

            unscaledSize = new SKSizeI((int)actualWidth, (int)actualHeight);
            // Relies on OnRender having already checked that the element has a PresentationSource.
            Matrix matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            scaleX = matrix.M11;
            scaleY = matrix.M22;
            return new SKSizeI(
                (int)(actualWidth * scaleX),
                (int)(actualHeight * scaleY));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // After an unload has stopped the timer, this restarts it from the current Position,
            // so playback continues instead of jumping by the time spent unloaded.
            if (IsPlaying)
            {
                StartPlaying();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only stops the timer; OnLoaded starts it again while IsPlaying is true.
            timer?.Stop();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // A tick with no animation, or with a zero or negative duration, stops the timer
            // instead of dividing by that duration.
            if (animation == null)
            {
                StopPlaying();
                return;
            }
            double totalSeconds = animation.Duration.TotalSeconds;
            if (totalSeconds <= 0)
            {
                StopPlaying();
                return;
            }
            // Example: startPosition 0.25, 1.5 seconds elapsed and a 2-second duration give 0.25 +
            // 0.75 = 1.0; unlooped, this ends at Position 1, and looped, it wraps to 0. Wall-clock
            // time is used, so a late tick skips ahead instead of slowing the animation.
            double position = startPosition + (DateTime.Now - startedTime).TotalSeconds / totalSeconds;
            if (!IsLooped)
            {
                if (position >= 1.0)
                {
                    Position = 1;
                    // Clearing IsPlaying stops the timer through OnIsPlayingChanged, and a later
                    // true starts it again; SetCurrentValue keeps a binding on IsPlaying.
                    SetCurrentValue(IsPlayingProperty, false);
                }
                else
                {
                    Position = position;
                }
            }
            else
            {
                // Only the fractional part is kept, so even several missed laps still land between
                // 0 and 1.
                Position = position % 1.0;
            }
        }

        private void StartPlaying()
        {
            // Needs a valid animation; setting Source while IsPlaying is already true does not
            // start the timer, only a later change of IsPlaying to true or a Loaded event does.
            if (animation == null || timer == null || !animation.IsValid)
            {
                return;
            }
            // Timing is re-anchored at the current Position, so a stopped animation resumes where
            // it stopped.
            startPosition = Position;
            startedTime = DateTime.Now;
            // Ticks twice per animation frame; at 30 fps the interval is 1/60 second, about 16.7
            // ms.
            timer.Interval = TimeSpan.FromSeconds(1.0 / (animation.Fps * 2.0));
            timer.Start();
            InvalidateVisual();
        }

        private void StopPlaying()
        {
            // Position is left unchanged, so the last drawn frame stays on screen.
            timer?.Stop();
        }
    }
}
