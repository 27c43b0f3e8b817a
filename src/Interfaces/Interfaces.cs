/*
 * Declares contracts for a viewer control: zoom commands each paired with a query for whether it
 * is possible, read access to the displayed image, and region selection reporting through a
 * callback.
 */
using System.Windows.Media;
using System.Drawing;
using System;

namespace EdgeDetection.Interfaces
{
    public delegate void SizeSelectionDelegate(Double x, Double y, Double width, Double height);

    public interface IZoomable
    {
        void ZoomIn();
        void ZoomOut();
        void ZoomWidth();
        void ZoomHeight();
        Boolean CanZoomIn();
        Boolean CanZoomOut();
        Boolean CanZoomWidth();
        Boolean CanZoomHeight();
        Double Zoom { get; set; }
    }

    public interface IImageViewer
    {
        ImageSource ImageSource { get; }
    }

    public interface IRegionSelection
    {
        void BeginSelectRegion(SizeSelectionDelegate callback);
        void CancelSelectRegion();
        void CancelCorrectionRegion();
        void BeginCorrectRegion();
        /// <summary>
        /// Held as a System.Drawing integer Rectangle, while the selection callback passes doubles.
        /// </summary>
        Rectangle CroppedRegion { get; set; }  
    }
}
