/*
 * Wraps one DrawingVisual in a FrameworkElement, so content drawn on that visual can be used
 * wherever an element is expected.
 */
using System.Windows;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Printing;

internal sealed class VisualHost : FrameworkElement
{
    private readonly DrawingVisual _visual;

    public VisualHost(DrawingVisual visual)
    {
        _visual = visual;
        // AddVisualChild links the visual into the tree. The two overrides below let WPF find it
        // as the only child, at index 0.
        AddVisualChild(visual);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _visual;
    }
}
