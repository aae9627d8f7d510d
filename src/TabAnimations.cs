/*
 * Drives a tab element's Width from an attached TargetWidth value and animates changes over 180 ms
 * with cubic ease-out when client-area animation is on. The first assignment either grows a tab
 * flagged AnimateOpen from zero or sets its width at once. Later assignments animate from the
 * current rendered width, and non-finite or negative targets are ignored.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Draveria.Desktop;

internal static class TabAnimations
{
    /// <summary>
    /// Affects only later width changes; first assignments never read it.
    /// </summary>
    public static bool AnimateWidth = true;

    /// <summary>
    /// The NaN default means "never set", which the change handler uses to spot the first
    /// assignment.
    /// </summary>
    public static readonly DependencyProperty TargetWidthProperty = DependencyProperty.RegisterAttached(
        "TargetWidth",
        typeof(double),
        typeof(TabAnimations),
        new PropertyMetadata(double.NaN, OnTargetWidthChanged));

    public static void SetTargetWidth(DependencyObject o, double value) => o.SetValue(TargetWidthProperty, value);

    public static double GetTargetWidth(DependencyObject o) => (double)o.GetValue(TargetWidthProperty);

    private static void OnTargetWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not FrameworkElement element)
        {
            return;
        }

        var target = (double)e.NewValue;
        if (!double.IsFinite(target) || target < 0)
        {
            return;
        }

        if (double.IsNaN((double)e.OldValue))
        {
            // First assignment: animate tabs marked AnimateOpen on the model;
            // all others take their width at once.
            if (element.DataContext is TabModel { AnimateOpen: true } tab && SystemParameters.ClientAreaAnimation)
            {
                // Clearing the flag keeps the open animation to one run per model, even if another
                // element later gets this model as its DataContext.
                tab.AnimateOpen = false;
                // Any running animation is removed first because an active animation overrides a
                // local Width value.
                element.BeginAnimation(FrameworkElement.WidthProperty, null);
                element.Width = 0;
                element.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, target, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
            }
            else
            {
                element.BeginAnimation(FrameworkElement.WidthProperty, null);
                element.Width = target;
            }

            return;
        }

        var from = element.ActualWidth;
        // from <= 0 covers an element that has not been laid out yet: ActualWidth is still 0, so
        // there is nothing visible to animate from.
        if (!AnimateWidth || !SystemParameters.ClientAreaAnimation || from <= 0)
        {
            element.BeginAnimation(FrameworkElement.WidthProperty, null);
            element.Width = target;
            return;
        }

        // Starting from ActualWidth makes a change in mid-animation continue smoothly, for example
        // from 96 to 80 instead of jumping back to the old target.
        element.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }
}
