/*
 * Defines two enumerations, CanvasMode with three interaction states and ZoomMode with three zoom
 * choices; neither holds any logic here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EdgeDetection.Interfaces;
using EdgeDetection.Utils;
using System.Drawing;
using EdgeDetection.Converters;
using Image = System.Drawing.Image;
namespace EdgeDetection.Controls
{
    public enum CanvasMode
    {
        Scrolling,
        Selection,
        Correction
    }

    public enum ZoomMode
    {
        Normal,
        Width,
        Height
    }
}
