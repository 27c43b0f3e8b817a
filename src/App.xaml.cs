using System.Windows;

namespace EdgeDetection
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
