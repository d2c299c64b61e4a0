/*
 * Shows a PDF inside a WebView2 browser. A top bar holds a search box, a search button, zoom
 * buttons and a status label, a hidden left panel lists search results, and the browser fills the
 * rest. The browser loads an HTML page that uses pdf.js to draw each page on a canvas, with
 * invisible text spans laid over it. C# drives that page only through ExecuteScriptAsync calls to
 * loadPdf, changeZoom, findInPdf and selectMatch. _isReady and _pdfBuffer let a PDF handed over
 * before the page has loaded be shown once navigation completes.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using System.Collections.Generic;

namespace welvevel._0
{
    public class PdfViewerControl : UserControl
    {
        /// <summary>
        /// Not docked: AjustarLayoutWebView sets its bounds so it can move aside for the results
        /// panel.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private TextBox txtBusca;
        private ListBox lstResultados;
        private Label lblStatus;
        private Panel pnlLateral, pnlTop;
        /// <summary>
        /// Last bytes given to AbrirPdfDoR2Seguro, kept until the page can take them; a later call
        /// replaces them.
        /// </summary>
        private byte[] _pdfBuffer;
        /// <summary>
        /// Set only by NavigationCompleted; loading, searching and zooming do nothing until the
        /// HTML page and its script functions exist.
        /// </summary>
        private bool _isReady = false;

        /// <summary>
        /// ConfigurarInterface must run first because InicializarWebView uses the webView it
        /// creates; initialization is async void, so the constructor returns before the browser is
        /// ready.
        /// </summary>
        public PdfViewerControl()
        {
            this.BackColor = System.Drawing.Color.White;
            ConfigurarInterface();
            InicializarWebView();
        }

        private void ConfigurarInterface()
        {
            // UI HEADER
            pnlTop = new Panel { Height = 45, BackColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top };
            txtBusca = new TextBox { Location = new System.Drawing.Point(10, 11), Width = 140, Font = new System.Drawing.Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle };
            // Enter runs the same search as the BUSCAR button.
            txtBusca.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) await ExecutarVarredura(); };

            Button btnBuscar = new Button { Text = "BUSCAR", Location = new System.Drawing.Point(155, 8), Size = new System.Drawing.Size(65, 28), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(230, 230, 230) };
            btnBuscar.Click += async (s, e) => await ExecutarVarredura();

            Button btnIn = new Button { Text = "+", Location = new System.Drawing.Point(225, 8), Size = new System.Drawing.Size(30, 28), FlatStyle = FlatStyle.Flat };
            // Each click adds 0.2 to the page's scale, which starts at 1.3 and is clamped to
            // 0.2–5; three clicks give 1.9. Clicks before the page is ready are ignored.
            btnIn.Click += async (s, e) => { if (_isReady) await webView.CoreWebView2.ExecuteScriptAsync("changeZoom(0.2)"); };

            Button btnOut = new Button { Text = "-", Location = new System.Drawing.Point(260, 8), Size = new System.Drawing.Size(30, 28), FlatStyle = FlatStyle.Flat };
            btnOut.Click += async (s, e) => { if (_isReady) await webView.CoreWebView2.ExecuteScriptAsync("changeZoom(-0.2)"); };

            lblStatus = new Label { Text = "", Location = new System.Drawing.Point(300, 14), AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Font = new System.Drawing.Font("Segoe UI", 8) };
            pnlTop.Controls.AddRange(new Control[] { txtBusca, btnBuscar, btnIn, btnOut, lblStatus });

            // PAINEL LATERAL
            pnlLateral = new Panel { Width = 220, Visible = false, BackColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.None };
            // Placed under the 45-pixel top bar and anchored, not docked, so it covers the left
            // strip while AjustarLayoutWebView shifts the browser right.
            pnlLateral.Location = new System.Drawing.Point(0, pnlTop.Bottom);
            pnlLateral.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;

            Panel pnlClose = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = System.Drawing.Color.FromArgb(240, 240, 240) };
            Button btnX = new Button { Text = "✕", Dock = DockStyle.Right, Width = 30, FlatStyle = FlatStyle.Flat };
            // Closing the panel also clears results and status, then gives its width back to the
            // browser.
            btnX.Click += (s, e) => { 
                pnlLateral.Visible = false; 
                lstResultados.Items.Clear(); 
                lblStatus.Text = ""; 
                AjustarLayoutWebView(); 
            };
            pnlClose.Controls.Add(btnX);

            lstResultados = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new System.Drawing.Font("Segoe UI", 9), ItemHeight = 22 };
            // The handler ignores index -1, which is the state when nothing is selected.
            lstResultados.SelectedIndexChanged += async (s, e) => await SelecionarNoViewer();

            // The Fill list is added before the Top strip so the strip keeps its 30 pixels and the
            // list takes the rest.
            pnlLateral.Controls.Add(lstResultados);
            pnlLateral.Controls.Add(pnlClose);

            // WEB VIEW INIT
            webView = new Microsoft.Web.WebView2.WinForms.WebView2 {
                Dock = DockStyle.None, // Gerenciado manualmente para compatibilidade
                BackColor = System.Drawing.Color.White // Fundo branco evita clarão preto no início
            };

            this.Controls.Add(webView);
            this.Controls.Add(pnlLateral);
            this.Controls.Add(pnlTop);
            // Keeps the top bar in front of the manually positioned browser and panel.
            pnlTop.BringToFront();
        }

        /// <summary>
        /// Fits the browser below the top bar and beside the panel when it is shown. With an
        /// 800x600 client area and the panel visible: top 45, height 555, left 220, width 580. With
        /// the panel hidden, left is 0 and width is 800. The null check covers a resize that comes
        /// before webView exists.
        /// </summary>
        private void AjustarLayoutWebView()
        {
            if (webView == null) return;
            webView.Top = pnlTop.Bottom;
            webView.Height = this.ClientSize.Height - pnlTop.Height;
            webView.Left = (pnlLateral.Visible ? pnlLateral.Width : 0);
            webView.Width = this.ClientSize.Width - webView.Left;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The browser isn't docked, so every resize has to lay it out again.
            AjustarLayoutWebView();
        }

        /// <summary>
        /// Errors are shown in a message box because an async void method has no caller to pass
        /// them to. The environment keeps its browser data in a folder under the temp path.
        /// </summary>
        private async void InicializarWebView()
        {
            try {
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "Look_V1_Cache"));
                await webView.EnsureCoreWebView2Async(env);
                // The page also blocks contextmenu, so right-click shows no menu at all.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                
                webView.CoreWebView2.NavigateToString(ObterHtmlEngine());
                // Once the HTML page has loaded, marks the viewer ready and shows any buffer that
                // arrived earlier.
                webView.NavigationCompleted += (s, e) => {
                    _isReady = true; 
                    // Se o buffer já foi entregue ANTES do WebView2 ficar pronto
                    if (_pdfBuffer != null) CarregarPdfNaTela();
                };
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        public void AbrirPdfDoR2Seguro(byte[] buffer)
        {
            // If the page isn't ready yet, the buffer waits for NavigationCompleted to load it.
            _pdfBuffer = buffer;
            if (_isReady) CarregarPdfNaTela();
        }

        /// <summary>
        /// Sends the whole file to the page's loadPdf, which decodes it with atob and redraws every
        /// page.
        /// </summary>
        private async void CarregarPdfNaTela()
        {
            if (_pdfBuffer == null || !_isReady) return;
            // Base64 uses only letters, digits, '+', '/' and '=', so the text can sit in the
            // single-quoted script literal without escaping; 3 bytes become 4 characters.
            string b64 = Convert.ToBase64String(_pdfBuffer);
            await webView.CoreWebView2.ExecuteScriptAsync($"loadPdf('{b64}')");
        }

        /// <summary>
        /// Searches the text layer of the rendered pages and fills the results panel; an empty or
        /// blank term hides and clears the panel instead.
        /// </summary>
        private async Task ExecutarVarredura()
        {
            string t = txtBusca.Text.Trim();
            if (string.IsNullOrEmpty(t)) { 
                pnlLateral.Visible = false; 
                lstResultados.Items.Clear(); 
                AjustarLayoutWebView();
                return; 
            }
            if (!_isReady) return;
            // Serialize turns the term into a quoted, escaped JavaScript string literal, so quotes
            // typed by the user don't break the script.
            string rawResponse = await webView.CoreWebView2.ExecuteScriptAsync($"findInPdf({JsonSerializer.Serialize(t)})");
            // ExecuteScriptAsync returns the script result as JSON, and findInPdf itself returns a
            // JSON string, so it is decoded twice: first to the inner text such as
            // [{"page":"2","id":14,"text":"..."}], then to the list. A null result falls back to
            // an empty list.
            var res = JsonSerializer.Deserialize<List<SearchResult>>(JsonSerializer.Deserialize<string>(rawResponse) ?? "[]");

            lstResultados.Items.Clear();
            if (res != null && res.Count > 0) {
                // List positions match the order of the page's _SEARCH_CACHE, which selectMatch
                // indexes by.
                res.ForEach(x => lstResultados.Items.Add($"Pág {x.page} | {x.text}"));
                pnlLateral.Visible = true;
                lblStatus.Text = $"{res.Count} encontrados.";
            } else {
                pnlLateral.Visible = false;
                lblStatus.Text = "0 encontrados.";
            }
            // The panel may have appeared or vanished, so the browser width is recomputed.
            AjustarLayoutWebView();
        }

        /// <summary>
        /// Passes the selected list index and the current search box text. The page finds the
        /// cached span, looks for the text in it case-insensitively, selects those characters and
        /// scrolls the span to the center. If the box was edited after the search and the new text
        /// isn't in the span, nothing is selected.
        /// </summary>
        private async Task SelecionarNoViewer()
        {
            if (lstResultados.SelectedIndex == -1) return;
            await webView.CoreWebView2.ExecuteScriptAsync($"selectMatch({lstResultados.SelectedIndex}, {JsonSerializer.Serialize(txtBusca.Text.Trim())})");
        }

        /// <summary>
        /// Property names are lowercase to match the keys from findInPdf, because System.Text.Json
        /// matches names case-sensitively by default. page is a string because the page takes it
        /// from the element id, and id is the position among all text-layer spans.
        /// </summary>
        public class SearchResult { public string page { get; set; } public int id { get; set; } public string text { get; set; } }

        /// <summary>
        /// Builds the viewer page. pdf.js and its worker are loaded from a CDN when the page opens.
        /// renderAll empties the container and draws pages in order at _SCALE, each in a div with
        /// id page-N holding a canvas and transparent text spans. Those spans allow text selection
        /// and are what the search scans.
        /// </summary>
        private string ObterHtmlEngine()
        {
            // changeZoom records the scroll position of the view's center as a fraction, redraws,
            // then restores that fraction so the same spot stays centered. Dragging pans unless it
            // starts on a text span. findInPdf collapses whitespace and matches each span on its
            // own, case-insensitively, so a term split across two spans is not found.
            return @"
            <!DOCTYPE html>
            <html>
            <head>
                <script src='https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.min.js'></script>
                <style>
                    * { box-sizing: border-box; }
                    body { margin: 0; padding: 0; background: #ffffff; overflow: hidden; }
                    #viewer-container { 
                        height: 100vh; overflow: auto; display: flex; flex-direction: column; 
                        align-items: center; background: #ffffff;
                    }
                    .page-container { position: relative; margin: 15px auto; background: white; border: 1px solid #e0e0e0; cursor: grab; }
                    canvas { display: block; pointer-events: none; }
                    
                    /* Ajuste para evitar seleções fantasmas */
                    .textLayer { 
                        position: absolute; inset: 0; overflow: hidden; opacity: 1; 
                        line-height: 1.0; pointer-events: none; 
                    }
                    .textLayer span { 
                        color: transparent; position: absolute; white-space: pre; 
                        cursor: text; transform-origin: 0% 0%; pointer-events: auto;
                    }
                    ::selection { background: rgba(0, 100, 255, 0.3); }
                </style>
            </head>
            <body oncontextmenu='return false;'>
                <div id='viewer-container'></div>
                <script>
                    const { pdfjsLib } = globalThis;
                    pdfjsLib.GlobalWorkerOptions.workerSrc = 'https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.worker.min.js';
                    let _PDF = null; let _SCALE = 1.3; let _SEARCH_CACHE = [];
                    const vc = document.getElementById('viewer-container');

                    window.loadPdf = async (b64) => {
                        _PDF = await pdfjsLib.getDocument({ data: atob(b64), verbosity: 0 }).promise;
                        await renderAll();
                    };

                    window.changeZoom = async (d) => {
                        const centerX = vc.clientWidth / 2;
                        const centerY = vc.clientHeight / 2;
                        const ratioX = (vc.scrollLeft + centerX) / vc.scrollWidth;
                        const ratioY = (vc.scrollTop + centerY) / vc.scrollHeight;

                        _SCALE = Math.max(0.2, Math.min(5, _SCALE + d));
                        await renderAll();

                        vc.scrollLeft = (ratioX * vc.scrollWidth) - centerX;
                        vc.scrollTop = (ratioY * vc.scrollHeight) - centerY;
                    };

                    async function renderAll() {
                        vc.innerHTML = '';
                        for (let i = 1; i <= _PDF.numPages; i++) {
                            const page = await _PDF.getPage(i);
                            const vp = page.getViewport({ scale: _SCALE });
                            const wrap = document.createElement('div');
                            wrap.className = 'page-container'; wrap.id = 'page-' + i;
                            wrap.style.width = vp.width + 'px'; wrap.style.height = vp.height + 'px';
                            const canvas = document.createElement('canvas');
                            canvas.width = vp.width; canvas.height = vp.height;
                            wrap.appendChild(canvas);
                            vc.appendChild(wrap);
                            const renderTask = page.render({ canvasContext: canvas.getContext('2d', {alpha: false}), viewport: vp });
                            const textContent = await page.getTextContent();
                            const layer = document.createElement('div');
                            layer.className = 'textLayer';
                            wrap.appendChild(layer);
                            await pdfjsLib.renderTextLayer({ textContent, container: layer, viewport: vp, textDivs: [] }).promise;
                            await renderTask.promise;
                        }
                    }

                    // Drag (Arrastar)
                    let dn = false; let startX, startY, scrollL, scrollT;
                    vc.onmousedown = (e) => {
                        if (e.target.tagName === 'SPAN') return;
                        dn = true; startX = e.pageX - vc.offsetLeft; startY = e.pageY - vc.offsetTop;
                        scrollL = vc.scrollLeft; scrollT = vc.scrollTop;
                    };
                    window.onmouseup = () => { dn = false; };
                    vc.onmousemove = (e) => {
                        if (!dn) return;
                        vc.scrollLeft = scrollL - (e.pageX - vc.offsetLeft - startX);
                        vc.scrollTop = scrollT - (e.pageY - vc.offsetTop - startY);
                    };

                    // Busca com filtro de caracteres vazios
                    window.findInPdf = (term) => {
                        _SEARCH_CACHE = [];
                        const tu = term.toUpperCase();
                        document.querySelectorAll('.textLayer span').forEach((s, idx) => {
                            const txt = s.textContent.replace(/\s+/g, ' ').trim();
                            if (txt.length > 0 && txt.toUpperCase().includes(tu)) {
                                const pg = s.closest('.page-container').id.replace('page-','');
                                _SEARCH_CACHE.push({ page: pg, id: idx, text: txt });
                            }
                        });
                        return JSON.stringify(_SEARCH_CACHE);
                    };

                    window.selectMatch = (idx, term) => {
                        const item = _SEARCH_CACHE[idx];
                        const span = document.querySelectorAll('.textLayer span')[item.id];
                        if (span && span.firstChild) {
                            const range = document.createRange();
                            const sel = window.getSelection();
                            const pos = span.textContent.toUpperCase().indexOf(term.toUpperCase());
                            if(pos !== -1) {
                                range.setStart(span.firstChild, pos);
                                range.setEnd(span.firstChild, pos + term.length);
                                sel.removeAllRanges(); sel.addRange(range);
                                span.scrollIntoView({ block: 'center', behavior: 'smooth' });
                            }
                        }
                    };
                </script>
            </body>
            </html>";
        }
    }
}
