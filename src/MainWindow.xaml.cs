/*
 * The application's main window, which only builds its XAML content and inherits everything else
 * from WindowBase.
 */
using NormeLix.Utils;

namespace NormeLix
{
    public partial class MainWindow : WindowBase
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
