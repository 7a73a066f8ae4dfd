/*
 * Animates a GridLength, such as a grid row or column size, from From to To in pixels with an
 * ease-out curve. WPF calls GetCurrentValue on each tick with the clock's progress.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Ixronex.Helpers;

public class GridLengthAnimation : AnimationTimeline
{
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));

    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));

    public GridLength From
    {
        get => (GridLength)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public GridLength To
    {
        get => (GridLength)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    public override Type TargetPropertyType => typeof(GridLength);

    protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

    public override object GetCurrentValue(
        object? defaultOriginValue, object? defaultDestinationValue,
        AnimationClock animationClock)
    {
        // Ease-out quadratic: p = 1 - (1 - t)^2, so progress 0.5 gives p 0.75 and a 100-to-200
        // animation sits at 175; a null progress yields From.
        double progress = animationClock.CurrentProgress ?? 0.0;
        double p = 1.0 - (1.0 - progress) * (1.0 - progress);
        double from = From.Value, to = To.Value;
        return new GridLength(from + (to - from) * p, GridUnitType.Pixel);
    }
}
