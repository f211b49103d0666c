/*
 * Stand-in for CommunityToolkit.Maui.Layouts.UniformItemsLayout (package not served here): lays its
 * children out in equal cells, row by row, at most MaxRows rows and MaxColumns columns.
 */
using Microsoft.Maui.Layouts;

namespace CommunityToolkit.Maui.Layouts
{
    public class UniformItemsLayout : Layout
    {
        public static readonly BindableProperty MaxRowsProperty = BindableProperty.Create(nameof(MaxRows), typeof(int), typeof(UniformItemsLayout), int.MaxValue);
        public static readonly BindableProperty MaxColumnsProperty = BindableProperty.Create(nameof(MaxColumns), typeof(int), typeof(UniformItemsLayout), int.MaxValue);

        public int MaxRows { get => (int)GetValue(MaxRowsProperty); set => SetValue(MaxRowsProperty, value); }
        public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }

        protected override ILayoutManager CreateLayoutManager() => new Manager(this);

        sealed class Manager(UniformItemsLayout layout) : LayoutManager(layout)
        {
            Size cell;
            int columns = 1;

            public override Size Measure(double widthConstraint, double heightConstraint)
            {
                var visible = layout.Where(c => c.Visibility != Visibility.Collapsed).ToList();
                cell = Size.Zero;
                foreach (var child in visible)
                {
                    var s = child.Measure(widthConstraint, heightConstraint);
                    cell = new Size(Math.Max(cell.Width, s.Width), Math.Max(cell.Height, s.Height));
                }
                columns = Math.Max(1, Math.Min(layout.MaxColumns, double.IsInfinity(widthConstraint) || cell.Width <= 0 ? visible.Count : (int)(widthConstraint / cell.Width)));
                var rows = Math.Min(layout.MaxRows, (visible.Count + columns - 1) / columns);
                return new Size(Math.Min(columns, visible.Count) * cell.Width, rows * cell.Height);
            }

            public override Size ArrangeChildren(Rect bounds)
            {
                var i = 0;
                foreach (var child in layout.Where(c => c.Visibility != Visibility.Collapsed))
                {
                    var row = i / columns;
                    var visible = row < layout.MaxRows;
                    child.Arrange(visible ? new Rect(bounds.X + i % columns * cell.Width, bounds.Y + row * cell.Height, cell.Width, cell.Height) : Rect.Zero);
                    i++;
                }
                return bounds.Size;
            }
        }
    }
}
