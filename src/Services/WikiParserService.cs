using Ganss.Xss;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Globalization;

namespace FoxNotes.Services;

public class WikiParserService : IWikiParserService
{
    private readonly HtmlSanitizer _sanitizer;
    private readonly ConcurrentDictionary<string, string> _renderCache = new();

    public WikiParserService()
    {
        _sanitizer = new HtmlSanitizer();
        ConfigureSanitizer(_sanitizer);
    }

    private static void ConfigureSanitizer(HtmlSanitizer sanitizer)
    {
        // Preserve our own renderer semantics after sanitization.
        sanitizer.AllowedTags.Add("hr");
        sanitizer.AllowedTags.Add("code");
        sanitizer.AllowedTags.Add("pre");
        sanitizer.AllowedTags.Add("br");
        sanitizer.AllowedAttributes.Add("id");
        sanitizer.AllowedAttributes.Add("style");
        sanitizer.AllowedAttributes.Add("class");
        sanitizer.AllowedAttributes.Add("data-modal");
        sanitizer.AllowedAttributes.Add("data-action");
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
        // Preserve our own spacing so headings and paragraphs don't collide.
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

    public void ClearCache() => _renderCache.Clear();

    public string ProcessWikiSyntax(string rawContent, string currentPageName = " ", string? baseFolderPath = null, IReadOnlyDictionary<string, string>? imageBase64Cache = null)
    {
        if (string.IsNullOrWhiteSpace(rawContent)) return string.Empty;

        // Graph style directives are stripped before rendering.
        rawContent = FoxNotes.Services.Graph.FoxGraphDirectiveStripper.StripGraphStyleDirectives(rawContent);

        try
        {
            string fontSize = Microsoft.Maui.Storage.Preferences.Default.Get("FontSize", "16px");

            // Leer los colores personalizados (usando los valores por defecto si el usuario no los ha cambiado)
            string fontColor = Microsoft.Maui.Storage.Preferences.Default.Get("FontColor", "#D4D4D4");
            string bgColor = Microsoft.Maui.Storage.Preferences.Default.Get("BgColor", "#1E1E1E");
            string linkColor = Microsoft.Maui.Storage.Preferences.Default.Get("LinkColor", "#2B88D4");
            string tableHeaderBg = Microsoft.Maui.Storage.Preferences.Default.Get("TableHeaderBgColor", "#252525");
            string tableHeaderText = Microsoft.Maui.Storage.Preferences.Default.Get("TableHeaderTextColor", "#D4D4D4");
            string codeBlockBg = Microsoft.Maui.Storage.Preferences.Default.Get("CodeBlockBgColor", "#1E1E1E");
            string codeBlockText = Microsoft.Maui.Storage.Preferences.Default.Get("CodeBlockTextColor", "#D4D4D4");
            string tableBorder = Microsoft.Maui.Storage.Preferences.Default.Get("TableBorderColor", "#333333");

            // Incluimos los colores personalizados en la clave de la caché para que refresque si los cambias
            string cacheKey = $"[{fontSize}_{fontColor}_{bgColor}_{linkColor}_{tableHeaderBg}_{tableHeaderText}_{codeBlockBg}_{codeBlockText}_{tableBorder}]_Hash_{GetStableHash(rawContent + currentPageName + baseFolderPath + (imageBase64Cache == null ? "" : string.Join("|", imageBase64Cache)))}";
            if (_renderCache.TryGetValue(cacheKey, out var cached))
                return cached;

            string cleanContent = rawContent.Replace("<", "&lt;").Replace(">", "&gt;");
            var lines = cleanContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var rawLines = rawContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            int lineNumber = 0;
            var html = new System.Text.StringBuilder();
            var tocSb = new System.Text.StringBuilder();
            var usedSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasHeaders = false;
            bool isInsideTable = false;
            bool isInsideCodeBlock = false;
            int currentListLevel = 0;
            var tableLines = new List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                var rawLine = rawLines[lineNumber++];

                // GLOBAL CODE BLOCK EVALUATION (Skips all other formatting inside the block)
                if (isInsideCodeBlock)
                {
                    if (IsCodeFenceClose(trimmed))
                    {
                        html.AppendLine("</code></pre></div>");
                        isInsideCodeBlock = false;
                    }
                    else
                        html.AppendLine(rawLine.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                    continue;
                }

                int asteriskLevel = isInsideTable ? 0 : trimmed.TakeWhile(c => c == '*').Count();

                if (currentListLevel > 0 && asteriskLevel == 0)
                {
                    while (currentListLevel-- > 0) html.AppendLine("</ul>");
                    currentListLevel = 0;
                }

                if (TryParseCodeFence(trimmed, out var codeLanguage))
                {
                    isInsideCodeBlock = true;
                    html.AppendLine(BuildCodeBlockStart(codeLanguage, codeBlockBg, codeBlockText, tableBorder));
                    continue;
                }
                else if (FoxNotes.Services.Graph.FoxGraphDirectiveStripper.IsGraphStyleDirectiveLine(trimmed))
                    continue;
                else if (string.IsNullOrEmpty(trimmed) && !isInsideTable) html.AppendLine("<br/>");
                else if (trimmed.StartsWith("==") && !isInsideTable)
                {
                    int level = Math.Min(6, trimmed.TakeWhile(c => c == '=').Count());
                    string innerText = trimmed.Trim('=').Trim();
                    string slug = innerText.Replace(" ", "_").Replace("#", "").Replace("%", "");
                    // Headers that strip to nothing (e.g. "==#==" or "==%==")
                    // get a neutral fallback slug.
                    if (string.IsNullOrWhiteSpace(slug)) slug = "header";
                    string baseSlug = slug;
                    int idx = 1;
                    while (usedSlugs.Contains(slug)) { slug = $"{baseSlug}_{idx}"; idx++; }
                    usedSlugs.Add(slug);
                    // Process the heading's own inline content so **, '', [[wikilinks]] etc.
                    // render instead of being displayed as raw markup.
                    string innerHtml = ProcessInlineFormatting(innerText, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);
                    html.AppendLine($"<h{level} id=\"{slug}\" style='clear:both; margin-top:20px; color:{fontColor}; border-bottom: 1px solid #333; padding-bottom: 5px;'>{innerHtml}</h{level}>");

                    int indentPx = Math.Max(0, (level - 2) * 15);
                    tocSb.AppendLine($"<div style='margin-left:{indentPx}px; margin-bottom:5px;'><a href='#{slug}' style='color:{linkColor}; font-weight:normal; text-decoration:none;'>{innerText}</a></div>");
                    hasHeaders = true;
                }
                else if (asteriskLevel > 0)
                {
                    int targetLevel = Math.Min(asteriskLevel, 5);
                    while (currentListLevel < targetLevel) { html.AppendLine("<ul style='clear:both; margin-top:2px; margin-bottom:2px;'>"); currentListLevel++; }
                    while (currentListLevel > targetLevel) { html.AppendLine("</ul>"); currentListLevel--; }
                    string listItemText = trimmed.Substring(asteriskLevel).Trim();
                    string listItemHtml = ProcessInlineFormatting(listItemText, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);
                    html.AppendLine($"<li style='margin-bottom: 4px;'>{listItemHtml}</li>");
                }
                else if (trimmed.StartsWith("{|")) { isInsideTable = true; tableLines.Clear(); html.AppendLine($"<div style='overflow-x:auto;clear:both;'><table style='border-collapse:collapse;width:100%;border:1px solid {tableBorder}; margin:10px 0;'>"); }
                else if (trimmed.StartsWith("|}")) { if (isInsideTable) { RenderTableTwoPass(tableLines, html, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText, tableBorder, tableHeaderBg, tableHeaderText); tableLines.Clear(); isInsideTable = false; html.AppendLine("</table></div>"); } }
                else if (isInsideTable)
                {
                    if (trimmed.StartsWith("|-")) tableLines.Add(trimmed);
                    else if (trimmed.StartsWith("||"))
                    {
                        if (tableLines.Count > 0 && !tableLines.Last().StartsWith("|-"))
                            tableLines[tableLines.Count - 1] += " " + trimmed;
                        else tableLines.Add(trimmed);
                    }
                    else if (trimmed.StartsWith("|") || trimmed.StartsWith("!")) tableLines.Add(trimmed);
                    else if (tableLines.Count > 0) tableLines[tableLines.Count - 1] += " " + trimmed;
                }
                else if (trimmed == "---") html.AppendLine("<hr style='clear:both; margin:30px 0; border: 0; border-top: 1px solid #444;'/>");
                else if (trimmed.StartsWith("&lt;div")) html.AppendLine(line);
                else html.AppendLine($"<p style='margin:0 0 1em 0;clear:none;'>{ProcessInlineFormatting(line, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText)}</p>");
            }
            while (currentListLevel-- > 0) html.AppendLine("</ul>");
            if (isInsideTable) html.AppendLine("</table></div>");
            if (isInsideCodeBlock) html.AppendLine("</code></pre></div>");

            string tocFragment = "";
            if (hasHeaders)
            {
                var strings = LocalizationManager.Current;
                tocFragment = $@"
                    <div id='tocContainer' style='position:fixed; top:20px; right:20px; background-color:{bgColor}; border: 1px solid #444; border-radius: 8px; padding: 15px; max-height: 75vh; overflow-y: auto; z-index: 900; font-size: 0.85em; box-shadow: 0px 4px 6px rgba(0,0,0,0.5); max-width: 280px;'>
                        <div style='display:flex; justify-content:space-between; align-items:center; border-bottom: 1px solid #444; padding-bottom: 8px; margin-bottom: 10px;'>
                            <b style='color:{fontColor};'>{strings.TocTitle}</b>
                            <span id='tocToggle' data-action='toggle-toc' style='cursor:pointer; margin-left:15px; color:{linkColor}; font-weight:bold; font-size: 1.1em;'>[ - ]</span>
                        </div>
                        <div id='tocContent'>
                            {tocSb}
                            <hr style='margin: 12px 0; border: 0; border-top: 1px solid #444;'/>
                            <div style='text-align: center;'><a href='#top' style='color:{linkColor}; font-size: 0.9em; text-decoration: none;'>{strings.TocGoToTop}</a></div>
                        </div>
                    </div>";
            }

            string finalBody = $"<div id='top'></div> {tocFragment} {html} <div id='imgModal'><img id='modalImg' src=''></div>";
            string sanitized = _sanitizer.Sanitize(finalBody);

            string css = $@"
                    body {{ font-family:sans-serif; font-size:{fontSize}; color:{fontColor}; background-color:{bgColor}; padding:25px; line-height:1.6; margin:0; }}
                    a {{ color:{linkColor}; text-decoration:none; font-weight:bold; }}
                    #tocContainer a:hover {{ text-decoration: underline !important; }}
                    ::-webkit-status-bar {{ display:none !important; }}
                    #imgModal {{ display:none; position:fixed; top:0; left:0; width:100%; height:100%; background:rgba(0,0,0,0.85); z-index:999; cursor:pointer; }}
                    #modalImg {{ display:block; margin:5% auto; max-width:90%; max-height:85%; border:3px solid white; object-fit:contain; border-radius:5px; }}";

            string js = @"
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
                        if (event.target.getAttribute('data-action') === 'toggle-toc') {
                            var content = document.getElementById('tocContent');
                            if (content.style.display === 'none') {
                                content.style.display = 'block';
                                event.target.innerText = '[ - ]';
                            } else {
                                content.style.display = 'none';
                                event.target.innerText = '[ + ]';
                            }
                            event.stopPropagation();
                        }
                    });
                    (function(){
                        function suppress(e){ e.preventDefault(); e.stopPropagation(); if(window.status) window.status=''; return false; }
                        document.addEventListener('DOMContentLoaded', function(){
                            document.querySelectorAll('a[href]').forEach(function(lnk){
                                lnk.addEventListener('mouseover', suppress, true);
                                lnk.addEventListener('mousemove', suppress, true);
                            });
                        });
                        try { Object.defineProperty(window, 'status', { set:function(v){}, get:function(){return '';}, configurable:true }); } catch(_){}
                    })(); ";

            string result = $"<!DOCTYPE html><html><head><meta charset='utf-8'><style>{css}</style></head><body>{sanitized}<script>{js}</script></body></html>";
            _renderCache[cacheKey] = result;
            return result;
        }
        catch (Exception ex)
        {
            var strings = LocalizationManager.Current;
            return $"<html><body style='color:red; background:#121212;'>{strings.MsgCriticalRenderError} {ex.Message}</body></html>";
        }
    }

    private void RenderTableTwoPass(List<string> rows, System.Text.StringBuilder output, string? baseFolderPath, IReadOnlyDictionary<string, string>? imageBase64Cache, string codeBlockBg, string codeBlockText, string tableBorder, string tableHeaderBg, string tableHeaderText)
    {
        if (rows.Count == 0) return;
        int maxCols = 0, rowCols = 0;
        foreach (var r in rows) { if (!r.StartsWith("|-")) { rowCols += CountTableCells(r); if (rowCols > maxCols) maxCols = rowCols; } else rowCols = 0; }
        if (maxCols == 0) return;

        bool rowOpened = false;
        int count = 0;
        string emptyCell = string.Empty;
        foreach (var row in rows)
        {
            if (row.StartsWith("|-")) { for (; count > 0 && count < maxCols; count++) output.Append(emptyCell); count = 0; if (rowOpened) output.AppendLine("</tr>"); output.AppendLine("<tr>"); rowOpened = true; continue; }
            bool isHeader = row.StartsWith("!");
            string separator = isHeader ? "!!" : "||";
            string cellTag = isHeader ? "th" : "td";
            string cellStyle = isHeader ? $"border:1px solid {tableBorder};padding:12px;background:{tableHeaderBg};text-align:left;color:{tableHeaderText};" : "border:1px solid " + tableBorder + ";padding:12px;vertical-align:top;";
            string content = row.Substring(1);
            if (content.EndsWith(separator)) content = content.Substring(0, content.Length - separator.Length);
            string[] cells = content.Split(new[] { separator }, StringSplitOptions.None);
            // After trimming, strip a single leading `|` or `!` left over
            // on a cell from single-leader separators.
            foreach (var cell in cells)
            {
                var c = cell.Trim();
                if (c.Length > 0 && (c[0] == '|' || c[0] == '!')) c = c.Substring(1).Trim();
                var processedCell = ProcessInlineFormatting(c, baseFolderPath, imageBase64Cache, codeBlockBg, codeBlockText);
                output.Append($"<{cellTag} style='{cellStyle}'>{processedCell}</{cellTag}>");
                count++;
            }
            // Pad each row out to the widest row's column count so the
            // table never collapses columns on short rows.
            emptyCell = $"<{cellTag} style='{cellStyle}'></{cellTag}>";
        }
        for (; count > 0 && count < maxCols; count++) output.Append(emptyCell);
        if (rowOpened) output.AppendLine("</tr>");
    }

    private int CountTableCells(string row)
    {
        if (row.StartsWith("|-")) return 0;
        string separator = row.StartsWith("!") ? "!!" : "||";
        string content = row.Substring(1);
        if (content.EndsWith(separator)) content = content.Substring(0, content.Length - separator.Length);
        return content.Split(new[] { separator }, StringSplitOptions.None).Length;
    }

    private static bool TryParseCodeFence(string trimmed, out string language)
    {
        language = string.Empty;
        Match fenceMatch = Regex.Match(trimmed, @"^```\s*([A-Za-z0-9_.+#-]+)?\s*$");
        if (!fenceMatch.Success) return false;
        language = fenceMatch.Groups[1].Success ? fenceMatch.Groups[1].Value.Trim() : string.Empty;
        return true;
    }

    private static bool IsCodeFenceClose(string trimmed) => Regex.IsMatch(trimmed, @"^```\s*$");

    private static string BuildCodeBlockStart(string language, string codeBlockBg, string codeBlockText, string tableBorder)
    {
        string safeLanguage = string.IsNullOrWhiteSpace(language)
            ? string.Empty
            : Regex.Replace(language.Trim(), @"[^A-Za-z0-9_.+#-]", string.Empty);

        string languageBadge = string.IsNullOrWhiteSpace(safeLanguage)
            ? string.Empty
            : $"<div style='font-family:monospace; font-size:0.78em; padding:6px 10px; border:1px solid {tableBorder}; border-bottom:0; border-radius:6px 6px 0 0; background:{codeBlockBg}; color:{codeBlockText};'>{safeLanguage}</div>";
        string radius = string.IsNullOrWhiteSpace(safeLanguage)
            ? "6px"
            : "0 0 6px 6px";

        return $@"<div style='margin:10px 0 1em 0; clear:both; max-width:100%; overflow-x:auto;'>{languageBadge}<pre style='margin:0; background:{codeBlockBg}; padding:15px; border:1px solid {tableBorder}; border-radius:{radius}; overflow-x:auto; max-width:100%; box-sizing:border-box;'><code style='font-family:monospace; color:{codeBlockText}; white-space:pre;'>";
    }

    private string ProcessInlineFormatting(string text, string? baseFolderPath, IReadOnlyDictionary<string, string>? imageBase64Cache, string codeBg = "#333", string codeText = "#D4D4D4")
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var safe = text;
        var protectedCodeBlocks = new Dictionary<string, string>();
        int codeCounter = 0;

        // 1. Rescatar bloques de código (`literal` o <code>literal</code>)
        // Se ejecutan ANTES de escapar comillas simples para que el código nativo no sea destruido
        safe = Regex.Replace(safe, @"(?s)<code>(.*?)</code>", m =>
        {
            string id = $"@@CODEBLOCK_{codeCounter++}@@";
            protectedCodeBlocks[id] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
            return id;
        }, RegexOptions.Singleline);
        safe = Regex.Replace(safe, @"`([^`]+)`", m =>
        {
            string id = $"@@CODEBLOCK_{codeCounter++}@@";
            protectedCodeBlocks[id] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
            return id;
        });
        // Handle `<code>text</code>` that was already escaped to &lt;/&gt;.
        safe = Regex.Replace(safe, @"(?i)&lt;code&gt;(.*?)&lt;/code&gt;", m =>
        {
            string id = $"@@CODEBLOCK_{codeCounter++}@@";
            protectedCodeBlocks[id] = $"<code style='background:{codeBg}; padding:2px 5px; border-radius:4px; font-family:monospace; color:{codeText};'>{m.Groups[1].Value}</code>";
            return id;
        });

        // 2. Saltos de línea HTML manuales (<br>, <br />, <br/>)
        safe = Regex.Replace(safe, @"(?i)&lt;br\s*/?&gt;", "<br/>");

        // 3. Imágenes (Sintaxis oficial MediaWiki: [[Archivo:nombre.png|posición|tamaño]])
        string imagePattern = @"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|\s*(izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*(\d+(?:%|px)?))?\s*\]\]";
        safe = Regex.Replace(safe, imagePattern, m =>
        {
            string fileName = m.Groups[1].Value.Trim();
            string position = m.Groups[2].Success ? m.Groups[2].Value.ToLower() : "centro"; // Por defecto, Wikipedia centra la imagen y corta el texto
            string extraStyle = "border-radius:8px; cursor:pointer; ";

            // Procesar el tamaño dinámico
            if (m.Groups[3].Success)
            {
                string size = m.Groups[3].Value.Trim().ToLower();
                if (size.EndsWith("%"))
                {
                    if (double.TryParse(size.Replace("%", ""), out double pct))
                        extraStyle += $"zoom:{(pct / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture)}; ";
                }
                else
                {
                    string px = size.Replace("px", "");
                    extraStyle += $"width:{px}px; height:auto; ";
                }
            }
            else
            {
                extraStyle += "max-width:100%; height:auto; ";
            }

            string src;
            if (imageBase64Cache != null && imageBase64Cache.TryGetValue(fileName, out var base64))
            {
                src = base64;
            }
            else if (!string.IsNullOrEmpty(baseFolderPath))
            {
                var fullPath = Path.Combine(baseFolderPath, fileName).Replace("\\", "/");
                src = "file:///" + fullPath;
            }
            else
            {
                src = "";
            }

            string floatStyle = position switch
            {
                "izquierda" or "left" => "float:left; margin:0 20px 10px 0;",
                "derecha" or "right" => "float:right; margin:0 0 10px 20px;",
                _ => "display:block; margin:20px auto; text-align:center; clear:both;"
            };

            return $"<div style='{floatStyle}'><img src='{src}' data-modal='true' style='{extraStyle}' /><br/><i style='font-size:0.7em; color:#888;'>{fileName}</i></div>";
        });

        // 4. Wikitext Bold and Italic
        safe = Regex.Replace(safe, @"'''(.*?)'''", "<b>$1</b>");
        safe = Regex.Replace(safe, @"''(.*?)''", "<i>$1</i>");

        // 4.5 Underline: `__text__`
        safe = Regex.Replace(safe, @"__([^_]+)__", "<u>$1</u>");

        // 5. Wikilinks `[[Page|label]]` and `[[Page]]` as `wiki:///` links.
        // Targets starting with `Archivo:` / `File:` are left untouched.
        safe = Regex.Replace(safe, @"\[\[([^|\]]+)\|([^\]]+)\]\]", m =>
        {
            var target = m.Groups[1].Value;
            var label = m.Groups[2].Value;
            if (target.StartsWith("Archivo:", StringComparison.OrdinalIgnoreCase) || target.StartsWith("File:", StringComparison.OrdinalIgnoreCase))
                return m.Value;
            return $"<a href=\"wiki:///{Uri.EscapeDataString(target)}\">{label}</a>";
        });
        safe = Regex.Replace(safe, @"\[\[([^\]]+)\]\]", m =>
        {
            var target = m.Groups[1].Value;
            if (target.StartsWith("Archivo:", StringComparison.OrdinalIgnoreCase) || target.StartsWith("File:", StringComparison.OrdinalIgnoreCase))
                return m.Value;
            return $"<a href=\"wiki:///{Uri.EscapeDataString(target)}\">{target}</a>";
        });

        // 6. Restaurar bloques de código protegidos
        foreach (var kvp in protectedCodeBlocks) safe = safe.Replace(kvp.Key, kvp.Value);

        return safe;
    }

    private static string GetStableHash(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
    }
}
