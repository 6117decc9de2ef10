/*
 * Code-behind that just builds the XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace Cyteza.Ets4.Setup
{
    public partial class InstallationDetectedControl
    {
        public InstallationDetectedControl()
        {
            InitializeComponent();
        }
    }
}
