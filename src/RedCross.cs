using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;

namespace BranoNia
{
    /// <summary>
    /// Draws an X centered on a point, as one DrawingVisual child that can be placed on a Canvas.
    /// </summary>
    public class RedCross : FrameworkElement
    {
        // Create a collection of child visual objects.
        private VisualCollection _children;
        
        private int lineThickness;
        private string colorStr;

        public RedCross(Point p, string _colorStr = "", int  _lineThickness = 1)
        {
            lineThickness = _lineThickness;
            colorStr = _colorStr;

            // Make our point into a rect with center "p"
            Point rectP1 = new Point(p.X + 6, p.Y + 6);
            Point rectP2 = new Point(p.X - 6, p.Y - 6);

            _children = new VisualCollection(this);
            _children.Add(CreateDrawingVisualCross(rectP1, rectP2));
        }

        private DrawingVisual CreateDrawingVisualCross(Point p1, Point p2)
        {
            DrawingVisual drawingVisual = new DrawingVisual();

            // Retrieve the DrawingContext in order to create new drawing content.
            // Create a line and add it to the drawing context.
            Point newP1 = new Point(p1.X, p2.Y);
            Point newP2 = new Point(p2.X, p1.Y);
            if (colorStr == null || colorStr == "")
                colorStr = "Red";
            Pen pen2 = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorStr)), lineThickness);


            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawLine(pen2, p1, p2);
                drawingContext.DrawLine(pen2, newP1, newP2);
            }

            // Return the DrawingVisual for the rendered line.
            return drawingVisual;
        }

        // Provide a required override for the VisualChildrenCount property.
        protected override int VisualChildrenCount
        {
            get { return _children.Count; }
        }

        // Provide a required override for the GetVisualChild method.
        protected override Visual GetVisualChild(int index)
        {
            return _children[index];
        }
    }
}
