using EdgeDetection.Utils;
using System.Windows;
using System.Windows.Input;
using EdgeDetection.Controls;

namespace EdgeDetection
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The placeholder is read from the Images folder beside the program, where the build
            // copies it.
            StaticData.BImage = DrawingUtil.GetBytesFromFile(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Images", "Image_PlaceHolder.png"));
            imgDocument.ImageSource = DrawingUtil.GetImageSource( StaticData.BImage);
            imgDocument.ButtonEnableEvent += imgDocument_ButtonEnableEvent;
        }

        /// <summary>
        /// Raised when a correction is cancelled: the image may be replaced again.
        /// </summary>
        private void imgDocument_ButtonEnableEvent()
        {
            btnLoad.IsEnabled = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlgFile = new Microsoft.Win32.OpenFileDialog();
            // ShowDialog returns a nullable bool; only an explicit true means a file was chosen,
            // so cancel leaves the current image.
            if (dlgFile.ShowDialog() == true)
            {
                // StaticData.BImage is replaced before the view updates, keeping the stored bytes
                // and the displayed image the same.
                StaticData.BImage = DrawingUtil.GetBytesFromFile(dlgFile.FileName);
                imgDocument.ImageSource = DrawingUtil.GetImageSource(StaticData.BImage);
            }
        }
        private void btnCorrect_Click(object sender, RoutedEventArgs e)
        {
            // Cancel old selection
            this.imgDocument.CancelSelectRegion();
            // The polygon belongs to the image it is drawn on, so Load waits until it is cancelled.
            this.btnLoad.IsEnabled = false;
          
            // The mode is set before BeginCorrectRegion so the canvas is already in Correction
            // when the region starts.
            this.imgDocument.CanvasMode = CanvasMode.Correction;
            this.imgDocument.BeginCorrectRegion();
            this.imgDocument.Cursor = Cursors.Arrow;
        }

    }
}
