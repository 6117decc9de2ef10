/*
 * Code-behind that only loads the view's XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace Cyteza.Ets4.Setup
{
    public partial class IntermediateRebootRequiredControl
    {
        public IntermediateRebootRequiredControl()
        {
            InitializeComponent();
        }
    }
}
