/*
 * Produces one standalone HTML page that shows a measurement session as a results table beside an
 * interactive WebGL view of the model. Build fills a raw-string template by replacing its
 * placeholder tokens. Text goes through H for HTML encoding, optional weight rows come from
 * BuildMetaExtraHtml, and the caller's JSON payload and a script built from three parts are
 * embedded as well. In the browser that script parses the payload, builds shaded triangle geometry
 * keyed by face id and lists the records. On each selection it recolors the related faces, draws
 * overlay lines, markers and labels, and refits the camera.
 */
using System.Text;
using System.Text.Json;

namespace StepGeomChecker;

/// <summary>
/// Holds no state: each Build call works only from its arguments, the constants below and the
/// current clock.
/// </summary>
internal static class MeasurementReportHtmlWebGl
{
    /// <summary>
    /// Legend swatch colors. They are written only into the legend chips' style attributes. The
    /// script colors each overlay segment and marker from the payload's own color fields, so
    /// changing these does not recolor anything drawn in the viewer.
    /// </summary>
    private const string StraightColor = "#2f7af6";
    private const string NormalColor = "#ff8a2a";
    private const string DiameterColor = "#8f5bff";
    private const string CornerRColor = "#22a56f";
    private const string PerimeterColor = "#16b5d1";

