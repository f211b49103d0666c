/*
 * Draws a gray strip and, while running, sweeps a red bar across it driven by a dispatcher timer.
 * The IsRunning bindable property starts and stops the timer, each tick advances a shared position
 * field and requests a redraw, and the nested drawable reads that field when painting.
 */
using Microsoft.Maui.Graphics;
using System;

namespace TransportApp;
/// <summary>
///  A horizontal strip that uses a timer to sweep a small red bar from left to right.
/// </summary>
public class CylonEyeIndicator : GraphicsView
{
    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(CylonEyeIndicator), false, BindingMode.OneWay, null, OnIsRunningChanged);

    private bool isRunning;
    private float position;

    private readonly Microsoft.Maui.Dispatching.IDispatcherTimer timer;
    private readonly float speed = 4; // pixels per tick
    private readonly float barWidth = 40; // Width of the moving bar
    private readonly float stripHeight = 10;

    public CylonEyeIndicator()
    {
        MinimumHeightRequest = 5;
        Drawable = new CylonStripDrawable(this);

        // setup timer
        timer = Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(10);
        // At 4 pixels per 10 ms tick, about 400 pixels per second nominally. Past Width plus
        // barWidth it restarts at -barWidth; on a 200-wide view, a position past 240 jumps to -40
        // and the bar slides in from the left.
        timer.Tick += (s, e) =>
        {
                // update position
                position += speed;

            // loop back to start
            if (position > Width + barWidth)
                position = -barWidth; // Reset to left edge

            Invalidate(); // redraw
        };
    }

    public bool IsRunning
    {
        get => isRunning;
        set => SetValue(IsRunningProperty, value);
    }

    static void OnIsRunningChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var cylon = (CylonEyeIndicator)bindable;
        // Position is not reset on stop, so a restarted sweep resumes where it halted.
        cylon.isRunning = (bool)newValue;
        if (cylon.isRunning)
            cylon.timer.Start();
        else
            cylon.timer.Stop();

        // Redraws even on stop so that the next draw omits the red bar.
        cylon.Invalidate();
    }

    private class CylonStripDrawable : IDrawable
    {
        private readonly CylonEyeIndicator parent;

        public CylonStripDrawable ( CylonEyeIndicator parent )
        {
            this.parent = parent;
        }

        public void Draw ( ICanvas canvas, RectF dirtyRect )
        {
            // draw background strip
            canvas.FillColor = Colors.Gray;
            // Top edge that vertically centres the strip; a 20-high rect gives 10 minus 5, so 5.
            float stripTop = dirtyRect.Center.Y - parent.stripHeight / 2;
            canvas.FillRectangle(0, stripTop, dirtyRect.Width, parent.stripHeight);

            // draw moving bar
            if (parent.IsRunning)
            {
                canvas.FillColor = Colors.Red;
                canvas.FillRectangle(parent.position, stripTop, parent.barWidth, parent.stripHeight);
            }
        }
    }
}
