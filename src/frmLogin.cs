/*
 * Shows a fixed-size login window with user and password fields. Pressing ENTRAR, or Enter, checks
 * only that both fields are filled. It then hides the login, opens a separate window filled by a
 * PdfViewerControl, and downloads the document at the UrlPdfR2 setting into a byte array that it
 * hands to that control. The login form stays alive while hidden, and closing the viewer closes
 * it. Download or load errors appear in a message box, and the viewer stays open.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace welvevel._0
{
    public class frmLogin : Form
    {
        /// <summary>
        /// Kept as fields because Entrar reads and writes them long after the constructor has
        /// finished.
        /// </summary>
        private TextBox txtUsuario, txtSenha;
        private Label lblStatus;

        public frmLogin()
        {
            this.Text = "Login";
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(320, 290);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            // The layout uses absolute positions inside the 320x290 client area, so it relies on
            // the fixed border and the disabled maximize button set above.
            ConfigurarInterface();
        }

        private void ConfigurarInterface()
        {
            PictureBox picHeader = new PictureBox { Image = Properties.Resources.headersystem, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 100 };

            PictureBox picUsuario = new PictureBox { Image = Properties.Resources.icons8_usuário_homem_com_círculo_50, SizeMode = PictureBoxSizeMode.Zoom, Location = new System.Drawing.Point(30, 120), Size = new System.Drawing.Size(26, 26) };
            txtUsuario = new TextBox { Location = new System.Drawing.Point(62, 121), Width = 220, Font = new System.Drawing.Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle };

            PictureBox picSenha = new PictureBox { Image = Properties.Resources.icons8_chave_50, SizeMode = PictureBoxSizeMode.Zoom, Location = new System.Drawing.Point(30, 160), Size = new System.Drawing.Size(26, 26) };
            txtSenha = new TextBox { Location = new System.Drawing.Point(62, 161), Width = 220, Font = new System.Drawing.Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };

            Button btnEntrar = new Button { Text = "ENTRAR", Location = new System.Drawing.Point(62, 205), Size = new System.Drawing.Size(220, 32), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(230, 230, 230) };
            // The handler is async, so the click returns to its caller at the first await. By that
            // point the viewer window is already shown and only the download is still pending.
            btnEntrar.Click += async (s, e) => await Entrar();
            this.AcceptButton = btnEntrar; // ENTRAR também com Enter

            lblStatus = new Label { Text = "", Location = new System.Drawing.Point(62, 250), AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Font = new System.Drawing.Font("Segoe UI", 8) };
            this.Controls.AddRange(new Control[] { picHeader, picUsuario, txtUsuario, picSenha, txtSenha, btnEntrar, lblStatus });
        }

        private async Task Entrar()
        {
            // The user name is rejected when it is blank or only whitespace, but the password only
            // when empty, so a password made of spaces passes. Failing input leaves the login
            // visible and opens nothing.
            if (string.IsNullOrWhiteSpace(txtUsuario.Text) || string.IsNullOrEmpty(txtSenha.Text)) {
                lblStatus.Text = "Informe usuário e senha.";
                return;
            }

            Form frmViewer = new Form { Text = "Visualizador de PDF", Size = new System.Drawing.Size(1000, 700), StartPosition = FormStartPosition.CenterScreen };
            PdfViewerControl viewer = new PdfViewerControl { Dock = DockStyle.Fill };
            frmViewer.Controls.Add(viewer);
            frmViewer.FormClosed += (s, e) => this.Close(); // fechar o visualizador encerra o programa
            // The viewer appears before the download starts, so it shows up empty until the bytes
            // arrive.
            this.Hide();
            frmViewer.Show();

            // Baixa o documento do R2 só para a memória, nunca para o disco
            try {
                // The await resumes on the UI thread, so the viewer is called from there. The
                // client is disposed once the bytes are read.
                using (HttpClient http = new HttpClient())
                    viewer.AbrirPdfDoR2Seguro(await http.GetByteArrayAsync(Properties.Settings.Default.UrlPdfR2));
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
