/*
 * Code-behind that only loads the view's XAML content on construction.
 */
using System.Windows.Controls;

namespace Cyteza.Ets4.Setup
{
    public partial class InitializingControl
    {
        public InitializingControl()
        {
            InitializeComponent();
        }
    }
}
