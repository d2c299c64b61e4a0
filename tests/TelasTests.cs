/*
 * Drives the login and viewer screens through their own buttons on a Windows Forms synchronization
 * context. A local HttpListener serves a fixed byte array at the URL written into the UrlPdfR2
 * setting. Clicks go through PerformClick, and posted work runs by pumping messages with Aguardar
 * or Application.DoEvents. The scripts recorded by CoreWebView2 show what the viewer sent to the
 * page. Tests run one at a time because the settings and Application.OpenForms are shared global
 * state.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace welvevel._0.Tests
{
    public class TelasTests : IDisposable
    {
        private static readonly byte[] Documento = { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF, 0x7E, 0x3F };
        private readonly frmLogin login = new frmLogin();
        private readonly HttpListener r2 = new HttpListener();

        public TelasTests()
        {
            // Required because CoreWebView2 and EnsureCoreWebView2Async post their work to
            // SynchronizationContext.Current. Awaits inside the forms also resume through this
            // context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Binding port 0 lets the system pick a free port, which is released at once so the
            // HttpListener can claim it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string url = $"http://localhost:{((IPEndPoint)livre.LocalEndpoint).Port}/";
            livre.Stop();
            r2.Prefixes.Add(url);
            r2.Start();
            // Only the first request is answered, which is enough because each test logs in once.
            r2.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(Documento, 0, Documento.Length); t.Result.Response.Close(); });
            Properties.Settings.Default["UrlPdfR2"] = url + "documento.pdf";
            login.Show();
        }

        public void Dispose()
        {
            r2.Close();
            // The list is copied first because disposing a form removes it from OpenForms during
            // the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        }

        /// <summary>
        /// Searches recursively so that controls nested in panels are found. Callers use Single, so
        /// the order of the results does not matter.
        /// </summary>
        private static T[] Todos<T>(Control raiz) where T : Control =>
            raiz.Controls.Cast<Control>().SelectMany(c => Todos<T>(c)).Concat(raiz.Controls.OfType<T>()).ToArray();

        private static Button Botao(Control raiz, string texto) => Todos<Button>(raiz).Single(b => b.Text == texto);

        /// <summary>
        /// Stops silently after 10 seconds, so the assertion that follows reports the failure.
        /// </summary>
        private static void Aguardar(Func<bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(10);
            while (!condicao() && DateTime.Now < limite) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// The two fields are told apart only by UseSystemPasswordChar. The viewer can be returned
        /// right after the click because it is shown before the first await. Null means no other
        /// form opened.
        /// </summary>
        private Form Entrar(string usuario, string senha)
        {
            TextBox[] campos = Todos<TextBox>(login);
            campos.Single(t => !t.UseSystemPasswordChar).Text = usuario;
            campos.Single(t => t.UseSystemPasswordChar).Text = senha;
            Botao(login, "ENTRAR").PerformClick();
            return Application.OpenForms.Cast<Form>().SingleOrDefault(f => f != login);
        }

        private static CoreWebView2 Pagina(Form visualizador)
        {
            WebView2 web = Todos<WebView2>(visualizador).Single();
            // Waits until loadPdf has been recorded, which means the page was ready and the
            // download had finished.
            Aguardar(() => web.CoreWebView2?.Scripts.Any(s => s.StartsWith("loadPdf(")) == true);
            return web.CoreWebView2;
        }

        [Fact]
        public void EntrarSemSenhaFicaNoLoginEAvisa()
        {
            Assert.Null(Entrar("ana", ""));
            Assert.True(login.Visible);
            Assert.Equal("Informe usuário e senha.", Todos<Label>(login).Single().Text);
        }

        [Fact]
        public void EntrarComUsuarioESenhaAbreOVisualizadorComODocumentoDoR2()
        {
            Form visualizador = Entrar("ana", "segredo");
            Assert.Equal(DockStyle.Fill, Todos<PdfViewerControl>(visualizador).Single().Dock);
            Assert.True(visualizador.Visible);
            Assert.False(login.Visible);
            // Exactly one script is expected: loadPdf carrying the served bytes encoded as Base64.
            Assert.Equal(new[] { $"loadPdf('{Convert.ToBase64String(Documento)}')" }, Pagina(visualizador).Scripts);
            visualizador.Close();
            Assert.True(login.IsDisposed);
        }

        [Fact]
        public void ZoomEntregaChangeZoomAPagina()
        {
            Form visualizador = Entrar("ana", "segredo");
            Botao(visualizador, "+").PerformClick(); // a página ainda inicializa
            CoreWebView2 pagina = Pagina(visualizador);
            // Skip(antes) ignores whatever the early click produced, so only the two later clicks
            // are checked: +0.2 and then -0.2.
            int antes = pagina.Scripts.Count;
            Botao(visualizador, "+").PerformClick();
            Botao(visualizador, "-").PerformClick();
            Assert.Equal(new[] { "changeZoom(0.2)", "changeZoom(-0.2)" }, pagina.Scripts.Skip(antes));
        }

        [Fact]
        public void BuscarVazioOuSemAchadosNaoMostraResultados()
        {
            Form visualizador = Entrar("ana", "segredo");
            TextBox busca = Todos<TextBox>(visualizador).Single();
            busca.Text = "Contrato";
            Botao(visualizador, "BUSCAR").PerformClick(); // a página ainda inicializa
            CoreWebView2 pagina = Pagina(visualizador);
            busca.Text = "";
            int antes = pagina.Scripts.Count;
            Botao(visualizador, "BUSCAR").PerformClick();
            // Lets any posted work run before counting, so a late script would be caught.
            Application.DoEvents();
            Assert.Equal(antes, pagina.Scripts.Count);
            busca.Text = "Contrato";
            Botao(visualizador, "BUSCAR").PerformClick(); // a página responde "null", como sem o pdf.js
            Application.DoEvents();
            Assert.Equal("findInPdf(\"Contrato\")", pagina.Scripts.Last());
            // A null reply from the page is expected to be reported as zero matches, with the
            // results list's container kept hidden.
            Assert.Contains(Todos<Label>(visualizador), l => l.Text == "0 encontrados.");
            Assert.False(Todos<ListBox>(visualizador).Single().Parent.Visible);
        }
    }
}
