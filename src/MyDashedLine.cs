using System.Windows;
using System.Windows.Media;

namespace BranoNia
{
    /// <summary>
    /// Draws one dashed line between two points as a single DrawingVisual child, so it can be
    /// placed on a Canvas like any other element.
    /// </summary>
    public class MyDashedLine : FrameworkElement
    {
        // Create a collection of child visual objects.
        private VisualCollection _children;

        private int lineThickness;
        private string colorStr;

        public MyDashedLine(Point p1, Point p2, string _colorStr = "", int _lineThickness = 1)
        {
            lineThickness = _lineThickness;
            colorStr = _colorStr;

            _children = new VisualCollection(this);
            _children.Add(CreateDrawingVisualDashedLine(p1, p2));
        }

        private DrawingVisual CreateDrawingVisualDashedLine(Point p1, Point p2)
        {
            DrawingVisual drawingVisual = new DrawingVisual();

            // Retrieve the DrawingContext in order to create new drawing content.
            // Create a line and add it to the drawing context.
            Brush br;
            if (colorStr == null || colorStr=="")
            {
                // With no color given the line is a half-transparent gray (alpha 128 of 255).
                br = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128));
            }
            else
            {
                // Throws if the string is not a color name or hex form that ColorConverter
                // accepts.
                br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorStr));
            }
            Pen pen2 = new Pen(br, lineThickness);
            // The pattern repeats every 20 thickness units: dash 5, gap 5, dot 1, gap 9, giving a
            // dash-dot line.
            DashStyle ds = new DashStyle(dashes:new double[] { 5, 5, 1 ,9} , offset: 0);
            pen2.DashStyle = ds;


            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawLine(pen2, p1, p2);
            }

            // Return the DrawingVisual for the rendered line.
            return drawingVisual;
        }

        // Provide a required override for the VisualChildrenCount property.
        protected override int VisualChildrenCount
        {
            // WPF renders only the children reported here and by GetVisualChild, so both must read
            // _children.
            get { return _children.Count; }
        }

        // Provide a required override for the GetVisualChild method.
        protected override Visual GetVisualChild(int index)
        {
            return _children[index];
        }
    }
}
