using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Net;
using FoxNotes.Resources.Languages;

namespace FoxNotes.Services.Graph;

/// <summary>
/// Has no fields; each RenderGraph3DHtml call builds a new page string from its arguments, the
/// cache and LocalizationManager.Current.
/// </summary>
public static class FoxGraph3DHtmlRenderer
{
    /// <summary>
    /// Builds the default node label used when Visual.LabelOverride is empty. Image kinds keep the
    /// full file name, so 'cat.png' and 'cat.jpg' stay distinguishable, while note files lose their
    /// extension.
    /// </summary>
    private static string GetDisplayName(FoxGraphNode n)
    {
        // A null or empty file name yields an empty label, so the script draws no text under the
        // node.
        if (string.IsNullOrEmpty(n.FileName)) return "";
        // Checked before the extension tests, so an image named 'scan.txt' keeps its '.txt'.
        if (n.Kind == "Image" || n.Kind == "MissingImage" || n.Kind == "EncryptedImage")
            return n.FileName;
        // The range [..^4] drops exactly the four characters of the extension; because the match
        // ignores case, 'Ideas.TXT' becomes 'Ideas'.
        if (n.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            return n.FileName[..^4];
        // '.fox' names are trimmed the same way, e.g. 'vault.fox' becomes 'vault'.
        if (n.FileName.EndsWith(".fox", StringComparison.OrdinalIgnoreCase))
            return n.FileName[..^4];
        // Any other extension, such as '.md', stays in the label unchanged.
        return n.FileName;
    }

    /// <summary>
    /// Returns a complete HTML document for a web view. The five color arguments are spliced into
    /// the CSS as they are, so they must be valid CSS color values for the styles to apply. noteBg
    /// and fontColor also feed the canvas, where fontColor is parsed as '#RGB' or '#RRGGBB'.
    /// </summary>
    public static string RenderGraph3DHtml(FoxGraphCache cache, string noteBg, string fontColor, string linkColor, string panelBg, string panelBorder)
    {
        // Encrypted notes and images, and any file ending in '.fox' whatever its kind, never reach
        // the page. This filtered list, not the raw cache, supplies the total shown in the
        // truncation warning.
        var allNodes = cache.Nodes.Where(n => n.Kind != "EncryptedNote" && n.Kind != "EncryptedImage" && !n.FileName.EndsWith(".fox", StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly 1000 nodes is not truncated; 1001 is. Take keeps cache order, so the order of
        // cache.Nodes decides which nodes are dropped.
        bool nodesTruncated = allNodes.Count > 1000;
        // The script sizes the placement sphere from this count: radius = nodes × 5, clamped to
        // 260..520. So 30 nodes give 260, 80 give 400 and 1000 give 520. Images then sit at 1.05
        // of that radius, MissingNote and MissingImage at 1.25, and every other kind at 0.85.
        var nodesToRender = allNodes.Take(1000).ToList();
        // Lets each edge check both endpoints in constant time. Edges that touch a filtered-out or
        // truncated node are discarded, so every serialized edge resolves in the script's nodeMap.
        var visibleNodeIds = new HashSet<string>(nodesToRender.Select(n => n.NodeId));
        // Endpoint filtering comes before the edge cap, so the 5000 limit is spent only on
        // drawable edges. The script computes degree and neighbor sets from the edges that survive
        // both steps, and the hover panel counts only those.
        var allEdges = cache.Edges.Where(e => visibleNodeIds.Contains(e.SourceNodeId) && visibleNodeIds.Contains(e.TargetNodeId)).ToList();
        // Same rule as for nodes: more than 5000 drawable edges keeps the first 5000 in cache
        // order. Every rendered edge is re-projected and stroked in each animation frame.
        bool edgesTruncated = allEdges.Count > 5000;
        var edgesToRender = allEdges.Take(5000).ToList();
        // Either cap alone shows the warning. For example, 900 nodes with 6000 drawable edges
        // warns with 900 of 900 nodes and 5000 of 6000 edges.
        bool isTruncated = nodesTruncated || edgesTruncated;

        // Reshapes each node into the key set the script reads. Only two cases get a working menu
        // action: a present Note whose name ends in .txt, and a present Image.
        var jsonNodes = nodesToRender.Select(n =>
        {
            // Default for every other case, including MissingNote, MissingImage, non-.txt notes
            // and unknown kinds; for it the script's getActionUrl returns an empty URL.
            string actionKind = "not-available";
            // When false, the script greys out the menu button with the 'disabled' class, and its
            // click handler only swallows the event.
            bool isActionAvailable = false;
            // The status comparison ignores case, so 'deleted' counts too. A node with a normal
            // Note or Image kind but one of these statuses loses its action.
            bool isMissing = n.Status.Equals("Missing", StringComparison.OrdinalIgnoreCase) ||
                             n.Status.Equals("Deleted", StringComparison.OrdinalIgnoreCase);

            if (n.Kind == "Note" && n.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !isMissing)
            {
                actionKind = "open-note";
                isActionAvailable = true;
            }
            else if (n.Kind == "Image" && !isMissing)
            {
                actionKind = "preview-image";
                isActionAvailable = true;
            }

            // displayName uses a non-empty Visual.LabelOverride, otherwise GetDisplayName, so
            // 'Ideas.txt' with no override becomes 'Ideas'. The whole Visual object is serialized.
            // The script reads visual.shape (defaulting to rectangle) and visual.color (defaulting
            // to #888), and derives each node's glow from the inverted RGB of that color.
            return new
            {
                nodeId = n.NodeId,
                fileName = n.FileName,
                displayName = string.IsNullOrEmpty(n.Visual.LabelOverride) ? GetDisplayName(n) : n.Visual.LabelOverride,
                kind = n.Kind,
                actionKind,
                isActionAvailable,
                visual = n.Visual
            };
        }).ToList();

        // The script colors edges by kind: SharedImage yellow, MissingNoteReference and
        // MissingImageReference red, ImageReference cyan, and any other kind blue-grey. While a
        // node is selected, its own edges draw at 0.75 alpha and all others at 0.04.
        var jsonEdges = edgesToRender.Select(e => new
        {
            sourceNodeId = e.SourceNodeId,
            targetNodeId = e.TargetNodeId,
            kind = e.Kind
        }).ToList();

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        // The JSON becomes an array literal inside an inline script element, where a literal
        // '</script>' would end the element early. Rewriting it as '<\/script>' keeps the same
        // string value for JavaScript.
        string nodesJson = JsonSerializer.Serialize(jsonNodes, options).Replace("</script>", "<\\/script>");
        // Edge ids and kinds go into the same script block, so they get the same rewrite.
        string edgesJson = JsonSerializer.Serialize(jsonEdges, options).Replace("</script>", "<\\/script>");

        // Every user-visible text below, in both the HTML and the script, comes from this
        // current-language resource object.
        var loc = LocalizationManager.Current;

        // GraphTruncatedWarning is a composite format string whose {0}..{3} receive rendered
        // nodes, total nodes, rendered edges and total edges, e.g. 1000, 1200, 4800, 4800. When
        // nothing is truncated, the overlay holds only the back link.
        string warning = isTruncated
            ? $"<div class='warning'>{string.Format(loc.GraphTruncatedWarning, nodesToRender.Count, allNodes.Count, edgesToRender.Count, allEdges.Count)}</div>"
            : "";

        // These colors go into single-quoted JavaScript literals (BG_COLOR, TEXT_COLOR), so each
        // single quote is escaped to keep the literal closed. BG_COLOR repaints the whole canvas
        // in every frame.
        var cBg = noteBg.Replace("'", "\\'");
        // TEXT_COLOR reaches labels through hexToRgba, which reads '#RGB' or '#RRGGBB'. Any other
        // value of four or more characters gives black, and a shorter one gives grey; for example,
        // 'white' yields rgba(0,0,0,…).
        var cTxt = fontColor.Replace("'", "\\'");
        
        var backText = WebUtility.HtmlEncode(loc.GraphBackHome);
        // Search matches a substring against displayName, fileName and kind joined by spaces. Both
        // sides are NFD-normalized, stripped of combining marks, lowercased and trimmed, so 'cafe'
        // finds 'Café.txt'. Each keystroke reruns the search and jumps to the first match; an
        // empty query drops the selection.
        var searchPlaceholder = WebUtility.HtmlEncode(loc.GraphSearchPlaceholder);
        // Previous wraps around: from the first match it goes to the last. Shift+Enter in the box
        // does the same.
        var searchPreviousTitle = WebUtility.HtmlEncode(loc.GraphSearchPrevious);
        // Next wraps around: with 3 matches, the step after '3 / 3' shows '1 / 3'. Enter does the
        // same, and with no stored matches it reruns the search. Each jump selects the node,
        // raises zoom to at least 1.15 and pans so the node lands at screen center.
        var searchNextTitle = WebUtility.HtmlEncode(loc.GraphSearchNext);
        // Clear, like Escape in the box, empties the query and drops the selection, the hover and
        // the pulsing search marker.
        var searchClearTitle = WebUtility.HtmlEncode(loc.GraphSearchClear);
        // Drag a node to move it in 3D and drag the background to rotate; use Shift, Ctrl or the
        // middle button to pan and the wheel to zoom between 0.2 and 5. Press R to reset the view
        // and Ctrl or Cmd+F to focus search; double-click centers a node. A press that moves at
        // most 4 px on each axis opens the node menu.
        var hintText = WebUtility.HtmlEncode(loc.GraphHint);
        
        // JS JSON-serializable strings
        var jsNoResults = JsonSerializer.Serialize(loc.GraphNoResults, options);
        // Serializing a bare string yields a quoted, escaped JavaScript string literal, so each
        // value can follow 'const X =' directly. This one labels the disabled menu button.
        var jsActionNotAvailable = JsonSerializer.Serialize(loc.GraphActionNotAvailable, options);
        // Clicking the enabled button hides the menu, then sets window.location.href in a
        // zero-delay timeout that runs after the click handler has returned.
        var jsActionOpenNote = JsonSerializer.Serialize(loc.GraphActionOpenNote, options);
        // Shown for Image nodes. Closing the preview, with the × button or a click on the
        // backdrop, also clears the img source.
        var jsActionPreviewImage = JsonSerializer.Serialize(loc.GraphActionPreviewImage, options);
        // A template whose first '{0}' and '{1}' the script replaces with degree and distinct
        // neighbor count. Degree counts every rendered edge end, so edges A→B and B→A give A
        // degree 2 but 1 neighbor.
        var jsDegreeConnections = JsonSerializer.Serialize(loc.GraphDegreeAndConnections, options);
        // Kind labels appear in brackets on the first line of the hover panel; a kind not mapped
        // to one of these labels is shown as its raw string.
        var jsKindNote = JsonSerializer.Serialize(loc.GraphKindNote, options);
        // Image and MissingImage nodes are drawn as a rounded picture glyph sized from the
        // projected radius, ignoring visual.shape.
        var jsKindImage = JsonSerializer.Serialize(loc.GraphKindImage, options);
        // MissingNote nodes always draw as a diamond. With nothing selected, their labels appear
        // only when projected scale exceeds 1.2, instead of 0.85.
        var jsKindMissingNote = JsonSerializer.Serialize(loc.GraphKindMissingNote, options);
        // MissingImage uses the picture glyph plus a yellow '?' near its top-right corner.
        var jsKindMissingImage = JsonSerializer.Serialize(loc.GraphKindMissingImage, options);

        // Everything below is one interpolated verbatim string: {{ and }} emit literal braces for
        // CSS and JavaScript, "" emits a double quote, and single-brace holes inject the values
        // prepared above. The script sizes each node as 7 plus 0.8 per edge, counting at most 8
        // edges, so degree 3 gives 9.4. It rotates about Y then X, scales by 500·zoom/(500+z)
        // floored at 0.1 and sorts far to near. Then it draws edges, nodes, labels, the search
        // marker, the hover panel and the follow-along menu. Auto-rotation starts after 10 s idle
        // unless a node is selected, the pointer is down or an overlay is open.
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
body {{ margin: 0; padding: 0; overflow: hidden; background: {noteBg}; color: {fontColor}; font-family: 'SpaceMono', 'Space Mono', Consolas, 'Cascadia Mono', monospace; }}
canvas {{ display: block; width: 100vw; height: 100vh; cursor: grab; }}
canvas:active {{ cursor: grabbing; }}
.overlay {{ position: fixed; top: 20px; left: 20px; z-index: 10; font-family: sans-serif; }}
.btn {{ background: {panelBg}; border: 1px solid {panelBorder}; color: {linkColor}; padding: 10px 15px; border-radius: 8px; text-decoration: none; font-weight: bold; cursor: pointer; display: inline-block; margin-bottom: 10px; box-shadow: 0 4px 6px rgba(0,0,0,0.3); }}
.btn:hover {{ background: {panelBorder}; }}
.warning {{ background: rgba(255, 100, 0, 0.2); border: 1px solid orange; color: #ffcc00; padding: 10px; border-radius: 6px; font-size: 13px; max-width: 300px; margin-top: 10px; box-shadow: 0 4px 6px rgba(0,0,0,0.3); }}
.hint {{ position: fixed; bottom: 20px; left: 20px; font-size: 12px; opacity: 0.6; pointer-events: none; font-family: sans-serif; }}
.node-menu {{
    position: fixed;
    z-index: 20;
    min-width: 180px;
    max-width: 280px;
    background: rgba(20, 20, 20, 0.88);
    border: 1px solid rgba(255,255,255,0.18);
    border-radius: 10px;
    padding: 10px;
    box-shadow: 0 8px 20px rgba(0,0,0,0.35);
    backdrop-filter: blur(8px);
    font-family: 'SpaceMono', 'Space Mono', Consolas, 'Cascadia Mono', monospace;
    display: none;
}}
.node-menu-title {{
    font-size: 12px;
    opacity: 0.85;
    margin-bottom: 8px;
    overflow-wrap: anywhere;
    word-break: break-word;
    color: {fontColor};
}}
.node-menu-action {{
    display: block;
    width: 100%;
    box-sizing: border-box;
    border: none;
    border-radius: 7px;
    padding: 8px 10px;
    cursor: pointer;
    font-weight: 700;
    background: {linkColor};
    color: #fff;
    font-family: inherit;
    font-size: 13px;
    text-decoration: none;
    text-align: center;
}}
.node-menu-action:hover {{
    filter: brightness(1.15);
}}
.node-menu-action.disabled {{
    opacity: 0.45;
    cursor: not-allowed;
    background: #555;
    color: #aaa;
    pointer-events: none;
}}
.image-preview-overlay {{
    position: fixed;
    inset: 0;
    z-index: 40;
    display: none;
    align-items: center;
    justify-content: center;
    background: color-mix(in srgb, {noteBg} 78%, transparent);
    backdrop-filter: blur(4px);
}}
.image-preview-card {{
    max-width: 86vw;
    max-height: 86vh;
    background: {panelBg};
    border: 1px solid {panelBorder};
    border-radius: 14px;
    padding: 14px;
    box-shadow: 0 12px 34px rgba(0,0,0,0.28);
    position: relative;
    color: {fontColor};
}}
.image-preview-card img {{
    max-width: 82vw;
    max-height: 74vh;
    object-fit: contain;
    display: block;
    margin: 0 auto;
    border-radius: 6px;
    background: {noteBg};
    border: 1px solid {panelBorder};
}}
.image-preview-close {{
    position: absolute;
    top: 8px;
    right: 12px;
    width: 30px;
    height: 30px;
    background: {panelBg};
    border: 1px solid {panelBorder};
    border-radius: 999px;
    color: {fontColor};
    font-size: 22px;
    cursor: pointer;
    padding: 0;
    line-height: 1;
    opacity: 0.82;
}}
.image-preview-close:hover {{
    opacity: 1;
    border-color: {linkColor};
}}
.image-preview-title {{
    margin: 4px 0 12px 0;
    font-weight: 600;
    font-size: 14px;
    padding-right: 38px;
    word-break: break-word;
    color: {fontColor};
}}

.search-panel {{
    position: fixed;
    top: 20px;
    right: 20px;
    z-index: 15;
    width: 320px;
    background: rgba(20, 20, 20, 0.82);
    border: 1px solid rgba(255,255,255,0.18);
    border-radius: 12px;
    padding: 10px;
    box-shadow: 0 8px 20px rgba(0,0,0,0.35);
    backdrop-filter: blur(8px);
    font-family: 'SpaceMono', 'Space Mono', Consolas, 'Cascadia Mono', monospace;
}}
.search-row {{
    display: flex;
    gap: 6px;
    align-items: center;
}}
.search-input {{
    flex: 1;
    min-width: 0;
    box-sizing: border-box;
    border: 1px solid rgba(255,255,255,0.20);
    border-radius: 8px;
    padding: 8px 10px;
    background: rgba(0,0,0,0.35);
    color: {fontColor};
    font-family: inherit;
    font-size: 13px;
    outline: none;
}}
.search-input:focus {{
    border-color: {linkColor};
    box-shadow: 0 0 0 2px rgba(255,255,255,0.08);
}}
.search-btn {{
    border: 1px solid rgba(255,255,255,0.18);
    border-radius: 8px;
    padding: 7px 9px;
    background: {panelBg};
    color: {fontColor};
    cursor: pointer;
    font-family: inherit;
    font-size: 12px;
    line-height: 1;
}}
.search-btn:hover {{
    background: {panelBorder};
}}
.search-status {{
    margin-top: 8px;
    min-height: 16px;
    font-size: 11px;
    opacity: 0.78;
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
}}
.search-status.hit {{ color: #FFD166; opacity: 0.95; }}
.search-status.miss {{ color: #FF6B6B; opacity: 0.95; }}


</style>
</head>
<body>
<div class='overlay'>
    <a href='foxnotes://home' class='btn'>{backText}</a>
    {warning}
</div>

<div class='search-panel'>
    <div class='search-row'>
        <input id='graphSearchInput' class='search-input' type='text' placeholder='{searchPlaceholder}' autocomplete='off' />
        <button id='graphSearchPrev' class='search-btn' type='button' title='{searchPreviousTitle}'>◀</button>
        <button id='graphSearchNext' class='search-btn' type='button' title='{searchNextTitle}'>▶</button>
        <button id='graphSearchClear' class='search-btn' type='button' title='{searchClearTitle}'>×</button>
    </div>
    <div id='graphSearchStatus' class='search-status'></div>
</div>
<div class='hint'>{hintText}</div>
<canvas id='c'></canvas>

<div id='nodeMenu' class='node-menu'>
    <div id='nodeMenuTitle' class='node-menu-title'></div>
    <a id='nodeMenuAction' class='node-menu-action' href='#'></a>
</div>

<div id='imagePreviewOverlay' class='image-preview-overlay'>
    <div class='image-preview-card'>
        <button id='imagePreviewClose' class='image-preview-close' type='button'>×</button>
        <div id='imagePreviewTitle' class='image-preview-title'></div>
        <img id='imagePreviewImg' alt='' />
    </div>
</div>

<script>
const canvas = document.getElementById('c');
const ctx = canvas.getContext('2d');
let W, H, centerX, centerY;
let rotX = 0.5, rotY = 0.5, zoom = 1.0;
let panX = 0, panY = 0;
let isDraggingCanvas = false;
let isPanningCanvas = false;
let lastX, lastY;
const BG_COLOR = '{cBg}';
const TEXT_COLOR = '{cTxt}';
const FONT_FAMILY = ""'SpaceMono', 'Space Mono', Consolas, 'Cascadia Mono', monospace"";

const TXT_NO_RESULTS = {jsNoResults};
const TXT_ACTION_NOT_AVAILABLE = {jsActionNotAvailable};
const TXT_ACTION_OPEN_NOTE = {jsActionOpenNote};
const TXT_ACTION_PREVIEW_IMAGE = {jsActionPreviewImage};
const TXT_DEGREE_CONNECTIONS = {jsDegreeConnections};

const TXT_KIND_NOTE = {jsKindNote};
const TXT_KIND_IMAGE = {jsKindImage};
const TXT_KIND_MISSING_NOTE = {jsKindMissingNote};
const TXT_KIND_MISSING_IMAGE = {jsKindMissingImage};

let pointerDownX = 0, pointerDownY = 0, pointerMoved = false;
let pointerIsDown = false;

let lastInteractionAt = performance.now();
let lastFrameAt = performance.now();

const IDLE_AUTOROTATE_AFTER_MS = 10000;
const AUTO_ROTATE_SPEED = 0.00006;

function markGraphInteraction() {{
    lastInteractionAt = performance.now();
}}

function isImagePreviewOpen() {{
    return imagePreviewOverlay && imagePreviewOverlay.style.display === 'flex';
}}

function isNodeMenuOpen() {{
    return nodeMenu && nodeMenu.style.display === 'block';
}}

function shouldAutoRotate(now) {{
    return !selectedNodeId &&
           !pointerIsDown &&
           !isNodeMenuOpen() &&
           !isImagePreviewOpen() &&
           (now - lastInteractionAt) >= IDLE_AUTOROTATE_AFTER_MS;
}}

function resize() {{
    W = canvas.width = window.innerWidth;
    H = canvas.height = window.innerHeight;
    centerX = W / 2; centerY = H / 2;
}}
window.addEventListener('resize', resize);
resize();

const nodes = {nodesJson};
const edges = {edgesJson};

function simpleHash(s) {{ 
    let h = 0; 
    for(let i=0; i<s.length; i++) h = ((h<<5)-h) + s.charCodeAt(i); 
    return Math.abs(h); 
}}

function hexToRgba(hex, alpha) {{
    if (!hex || hex.length < 4) return `rgba(150,150,150,${{alpha}})`;
    let r = 0, g = 0, b = 0;
    if (hex.length === 4) {{
        r = parseInt(hex[1]+hex[1], 16);
        g = parseInt(hex[2]+hex[2], 16);
        b = parseInt(hex[3]+hex[3], 16);
    }} else if (hex.length === 7) {{
        r = parseInt(hex[1]+hex[2], 16);
        g = parseInt(hex[3]+hex[4], 16);
        b = parseInt(hex[5]+hex[6], 16);
    }}
    return `rgba(${{r}},${{g}},${{b}},${{alpha}})`;
}}

function complementaryHex(hex) {{
    if (!hex || hex.length < 4) return '#888888';
    let r = 0, g = 0, b = 0;
    if (hex.length === 4) {{
        r = parseInt(hex[1]+hex[1], 16);
        g = parseInt(hex[2]+hex[2], 16);
        b = parseInt(hex[3]+hex[3], 16);
    }} else if (hex.length === 7) {{
        r = parseInt(hex[1]+hex[2], 16);
        g = parseInt(hex[3]+hex[4], 16);
        b = parseInt(hex[5]+hex[6], 16);
    }}
    r = 255 - r; g = 255 - g; b = 255 - b;
    return '#' + ((1 << 24) + (r << 16) + (g << 8) + b).toString(16).slice(1).toUpperCase();
}}

const nodeMap = {{}};
nodes.forEach(n => {{
    nodeMap[n.nodeId] = n;
    n.degree = 0;
    n.neighbors = new Set();
}});

edges.forEach(e => {{
    let s = nodeMap[e.sourceNodeId];
    let t = nodeMap[e.targetNodeId];
    if (s && t) {{
        s.degree++;
        t.degree++;
        s.neighbors.add(t.nodeId);
        t.neighbors.add(s.nodeId);
    }}
}});

nodes.forEach(n => {{
    let baseSize = 7 + Math.min(n.degree, 8) * 0.8;
    if (n.kind === 'MissingNote' || n.kind === 'MissingImage') baseSize *= 0.85;
    else if (n.kind === 'Image') baseSize *= 1.1;
    n.baseSize = baseSize;
}});

let baseRadius = Math.max(260, Math.min(520, nodes.length * 5));
nodes.forEach(n => {{
    let h = simpleHash(n.nodeId);
    let theta = (h % 360) * Math.PI / 180;
    let phi = ((h >> 8) % 180) * Math.PI / 180;
    let r = baseRadius;
    if (n.kind === 'Image') r *= 1.05;
    else if (n.kind === 'MissingNote' || n.kind === 'MissingImage') r *= 1.25;
    else r *= 0.85;
    
    n.x = r * Math.sin(phi) * Math.cos(theta);
    n.y = r * Math.cos(phi); 
    n.z = r * Math.sin(phi) * Math.sin(theta);
}});

function project(x, y, z) {{
    let x1 = x * Math.cos(rotY) - z * Math.sin(rotY);
    let z1 = x * Math.sin(rotY) + z * Math.cos(rotY);
    let y1 = y * Math.cos(rotX) - z1 * Math.sin(rotX);
    let z2 = y * Math.sin(rotX) + z1 * Math.cos(rotX);
    
    let scale = (500 * zoom) / (500 + z2);
    if (scale < 0.1) scale = 0.1;
    return {{
        sx: x1 * scale + centerX + panX,
        sy: y1 * scale + centerY + panY,
        scale: scale,
        z: z2
    }};
}}

let selectedNodeId = null;
let hoveredNodeId = null;
let dragNodeId = null;
let projectedNodes = [];

function getSelectedNode() {{
    return selectedNodeId ? nodeMap[selectedNodeId] : null;
}}

function isSelected(n) {{
    return selectedNodeId && n.nodeId === selectedNodeId;
}}

function isHovered(n) {{
    return hoveredNodeId && n.nodeId === hoveredNodeId;
}}

function hitTest(mx, my) {{
    for (let i = projectedNodes.length - 1; i >= 0; i--) {{
        let n = projectedNodes[i];
        let dx = mx - n.p.sx;
        let dy = my - n.p.sy;
        let r = n.p.radius + 6;
        if (dx*dx + dy*dy <= r*r) return n;
    }}
    return null;
}}

function getNodeAlpha(n) {{
    if (!selectedNodeId) return 1.0;
    if (n.nodeId === selectedNodeId) return 1.0;
    const selected = getSelectedNode();
    if (selected && selected.neighbors.has(n.nodeId)) return 0.85;
    return 0.08;
}}

function getEdgeAlpha(e) {{
    if (!selectedNodeId) return 1.0;
    if (e.sourceNodeId === selectedNodeId || e.targetNodeId === selectedNodeId) return 0.75;
    return 0.04;
}}

function getEdgeColor(e) {{
    if (e.kind === 'SharedImage') return 'rgba(255,200,0,';
    if (e.kind === 'MissingNoteReference' || e.kind === 'MissingImageReference') return 'rgba(255,50,50,';
    if (e.kind === 'ImageReference') return 'rgba(0,200,200,';
    return 'rgba(150,150,200,'; 
}}

function isImageKind(n) {{
    return n && (n.kind === 'Image' || n.kind === 'MissingImage');
}}

function getKindLabel(kind) {{
    if (kind === 'Note') return TXT_KIND_NOTE;
    if (kind === 'Image') return TXT_KIND_IMAGE;
    if (kind === 'MissingNote') return TXT_KIND_MISSING_NOTE;
    if (kind === 'MissingImage') return TXT_KIND_MISSING_IMAGE;
    return kind || '';
}}

function formatGraphText(template, a, b) {{
    return (template || '')
        .replace('{{0}}', a)
        .replace('{{1}}', b);
}}

function drawNode(n, alpha) {{
    let sx = n.p.sx, sy = n.p.sy, r = n.p.radius;
    let shape = n.visual.shape || 'rectangle';
    let color = n.visual.color || '#888';
    let glow = complementaryHex(color);
    
    ctx.save();
    ctx.shadowColor = hexToRgba(glow, alpha * 0.75);
    ctx.shadowBlur = isSelected(n) ? 22 : 12;
    ctx.fillStyle = hexToRgba(color, alpha);
    ctx.strokeStyle = `rgba(255,255,255,${{alpha * 0.6}})`;
    ctx.lineWidth = isSelected(n) ? 2.5 : 1;
    
    ctx.beginPath();
    if (n.kind === 'MissingNote' || n.kind === 'MissingImage') {{
        ctx.moveTo(sx, sy - r);
        ctx.lineTo(sx + r, sy);
        ctx.lineTo(sx, sy + r);
        ctx.lineTo(sx - r, sy);
        ctx.closePath();
    }} else if (shape === 'square' || (shape === 'rectangle' && n.kind === 'Image')) {{
        ctx.rect(sx - r, sy - r, r * 2, r * 2);
    }} else if (shape === 'diamond') {{
        ctx.moveTo(sx, sy - r);
        ctx.lineTo(sx + r, sy);
        ctx.lineTo(sx, sy + r);
        ctx.lineTo(sx - r, sy);
        ctx.closePath();
    }} else if (shape === 'star') {{
        let spikes = 5; let outerRadius = r; let innerRadius = r / 2;
        let rot = Math.PI / 2 * 3; let step = Math.PI / spikes;
        ctx.moveTo(sx, sy - outerRadius);
        for (let i = 0; i < spikes; i++) {{
            ctx.lineTo(sx + Math.cos(rot) * outerRadius, sy + Math.sin(rot) * outerRadius);
            rot += step;
            ctx.lineTo(sx + Math.cos(rot) * innerRadius, sy + Math.sin(rot) * innerRadius);
            rot += step;
        }}
        ctx.closePath();
    }} else if (shape === 'hexagon') {{
        for(let i=0; i<6; i++){{
            let angle = Math.PI / 3 * i;
            let hx = sx + r * Math.cos(angle);
            let hy = sy + r * Math.sin(angle);
            if(i===0) ctx.moveTo(hx, hy); else ctx.lineTo(hx, hy);
        }}
        ctx.closePath();
    }} else {{
        ctx.arc(sx, sy, r, 0, Math.PI * 2);
    }}
    ctx.fill();
    ctx.stroke();
    ctx.restore();
}}

function drawImageGlyph(n, alpha) {{
    if (!isImageKind(n)) return;
    if (!n.p || alpha < 0.15) return;

    const sx = n.p.sx;
    const sy = n.p.sy;

    // Escala con la cercanía igual que los nodos normales.
    const r = n.p.radius;
    const color = n.visual.color || '#888';
    const glow = complementaryHex(color);

    // El pictograma completo funciona como el nodo visual.
    const w = Math.max(14, r * 2.15);
    const h = Math.max(11, r * 1.65);
    const left = sx - w / 2;
    const top = sy - h / 2;
    const corner = Math.max(2, r * 0.22);

    ctx.save();

    // Glow del nodo.
    ctx.shadowColor = hexToRgba(glow, alpha * 0.75);
    ctx.shadowBlur = isSelected(n) ? 22 : 12;

    // Cuerpo del nodo-imagen.
    ctx.fillStyle = hexToRgba(color, alpha);
    ctx.strokeStyle = `rgba(255,255,255,${{alpha * 0.72}})`;
    ctx.lineWidth = isSelected(n) ? 2.5 : Math.max(1, r * 0.10);

    ctx.beginPath();
    ctx.moveTo(left + corner, top);
    ctx.lineTo(left + w - corner, top);
    ctx.quadraticCurveTo(left + w, top, left + w, top + corner);
    ctx.lineTo(left + w, top + h - corner);
    ctx.quadraticCurveTo(left + w, top + h, left + w - corner, top + h);
    ctx.lineTo(left + corner, top + h);
    ctx.quadraticCurveTo(left, top + h, left, top + h - corner);
    ctx.lineTo(left, top + corner);
    ctx.quadraticCurveTo(left, top, left + corner, top);
    ctx.closePath();
    ctx.fill();
    ctx.stroke();

    ctx.restore();

    // Pictograma interno.
    ctx.save();
    ctx.globalAlpha = Math.min(1.0, alpha + 0.15);
    ctx.shadowColor = 'rgba(0,0,0,0.55)';
    ctx.shadowBlur = Math.max(2, r * 0.25);

    const pad = Math.max(2, r * 0.26);
    const il = left + pad;
    const it = top + pad;
    const iw = w - pad * 2;
    const ih = h - pad * 2;

    ctx.strokeStyle = `rgba(255,255,255,${{Math.min(0.95, alpha * 0.95)}})`;
    ctx.fillStyle = `rgba(255,255,255,${{Math.min(0.88, alpha * 0.80)}})`;
    ctx.lineWidth = Math.max(1, r * 0.09);

    // Marco interno de imagen.
    ctx.beginPath();
    ctx.rect(il, it, iw, ih);
    ctx.stroke();

    // Sol/luna.
    ctx.beginPath();
    ctx.arc(
        il + iw * 0.28,
        it + ih * 0.28,
        Math.max(1.2, r * 0.16),
        0,
        Math.PI * 2
    );
    ctx.fill();

    // Montañas.
    ctx.beginPath();
    ctx.moveTo(il + iw * 0.08, it + ih * 0.82);
    ctx.lineTo(il + iw * 0.38, it + ih * 0.50);
    ctx.lineTo(il + iw * 0.55, it + ih * 0.68);
    ctx.lineTo(il + iw * 0.75, it + ih * 0.42);
    ctx.lineTo(il + iw * 0.92, it + ih * 0.82);
    ctx.stroke();

    if (n.kind === 'MissingImage') {{
        ctx.shadowBlur = 0;
        ctx.fillStyle = `rgba(255,220,120,${{Math.min(1.0, alpha + 0.15)}})`;
        ctx.font = `700 ${{Math.max(9, r * 1.05)}}px ${{FONT_FAMILY}}`;
        ctx.textAlign = 'center';
        ctx.textBaseline = 'middle';
        ctx.fillText('?', sx + w * 0.42, sy - h * 0.42);
    }}

    ctx.restore();
}}

function shouldShowLabel(n, alpha) {{
    if (alpha < 0.1 && !isSelected(n) && !isHovered(n)) return false;
    if (isHovered(n)) return true;
    if (isSelected(n)) return true;
    
    if (selectedNodeId) {{
        const selected = getSelectedNode();
        if (selected && selected.neighbors.has(n.nodeId)) return true;
        return false;
    }}
    
    if (n.kind === 'MissingNote' || n.kind === 'MissingImage') return n.p.scale > 1.2;
    if (n.p.scale > 0.85) return true;
    return false;
}}


// ========== BÚSQUEDA ==========
const graphSearchInput = document.getElementById('graphSearchInput');
const graphSearchPrev = document.getElementById('graphSearchPrev');
const graphSearchNext = document.getElementById('graphSearchNext');
const graphSearchClear = document.getElementById('graphSearchClear');
const graphSearchStatus = document.getElementById('graphSearchStatus');

let searchMatches = [];
let searchIndex = -1;
let searchTargetNodeId = null;

function normalizeSearchText(value) {{
    return (value || '')
        .toString()
        .normalize('NFD')
        .replace(/[\u0300-\u036f]/g, '')
        .toLowerCase()
        .trim();
}}

function nodeMatchesQuery(n, q) {{
    if (!n || !q) return false;

    const haystack = normalizeSearchText(
        (n.displayName || '') + ' ' +
        (n.fileName || '') + ' ' +
        (n.kind || '')
    );

    return haystack.includes(q);
}}

function setSearchStatus(text, kind) {{
    graphSearchStatus.textContent = text || '';
    graphSearchStatus.classList.remove('hit');
    graphSearchStatus.classList.remove('miss');
    if (kind) graphSearchStatus.classList.add(kind);
}}

function centerNodeOnScreen(n) {{
    if (!n) return;

    if (zoom < 1.15) zoom = 1.15;

    const p = project(n.x, n.y, n.z);
    panX += centerX - p.sx;
    panY += centerY - p.sy;
}}

function selectSearchMatch(index) {{
    if (!searchMatches.length) {{
        searchIndex = -1;
        searchTargetNodeId = null;
        return;
    }}

    if (index < 0) index = searchMatches.length - 1;
    if (index >= searchMatches.length) index = 0;

    searchIndex = index;
    const n = searchMatches[searchIndex];

    selectedNodeId = n.nodeId;
    hoveredNodeId = n.nodeId;
    searchTargetNodeId = n.nodeId;

    centerNodeOnScreen(n);
    hideNodeMenu();
    markGraphInteraction();

    setSearchStatus((searchIndex + 1) + ' / ' + searchMatches.length + ' — ' + (n.displayName || n.fileName || ''), 'hit');
}}

function runGraphSearch() {{
    const query = normalizeSearchText(graphSearchInput.value);

    if (!query) {{
        searchMatches = [];
        searchIndex = -1;
        searchTargetNodeId = null;
        selectedNodeId = null;
        hoveredNodeId = null;
        setSearchStatus('', null);
        return;
    }}

    searchMatches = nodes.filter(n => nodeMatchesQuery(n, query));

    if (!searchMatches.length) {{
        searchIndex = -1;
        searchTargetNodeId = null;
        selectedNodeId = null;
        hoveredNodeId = null;
        setSearchStatus(TXT_NO_RESULTS, 'miss');
        markGraphInteraction();
        return;
    }}

    selectSearchMatch(0);
}}

function nextSearchMatch() {{
    if (!searchMatches.length) {{
        runGraphSearch();
        return;
    }}
    selectSearchMatch(searchIndex + 1);
}}

function previousSearchMatch() {{
    if (!searchMatches.length) {{
        runGraphSearch();
        return;
    }}
    selectSearchMatch(searchIndex - 1);
}}

function clearGraphSearch() {{
    graphSearchInput.value = '';
    searchMatches = [];
    searchIndex = -1;
    searchTargetNodeId = null;
    selectedNodeId = null;
    hoveredNodeId = null;
    setSearchStatus('', null);
    markGraphInteraction();
}}

function drawSearchMarker(n) {{
    if (!n || !n.p) return;

    const sx = n.p.sx;
    const sy = n.p.sy;
    const r = n.p.radius;
    const pulse = Math.sin(performance.now() * 0.006);
    const ring = r + 12 + pulse * 3;
    const arrowY = sy - r - 42 + pulse * 4;

    ctx.save();
    ctx.shadowColor = 'rgba(255, 209, 102, 0.95)';
    ctx.shadowBlur = 18;
    ctx.strokeStyle = 'rgba(255, 209, 102, 0.95)';
    ctx.fillStyle = 'rgba(255, 209, 102, 0.95)';
    ctx.lineWidth = 2.5;

    ctx.beginPath();
    ctx.arc(sx, sy, ring, 0, Math.PI * 2);
    ctx.stroke();

    ctx.beginPath();
    ctx.moveTo(sx, arrowY + 22);
    ctx.lineTo(sx - 12, arrowY);
    ctx.lineTo(sx + 12, arrowY);
    ctx.closePath();
    ctx.fill();
    ctx.strokeStyle = 'rgba(0,0,0,0.55)';
    ctx.stroke();

    ctx.restore();
}}

graphSearchInput.addEventListener('input', () => {{
    markGraphInteraction();
    runGraphSearch();
}});

graphSearchInput.addEventListener('keydown', e => {{
    e.stopPropagation();
    markGraphInteraction();

    if (e.key === 'Enter') {{
        e.preventDefault();
        if (e.shiftKey) previousSearchMatch();
        else nextSearchMatch();
    }} else if (e.key === 'Escape') {{
        e.preventDefault();
        clearGraphSearch();
        graphSearchInput.blur();
    }}
}});

graphSearchPrev.addEventListener('click', e => {{
    e.preventDefault();
    e.stopPropagation();
    previousSearchMatch();
}});

graphSearchNext.addEventListener('click', e => {{
    e.preventDefault();
    e.stopPropagation();
    nextSearchMatch();
}});

graphSearchClear.addEventListener('click', e => {{
    e.preventDefault();
    e.stopPropagation();
    clearGraphSearch();
    graphSearchInput.focus();
}});

// ========== MENÚ CONTEXTUAL ==========
const nodeMenu = document.getElementById('nodeMenu');
const nodeMenuTitle = document.getElementById('nodeMenuTitle');
const nodeMenuAction = document.getElementById('nodeMenuAction');

function getActionText(n) {{
    if (!n || !n.isActionAvailable) return TXT_ACTION_NOT_AVAILABLE;
    if (n.actionKind === 'open-note') return TXT_ACTION_OPEN_NOTE;
    if (n.actionKind === 'preview-image') return TXT_ACTION_PREVIEW_IMAGE;
    return TXT_ACTION_NOT_AVAILABLE;
}}

function getActionUrl(n) {{
    if (!n || !n.isActionAvailable) return '';

    const file = encodeURIComponent(n.fileName || '');

    if (n.actionKind === 'open-note') {{
        return 'foxnotes://graph-open-note?file=' + file;
    }}

    if (n.actionKind === 'preview-image') {{
        return 'foxnotes://graph-preview-image?file=' + file;
    }}

    return '';
}}

function navigateFoxNotes(url) {{
    if (!url) return;

    try {{
        console.log('[FoxGraph] Navigating to:', url);
    }} catch (_) {{}}

    // En MAUI/WebView2 esto es más confiable que depender del href default
    // de un <a> con esquema personalizado dentro de HtmlWebViewSource.
    window.location.href = url;
}}

function showNodeMenu(nodeId) {{
    const n = nodeMap[nodeId];
    if (!n || !n.p) return;

    nodeMenuTitle.textContent = n.displayName || n.fileName || '';
    nodeMenuAction.textContent = getActionText(n);

    if (n.isActionAvailable) {{
        const actionUrl = getActionUrl(n);

        nodeMenuAction.href = actionUrl || '#';
        nodeMenuAction.classList.remove('disabled');
        nodeMenuAction.onclick = (e) => {{
            e.preventDefault();
            e.stopPropagation();

            if (!actionUrl) return;

            hideNodeMenu();

            // Dejar que el click termine antes de cambiar location.
            setTimeout(() => navigateFoxNotes(actionUrl), 0);
        }};
    }} else {{
        nodeMenuAction.href = '#';
        nodeMenuAction.classList.add('disabled');
        nodeMenuAction.onclick = (e) => {{
            e.preventDefault();
            e.stopPropagation();
        }};
    }}

    let left = n.p.sx - 90;
    let top = n.p.sy + n.p.radius + 18;

    nodeMenu.style.display = 'block';
    const rect = nodeMenu.getBoundingClientRect();

    if (left + rect.width > W - 10) left = W - rect.width - 10;
    if (left < 10) left = 10;
    if (top + rect.height > H - 10) top = n.p.sy - n.p.radius - rect.height - 10;
    if (top < 10) top = 10;

    nodeMenu.style.left = left + 'px';
    nodeMenu.style.top = top + 'px';
}}

function hideNodeMenu() {{
    nodeMenu.style.display = 'none';
}}

// ========== OVERLAY DE PREVIEW DE IMAGEN ==========
const imagePreviewOverlay = document.getElementById('imagePreviewOverlay');
const imagePreviewImg = document.getElementById('imagePreviewImg');
const imagePreviewTitle = document.getElementById('imagePreviewTitle');
const imagePreviewClose = document.getElementById('imagePreviewClose');

window.foxNotesShowImagePreview = function(dataUrl, title) {{
    imagePreviewTitle.textContent = title || '';
    imagePreviewImg.src = dataUrl || '';
    imagePreviewOverlay.style.display = 'flex';
}};

function hideImagePreview() {{
    imagePreviewOverlay.style.display = 'none';
    imagePreviewImg.src = '';
}}

imagePreviewClose.addEventListener('click', (e) => {{
    e.stopPropagation();
    hideImagePreview();
}});
imagePreviewOverlay.addEventListener('click', (e) => {{
    if (e.target === imagePreviewOverlay) hideImagePreview();
}});

// ========== RENDER LOOP ==========
function render() {{
    const now = performance.now();
    const dt = Math.min(50, now - lastFrameAt);
    lastFrameAt = now;

    if (shouldAutoRotate(now)) {{
        rotY += dt * AUTO_ROTATE_SPEED;
    }}

    ctx.fillStyle = BG_COLOR;
    ctx.fillRect(0, 0, W, H);
    
    projectedNodes = nodes.map(n => {{
        n.p = project(n.x, n.y, n.z);
        n.p.radius = n.baseSize * n.p.scale;
        return n;
    }});
    
    projectedNodes.sort((a, b) => b.p.z - a.p.z);
    
    ctx.lineWidth = 1;
    edges.forEach(e => {{
        let s = nodeMap[e.sourceNodeId];
        let t = nodeMap[e.targetNodeId];
        if (!s || !t) return;
        let ps = project(s.x, s.y, s.z);
        let pt = project(t.x, t.y, t.z);
        let alpha = getEdgeAlpha(e);
        ctx.strokeStyle = getEdgeColor(e) + alpha + ')';
        ctx.beginPath();
        ctx.moveTo(ps.sx, ps.sy);
        ctx.lineTo(pt.sx, pt.sy);
        ctx.stroke();
    }});
    
    projectedNodes.forEach(n => {{
        let alpha = getNodeAlpha(n);

    if (isImageKind(n)) {{
         drawImageGlyph(n, alpha);
    }} else {{
        drawNode(n, alpha);
    }}

if (shouldShowLabel(n, alpha)) {{
            let textAlpha = Math.min(1.0, alpha + 0.2);
            ctx.fillStyle = hexToRgba(TEXT_COLOR, textAlpha);
            // Linux/WebKitGTK: conservar el escalado por profundidad,
            // pero limitar el font-size del Canvas a píxeles enteros.
            const labelFontSize = Math.max(10, Math.round(13 * n.p.scale));
            ctx.font = `${{labelFontSize}}px ${{FONT_FAMILY}}`;
            ctx.textAlign = 'center';
            ctx.fillText(n.displayName, n.p.sx, n.p.sy + n.p.radius + 14);
        }}
    }});

    if (searchTargetNodeId) {{
        const searchedNode = nodeMap[searchTargetNodeId];
        if (searchedNode && searchedNode.p) drawSearchMarker(searchedNode);
    }}
    
    if (hoveredNodeId) {{
        let hoveredNode = nodeMap[hoveredNodeId];
        if (hoveredNode) {{
            let hx = 20, hy = H - 60;
            ctx.fillStyle = 'rgba(0,0,0,0.7)';
            ctx.fillRect(hx, hy, 320, 45);
            ctx.fillStyle = '#FFF';
            ctx.font = `14px ${{FONT_FAMILY}}`;
            ctx.textAlign = 'left';
            ctx.fillText(`[${{getKindLabel(hoveredNode.kind)}}] ${{hoveredNode.displayName}}`, hx + 10, hy + 18);
            ctx.fillText(formatGraphText(TXT_DEGREE_CONNECTIONS, hoveredNode.degree, hoveredNode.neighbors.size), hx + 10, hy + 36);
        }}
    }}
    
    if (nodeMenu.style.display === 'block' && selectedNodeId) {{
        const n = nodeMap[selectedNodeId];
        if (n && n.p) {{
            let left = n.p.sx - 90;
            let top = n.p.sy + n.p.radius + 18;
            const rect = nodeMenu.getBoundingClientRect();
            if (left + rect.width > W - 10) left = W - rect.width - 10;
            if (left < 10) left = 10;
            if (top + rect.height > H - 10) top = n.p.sy - n.p.radius - rect.height - 10;
            if (top < 10) top = 10;
            nodeMenu.style.left = left + 'px';
            nodeMenu.style.top = top + 'px';
        }}
    }}
    
    requestAnimationFrame(render);
}}

// ========== EVENTOS DE PUNTERO ==========
function getEventPoint(e) {{
    if (e.touches && e.touches.length > 0) {{
        return {{ x: e.touches[0].clientX, y: e.touches[0].clientY }};
    }}
    return {{ x: e.clientX, y: e.clientY }};
}}

function onPointerDown(e) {{
    markGraphInteraction();

    const pt = getEventPoint(e);
    pointerIsDown = true;
    pointerDownX = pt.x;
    pointerDownY = pt.y;
    pointerMoved = false;
    
    let rect = canvas.getBoundingClientRect();
    let mx = pt.x - rect.left;
    let my = pt.y - rect.top;
    let hit = hitTest(mx, my);
    
    if (hit) {{
        selectedNodeId = hit.nodeId;
        dragNodeId = hit.nodeId;
        isDraggingCanvas = false;
        isPanningCanvas = false;
    }} else {{
        selectedNodeId = null;
        dragNodeId = null;

        // Drag normal del fondo = rotación.
        // Shift/Ctrl/botón central sobre el fondo = pan de cámara.
        if (e.shiftKey || e.ctrlKey || e.button === 1) {{
            isPanningCanvas = true;
            isDraggingCanvas = false;
        }} else {{
            isPanningCanvas = false;
            isDraggingCanvas = true;
        }}

        hideNodeMenu();
    }}
    lastX = pt.x; lastY = pt.y;
}}

function onPointerMove(e) {{
    const pt = getEventPoint(e);
    let dx = pt.x - lastX;
    let dy = pt.y - lastY;
    
    // Solo evaluar drag si el botón está presionado
    if (pointerIsDown &&
        !pointerMoved &&
        (Math.abs(pt.x - pointerDownX) > 4 || Math.abs(pt.y - pointerDownY) > 4)) {{
        pointerMoved = true;
        // Sólo ocultar el menú si realmente estoy arrastrando un nodo, rotando el fondo o moviendo la cámara.
        if (dragNodeId || isDraggingCanvas || isPanningCanvas) {{
            hideNodeMenu();
        }}
    }}
    
    // Solo mover nodos/rotar fondo si el botón está presionado
    if (pointerIsDown && dragNodeId) {{
        let dragNode = nodeMap[dragNodeId];
        if (dragNode) {{
            let cosY = Math.cos(-rotY), sinY = Math.sin(-rotY);
            let cosX = Math.cos(-rotX), sinX = Math.sin(-rotX);
            let moveX = dx / zoom;
            let moveY = dy / zoom;
            let y1 = moveY * cosX;
            let z1 = moveY * sinX;
            let x2 = moveX * cosY - z1 * sinY;
            let z2 = moveX * sinY + z1 * cosY;
            dragNode.x += x2;
            dragNode.y += y1;
            dragNode.z += z2;
        }}
    }} else if (pointerIsDown && isPanningCanvas) {{
        panX += dx;
        panY += dy;
    }} else if (pointerIsDown && isDraggingCanvas) {{
        rotY += dx * 0.005;
        rotX += dy * 0.005;
    }}
    
    lastX = pt.x; lastY = pt.y;
    
    // El hover SIEMPRE funciona, aunque el botón no esté presionado
    let rect = canvas.getBoundingClientRect();
    let mx = pt.x - rect.left;
    let my = pt.y - rect.top;
    let hit = hitTest(mx, my);
    hoveredNodeId = hit ? hit.nodeId : null;
    canvas.style.cursor = hoveredNodeId
        ? 'pointer'
        : ((pointerIsDown && (dragNodeId || isDraggingCanvas || isPanningCanvas)) ? 'grabbing' : 'grab');
}}

function onPointerUp(e) {{
    if (!pointerIsDown) return;

    if (!pointerMoved && selectedNodeId) {{
        showNodeMenu(selectedNodeId);
    }} else if (pointerMoved || !selectedNodeId) {{
        hideNodeMenu();
    }}

    dragNodeId = null;
    isDraggingCanvas = false;
    isPanningCanvas = false;
    pointerIsDown = false;
}}

canvas.addEventListener('mousedown', onPointerDown);
canvas.addEventListener('contextmenu', e => e.preventDefault());
window.addEventListener('mousemove', onPointerMove);
window.addEventListener('mouseup', onPointerUp);

canvas.addEventListener('touchstart', (e) => {{
    if (e.touches.length === 1) onPointerDown(e);
}}, {{ passive: true }});
window.addEventListener('touchmove', (e) => {{
    if (e.touches.length === 1) onPointerMove(e);
}}, {{ passive: true }});
window.addEventListener('touchend', onPointerUp);

canvas.addEventListener('wheel', e => {{
    e.preventDefault();
    markGraphInteraction();

    zoom *= (1 - e.deltaY * 0.001);
    if (zoom < 0.2) zoom = 0.2;
    if (zoom > 5) zoom = 5;
}}, {{ passive: false }});

window.addEventListener('keydown', e => {{
    if ((e.ctrlKey || e.metaKey) && e.key && e.key.toLowerCase() === 'f') {{
        e.preventDefault();
        markGraphInteraction();
        graphSearchInput.focus();
        graphSearchInput.select();
        return;
    }}

    const activeTag = document.activeElement ? document.activeElement.tagName : '';
    if (activeTag === 'INPUT' || activeTag === 'TEXTAREA') return;

    markGraphInteraction();

    if (e.key === 'r' || e.key === 'R') {{
        rotX = 0.5;
        rotY = 0.5;
        zoom = 1.0;
        panX = 0;
        panY = 0;
        searchTargetNodeId = null;
        hideNodeMenu();
    }}
}});

canvas.addEventListener('dblclick', e => {{
    markGraphInteraction();

    const rect = canvas.getBoundingClientRect();
    const mx = e.clientX - rect.left;
    const my = e.clientY - rect.top;
    const hit = hitTest(mx, my);

    if (!hit || !hit.p) return;

    selectedNodeId = hit.nodeId;
    panX += centerX - hit.p.sx;
    panY += centerY - hit.p.sy;
    hideNodeMenu();
}});

// Cerrar menú al click fuera (respetando clicks dentro del menú y del overlay)
document.addEventListener('click', (e) => {{
    if (e.target === canvas) return;
    if (nodeMenu.contains(e.target)) return;
    if (imagePreviewOverlay.contains(e.target)) return;
    hideNodeMenu();
}});

render();
</script>
</body>
</html>";
    }
}