    /// <summary>
    /// payloadJson is parsed by the script as an object. Its mesh holds flat vertices, indices,
    /// triFaceIds, boundsMin and boundsMax. Its records carry id, typeText, valueText, memo,
    /// targetText, face id lists, optional view hints, and overlay segments and markers; most
    /// absent fields fall back to defaults in the script. recordCount is printed as given and is
    /// not compared with the payload. hasViewerMesh only picks which hint text the page shows; the
    /// script decides whether to draw from whether data.mesh exists.
    /// </summary>
    public static string Build(MeasurementSession session, int recordCount, string payloadJson, bool useJapanese, bool hasViewerMesh, string? configuredWeightText = null, string? scopeWeightText = null)
    {
        // The same encoded title fills both the page's title element and its main heading, because
        // Replace substitutes every occurrence of a token.
        var pageTitle = useJapanese ? $"計測結果 - {session.ModelName}" : $"Measurement Report - {session.ModelName}";
        var viewerTitle = "3D Viewer";
        // Shown in the hero and viewer header only when hasViewerMesh is true.
        var viewerHint = useJapanese
            ? "ドラッグ: 回転 / ホイール: ズーム / 結果クリック: ハイライト + 自動ズーム"
            : "Drag: orbit / Wheel: zoom / Click result: highlight + auto zoom";
        // Used twice: as the visible hint when hasViewerMesh is false, and, serialized to JSON, as
        // the message the script paints on the overlay canvas when the payload has no mesh.
        var viewerUnavailable = useJapanese ? "ビュー用メッシュがないため、結果一覧のみを表示します。" : "Viewer mesh is unavailable. Showing only the results list.";
        // The script shows this only when a mesh is present but no WebGL context could be created
        // or shader setup failed, leaving the renderer null.
        var webGlUnavailable = useJapanese ? "WebGLが利用できないため viewer を表示できません。" : "WebGL is unavailable, so the viewer cannot be shown.";
        var clickHint = useJapanese
            ? "結果をクリックすると関連faceをハイライトし、overlayと自動ズームを表示します。"
            : "Click a result to highlight related faces, show overlays, and auto-zoom.";
        // noMemo, noSelection and noRecords each appear twice. They are encoded into the template
        // as the page's initial content, and also serialized as script string literals that the
        // script writes back when rows or details are redrawn.
        var noMemo = useJapanese ? "メモなし" : "No memo";
        var noSelection = useJapanese ? "結果を選択してください。" : "Select a result.";
        var noRecords = useJapanese ? "計測結果はありません。" : "No measurement results.";
        // The button with this caption refits the camera to the whole model along the default view
        // direction, dropping any framing from the selected record.
        var resetView = useJapanese ? "全体表示" : "Reset View";
        var modelText = useJapanese ? "モデル" : "Model";
        var sourceText = useJapanese ? "ソース" : "Source";
        var startedText = useJapanese ? "開始" : "Started";
        var exportedText = useJapanese ? "出力" : "Exported";
        var countText = useJapanese ? "件数" : "Count";
        // Both weight labels reach the page only when their matching text is non-blank.
        var configuredWeightLabel = useJapanese ? "設定済み重量" : "Configured Weight";
        var scopeWeightLabel = useJapanese ? "表示範囲重量" : "Scope Weight";
        var resultsText = useJapanese ? "計測結果" : "Results";
        // Serves as the detail heading and the info-box caption, and the script falls back to it
        // when a record has no typeText.
        var selectedText = useJapanese ? "選択結果" : "Selected Result";
        var typeText = useJapanese ? "種別" : "Type";
        var valueText = useJapanese ? "値" : "Value";
        var memoText = useJapanese ? "メモ" : "Memo";
        // Each legend label is paired with the color constant whose token shares its name in the
        // chip row.
        var legendStraight = useJapanese ? "直線" : "Straight";
        var legendNormal = useJapanese ? "法線" : "Normal";
        var legendDiameter = useJapanese ? "直径" : "Diameter";
        var legendCornerR = useJapanese ? "角R" : "Corner R";
        var legendPerimeter = useJapanese ? "外周" : "Perimeter";

        // Order matters in this chain. GetViewerScript is inserted before the script's own _JSON
        // tokens are replaced, because those tokens live inside the script text and would
        // otherwise stay unresolved. JsonSerializer output is already a valid JavaScript string
        // literal, so it goes in without added quotes. __META_EXTRA__ and the color constants are
        // inserted unencoded, since BuildMetaExtraHtml encodes its own parts and the colors are
        // fixed hex values. The export time is the local clock at the moment of the call, in the
        // same pattern as the start time.
        return GetHtmlTemplate()
            .Replace("__LANG__", useJapanese ? "ja" : "en")
            .Replace("__PAGE_TITLE__", H(pageTitle))
            .Replace("__VIEWER_TITLE__", H(viewerTitle))
            .Replace("__VIEWER_HINT__", H(hasViewerMesh ? viewerHint : viewerUnavailable))
            .Replace("__MODEL_TEXT__", H(modelText))
            .Replace("__MODEL_NAME__", H(session.ModelName))
            .Replace("__SOURCE_TEXT__", H(sourceText))
            .Replace("__MODEL_PATH__", H(session.ModelPath))
            .Replace("__STARTED_TEXT__", H(startedText))
            .Replace("__STARTED_AT__", H(session.StartedAt.ToString("yyyy-MM-dd HH:mm:ss")))
            .Replace("__EXPORTED_TEXT__", H(exportedText))
            .Replace("__EXPORTED_AT__", H(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")))
            .Replace("__COUNT_TEXT__", H(countText))
            .Replace("__RECORD_COUNT__", recordCount.ToString())
            .Replace("__META_EXTRA__", BuildMetaExtraHtml(configuredWeightLabel, configuredWeightText, scopeWeightLabel, scopeWeightText))
            .Replace("__RESET_VIEW_TEXT__", H(resetView))
            .Replace("__STRAIGHT_COLOR__", StraightColor)
            .Replace("__NORMAL_COLOR__", NormalColor)
            .Replace("__DIAMETER_COLOR__", DiameterColor)
            .Replace("__CORNERR_COLOR__", CornerRColor)
            .Replace("__PERIMETER_COLOR__", PerimeterColor)
            .Replace("__LEGEND_STRAIGHT__", H(legendStraight))
            .Replace("__LEGEND_NORMAL__", H(legendNormal))
            .Replace("__LEGEND_DIAMETER__", H(legendDiameter))
            .Replace("__LEGEND_CORNERR__", H(legendCornerR))
            .Replace("__LEGEND_PERIMETER__", H(legendPerimeter))
            .Replace("__SELECTED_TEXT__", H(selectedText))
            .Replace("__CLICK_HINT__", H(clickHint))
            .Replace("__RESULTS_TEXT__", H(resultsText))
            .Replace("__TYPE_TEXT__", H(typeText))
            .Replace("__VALUE_TEXT__", H(valueText))
            .Replace("__MEMO_TEXT__", H(memoText))
            .Replace("__NO_RECORDS_TEXT__", H(noRecords))
            .Replace("__NO_SELECTION_TEXT__", H(noSelection))
            .Replace("__NO_MEMO_TEXT__", H(noMemo))
            .Replace("__PAYLOAD_JSON__", payloadJson)
            .Replace("__VIEWER_SCRIPT__", GetViewerScript())
            .Replace("__NO_MEMO_JSON__", JsonSerializer.Serialize(noMemo))
            .Replace("__NO_SELECTION_JSON__", JsonSerializer.Serialize(noSelection))
            .Replace("__NO_RECORDS_JSON__", JsonSerializer.Serialize(noRecords))
            .Replace("__NO_VIEWER_JSON__", JsonSerializer.Serialize(viewerUnavailable))
            .Replace("__WEBGL_UNAVAILABLE_JSON__", JsonSerializer.Serialize(webGlUnavailable))
            .Replace("__CLICK_HINT_JSON__", JsonSerializer.Serialize(clickHint))
            .Replace("__SELECTED_JSON__", JsonSerializer.Serialize(selectedText));
    }

    /// <summary>
    /// Every variable spot is a double-underscore token filled by Build. The stage stacks two
    /// canvases of equal size. The WebGL canvas ignores pointer events, so dragging, pinching and
    /// wheel input land on the 2D overlay canvas above it, which also carries the drawn lines and
    /// labels. The table body and detail panel start with the empty-state texts, so the page reads
    /// sensibly before the script replaces them. The payload sits in a script element of type
    /// application/json, which the browser does not execute; the viewer script reads its text.
    /// </summary>
    private static string GetHtmlTemplate()
    {
        // A raw, non-interpolated literal, so CSS braces and quotes need no escaping. Tokens such
        // as __VIEWER_HINT__, __CLICK_HINT__, __SELECTED_TEXT__, __TYPE_TEXT__, __VALUE_TEXT__ and
        // __MEMO_TEXT__ each occur twice.
        return """
<!doctype html>
<html lang="__LANG__">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>__PAGE_TITLE__</title>
<style>
:root{--bg:#eef4f9;--panel:#ffffff;--panel2:#f8fbfe;--text:#20303c;--muted:#6a7f91;--line:#d8e5ef;--shadow:0 22px 55px rgba(30,54,77,.09);--shadow2:0 10px 24px rgba(30,54,77,.08)}
*{box-sizing:border-box}body{margin:0;font-family:'Segoe UI',sans-serif;color:var(--text);background:radial-gradient(circle at top left,rgba(84,167,255,.08),transparent 36%),linear-gradient(180deg,#f8fbfe 0%,var(--bg) 100%)}
.page{max-width:1640px;margin:0 auto;padding:24px}.top{display:grid;grid-template-columns:1.22fr 1fr;gap:18px;margin-bottom:18px}.content{display:grid;grid-template-columns:minmax(560px,1fr) 470px;gap:18px}
.card{background:var(--panel);border:1px solid var(--line);box-shadow:var(--shadow)}.hero{padding:22px 24px}.hero h1{margin:0 0 10px 0;font-size:30px;letter-spacing:.01em}.hint{margin:0;color:var(--muted);font-size:13px;line-height:1.55}
.meta{padding:22px 24px}.meta dl{display:grid;grid-template-columns:96px 1fr;gap:8px 12px;margin:0}.meta dt{color:var(--muted);font-weight:600}.meta dd{margin:0;word-break:break-word}
.viewer{padding:18px}.viewer-head{display:flex;justify-content:space-between;gap:14px;align-items:flex-start;margin-bottom:12px}.viewer-head h2{margin:0 0 6px 0;font-size:21px}.viewer-tools{display:flex;gap:8px;align-items:center}
.btn{appearance:none;border:1px solid #9bc7ee;background:linear-gradient(180deg,#fff 0%,#f7fbff 100%);color:#225d88;padding:9px 14px;font:inherit;cursor:pointer;box-shadow:var(--shadow2)}.btn:hover{background:linear-gradient(180deg,#fff 0%,#edf7ff 100%)}
.chip-row{display:flex;flex-wrap:wrap;gap:8px;margin-bottom:12px}.chip{display:inline-flex;align-items:center;gap:7px;padding:6px 10px;border:1px solid var(--line);background:#fff;color:#3e5366;font-size:12px;line-height:1}.chip-dot{width:10px;height:10px;border-radius:999px;display:inline-block}
.stage{position:relative;border:1px solid #22313f;background:radial-gradient(circle at top,rgba(255,255,255,.06),transparent 35%),linear-gradient(180deg,#303944 0%,#1f2630 100%);min-height:540px;overflow:hidden}
#viewer-gl,#viewer-overlay{position:absolute;inset:0;display:block;width:100%;height:100%}#viewer-gl{pointer-events:none}#viewer-overlay{touch-action:none;cursor:grab}#viewer-overlay.dragging{cursor:grabbing}
.overlay{position:absolute;left:16px;top:16px;max-width:min(470px,calc(100% - 32px));padding:11px 13px;background:rgba(248,251,253,.95);border:1px solid rgba(211,226,238,.97);box-shadow:0 10px 22px rgba(18,33,47,.16);font-size:13px;line-height:1.5;color:#304454}.overlay strong{display:block;margin-bottom:5px}
.results{padding:18px}.results h2{margin:0 0 8px 0;font-size:21px}.table-wrap{border:1px solid var(--line);background:var(--panel2);overflow:auto;max-height:52vh}
table{width:100%;border-collapse:collapse;table-layout:fixed;font-size:14px}thead th{position:sticky;top:0;z-index:2;background:#eef6fc;color:#47687f;text-align:left;padding:10px;border-bottom:1px solid var(--line)}tbody tr{cursor:pointer;background:#fff}tbody tr:nth-child(even){background:#fbfdff}tbody tr:hover{background:#eef7ff}tbody tr.active{background:linear-gradient(90deg,#dff0ff 0%,#eef8ff 100%)}td{padding:9px 10px;border-bottom:1px solid #e5eef5;vertical-align:top;word-break:break-word}
.col-no{width:58px}.col-type{width:152px}.col-value{width:136px}.detail{margin-top:14px;border:1px solid var(--line);background:#fff;padding:15px}.detail h3{margin:0 0 10px 0;font-size:18px}.detail-grid{display:grid;grid-template-columns:76px 1fr;gap:8px 10px;font-size:14px}.label{color:var(--muted);font-weight:600}.empty{padding:24px 12px;text-align:center;color:var(--muted)}
@media (max-width:1180px){.top,.content{grid-template-columns:1fr}.stage{min-height:440px}}
</style>
</head>
<body>
<div class="page"><div class="top">
<section class="card hero"><h1>__PAGE_TITLE__</h1><p class="hint">__VIEWER_HINT__</p></section>
<section class="card meta"><dl><dt>__MODEL_TEXT__</dt><dd>__MODEL_NAME__</dd><dt>__SOURCE_TEXT__</dt><dd>__MODEL_PATH__</dd><dt>__STARTED_TEXT__</dt><dd>__STARTED_AT__</dd><dt>__EXPORTED_TEXT__</dt><dd>__EXPORTED_AT__</dd><dt>__COUNT_TEXT__</dt><dd>__RECORD_COUNT__</dd>__META_EXTRA__</dl></section>
</div><div class="content">
<section class="card viewer"><div class="viewer-head"><div><h2>__VIEWER_TITLE__</h2><p class="hint">__VIEWER_HINT__</p></div><div class="viewer-tools"><button class="btn" id="reset-view" type="button">__RESET_VIEW_TEXT__</button></div></div>
<div class="chip-row"><span class="chip"><span class="chip-dot" style="background:__STRAIGHT_COLOR__"></span>__LEGEND_STRAIGHT__</span><span class="chip"><span class="chip-dot" style="background:__NORMAL_COLOR__"></span>__LEGEND_NORMAL__</span><span class="chip"><span class="chip-dot" style="background:__DIAMETER_COLOR__"></span>__LEGEND_DIAMETER__</span><span class="chip"><span class="chip-dot" style="background:__CORNERR_COLOR__"></span>__LEGEND_CORNERR__</span><span class="chip"><span class="chip-dot" style="background:__PERIMETER_COLOR__"></span>__LEGEND_PERIMETER__</span></div>
<div class="stage" id="viewer-stage"><canvas id="viewer-gl"></canvas><canvas id="viewer-overlay"></canvas><div class="overlay" id="viewer-info"><strong>__SELECTED_TEXT__</strong>__CLICK_HINT__</div></div></section>
<section class="card results"><h2>__RESULTS_TEXT__</h2><p class="hint">__CLICK_HINT__</p><div class="table-wrap"><table><thead><tr><th class="col-no">No.</th><th class="col-type">__TYPE_TEXT__</th><th class="col-value">__VALUE_TEXT__</th><th>__MEMO_TEXT__</th></tr></thead><tbody id="result-rows"><tr><td colspan="4" class="empty">__NO_RECORDS_TEXT__</td></tr></tbody></table></div><section class="detail"><h3>__SELECTED_TEXT__</h3><div class="detail-grid"><div class="label">__TYPE_TEXT__</div><div id="detail-type">__NO_SELECTION_TEXT__</div><div class="label">__VALUE_TEXT__</div><div id="detail-value"></div><div class="label">__MEMO_TEXT__</div><div id="detail-memo">__NO_MEMO_TEXT__</div></div></section></section>
</div></div>
<script id="report-data" type="application/json">__PAYLOAD_JSON__</script>
<script>
__VIEWER_SCRIPT__
</script>
</body>
</html>
""";
    }

    /// <summary>
    /// Returns extra dt/dd pairs for the metadata list, one per weight text that is not null, empty
    /// or whitespace. With neither present it returns an empty string, so the token simply vanishes
    /// from the page. Labels and values are both HTML-encoded here, which is why Build inserts the
    /// result as is.
    /// </summary>
    private static string BuildMetaExtraHtml(string configuredWeightLabel, string? configuredWeightText, string scopeWeightLabel, string? scopeWeightText)
    {
        var builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(configuredWeightText))
        {
            builder.Append("<dt>").Append(H(configuredWeightLabel)).Append("</dt><dd>").Append(H(configuredWeightText)).Append("</dd>");
        }

        if (!string.IsNullOrWhiteSpace(scopeWeightText))
        {
            // When both texts are present, the scope weight row always follows the configured
            // weight row.
            builder.Append("<dt>").Append(H(scopeWeightLabel)).Append("</dt><dd>").Append(H(scopeWeightText)).Append("</dd>");
        }

        return builder.ToString();
    }

    /// <summary>
    /// At runtime a selection flows through selectRecord. It finds the record by id and ignores
    /// unknown ids, then swaps in new primary and secondary face sets and recolors the mesh. It
    /// marks the matching table row and fills the detail panel, where blank or whitespace memos
    /// show the no-memo text. Finally it updates the info box, refits the camera to the record and
    /// schedules one frame.
    /// </summary>
    private static string GetViewerScript()
    {
        // The three parts join into one function expression that opens in part one and closes at
        // the end of part three. Function declarations inside it are hoisted, so startup code at
        // the top of part one can call helpers defined in parts two and three.
        return GetViewerScriptPart1() + GetViewerScriptPart2() + GetViewerScriptPart3();
    }

    /// <summary>
    /// Startup requests a WebGL context only when the payload has a mesh. It then runs
    /// buildGeometry, createRenderer, fullModelBounds, fitToModel and installInteractions in that
    /// order, each using what the previous step stored; otherwise the info box gets the matching
    /// message. buildGeometry uses min(indices/3, triFaceIds length) triangles and returns null
    /// when that is zero. Per face it gathers bounds and a sum of unit triangle normals, then
    /// shades the face by 0.58+0.42*max(0, normal·light). A face turned straight toward the light
    /// gets 1.0, giving grey [0.84,0.86,0.89], and one facing away gets 0.58.
    /// </summary>
    private static string GetViewerScriptPart1()
    {
        // Triangles are stored unindexed, nine floats each, and faceColor colors each whole
        // triangle. A face in both selected sets is orange, primary only green, secondary only
        // blue, and any other keeps its shaded grey; refreshColors refills and re-uploads the
        // color buffer. Input keeps each active pointer in touchPoints. One pointer orbits at
        // 0.0082 radians per pixel, with pitch held within ±1.35. Two pointers pinch, dividing
        // distance by the spacing ratio (floored at 0.2) and panning by the midpoint shift. The
        // wheel multiplies distance by exp(deltaY*0.0012), about 1.13 for deltaY 100. fastRender
        // hides labels meanwhile.
        return """
(() => {
const data = JSON.parse(document.getElementById('report-data').textContent || '{}');
const mesh = data.mesh || null;
const records = Array.isArray(data.records) ? data.records : [];
const stage = document.getElementById('viewer-stage');
const glCanvas = document.getElementById('viewer-gl');
const overlayCanvas = document.getElementById('viewer-overlay');
const overlay = overlayCanvas.getContext('2d');
const gl = mesh ? (glCanvas.getContext('webgl', { alpha: true, antialias: true, depth: true }) || glCanvas.getContext('experimental-webgl', { alpha: true, antialias: true, depth: true })) : null;
const rowsHost = document.getElementById('result-rows');
const infoEl = document.getElementById('viewer-info');
const resetBtn = document.getElementById('reset-view');
const detailType = document.getElementById('detail-type');
const detailValue = document.getElementById('detail-value');
const detailMemo = document.getElementById('detail-memo');
const noMemoText = __NO_MEMO_JSON__;
const noSelectionText = __NO_SELECTION_JSON__;
const noRecordsText = __NO_RECORDS_JSON__;
const noViewerText = __NO_VIEWER_JSON__;
const webGlUnavailableText = __WEBGL_UNAVAILABLE_JSON__;
const clickHintText = __CLICK_HINT_JSON__;
const selectedText = __SELECTED_JSON__;
const defaultViewDir = normalize([1.16,0.74,1.0]);
const lightDir = normalize([0.38,0.84,0.39]);
const faceStats = new Map();
const camera = { yaw: -0.72, pitch: 0.52, distance: 1, pivot: [0,0,0], focus: [0,0,0], fov: Math.PI / 4.15 };
let activeRecord = null, activePrimary = new Set(), activeSecondary = new Set(), drag = null, renderPending = false, fastRender = false;
const touchPoints = new Map();
let geometry = null, renderer = null, modelBounds = null;

if (mesh && gl) {
  geometry = buildGeometry();
  renderer = geometry ? createRenderer() : null;
  modelBounds = fullModelBounds();
  fitToModel();
  installInteractions();
} else {
  infoEl.innerHTML = '<strong>' + escapeHtml(selectedText) + '</strong>' + escapeHtml(mesh ? webGlUnavailableText : noViewerText);
  overlayCanvas.style.cursor = 'default';
}

renderRows();
if (records.length > 0) selectRecord(records[0].id);
else {
  detailType.textContent = noSelectionText;
  detailMemo.textContent = noMemoText;
}
scheduleRender();
resetBtn.addEventListener('click', () => { fitToModel(); scheduleRender(); });
window.addEventListener('resize', scheduleRender);

function renderRows(){rowsHost.innerHTML='';if(!records.length){const tr=document.createElement('tr');const td=document.createElement('td');td.colSpan=4;td.className='empty';td.textContent=noRecordsText;tr.appendChild(td);rowsHost.appendChild(tr);return;}for(let i=0;i<records.length;i++){const record=records[i];const tr=document.createElement('tr');tr.dataset.recordId=String(record.id);tr.innerHTML='<td>'+escapeHtml(String(i+1))+'</td><td>'+escapeHtml(record.typeText||'')+'</td><td>'+escapeHtml(record.valueText||'')+'</td><td>'+escapeHtml(record.memo||'')+'</td>';tr.addEventListener('click',()=>selectRecord(record.id));rowsHost.appendChild(tr);}}
function selectRecord(recordId){const record=records.find(r=>r.id===recordId);if(!record)return;activeRecord=record;activePrimary=new Set(Array.isArray(record.primaryFaceIds)?record.primaryFaceIds:[]);activeSecondary=new Set(Array.isArray(record.secondaryFaceIds)?record.secondaryFaceIds:[]);refreshColors();for(const row of rowsHost.querySelectorAll('tr[data-record-id]'))row.classList.toggle('active',row.dataset.recordId===String(recordId));detailType.textContent=record.typeText||'';detailValue.textContent=record.valueText||'';detailMemo.textContent=record.memo&&record.memo.trim().length?record.memo:noMemoText;infoEl.innerHTML='<strong>'+escapeHtml(record.typeText||selectedText)+'</strong><div>'+escapeHtml(record.valueText||'')+'</div><div>'+escapeHtml(record.targetText||clickHintText)+'</div>';fitToRecord(record);scheduleRender();}
function installInteractions(){overlayCanvas.addEventListener('pointerdown',e=>{if(!renderer)return;touchPoints.set(e.pointerId,{x:e.clientX,y:e.clientY});fastRender=true;overlayCanvas.classList.add('dragging');overlayCanvas.setPointerCapture(e.pointerId);if(touchPoints.size===1){drag={mode:'rotate',x:e.clientX,y:e.clientY,id:e.pointerId};}else if(touchPoints.size>=2){const pts=getFirstTwoPoints();drag={mode:'pinch',distance:pointerDistance(pts[0],pts[1]),midX:(pts[0].x+pts[1].x)*0.5,midY:(pts[0].y+pts[1].y)*0.5};}scheduleRender();});overlayCanvas.addEventListener('pointermove',e=>{if(!touchPoints.has(e.pointerId))return;touchPoints.set(e.pointerId,{x:e.clientX,y:e.clientY});if(touchPoints.size===1&&drag&&drag.mode==='rotate'){const dx=e.clientX-drag.x,dy=e.clientY-drag.y;drag.x=e.clientX;drag.y=e.clientY;camera.yaw-=dx*0.0082;camera.pitch=clamp(camera.pitch-dy*0.0082,-1.35,1.35);}else if(touchPoints.size>=2){const pts=getFirstTwoPoints();const dist=pointerDistance(pts[0],pts[1]);const midX=(pts[0].x+pts[1].x)*0.5,midY=(pts[0].y+pts[1].y)*0.5;if(!drag||drag.mode!=='pinch'){drag={mode:'pinch',distance:dist,midX,midY};}else{const scale=drag.distance>1e-6?dist/drag.distance:1;camera.distance=clamp(camera.distance/Math.max(scale,0.2),0.1,1e8);panCameraByPixels(midX-drag.midX,midY-drag.midY,stage.clientHeight);drag.distance=dist;drag.midX=midX;drag.midY=midY;}}scheduleRender();});const stopDrag=e=>{touchPoints.delete(e.pointerId);try{overlayCanvas.releasePointerCapture(e.pointerId);}catch{}if(touchPoints.size===0){drag=null;fastRender=false;overlayCanvas.classList.remove('dragging');}else if(touchPoints.size===1){const p=getFirstTwoPoints()[0];drag={mode:'rotate',x:p.x,y:p.y,id:e.pointerId};}else{const pts=getFirstTwoPoints();drag={mode:'pinch',distance:pointerDistance(pts[0],pts[1]),midX:(pts[0].x+pts[1].x)*0.5,midY:(pts[0].y+pts[1].y)*0.5};}scheduleRender();};overlayCanvas.addEventListener('pointerup',stopDrag);overlayCanvas.addEventListener('pointercancel',stopDrag);overlayCanvas.addEventListener('wheel',e=>{if(!renderer)return;e.preventDefault();fastRender=true;camera.distance=clamp(camera.distance*Math.exp(e.deltaY*0.0012),0.1,1e8);clearTimeout(overlayCanvas._zoomTimer);overlayCanvas._zoomTimer=setTimeout(()=>{fastRender=false;scheduleRender();},90);scheduleRender();},{passive:false});}

function buildGeometry(){const verts=mesh.vertices||[],indices=mesh.indices||[],triFaceIds=mesh.triFaceIds||[];const triCount=Math.min(Math.floor(indices.length/3),triFaceIds.length);if(!triCount)return null;for(let tri=0;tri<triCount;tri++){const faceId=triFaceIds[tri];const a=vertexAt(verts,indices[tri*3+0]),b=vertexAt(verts,indices[tri*3+1]),c=vertexAt(verts,indices[tri*3+2]);let stat=faceStats.get(faceId);if(!stat){stat={min:a.slice(),max:a.slice(),normal:[0,0,0],baseColor:[0.78,0.81,0.85]};faceStats.set(faceId,stat);}updateBounds(stat.min,stat.max,a);updateBounds(stat.min,stat.max,b);updateBounds(stat.min,stat.max,c);const n=normalize(cross(subtract(b,a),subtract(c,a)));stat.normal[0]+=n[0];stat.normal[1]+=n[1];stat.normal[2]+=n[2];}for(const stat of faceStats.values()){const n=normalize(stat.normal);const intensity=0.58+0.42*Math.max(0,dot(n,lightDir));stat.baseColor=[0.84*intensity,0.86*intensity,0.89*intensity];}const positions=new Float32Array(triCount*9);const colors=new Float32Array(triCount*9);const triangleFaceIds=new Int32Array(triCount);let o=0;for(let tri=0;tri<triCount;tri++){positions.set(vertexAt(verts,indices[tri*3+0]),o+0);positions.set(vertexAt(verts,indices[tri*3+1]),o+3);positions.set(vertexAt(verts,indices[tri*3+2]),o+6);triangleFaceIds[tri]=triFaceIds[tri];o+=9;}const result={positions,colors,triangleFaceIds,triCount,vertexCount:triCount*3};fillGeometryColors(result);return result;}
function createRenderer(){const vs='attribute vec3 aPosition;attribute vec3 aColor;uniform mat4 uViewProj;varying vec3 vColor;void main(){gl_Position=uViewProj*vec4(aPosition,1.0);vColor=aColor;}';const fs='precision mediump float;varying vec3 vColor;void main(){gl_FragColor=vec4(vColor,1.0);}';const program=createProgram(createShader(gl.VERTEX_SHADER,vs),createShader(gl.FRAGMENT_SHADER,fs));if(!program)return null;const positionBuffer=gl.createBuffer(),colorBuffer=gl.createBuffer();gl.bindBuffer(gl.ARRAY_BUFFER,positionBuffer);gl.bufferData(gl.ARRAY_BUFFER,geometry.positions,gl.STATIC_DRAW);gl.bindBuffer(gl.ARRAY_BUFFER,colorBuffer);gl.bufferData(gl.ARRAY_BUFFER,geometry.colors,gl.DYNAMIC_DRAW);gl.enable(gl.DEPTH_TEST);gl.depthFunc(gl.LEQUAL);gl.disable(gl.CULL_FACE);return{program,positionBuffer,colorBuffer,aPosition:gl.getAttribLocation(program,'aPosition'),aColor:gl.getAttribLocation(program,'aColor'),uViewProj:gl.getUniformLocation(program,'uViewProj')};}
function createShader(type,source){const shader=gl.createShader(type);gl.shaderSource(shader,source);gl.compileShader(shader);if(gl.getShaderParameter(shader,gl.COMPILE_STATUS))return shader;console.warn(gl.getShaderInfoLog(shader)||'shader compile failed');gl.deleteShader(shader);return null;}
function createProgram(vs,fs){if(!vs||!fs)return null;const program=gl.createProgram();gl.attachShader(program,vs);gl.attachShader(program,fs);gl.linkProgram(program);if(gl.getProgramParameter(program,gl.LINK_STATUS))return program;console.warn(gl.getProgramInfoLog(program)||'program link failed');gl.deleteProgram(program);return null;}
function fillGeometryColors(target){for(let tri=0;tri<target.triCount;tri++){const c=faceColor(target.triangleFaceIds[tri]);const i=tri*9;target.colors[i+0]=c[0];target.colors[i+1]=c[1];target.colors[i+2]=c[2];target.colors[i+3]=c[0];target.colors[i+4]=c[1];target.colors[i+5]=c[2];target.colors[i+6]=c[0];target.colors[i+7]=c[1];target.colors[i+8]=c[2];}}
function refreshColors(){if(!geometry||!renderer)return;fillGeometryColors(geometry);gl.bindBuffer(gl.ARRAY_BUFFER,renderer.colorBuffer);gl.bufferSubData(gl.ARRAY_BUFFER,0,geometry.colors);}
function faceColor(faceId){if(activePrimary.has(faceId)&&activeSecondary.has(faceId))return[1.0,0.84,0.68];if(activePrimary.has(faceId))return[0.62,0.86,0.66];if(activeSecondary.has(faceId))return[0.67,0.80,1.0];const stat=faceStats.get(faceId);return stat&&stat.baseColor?stat.baseColor:[0.78,0.81,0.85];}
""";
    }

    /// <summary>
    /// fitToRecord frames the bounds of the record's faces and overlay points, falling back to the
    /// model bounds. It looks along preferredViewDir, else the summed face normal, else the default
    /// direction. applyCameraFit always sets pivot and focus to the model center, so
    /// preferredTarget only widens the fit through its offset. Worked case: radius 10 at offset 0
    /// gives a fit radius of max(10, 16.5) = 16.5. With fov π/4.15 the tangent of the half-angle is
    /// about 0.398, so distance is about 41.5 × 1.72 ≈ 71.4. Yaw is atan2(x, z) and pitch asin(y),
    /// clamped to ±1.18.
    /// </summary>
    private static string GetViewerScriptPart2()
    {
        // scheduleRender coalesces requests into one animation frame through renderPending. render
        // sizes both canvases to the stage in device pixels, resizing only when the size changed,
        // and scales the 2D context by the pixel ratio so overlay code works in CSS pixels.
        // Segments draw first, then markers, then labels, and points outside the depth range are
        // dropped from each segment. A label anchors at a segment's end or at half its screen
        // length. drawOverlayLabel tries offsets of 22 and 40 pixels on each side of the segment
        // normal and takes the first box free of earlier labels, else the first candidate.
        return """
function fitToModel(){if(!modelBounds)return;applyCameraFit(modelBounds.center,modelBounds.radius,defaultViewDir,modelBounds.center);}
function fitToRecord(record){const box=buildRecordBounds(record)||modelBounds;if(!box||!modelBounds)return;let dir=Array.isArray(record.preferredViewDir)&&record.preferredViewDir.length>=3?normalize(record.preferredViewDir):null;if((!dir||length(dir)<=1e-6)&&box.normal&&length(box.normal)>1e-6)dir=normalize(box.normal);if(!dir||length(dir)<=1e-6)dir=defaultViewDir.slice();const target=Array.isArray(record.preferredTarget)&&record.preferredTarget.length>=3?record.preferredTarget.slice(0,3):box.center;applyCameraFit(target,box.radius,dir,modelBounds.center);}
function applyCameraFit(focusTarget,radius,viewDir,orbitPivot){camera.pivot=orbitPivot.slice(0,3);camera.focus=orbitPivot.slice(0,3);const safeRadius=Math.max(radius,0.1);const selectionOffset=length(subtract(focusTarget,orbitPivot));const fitRadius=Math.max(safeRadius+selectionOffset,safeRadius*1.65);camera.distance=Math.max(fitRadius/Math.tan(camera.fov*0.5),fitRadius*1.5)*1.72;const dir=normalize(viewDir);camera.yaw=Math.atan2(dir[0],dir[2]);camera.pitch=clamp(Math.asin(clamp(dir[1],-0.98,0.98)),-1.18,1.18);}
function buildRecordBounds(record){const bounds=createBoundsAccumulator();addFaceBounds(bounds,uniqueFaces(record));addOverlayBounds(bounds,record.overlaySegments||[],record.overlayMarkers||[]);return finalizeBounds(bounds);}
function scheduleRender(){if(renderPending)return;renderPending=true;requestAnimationFrame(()=>{renderPending=false;render();});}
function render(){const width=Math.max(1,stage.clientWidth),height=Math.max(1,stage.clientHeight),dpr=Math.max(1,window.devicePixelRatio||1),pw=Math.round(width*dpr),ph=Math.round(height*dpr);if(glCanvas.width!==pw||glCanvas.height!==ph){glCanvas.width=pw;glCanvas.height=ph;overlayCanvas.width=pw;overlayCanvas.height=ph;}overlay.setTransform(dpr,0,0,dpr,0,0);overlay.clearRect(0,0,width,height);if(!renderer||!geometry){drawUnavailable(width,height,mesh?webGlUnavailableText:noViewerText);return;}const cam=buildCamera(width,height);gl.viewport(0,0,pw,ph);gl.clearColor(0,0,0,0);gl.clearDepth(1);gl.clear(gl.COLOR_BUFFER_BIT|gl.DEPTH_BUFFER_BIT);gl.useProgram(renderer.program);gl.bindBuffer(gl.ARRAY_BUFFER,renderer.positionBuffer);gl.enableVertexAttribArray(renderer.aPosition);gl.vertexAttribPointer(renderer.aPosition,3,gl.FLOAT,false,0,0);gl.bindBuffer(gl.ARRAY_BUFFER,renderer.colorBuffer);gl.enableVertexAttribArray(renderer.aColor);gl.vertexAttribPointer(renderer.aColor,3,gl.FLOAT,false,0,0);gl.uniformMatrix4fv(renderer.uViewProj,false,new Float32Array(cam.viewProj));gl.drawArrays(gl.TRIANGLES,0,geometry.vertexCount);if(activeRecord)drawRecordOverlay(activeRecord,cam,width,height,fastRender);}
function drawUnavailable(width,height,text){overlay.fillStyle='rgba(255,255,255,.86)';overlay.font='600 18px Segoe UI';overlay.fillText(text,24,42);}
function drawRecordOverlay(record,cam,width,height,skipLabels){const labels=[];const segments=Array.isArray(record.overlaySegments)?record.overlaySegments:[];for(const segment of segments){const pts=projectFlatPoints(segment.points||[],cam,width,height);if(pts.length<2)continue;overlay.save();overlay.strokeStyle=segment.color||'#fff';overlay.lineWidth=segment.thickness||2;overlay.lineJoin='round';overlay.lineCap='round';overlay.beginPath();overlay.moveTo(pts[0].x,pts[0].y);for(let i=1;i<pts.length;i++)overlay.lineTo(pts[i].x,pts[i].y);overlay.stroke();overlay.restore();if(!skipLabels&&segment.labelText){const anchor=computeLabelAnchor(pts,!!segment.labelAtEnd);if(anchor)labels.push({text:segment.labelText,color:segment.color||'#fff',x:anchor.x,y:anchor.y,nx:anchor.nx,ny:anchor.ny});}}const markers=Array.isArray(record.overlayMarkers)?record.overlayMarkers:[];for(const marker of markers){if(!Array.isArray(marker.position)||marker.position.length<3)continue;const p=project(marker.position,cam,width,height);if(!p||!p.visible)continue;overlay.save();overlay.beginPath();overlay.arc(p.x,p.y,marker.radius||4.5,0,Math.PI*2);overlay.fillStyle=marker.fillColor||'#fff';overlay.strokeStyle=marker.strokeColor||'#fff';overlay.lineWidth=1.7;overlay.fill();overlay.stroke();overlay.restore();}if(skipLabels)return;const occupied=[];for(const label of labels)drawOverlayLabel(label.text,label.color,label.x,label.y,label.nx,label.ny,occupied,width,height);}
function drawOverlayLabel(text,color,x,y,nx,ny,occupied,width,height){overlay.save();overlay.font='600 12px Segoe UI';const metrics=overlay.measureText(text),boxWidth=Math.ceil(metrics.width+18),boxHeight=24,offset=22;const candidates=[{x:x+nx*offset,y:y+ny*offset},{x:x-nx*offset,y:y-ny*offset},{x:x+nx*(offset+18),y:y+ny*(offset+18)},{x:x-nx*(offset+18),y:y-ny*(offset+18)}];let chosen=null;for(const c of candidates){const rect={x:clamp(c.x-boxWidth*0.5,8,width-boxWidth-8),y:clamp(c.y-boxHeight*0.5,8,height-boxHeight-8),w:boxWidth,h:boxHeight};if(!intersectsAny(rect,occupied)){chosen=rect;break;}}if(!chosen)chosen={x:clamp(candidates[0].x-boxWidth*0.5,8,width-boxWidth-8),y:clamp(candidates[0].y-boxHeight*0.5,8,height-boxHeight-8),w:boxWidth,h:boxHeight};occupied.push(chosen);overlay.shadowColor='rgba(9,18,26,.28)';overlay.shadowBlur=14;overlay.shadowOffsetY=4;roundedRect(chosen.x,chosen.y,chosen.w,chosen.h,8);overlay.fillStyle='rgba(255,255,255,.97)';overlay.fill();overlay.shadowColor='transparent';overlay.lineWidth=1.4;overlay.strokeStyle=color;overlay.stroke();overlay.fillStyle=color;overlay.textAlign='center';overlay.textBaseline='middle';overlay.fillText(text,chosen.x+chosen.w*0.5,chosen.y+chosen.h*0.5+0.5);overlay.restore();}
function roundedRect(x,y,w,h,r){overlay.beginPath();overlay.moveTo(x+r,y);overlay.arcTo(x+w,y,x+w,y+h,r);overlay.arcTo(x+w,y+h,x,y+h,r);overlay.arcTo(x,y+h,x,y,r);overlay.arcTo(x,y,x+w,y,r);overlay.closePath();}
function intersectsAny(rect,others){for(const other of others){if(!(rect.x+rect.w<other.x||other.x+other.w<rect.x||rect.y+rect.h<other.y||other.y+other.h<rect.y))return true;}return false;}
function computeLabelAnchor(points,labelAtEnd){if(!points||points.length<2)return null;if(labelAtEnd){const last=points[points.length-1],prev=points[points.length-2],dir=normalize2([last.x-prev.x,last.y-prev.y]),normal=perpendicular2(dir);return{x:last.x,y:last.y,nx:normal[0],ny:normal[1]};}let total=0;const lengths=[];for(let i=1;i<points.length;i++){const len=Math.hypot(points[i].x-points[i-1].x,points[i].y-points[i-1].y);lengths.push(len);total+=len;}if(total<=1e-6)return null;let target=total*0.5;for(let i=1;i<points.length;i++){const len=lengths[i-1];if(target<=len||i===points.length-1){const t=len<=1e-6?0:target/len,x=lerp(points[i-1].x,points[i].x,t),y=lerp(points[i-1].y,points[i].y,t),dir=normalize2([points[i].x-points[i-1].x,points[i].y-points[i-1].y]),normal=perpendicular2(dir);return{x,y,nx:normal[0],ny:normal[1]};}target-=len;}return null;}
function buildCamera(width,height){const dir=[Math.sin(camera.yaw)*Math.cos(camera.pitch),Math.sin(camera.pitch),Math.cos(camera.yaw)*Math.cos(camera.pitch)];const position=[camera.pivot[0]+dir[0]*camera.distance,camera.pivot[1]+dir[1]*camera.distance,camera.pivot[2]+dir[2]*camera.distance];const aspect=Math.max(width/Math.max(height,1),1e-4);const near=Math.max(0.05,camera.distance*0.02);const far=Math.max(near+10,(camera.distance+(modelBounds?modelBounds.radius*6:100))*2.2);const forward=normalize(subtract(camera.focus,position));let right=normalize(cross(forward,[0,1,0]));if(length(right)<=1e-6)right=[1,0,0];const up=normalize(cross(right,forward));const view=lookAt(position,camera.focus,[0,1,0]);const proj=perspective(camera.fov,aspect,near,far);return{position,forward,right,up,viewProj:multiplyMat4(proj,view)};}
function project(point,cam,width,height){const clip=transformPoint(cam.viewProj,point);if(!clip||clip.w<=1e-6)return null;const ndcX=clip.x/clip.w,ndcY=clip.y/clip.w,ndcZ=clip.z/clip.w;return{x:(ndcX*0.5+0.5)*width,y:(1-(ndcY*0.5+0.5))*height,z:ndcZ,visible:ndcZ>=-1&&ndcZ<=1};}
function projectFlatPoints(flatPoints,cam,width,height){const points=[];for(let i=0;i+2<flatPoints.length;i+=3){const p=project([flatPoints[i],flatPoints[i+1],flatPoints[i+2]],cam,width,height);if(p&&p.visible)points.push(p);}return points;}
function getFirstTwoPoints(){return Array.from(touchPoints.values()).slice(0,2);}
function pointerDistance(a,b){return Math.hypot((a?.x||0)-(b?.x||0),(a?.y||0)-(b?.y||0));}
function panCameraByPixels(dx,dy,height){const cam=buildCamera(stage.clientWidth||1,height||1);const worldPerPixel=(2*camera.distance*Math.tan(camera.fov*0.5))/Math.max(height,1);const move=add(scale(cam.right,-dx*worldPerPixel),scale(cam.up,dy*worldPerPixel));camera.pivot=add(camera.pivot,move);camera.focus=add(camera.focus,move);}
""";
    }

    /// <summary>
    /// Part three is plain vector, matrix and bounds math. Matrices are 16-element arrays in
    /// column-major order, the layout uniformMatrix4fv expects with transpose false. lookAt puts
    /// the negated eye dot products in elements 12 to 14, and perspective maps depth into the −1..1
    /// clip range. multiplyMat4(proj, view) yields proj·view, so transformPoint applies the view
    /// first.
    /// </summary>
    private static string GetViewerScriptPart3()
    {
        // Bounds accumulators start at ±Infinity with valid false, so a record with no known faces
        // and no overlay points makes finalizeBounds return null and fitToRecord falls back to the
        // model. Radii are half the box diagonal and never below 0.1. normalize returns [0,0,1]
        // for near-zero vectors and normalize2 returns [0,-1], so degenerate triangles or
        // zero-length segments still yield a direction instead of NaN. escapeHtml replaces &, <, >
        // and the double quote before text goes into innerHTML.
        return """
function lookAt(eye,target,up){const zAxis=normalize(subtract(eye,target));let xAxis=normalize(cross(up,zAxis));if(length(xAxis)<=1e-6)xAxis=[1,0,0];const yAxis=cross(zAxis,xAxis);return[xAxis[0],yAxis[0],zAxis[0],0,xAxis[1],yAxis[1],zAxis[1],0,xAxis[2],yAxis[2],zAxis[2],0,-dot(xAxis,eye),-dot(yAxis,eye),-dot(zAxis,eye),1];}
function perspective(fovy,aspect,near,far){const f=1/Math.tan(fovy/2);return[f/aspect,0,0,0,0,f,0,0,0,0,(far+near)/(near-far),-1,0,0,(2*far*near)/(near-far),0];}
function multiplyMat4(a,b){const out=new Array(16);for(let i=0;i<4;i++){const ai0=a[i],ai1=a[i+4],ai2=a[i+8],ai3=a[i+12];out[i]=ai0*b[0]+ai1*b[1]+ai2*b[2]+ai3*b[3];out[i+4]=ai0*b[4]+ai1*b[5]+ai2*b[6]+ai3*b[7];out[i+8]=ai0*b[8]+ai1*b[9]+ai2*b[10]+ai3*b[11];out[i+12]=ai0*b[12]+ai1*b[13]+ai2*b[14]+ai3*b[15];}return out;}
function transformPoint(m,p){const x=p[0],y=p[1],z=p[2];return{x:m[0]*x+m[4]*y+m[8]*z+m[12],y:m[1]*x+m[5]*y+m[9]*z+m[13],z:m[2]*x+m[6]*y+m[10]*z+m[14],w:m[3]*x+m[7]*y+m[11]*z+m[15]};}
function uniqueFaces(record){const result=[],seen=new Set();for(const id of [...(record.primaryFaceIds||[]),...(record.secondaryFaceIds||[])])if(!seen.has(id)){seen.add(id);result.push(id);}return result;}
function createBoundsAccumulator(){return{valid:false,min:[Infinity,Infinity,Infinity],max:[-Infinity,-Infinity,-Infinity],normal:[0,0,0]};}
function addFaceBounds(bounds,faceIds){for(const faceId of faceIds){const stat=faceStats.get(faceId);if(!stat)continue;expandBounds(bounds,stat.min);expandBounds(bounds,stat.max);const n=normalize(stat.normal);bounds.normal[0]+=n[0];bounds.normal[1]+=n[1];bounds.normal[2]+=n[2];}}
function addOverlayBounds(bounds,segments,markers){for(const segment of segments){const pts=segment.points||[];for(let i=0;i+2<pts.length;i+=3)expandBounds(bounds,[pts[i],pts[i+1],pts[i+2]]);}for(const marker of markers)if(Array.isArray(marker.position)&&marker.position.length>=3)expandBounds(bounds,marker.position);}
function expandBounds(bounds,point){bounds.valid=true;bounds.min[0]=Math.min(bounds.min[0],point[0]);bounds.min[1]=Math.min(bounds.min[1],point[1]);bounds.min[2]=Math.min(bounds.min[2],point[2]);bounds.max[0]=Math.max(bounds.max[0],point[0]);bounds.max[1]=Math.max(bounds.max[1],point[1]);bounds.max[2]=Math.max(bounds.max[2],point[2]);}
function finalizeBounds(bounds){if(!bounds.valid)return null;return{center:midpoint(bounds.min,bounds.max),radius:Math.max(length(subtract(bounds.max,bounds.min))*0.5,0.1),normal:bounds.normal};}
function fullModelBounds(){if(!mesh||!Array.isArray(mesh.boundsMin)||!Array.isArray(mesh.boundsMax))return null;return{center:midpoint(mesh.boundsMin,mesh.boundsMax),radius:Math.max(length(subtract(mesh.boundsMax,mesh.boundsMin))*0.5,0.1),normal:defaultViewDir.slice()};}
function vertexAt(verts,index){const i=index*3;return[verts[i+0],verts[i+1],verts[i+2]];}
function midpoint(a,b){return[(a[0]+b[0])*0.5,(a[1]+b[1])*0.5,(a[2]+b[2])*0.5];}
function updateBounds(min,max,p){min[0]=Math.min(min[0],p[0]);min[1]=Math.min(min[1],p[1]);min[2]=Math.min(min[2],p[2]);max[0]=Math.max(max[0],p[0]);max[1]=Math.max(max[1],p[1]);max[2]=Math.max(max[2],p[2]);}
function subtract(a,b){return[a[0]-b[0],a[1]-b[1],a[2]-b[2]];}
function add(a,b){return[a[0]+b[0],a[1]+b[1],a[2]+b[2]];}
function scale(v,s){return[v[0]*s,v[1]*s,v[2]*s];}
function dot(a,b){return a[0]*b[0]+a[1]*b[1]+a[2]*b[2];}
function cross(a,b){return[a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]];}
function length(v){return Math.hypot(v[0],v[1],v[2]);}
function normalize(v){const len=length(v);return len<=1e-8?[0,0,1]:[v[0]/len,v[1]/len,v[2]/len];}
function normalize2(v){const len=Math.hypot(v[0],v[1]);return len<=1e-8?[0,-1]:[v[0]/len,v[1]/len];}
function perpendicular2(v){return normalize2([-v[1],v[0]]);}
function lerp(a,b,t){return a+(b-a)*t;}
function clamp(v,min,max){return Math.min(max,Math.max(min,v));}
function escapeHtml(text){return String(text??'').replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/"/g,'&quot;');}
})();
""";
    }

    /// <summary>
    /// Encodes text for HTML; null is turned into an empty string first, so absent session fields
    /// render as blank cells.
    /// </summary>
    private static string H(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
    }
}
