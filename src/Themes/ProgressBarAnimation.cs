/*
 * Attached double that animates a ProgressBar's Value instead of setting it directly. Each change
 * starts a 400 ms cubic ease-out toward the new value with no From, so the animation begins at the
 * bar's current shown value. BeginAnimation replaces any running animation, so rapid updates
 * continue smoothly from wherever the bar is. Targets other than ProgressBar are ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace LorveDor.Installer.Themes;

public static class ProgressBarAnimation
{
    public static readonly DependencyProperty AnimatedValueProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedValue",
            typeof(double),
            typeof(ProgressBarAnimation),
            new PropertyMetadata(0.0, OnAnimatedValueChanged)
        );

    public static double GetAnimatedValue(DependencyObject obj)
    {
        return (double)obj.GetValue(AnimatedValueProperty);
    }

    public static void SetAnimatedValue(DependencyObject obj, double value)
    {
        obj.SetValue(AnimatedValueProperty, value);
    }

    private static void OnAnimatedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProgressBar progressBar) return;

        var animation = new DoubleAnimation
        {
            To = (double)e.NewValue,
            Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        progressBar.BeginAnimation(RangeBase.ValueProperty, animation);
    }
}
