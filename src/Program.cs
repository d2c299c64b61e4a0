/*
 * Turns on visual styles and GDI text rendering, then runs frmLogin as the application's main
 * form.
 */
using System;
using System.Windows.Forms;

namespace welvevel._0
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Inicia a aplicação pelo formulário de login
            Application.Run(new frmLogin());
        }
    }
}
