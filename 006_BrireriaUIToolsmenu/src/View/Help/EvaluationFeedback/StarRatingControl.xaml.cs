/*
 * A five-star rating picker. The Rating dependency property holds the committed value, and every
 * display change goes through UpdateVisualState, which switches each star's SVG between selected
 * and unselected and shows the matching text resource. Hovering a star previews its rating,
 * clicking commits it, and leaving the panel falls back to the committed Rating. Each star button
 * carries its rating as a string Tag; a missing or non-integer tag is ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using SharpVectors.Converters;

namespace Brireria.UI.Toolsmenu.View.Help.EvaluationFeedback;

public partial class StarRatingControl : UserControl
{
    private const string SelectedStarUri = "pack://application:,,,/UI.Resource;component/Image/Common/EvaluationFeedback/star-selected.svg";
    private const string UnselectedStarUri = "pack://application:,,,/UI.Resource;component/Image/Common/EvaluationFeedback/star-unselected.svg";

    /// <summary>
    /// Binds two-way by default, so a plain XAML binding writes clicks back to the source; the
    /// default of 0 means no stars.
    /// </summary>
    public static readonly DependencyProperty RatingProperty =
        DependencyProperty.Register(
            nameof(Rating),
            typeof(int),
            typeof(StarRatingControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRatingChanged));

    private readonly SvgViewbox[] _stars;

    private int _previewRating;

    public StarRatingControl()
    {
        InitializeComponent();
        _stars = new[] { Star1, Star2, Star3, Star4, Star5 };
        // _stars must be filled before this call because UpdateVisualState indexes it; this draws
        // the default rating.
        UpdateVisualState(Rating);
    }

    public int Rating
    {
        get { return (int)GetValue(RatingProperty); }
        set { SetValue(RatingProperty, value); }
    }

    private static void OnRatingChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (dependencyObject is StarRatingControl control)
        {
            control.UpdateVisualState((int)eventArgs.NewValue);
        }
    }

    private void Star_MouseEnter(object sender, MouseEventArgs eventArgs)
    {
        if (sender is Button button)
        {
            string? tag = button.Tag as string;
            if (tag is not null && int.TryParse(tag, out int rating))
            {
                _previewRating = rating;
                UpdateVisualState(_previewRating);
            }
        }
    }

    private void Star_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button button)
        {
            string? tag = button.Tag as string;
            if (tag is not null && int.TryParse(tag, out int rating))
            {
                Rating = rating;
            }
        }
    }

    private void RatingPanel_MouseLeave(object sender, MouseEventArgs eventArgs)
    {
        _previewRating = Rating;
        UpdateVisualState(Rating);
    }

    private void UpdateVisualState(int displayRating)
    {
        // Out-of-range values are clamped: a rating of 7 lights all five stars and uses
        // EvaluationFeedback_Rating5, while -1 lights none and leaves the text empty.
        int selectedCount = Math.Clamp(displayRating, 0, 5);
        for (int index = 0; index < _stars.Length; index++)
        {
            bool isSelected = index < selectedCount;
            _stars[index].Source = new Uri(isSelected ? SelectedStarUri : UnselectedStarUri, UriKind.Absolute);
        }

        RatingText.Text = selectedCount == 0 ? string.Empty : ResourceDictionaryManager.GetResource($"EvaluationFeedback_Rating{selectedCount}");
    }
}
