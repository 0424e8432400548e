using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui;

/// <summary>A small turning arc that says "busy"; it takes the size it is given.</summary>
public sealed class Spinner : Decorator
{
    /// <summary>The turn runs as a style animation, so it runs only while the spinner is shown; a new one for each
    /// spinner, as a style has only one owner.</summary>
    private static Style Turning => new(x => x.OfType<Spinner>())
    {
        Animations =
        {
            new Animation
            {
                Duration = TimeSpan.FromSeconds(1),
                IterationCount = IterationCount.Infinite,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
                },
            },
        },
    };

    public Spinner()
    {
        var arc = new Arc { StartAngle = 0, SweepAngle = 270, StrokeThickness = 2, Stretch = Stretch.Uniform };
        arc.Bind(Shape.StrokeProperty, arc.GetResourceObservable("Garvora.Brand.Brand.Brush"));
        Child = arc;
        RenderTransform = new RotateTransform();
        Styles.Add(Turning);
        AutomationProperties.SetName(this, UiStrings.Loading);
    }
}
