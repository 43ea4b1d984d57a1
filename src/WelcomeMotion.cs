using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorveDor.Installer;

// One shot motion for the welcome to install transition: the outgoing headline
// fades out over 200 ms while the incoming headline fades in and blooms from
// 100% to 109% and back to rest, all on the curve "cubic-bezier(0.33, 0, 0.67, 1)".
// The whole entrance runs on that one spline; nothing holds and snaps.
internal static class WelcomeMotion
{
    /// <summary>
    /// Peak of the bloom as a scale factor: 1.09 is the 109% from the summary above.
    /// </summary>
    private const double ScalePeak = 1.09;

    // Time from the start of a crossfade until the incoming headline's pulse
    // has settled back to rest.
    public static TimeSpan CrossfadeDuration => IncomingDelay + ScaleSettleTime;

    /// <summary>
    /// Opacity and pulse both start at once, with no delay. FadeIn has only an end keyframe, so a
    /// panel already at opacity 1 shows no fade.
    /// </summary>
    public static void PlayEntrance(UIElement panel, ScaleTransform headlineScale)
    {
        panel.BeginAnimation(UIElement.OpacityProperty, FadeIn(TimeSpan.Zero));
        PlayScalePulse(headlineScale, TimeSpan.Zero);
    }

    // Fades the current headline out and brings the other one in starting
    // "IncomingDelay" into the fade. The incoming pulse blooms from 100% to
    // "ScalePeak" and back to rest over the same spline as the fade.
    public static void Crossfade(UIElement outgoing, UIElement incoming, ScaleTransform incomingScale)
    {
        outgoing.BeginAnimation(UIElement.OpacityProperty, FadeOut());
        incoming.BeginAnimation(UIElement.OpacityProperty, FadeIn(IncomingDelay));
        PlayScalePulse(incomingScale, IncomingDelay);
    }

    private static void PlayScalePulse(ScaleTransform scale, TimeSpan beginTime)
    {
        // X and Y get identical timelines, so the headline grows evenly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, ScalePulse(beginTime));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, ScalePulse(beginTime));
    }

    /// <summary>
    /// Key times count from BeginTime. In a crossfade the incoming headline reaches full opacity at
    /// 67 + 233 = 300 ms, after the outgoing one is gone at 200 ms.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames FadeIn(TimeSpan beginTime) =>
        new DoubleAnimationUsingKeyFrames
        {
            BeginTime = beginTime,
            KeyFrames =
            {
                new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(FadeInDuration), Spline),
            },
        };

    private static DoubleAnimationUsingKeyFrames FadeOut() =>
        new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(FadeOutDuration), Spline),
            },
        };

    /// <summary>
    /// Peaks at 267 ms and is back to 1 at 400 ms after BeginTime. In a crossfade that is 334 ms
    /// and 467 ms, which equals CrossfadeDuration.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames ScalePulse(TimeSpan beginTime) =>
        new DoubleAnimationUsingKeyFrames
        {
            BeginTime = beginTime,
            KeyFrames =
            {
                new SplineDoubleKeyFrame(ScalePeak, KeyTime.FromTimeSpan(ScalePeakTime), Spline),
                new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(ScaleSettleTime), Spline),
            },
        };

    // cubic-bezier(0.33, 0, 0.67, 1): the WPF KeySpline control points are the two
    // interior points {0.33, 0} and {0.67, 1}, with both endpoints fixed at (0,0) and
    // (1,1). Frozen so the spline can be shared across animations.
    private static KeySpline CreateFrozenSpline()
    {
        var spline = new KeySpline(0.33, 0, 0.67, 1);
        spline.Freeze();
        return spline;
    }

    private static readonly KeySpline Spline = CreateFrozenSpline();
    private static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(233);
    private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ScalePeakTime = TimeSpan.FromMilliseconds(267);
    private static readonly TimeSpan ScaleSettleTime = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan IncomingDelay = TimeSpan.FromMilliseconds(67);
}
