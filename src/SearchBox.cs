/*
 * User control whose constructor only runs the designer-generated InitializeComponent.
 */
using System.Windows.Forms;

namespace welvevel._0
{
    public partial class SearchBox : UserControl
    {
        public SearchBox()
        {
            InitializeComponent();
        }
    }
}
