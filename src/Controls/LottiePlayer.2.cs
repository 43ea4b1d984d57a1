using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace LorveDor.Installer.Controls
{
    /// <summary>
    /// A UI element that renders Lottie animations, oversampled to match
    /// the running DPI for crisp vector output.
    /// </summary>
    public class LottiePlayer : FrameworkElement
    {
        /// <summary>
        /// WriteableBitmap DPI is this base times the device scale, so a bitmap of width*scaleX
        /// pixels still covers width device-independent units when drawn.
        /// </summary>
        private const double BitmapDpi = 96.0;

        private readonly bool designMode;
        private DispatcherTimer timer;
        private DateTime startedTime;
        private double startPosition;
        private LottieAnimation animation;
        private WriteableBitmap bitmap;

        public LottiePlayer()
        {
            this.designMode = DesignerProperties.GetIsInDesignMode(this);
            this.timer = new DispatcherTimer();
            this.timer.Tick += OnTimerTick;
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        public object Source
        {
            get { return (object)this.GetValue(SourceProperty); }
            set { this.SetValue(SourceProperty, value); }
        }

        public double Position
        {
            get { return (double)this.GetValue(PositionProperty); }
            set { this.SetValue(PositionProperty, value); }
        }

        public bool IsPlaying
        {
            get { return (bool)this.GetValue(IsPlayingProperty); }
            set { this.SetValue(IsPlayingProperty, value); }
        }

        public bool IsLooped
        {
            get { return (bool)this.GetValue(IsLoopedProperty); }
            set { this.SetValue(IsLoopedProperty, value); }
        }

        public Stretch Stretch
        {
            get { return (Stretch)this.GetValue(StretchProperty); }
            set { this.SetValue(StretchProperty, value); }
        }

        public bool IsAnimationValid => this.animation?.IsValid ?? false;

        protected override Size MeasureOverride(Size availableSize)
        {
            var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            var height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;

            return new Size(width, height);
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);

            if (this.designMode ||
                this.Visibility != Visibility.Visible ||
                PresentationSource.FromVisual(this) == null)
            {
                return;
            }

            var scaledSize = this.CreateSize(out var unscaledSize, out var scaleX, out var scaleY);
            if (scaledSize.Width <= 0 || scaledSize.Height <= 0)
            {
                return;
            }

            var info = new SKImageInfo(
                scaledSize.Width,
                scaledSize.Height,
                SKImageInfo.PlatformColorType,
                SKAlphaType.Premul);

            // Reallocate only when the pixel size changes; otherwise the same back buffer is
            // reused and cleared each frame.
            if (this.bitmap == null || info.Width != this.bitmap.PixelWidth || info.Height != this.bitmap.PixelHeight)
            {
                this.bitmap = new WriteableBitmap(
                    info.Width,
                    scaledSize.Height,
                    BitmapDpi * scaleX,
                    BitmapDpi * scaleY,
                    PixelFormats.Pbgra32,
                    null);
            }

            // scaleX and scaleY are reused here: from this point they hold the stretch factors for
            // the animation, no longer the DPI factors used for the bitmap.
            this.ComputeStretchScale(info.Width, info.Height, out scaleX, out scaleY);

            // The back buffer must stay locked while Skia writes into it, and be unlocked only
            // after the dirty rect is added.
            this.bitmap.Lock();

            // The Skia surface wraps the bitmap's memory directly, so its color type and
            // premultiplied alpha must match Pbgra32 for the bytes to read correctly.
            using (var surface = SKSurface.Create(info, this.bitmap.BackBuffer, this.bitmap.BackBufferStride))
            {
                var canvas = surface.Canvas;
                // Clearing is needed because the bitmap is reused across frames and would
                // otherwise keep the previous frame.
                canvas.Clear();
                canvas.Scale((float)scaleX, (float)scaleY);
                canvas.Save();

                // With no valid animation the cleared, transparent bitmap is still drawn.
                if (this.animation?.IsValid ?? false)
                {
                    // Position is a fraction of the animation, 0.0 to 1.0, as kept by OnTimerTick.
                    this.animation.Seek(this.Position);
                    this.animation.Render(canvas, new SKRect(0, 0, (int)this.animation.Size.Width, (int)this.animation.Size.Height));
                }
            }

            this.bitmap.AddDirtyRect(new Int32Rect(0, 0, info.Width, scaledSize.Height));
            this.bitmap.Unlock();

            // Drawn at the layout size; the bitmap's raised DPI makes its extra pixels land on
            // device pixels.
            context.DrawImage(this.bitmap, new Rect(0, 0, this.ActualWidth, this.ActualHeight));
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is LottiePlayer player))
            {
                return;
            }

            // Any value other than a LottieAnimation, including null, is wrapped in a new
            // LottieAnimation, so animation is non-null after any Source change.
            player.animation = (e.NewValue as LottieAnimation) ?? new LottieAnimation { Source = e.NewValue };
            player.InvalidateVisual();
        }

        private static void OnIsPlayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LottiePlayer player && e.NewValue is bool isPlaying)
            {
                if (isPlaying)
                {
                    player.StartPlaying();
                }
                else
                {
                    player.StopPlaying();
                }
            }
        }

        /// <summary>
        /// Factors map the animation's own size onto the pixel view. Example: a 200x100 animation
        /// in a 400x400 view gives Fill 2x4, Uniform 2x2, UniformToFill 4x4. Stretch.None and any
        /// other value keep 1:1.
        /// </summary>
        private void ComputeStretchScale(int viewWidth, int viewHeight, out double sx, out double sy)
        {
            if (this.animation == null)
            {
                sx = 1;
                sy = 1;
                return;
            }

            switch (this.Stretch)
            {
                case Stretch.Fill:
                    sx = viewWidth / this.animation.Size.Width;
                    sy = viewHeight / this.animation.Size.Height;
                    break;
                case Stretch.Uniform:
                    sx = sy = Math.Min(viewWidth / this.animation.Size.Width, viewHeight / this.animation.Size.Height);
                    break;
                case Stretch.UniformToFill:
                    sx = sy = Math.Max(viewWidth / this.animation.Size.Width, viewHeight / this.animation.Size.Height);
                    break;
                default:
                    sx = 1;
                    sy = 1;
                    break;
            }
        }

        /// <summary>
        /// Returns the element size in device pixels, e.g. 100x50 at 1.5 scale gives 150x75.
        /// Returns empty when the layout size is not a positive finite number.
        /// </summary>
        private SKSizeI CreateSize(out SKSizeI unscaledSize, out double scaleX, out double scaleY)
        {
            unscaledSize = SKSizeI.Empty;
            scaleX = 1.0;
            scaleY = 1.0;

            var width = this.ActualWidth;
            var height = this.ActualHeight;

            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0
             || double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
            {
                return SKSizeI.Empty;
            }

            unscaledSize = new SKSizeI((int)width, (int)height);

            // Callers must ensure the element is attached to a PresentationSource; OnRender checks
            // this first.
            var dpi = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            scaleX = dpi.M11;
            scaleY = dpi.M22;

            return new SKSizeI((int)(width * scaleX), (int)(height * scaleY));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.IsPlaying)
            {
                this.StartPlaying();
            }
        }

        /// <summary>
        /// Dropping the timer means StartPlaying does nothing afterward, so a reloaded control will
        /// not resume.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.timer?.Stop();
            this.timer = null;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            if (this.animation == null)
            {
                this.StopPlaying();
                return;
            }

            var lottieDuration = this.animation.Duration.TotalSeconds;
            if (lottieDuration <= 0)
            {
                this.StopPlaying();
                return;
            }

            // Position is derived from wall-clock time since start rather than by counting ticks,
            // so late or skipped ticks do not slow the animation. Example: start 0.25, 1 s
            // elapsed, 4 s duration gives 0.5.
            var elapsed = (DateTime.Now - this.startedTime).TotalSeconds;
            var position = this.startPosition + (elapsed / lottieDuration);

            if (!this.IsLooped)
            {
                // Without looping, playback clamps at the end and stops the timer; IsPlaying
                // itself stays true.
                if (position >= 1.0)
                {
                    this.Position = 1.0;
                    this.StopPlaying();
                }
                else
                {
                    this.Position = position;
                }
            }
            else
            {
                // Looping wraps to the fractional part, so 1.3 becomes 0.3.
                this.Position = position % 1.0;
            }
        }

        private void StartPlaying()
        {
            if (this.animation == null || this.timer == null || !this.animation.IsValid)
            {
                return;
            }

            // Recording the current Position lets playback resume from where it was rather than
            // from zero.
            this.startPosition = this.Position;
            this.startedTime = DateTime.Now;
            // Ticks run at twice the animation frame rate, e.g. 30 fps gives about 16.7 ms.
            this.timer.Interval = TimeSpan.FromSeconds(1.0 / (this.animation.Fps * 2));
            this.timer.Start();
            this.InvalidateVisual();
        }

        private void StopPlaying()
        {
            this.timer?.Stop();
        }

        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            "Source",
            typeof(object),
            typeof(LottiePlayer),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position",
            typeof(double),
            typeof(LottiePlayer),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register(
            "IsPlaying",
            typeof(bool),
            typeof(LottiePlayer),
            new PropertyMetadata(false, OnIsPlayingChanged));

        public static readonly DependencyProperty IsLoopedProperty = DependencyProperty.Register(
            "IsLooped",
            typeof(bool),
            typeof(LottiePlayer),
            new PropertyMetadata(false));

        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(
            "Stretch",
            typeof(Stretch),
            typeof(LottiePlayer),
            new PropertyMetadata(Stretch.Uniform));
    }
}
