// Substituto simples do navegador WebView2 (o runtime Edge só existe no Windows): não mostra página nem executa script; guarda os scripts recebidos.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Action _navegacaoConcluida;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public List<string> Scripts { get; } = new List<string>();

        internal CoreWebView2(Action navegacaoConcluida)
        {
            _navegacaoConcluida = navegacaoConcluida;
        }

        public void NavigateToString(string htmlContent)
        {
            // Como no WebView2, NavigationCompleted chega depois que NavigateToString retorna.
            SynchronizationContext.Current.Post(_ => _navegacaoConcluida(), null);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            // Always answers "null" without running the script. The real WebView2 returns the
            // script's result as JSON.
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Como no WebView2, o CoreWebView2 só existe quando a inicialização termina, mais tarde.
            TaskCompletionSource<int> pronto = new TaskCompletionSource<int>();
            SynchronizationContext.Current.Post(_ => {
                CoreWebView2 = new CoreWebView2(() => NavigationCompleted?.Invoke(this, EventArgs.Empty));
                pronto.SetResult(0);
            }, null);
            return pronto.Task;
        }
    }
}
