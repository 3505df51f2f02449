using Ganss.Xss;
using System.Text.RegularExpressions;
using FoxNotes.Services.Graph;
using Microsoft.Maui.Storage;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FoxNotes.Services
{
    public class PreviewHTMLService : IPreviewHTMLService
    {
        private readonly HtmlSanitizer _sanitizer;

        public PreviewHTMLService()
        {
            _sanitizer = new HtmlSanitizer();
            ConfigureSanitizer(_sanitizer);
        }

        private static void ConfigureSanitizer(HtmlSanitizer sanitizer)
        {
            // ✅ Conservador: solo tags que usas
            sanitizer.AllowedTags.Add("hr");
            sanitizer.AllowedTags.Add("code");
            sanitizer.AllowedTags.Add("pre");
            sanitizer.AllowedTags.Add("span");
            sanitizer.AllowedTags.Add("br");

            sanitizer.AllowedAttributes.Add("id");
            sanitizer.AllowedAttributes.Add("style");
            sanitizer.AllowedAttributes.Add("class");
            sanitizer.AllowedAttributes.Add("data-modal");
            sanitizer.AllowedAttributes.Add("data-action");

            // ✅ Propiedades CSS que realmente usas (evita ataques de CSS expression)
            sanitizer.AllowedCssProperties.Add("color");
            sanitizer.AllowedCssProperties.Add("background-color");
            sanitizer.AllowedCssProperties.Add("background");
            sanitizer.AllowedCssProperties.Add("font-size");
            sanitizer.AllowedCssProperties.Add("font-family");
            sanitizer.AllowedCssProperties.Add("line-height");
            sanitizer.AllowedCssProperties.Add("border-bottom");
            sanitizer.AllowedCssProperties.Add("padding-bottom");
            sanitizer.AllowedCssProperties.Add("margin-top");
            sanitizer.AllowedCssProperties.Add("clear");
            sanitizer.AllowedCssProperties.Add("border-collapse");
            sanitizer.AllowedCssProperties.Add("width");
            sanitizer.AllowedCssProperties.Add("max-width");
            sanitizer.AllowedCssProperties.Add("height");
            sanitizer.AllowedCssProperties.Add("float");
            sanitizer.AllowedCssProperties.Add("margin");
            sanitizer.AllowedCssProperties.Add("padding");
            sanitizer.AllowedCssProperties.Add("border");
            sanitizer.AllowedCssProperties.Add("border-radius");
            sanitizer.AllowedCssProperties.Add("cursor");
            sanitizer.AllowedCssProperties.Add("vertical-align");
            sanitizer.AllowedCssProperties.Add("text-align");
            sanitizer.AllowedCssProperties.Add("zoom");
            sanitizer.AllowedCssProperties.Add("position");
            sanitizer.AllowedCssProperties.Add("top");
            sanitizer.AllowedCssProperties.Add("right");
            sanitizer.AllowedCssProperties.Add("z-index");
            sanitizer.AllowedCssProperties.Add("overflow-y");
            sanitizer.AllowedCssProperties.Add("overflow-x");
            sanitizer.AllowedCssProperties.Add("max-height");
            sanitizer.AllowedCssProperties.Add("box-shadow");
            sanitizer.AllowedCssProperties.Add("display");
            sanitizer.AllowedCssProperties.Add("justify-content");
            sanitizer.AllowedCssProperties.Add("align-items");
            sanitizer.AllowedCssProperties.Add("font-weight");
            sanitizer.AllowedCssProperties.Add("white-space");
            sanitizer.AllowedCssProperties.Add("box-sizing");

            sanitizer.AllowedTags.Add("u");
            sanitizer.AllowedTags.Add("ins");
            sanitizer.AllowedSchemes.Add("wiki");
            sanitizer.AllowedSchemes.Add("file");
            sanitizer.AllowedSchemes.Add("data");
        }

        public string GeneratePreviewHtml(string rawContent, string currentPageName = "", string baseFolderPath = null, IReadOnlyDictionary<string, string> imageBase64Cache = null)
        {
            if (string.IsNullOrWhiteSpace(rawContent)) return string.Empty;

            rawContent = FoxGraphDirectiveStripper.StripGraphStyleDirectives(rawContent);

            try
            {
                string fontSize = Preferences.Default.Get("FontSize", "16px");
                string fontColor = Preferences.Default.Get("FontColor", "#D4D4D4");
                string bgColor = Preferences.Default.Get("BgColor", "#1E1E1E");
                string linkColor = Preferences.Default.Get("LinkColor", "#2B88D4");

                // ✅ Colores para elementos estructurales
                string tableHeaderBg = Preferences.Default.Get("TableHeaderBgColor", "#252525");
                string tableHeaderText = Preferences.Default.Get("TableHeaderTextColor", "#D4D4D4");
                string codeBlockBg = Preferences.Default.Get("CodeBlockBgColor", "#1E1E1E");
                string codeBlockText = Preferences.Default.Get("CodeBlockTextColor", "#D4D4D4");
                string tableBorder = Preferences.Default.Get("TableBorderColor", "#333333");

                string safeContent = rawContent.Replace("<", "&lt;").Replace(">", "&gt;");
                string[] lines = safeContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                string[] rawLines = rawContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                int lineNumber = 0;
                var htmlBuilder = new StringBuilder();

                bool isTable = false;
                bool isCodeBlock = false;
                int listLevel = 0;
                var currentTableLines = new List<string>();

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    string rawLine = rawLines[lineNumber++];

                    // ─── Bloque de código por fence markdown (```lang), escapado para no
                    // interpretarse como HTML ni ejecutar scripts/SVG del contenido ───
                    if (isCodeBlock)
                    {
                        if (IsCodeFenceClose(trimmed))
                        {
                            htmlBuilder.AppendLine("</code></pre></div>");
                            isCodeBlock = false;
                        }
                        else
                        {
                            htmlBuilder.AppendLine(rawLine.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                        }
                        continue;
                    }

                    // ✅ Cerrar listas si la línea no es de lista
                    int currentListDepth = isTable ? 0 : trimmed.TakeWhile(c => c == '*').Count();
                    if (listLevel > 0 && currentListDepth == 0)
                    {
                        while (listLevel-- > 0) htmlBuilder.AppendLine("</ul>");
                        listLevel = 0;
                    }

                    // ─── Inicio de bloque de código tipo markdown (```) ───────────────────────
                    // Cualquier contenido nuevo (HTML, scripts, SVG incrustados) es escapado arriba,
                    // así que cae en la rama segura que solo escapa = no ejecuta nada del usuario.
                    if (TryParseCodeFence(trimmed, out var codeLanguage))
                    {
                        isCodeBlock = true;
                        htmlBuilder.AppendLine(BuildCodeBlockStart(codeLanguage, codeBlockBg, codeBlockText, tableBorder));
                        continue;
                    }

                    // Las directivas de estilo del grafo no se renderizan en la vista previa.
                    if (FoxGraphDirectiveStripper.IsGraphStyleDirectiveLine(trimmed))

                        continue;

                    // ─── Línea vacía ───────────────────────────────────────────────────────────
                    if (string.IsNullOrEmpty(trimmed) && !isTable)
                    {
                        htmlBuilder.AppendLine("<br/>");
                        continue;
                    }

                    // ─── Encabezados (== ... ==) ───────────────────────────────────────────────
                    if (trimmed.StartsWith("==") && !isTable)
                    {
                        int level = Math.Min(6, trimmed.TakeWhile(c => c == '=').Count());
                        string htmlText = trimmed.Trim('=').Trim();

                        // ✅ ID limpio (sin #) para navegación interna + estilo completo
                        string anchorId = htmlText.Replace(" ", "_");

                        string headerInline = ProcessInlineFormatting(htmlText, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);
                        htmlBuilder.AppendLine($"<h{level} id=\"{anchorId}\" style='clear:both; margin-top:20px; color:{fontColor}; border-bottom: 1px solid #333; padding-bottom: 5px;'>{headerInline}</h{level}>");
                        continue;
                    }

                    // ─── Listas (* ítem) ───────────────────────────────────────────────────────
                    if (currentListDepth > 0)
                    {
                        int targetLevel = Math.Min(currentListDepth, 5);
                        while (listLevel < targetLevel) { htmlBuilder.AppendLine("<ul style='clear:both; margin-top:2px; margin-bottom:2px;'>"); listLevel++; }
                        while (listLevel > targetLevel) { htmlBuilder.AppendLine("</ul>"); listLevel--; }

                        string itemText = trimmed.Substring(currentListDepth).Trim();
                        string listItem = ProcessInlineFormatting(itemText, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);
                        htmlBuilder.AppendLine($"<li style='margin-bottom: 4px;'>{listItem}</li>");
                        continue;
                    }

                    // ─── Inicio de tablas ──────────────────────────────────────────────────────
                    if (trimmed.StartsWith("{|"))
                    {
                        isTable = true;
                        currentTableLines.Clear();
                        htmlBuilder.AppendLine($"<div style='overflow-x:auto;clear:both;'><table style='border-collapse:collapse;width:100%;border:1px solid {tableBorder}; margin:10px 0;'>");
                        continue;
                    }

                    // ─── Fin de tablas ─────────────────────────────────────────────────────────
                    if (trimmed.StartsWith("|}"))
                    {
                        if (isTable)
                        {
                            RenderTableTwoPass(currentTableLines, htmlBuilder, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText, tableBorder, tableHeaderBg, tableHeaderText);
                            currentTableLines.Clear();
                            isTable = false;
                            htmlBuilder.AppendLine("</table></div>");
                        }
                        continue;
                    }

                    // ─── Contenido de tabla (dentro de {| ... |}) ──────────────────────────────
                    if (isTable)
                    {
                        // ✅ Guardar líneas de fila
                        if (trimmed.StartsWith("|-"))
                        {
                            currentTableLines.Add(trimmed);
                        }
                        // ✅ Guardar contenido de celda/encabezado
                        else if (trimmed.StartsWith("||"))
                        {
                            // Es continuación de celda en la misma línea, hay que añadirla a la última línea
                            if (currentTableLines.Count > 0 && !currentTableLines.Last().StartsWith("|-"))
                            {
                                currentTableLines[currentTableLines.Count - 1] += " " + trimmed;
                            }
                            else
                            {
                                // Si no, es una nueva línea huérfana pero la guardamos igual
                                currentTableLines.Add(trimmed);
                            }
                        }
                        else if (trimmed.StartsWith("|") || trimmed.StartsWith("!"))
                        {
                            currentTableLines.Add(trimmed);
                        }
                        // ✅ Guardar múltiples líneas de contenido (saltos de línea dentro de la celda)
                        else
                        {
                            if (currentTableLines.Count > 0)
                            {
                                currentTableLines[currentTableLines.Count - 1] += " " + trimmed;
                            }
                        }
                        continue;
                    }

                    // ─── Regla horizontal (---) ────────────────────────────────────────────────
                    if (trimmed == "---")
                    {
                        htmlBuilder.AppendLine("<hr style='clear:both; margin:30px 0; border: 0; border-top: 1px solid #444;'/>");
                        continue;
                    }

                    // ─── HTML estático ─────────────────────────────────────────────────────────
                    if (trimmed.StartsWith("&lt;div"))
                    {
                        htmlBuilder.AppendLine(line);
                        continue;
                    }

                    // ─── Párrafo normal ────────────────────────────────────────────────────────
                    string paragraph = ProcessInlineFormatting(line, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText); // ← conserva indentación original (espacios iniciales del wikitext)
                    htmlBuilder.AppendLine($"<p style='margin:0 0 1em 0;clear:none;'>{paragraph}</p>");
                }

                while (listLevel-- > 0) htmlBuilder.AppendLine("</ul>");
                if (isTable) htmlBuilder.AppendLine("</table></div>");
                if (isCodeBlock) htmlBuilder.AppendLine("</code></pre></div>");

                string contentWithAnchors = $"<div id='top'></div> {htmlBuilder} <div id='imgModal'><img id='modalImg' src=''></div>";
                string sanitizedBody = _sanitizer.Sanitize(contentWithAnchors, "", null);
                // ✅ Anti-scroll horizontal global
                // Fuerza a TODO el contenido a respetar el ancho de la ventana.
                // - overflow-wrap:anywhere => rompe también palabras largas, URLs y código
                // - max-width:100% en media/tablas => nunca se desborda
                // - NO rompe el modal de imagen (position:fixed, 90%).
                string cssRules = $@"
                    html, body {{
                        width:100%;
                        max-width:100%;
                        overflow-x:hidden;
                        box-sizing:border-box;
                    }}
                    *, *::before, *::after {{ box-sizing:border-box; }}
                    body {{
                        font-family:sans-serif;
                        font-size:{fontSize};
                        color:{fontColor};
                        background-color:{bgColor};
                        padding:25px;
                        line-height:1.6;
                        margin:0;
                        overflow-wrap:anywhere;
                        word-wrap:break-word;
                    }}
                    p, li, blockquote, a, h1, h2, h3, h4, h5, h6, td, th {{
                        max-width:100%;
                        overflow-wrap:anywhere;
                        word-break:break-word;
                    }}
                    table {{
                        width:100%;
                        max-width:100%;
                        table-layout:fixed;
                    }}
                    th, td {{
                        white-space:normal !important;
                        overflow-wrap:anywhere;
                        word-break:break-word;
                    }}
                    pre, code {{
                        max-width:100%;
                        white-space:pre-wrap !important;
                        overflow-wrap:anywhere;
                        word-break:break-word;
                    }}
                    pre {{ overflow-x:hidden !important; }}
                    img, video, canvas, svg, iframe {{
                        max-width:100% !important;
                    }}
                    img, video {{ height:auto; }}
                    a {{ color:{linkColor}; text-decoration:none; font-weight:bold; }}
                    #imgModal {{ display:none; position:fixed; top:0; left:0; width:100%; height:100%; background:rgba(0,0,0,0.85); z-index:999; cursor:pointer; }}
                    #modalImg {{ display:block; margin:5% auto; max-width:90%; max-height:85%; border:3px solid white; object-fit:contain; border-radius:5px; }}";

                // ✅ Visor de imagen: abrir al tocar una imagen marcada y cerrar con otro toque
                string jsActions = @"
                    document.addEventListener('click', function(event) {
                        var modal = document.getElementById('imgModal');
                        var modalImg = document.getElementById('modalImg');
                        if (event.target.hasAttribute('data-modal')) {
                            modalImg.src = event.target.src;
                            modal.style.display = 'block';
                            event.stopPropagation();
                        } else if (modal.style.display === 'block') {
                            modal.style.display = 'none';
                        }
                    });";

                return $"<!DOCTYPE html><html><head><meta charset='utf-8'><style>{cssRules}</style></head><body>{sanitizedBody}<script>{jsActions}</script></body></html>";
            }
            catch (Exception ex)
            {
                return $"<html><body style='color:red; background:#121212;'>Error Crítico al Renderizar la Vista Previa: {ex.Message}</body></html>";
            }
        }

        // ==========================================
        // RENDERIZADO OPTIMIZADO PARA TABLAS COMPLEJAS (2 PASADAS)
        // ==========================================
        private void RenderTableTwoPass(
            List<string> rows,
            StringBuilder output,
            string baseFolderPath,
            IReadOnlyDictionary<string, string> imageBase64Cache,
            string codeBlockBg,
            string codeBlockText,
            string tableBorder,
            string tableHeaderBg,
            string tableHeaderText)
        {
            if (rows.Count == 0) return;

            // PASADA 1: Calcular número máximo de columnas por fila (una fila puede repartir sus celdas en varias líneas)
            int maxCols = 0;
            int rowCols = 0;
            foreach (var row in rows)
            {
                if (!row.StartsWith("|-"))
                {
                    rowCols += CountTableCells(row);
                    if (rowCols > maxCols) maxCols = rowCols;
                }
                else
                {
                    rowCols = 0;
                }
            }

            if (maxCols == 0) return;

            // PASADA 2: Renderizar con filas rellenadas
            bool rowOpened = false;
            int actualCols = 0;
            string emptyCell = string.Empty;
            foreach (var row in rows)
            {
                if (row.StartsWith("|-"))
                {
                    // Rellenar con celdas vacías si la fila tiene menos columnas que maxCols
                    for (int i = actualCols; actualCols > 0 && i < maxCols; i++) output.Append(emptyCell);
                    actualCols = 0;
                    if (rowOpened) output.AppendLine("</tr>");
                    output.AppendLine("<tr>");
                    rowOpened = true;
                }
                else
                {
                    bool isHeader = row.StartsWith("!");
                    string delimiter = isHeader ? "!!" : "||";
                    string cellTag = isHeader ? "th" : "td";
                    string cellStyle = isHeader
                        ? $"border:1px solid {tableBorder};padding:12px;background:{tableHeaderBg};text-align:left;color:{tableHeaderText};"
                        : $"border:1px solid {tableBorder};padding:12px;vertical-align:top;";

                    // Extraer contenido de las celdas
                    string cellContent = row.Substring(1);
                    if (cellContent.EndsWith(delimiter))
                        cellContent = cellContent.Substring(0, cellContent.Length - delimiter.Length);

                    string[] cells = cellContent.Split(new[] { delimiter }, StringSplitOptions.None);

                    foreach (var cell in cells)
                    {
                        string cellText = cell.Trim();

                        // ✅ Eliminar el | o ! inicial que quedó huérfano
                        if (!string.IsNullOrEmpty(cellText))
                        {
                            if (cellText[0] == '|' || cellText[0] == '!')
                                cellText = cellText.Substring(1).Trim();
                        }

                        string cellInline = ProcessInlineFormatting(cellText, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);

                        output.Append($"<{cellTag} style='{cellStyle}'>{cellInline}</{cellTag}>");
                        actualCols++;
                    }

                    emptyCell = $"<{cellTag} style='{cellStyle}'></{cellTag}>";
                }
            }

            for (int i = actualCols; actualCols > 0 && i < maxCols; i++) output.Append(emptyCell);
            if (rowOpened) output.AppendLine("</tr>");
        }

        private int CountTableCells(string row)
        {
            if (row.StartsWith("|-")) return 0;
            string delimiter = row.StartsWith("!") ? "!!" : "||";
            string cellContent = row.Substring(1);
            if (cellContent.EndsWith(delimiter))
                cellContent = cellContent.Substring(0, cellContent.Length - delimiter.Length);
            return cellContent.Split(new[] { delimiter }, StringSplitOptions.None).Length;
        }

        /// <summary>
        /// Detecta el inicio de un bloque de código tipo markdown (```) en el wikitext.
        /// Captura un lenguaje opcional a continuación (```js, ```lua, etc.) y lo devuelve
        /// en lenguaje (String.Empty si no se especificó). Solo acepta secuencias de
        /// lenguaje seguras (alfanumérico + _ . + # -) para no inyectar nada en el atributo.
        /// </summary>
        private static bool TryParseCodeFence(string trimmed, out string language)
        {
            language = string.Empty;
            var match = Regex.Match(trimmed, @"^```\s*([A-Za-z0-9_.+#-]+)?\s*$");
            if (!match.Success) return false;

            language = match.Groups[1].Success ? match.Groups[1].Value.Trim() : string.Empty;
            return true;
        }

        /// <summary>
        /// Cierra un cerco de código solo con una línea que contiene únicamente triple acento grave.
        /// </summary>
        private static bool IsCodeFenceClose(string trimmed)
        {
            return Regex.IsMatch(trimmed, @"^```\s*$");
        }

        /// <summary>
        /// Abre un bloque de código estilo markdown: <pre><code> dentro de un contenedor
        /// con estilos en línea, opcionalmente identificado con una etiqueta de lenguaje.
        /// Todo lo que sigue se escapa antes de llegar aquí, así que el código del usuario
        /// (incluido SVG/scripts) se muestra literal y no se ejecuta.
        /// </summary>
        private static string BuildCodeBlockStart(string language, string codeBlockBg, string codeBlockText, string tableBorder)
        {
            string safeLanguage = string.IsNullOrWhiteSpace(language) ? string.Empty : Regex.Replace(language.Trim(), @"[^A-Za-z0-9_.+#-]", "");
            string label = string.IsNullOrWhiteSpace(safeLanguage) ? string.Empty : $"<div style='font-family:monospace; font-size:0.78em; padding:6px 10px; border:1px solid {tableBorder}; border-bottom:0; border-radius:6px 6px 0 0; background:{codeBlockBg}; color:{codeBlockText};'>{safeLanguage}</div>";
            string preRadius = string.IsNullOrWhiteSpace(safeLanguage) ? "6px" : "0 0 6px 6px";
            return $"<div style='margin:10px 0 1em 0; clear:both; max-width:100%; overflow-x:auto;'>{label}<pre style='margin:0; background:{codeBlockBg}; padding:15px; border:1px solid {tableBorder}; border-radius:{preRadius}; overflow-x:auto; max-width:100%; box-sizing:border-box;'><code style='font-family:monospace; color:{codeBlockText}; white-space:pre;'>";
        }

        // ✅ Método para manejar preservación de rutas completas y soportar |
        private string ProcessInlineFormatting(string text, string baseFolderPath, IReadOnlyDictionary<string, string> imageBase64Cache, string codeBg = "#333", string codeText = "#D4D4D4")
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            string processed = text;

            // ✅ PROTECCIÓN CONTRA __ EN BLOQUES DE CÓDIGO
            // Capturar y proteger contenido de <code>...</code> antes de aplicar formato
            var protectedCodeBlocks = new Dictionary<string, string>();
            int codeCounter = 0;

            // Proteger contenido escapado <code>...</code>
            processed = Regex.Replace(processed, @"(?s)<code>(.*?)</code>", m =>
            {
                string placeholder = $"@@CODEBLOCK_{codeCounter++}@@";
                protectedCodeBlocks[placeholder] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
                return placeholder;
            }, RegexOptions.Singleline);

            // Proteger contenido de backticks `...`
            processed = Regex.Replace(processed, @"`([^`]+)`", m =>
            {
                string placeholder = $"@@CODEBLOCK_{codeCounter++}@@";
                protectedCodeBlocks[placeholder] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
                return placeholder;
            });

            // Proteger contenido de <code> escapado &lt;code&gt;...&lt;/code&gt;
            processed = Regex.Replace(processed, @"(?i)&lt;code&gt;(.*?)&lt;/code&gt;", m =>
            {
                string placeholder = $"@@CODEBLOCK_{codeCounter++}@@";
                protectedCodeBlocks[placeholder] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
                return placeholder;
            });

            // 0. ✅ Conversión de etiquetas <br> escapadas a saltos de línea HTML reales
            processed = Regex.Replace(processed, @"(?i)&lt;br\s*/?&gt;", "<br/>");

            // 1. Procesar Multimedia Vectorial [[Archivo: ruta.extension | opciones]]
            string mediaPattern = @"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|\s*(izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*(\d+(?:%|px)?))?\s*\]\]";

            processed = Regex.Replace(processed, mediaPattern, m =>
            {
                string fullPath = m.Groups[1].Value.Trim();
                string align = m.Groups[2].Success ? m.Groups[2].Value.ToLower() : "centro";

                string style = "border-radius:8px; cursor:pointer; ";

                // Variables declaradas FUERA de los switches para evitar conflictos de CS0136 y CS0103
                string resolvedSrc;
                string styleContent;
                string sizeStr;
                double zoom;
                string px;

                if (m.Groups[3].Success)
                {
                    sizeStr = m.Groups[3].Value.Trim().ToLower();
                    if (sizeStr.EndsWith("%"))
                    {
                        if (double.TryParse(sizeStr.Replace("%", ""), out zoom))
                        {
                            style += "zoom:" + (zoom / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "; ";
                        }
                    }
                    else
                    {
                        px = sizeStr.Replace("px", "");
                        style += "width:" + px + "px; height:auto; ";
                    }
                }
                else
                {
                    style += "max-width:100%; height:auto; ";
                }

                if (imageBase64Cache != null && imageBase64Cache.TryGetValue(fullPath, out var base64Thumb))
                {
                    resolvedSrc = base64Thumb;
                }
                else if (!string.IsNullOrEmpty(baseFolderPath))
                {
                    string fileUri = Path.Combine(baseFolderPath, fullPath).Replace("\\", "/");
                    resolvedSrc = "file:///" + fileUri;
                }
                else
                {
                    resolvedSrc = "";
                }

                switch (align)
                {
                    case "izquierda":
                    case "left":
                        styleContent = "float:left; margin:0 20px 10px 0;";
                        break;
                    case "derecha":
                    case "right":
                        styleContent = "float:right; margin:0 0 10px 20px;";
                        break;
                    default:
                        styleContent = "display:block; margin:20px auto; text-align:center; clear:both;";
                        break;
                }

                return $"<div style='{styleContent}'><img src='{resolvedSrc}' data-modal='true' style='{style}' /><br/><i style='font-size:0.7em; color:#888;'>{fullPath}</i></div>";
            });

            // 2. ✅ Formato INTERNO Wiki limpio (Orden Crítico)
            // Negrita Wiki ('''texto''') -> HTML bold
            processed = Regex.Replace(processed, @"'''(.*?)'''", "<b>$1</b>");
            // Cursiva Wiki ('') -> HTML italic
            processed = Regex.Replace(processed, @"''(.*?)''", "<i>$1</i>");
            // Subrayado Wiki (__texto__) -> HTML underline
            processed = Regex.Replace(processed, @"__([^_]+)__", "<u>$1</u>");
            

            // 3. Enlaces internos navegables
            processed = Regex.Replace(processed, @"\[\[([^|\]]+)\|([^\]]+)\]\]", m =>
            {
                string pagePath = m.Groups[1].Value;
                string label = m.Groups[2].Value;
                if (pagePath.StartsWith("Archivo:", StringComparison.OrdinalIgnoreCase) || pagePath.StartsWith("File:", StringComparison.OrdinalIgnoreCase)) { return m.Value; }
                return $"<a href=\"wiki:///{Uri.EscapeDataString(pagePath)}\">{label}</a>";
            });

            processed = Regex.Replace(processed, @"\[\[([^\]]+)\]\]", m =>
            {
                string pagePath = m.Groups[1].Value;
                if (pagePath.StartsWith("Archivo:", StringComparison.OrdinalIgnoreCase) || pagePath.StartsWith("File:", StringComparison.OrdinalIgnoreCase)) { return m.Value; }
                return $"<a href=\"wiki:///{Uri.EscapeDataString(pagePath)}\">{pagePath}</a>";
            });

            // ✅ RESTAURAR: Reemplazar placeholders del código con su contenido protegido
            foreach (var kvp in protectedCodeBlocks)
            {
                processed = processed.Replace(kvp.Key, kvp.Value);
            }

            return processed;
        }
    }
}
