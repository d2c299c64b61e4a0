using System;
using System.Linq;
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
        private readonly frmLogin login = new frmLogin();

        public TelasTests()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            login.Show();
        }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        }

        private static T[] Todos<T>(Control raiz) where T : Control =>
            raiz.Controls.Cast<Control>().SelectMany(c => Todos<T>(c)).Concat(raiz.Controls.OfType<T>()).ToArray();

        private static Button Botao(Control raiz, string texto) => Todos<Button>(raiz).Single(b => b.Text == texto);

        private static void Aguardar(Func<bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(10);
            while (!condicao() && DateTime.Now < limite) { Application.DoEvents(); Thread.Sleep(10); }
        }

        private Form Entrar(string usuario, string senha)
        {
            TextBox[] campos = Todos<TextBox>(login);
            campos.Single(t => !t.UseSystemPasswordChar).Text = usuario;
            campos.Single(t => t.UseSystemPasswordChar).Text = senha;
            Botao(login, "ENTRAR").PerformClick();
            return Application.OpenForms.Cast<Form>().SingleOrDefault(f => f != login);
        }

        private static CoreWebView2 Pagina(Form visualizador) => Todos<WebView2>(visualizador).Single().CoreWebView2;

        [Fact]
        public void EntrarSemSenhaFicaNoLoginEAvisa()
        {
            Assert.Null(Entrar("ana", ""));
            Assert.True(login.Visible);
            Assert.Equal("Informe usuário e senha.", Todos<Label>(login).Single().Text);
        }

        [Fact]
        public void EntrarComUsuarioESenhaAbreOVisualizador()
        {
            Form visualizador = Entrar("ana", "segredo");
            Assert.Equal(DockStyle.Fill, Todos<PdfViewerControl>(visualizador).Single().Dock);
            Assert.True(visualizador.Visible);
            Assert.False(login.Visible);
            visualizador.Close();
            Assert.True(login.IsDisposed);
        }

        [Fact]
        public void ZoomEntregaChangeZoomAPagina()
        {
            Form visualizador = Entrar("ana", "segredo");
            CoreWebView2 pagina = Pagina(visualizador);
            Botao(visualizador, "+").PerformClick();
            Botao(visualizador, "-").PerformClick();
            Assert.Equal(new[] { "changeZoom(0.2)", "changeZoom(-0.2)" }, pagina.Scripts);
        }

        [Fact]
        public void BuscarVazioNaoChamaAPaginaNemMostraResultados()
        {
            Form visualizador = Entrar("ana", "segredo");
            CoreWebView2 pagina = Pagina(visualizador);
            Botao(visualizador, "BUSCAR").PerformClick();
            Application.DoEvents();
            Assert.Empty(pagina.Scripts);
            Assert.False(Todos<ListBox>(visualizador).Single().Parent.Visible);
        }
    }
}
