/*
 * Internal class holding a null components container and an empty constructor.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace welvevel._0
{
    internal class PdfControl
    {
        private IContainer components = null;

        public PdfControl()
        {

        }
    }
}
