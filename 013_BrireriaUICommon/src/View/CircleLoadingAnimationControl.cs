/*
 * Spins an Image endlessly around its centre while it is loaded and visible, and sets it back
 * upright otherwise. The Loaded and IsVisibleChanged handlers start the spin only when IsVisible
 * is true, and hiding or unloading stops it. The spin runs on a RotateTransform kept in
 * RenderTransform: starting reuses one if present or installs a new one, and stopping does nothing
 * when there is none.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Brireria.UI.Common.View;

public class CircleLoadingAnimationControl : Image
{
    /// <summary>
    /// One full turn every two seconds, so 180 degrees per second.
    /// </summary>
    private static readonly TimeSpan RotationDuration = TimeSpan.FromSeconds(2);

    public CircleLoadingAnimationControl()
    {
        // Rotation happens about the point half way across and half way down, so the image turns
        // in place instead of swinging around its top-left corner.
        RenderTransformOrigin = new Point(0.5, 0.5);
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (IsVisible)
        {
            RestartLoadingAnimation();
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            RestartLoadingAnimation();
            return;
        }

        StopLoadingAnimation();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopLoadingAnimation();
    }

    private void RestartLoadingAnimation()
    {
        Stretch = Stretch.Uniform;

        if (RenderTransform is not RotateTransform rotateTransform)
        {
            rotateTransform = new RotateTransform(0);
            RenderTransform = rotateTransform;
        }
        else
        {
            // Removing the running animation and zeroing the base angle makes a restart begin at 0
            // degrees.
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            rotateTransform.Angle = 0;
        }

        var animation = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = RotationDuration,
            RepeatBehavior = RepeatBehavior.Forever
        };

        rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    private void StopLoadingAnimation()
    {
        if (RenderTransform is not RotateTransform rotateTransform)
        {
            return;
        }

        // Clearing the animation drops the animated value, so the image shows its base Angle
        // again, which is set to 0 here.
        rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
        rotateTransform.Angle = 0;
    }
}
