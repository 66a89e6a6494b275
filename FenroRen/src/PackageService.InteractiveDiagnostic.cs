/*
 * Keeps a per-book text log of how interactive content loads in a WebView2 page.
 * StartInteractiveDiagnostic appends a header and a listing of the package's interactive files.
 * BuildInteractiveDiagnosticScript produces JavaScript that reports matching requests, errors and
 * clicks through chrome.webview.postMessage. InteractiveDiagFromJson accepts that message shape
 * and writes each one as a line via InteractiveDiag. Every write goes to InteractiveDebugLogPath
 * and swallows its exceptions, and both sides filter with the same keyword and extension test. The
 * rest holds video pack URL helpers, small state holders passed by ref, and static dictionaries
 * paired with lock objects.
 */
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace FenroRen;

public sealed partial class PackageService
{
    /// <summary>
    /// Appends one block per call, so reopening the same book adds to the log rather than replacing
    /// earlier output. Any failure, including an unreadable folder during enumeration, drops the
    /// whole block, because the text is only written at the end.
    /// </summary>
    public void StartInteractiveDiagnostic(string bookId, string folder, string indexPath)
    {
        try
        {
            // AppendAllText fails when the directory is missing, so it is created first; this does
            // nothing if it already exists.
            Directory.CreateDirectory(AppPaths.Logs);
            var sb = new StringBuilder();
            sb.AppendLine("============================================================");
            sb.AppendLine($"CymeZo WebView2 Interactive Diagnostic v2.9.120w | {DateTimeOffset.Now:O}");
            sb.AppendLine($"BookId: {bookId}");
            sb.AppendLine($"Folder: {folder}");
            sb.AppendLine($"Index: {indexPath}");
            sb.AppendLine($"Index exists: {File.Exists(indexPath)}");
            var interactiveDir = Path.Combine(folder, "interactive");
            sb.AppendLine($"Interactive dir: {interactiveDir}");
            sb.AppendLine($"Interactive dir exists: {Directory.Exists(interactiveDir)}");
            if (Directory.Exists(interactiveDir))
            {
                // Take runs only after GetFiles has listed the whole tree, so the 400 cap bounds
                // the log size, not the scan time.
                var files = Directory.GetFiles(interactiveDir, "*", SearchOption.AllDirectories).Take(400).ToList();
                sb.AppendLine($"Interactive files shown: {files.Count}");
                int j = 0;
                foreach (var f in files)
                {
                    j++;
                    // Example: folder\interactive\q1\data.json becomes interactive/q1/data.json,
                    // matching the slash style the script reports.
                    var rel = Path.GetRelativePath(folder, f).Replace('\\', '/');
                    long len = 0;
                    // A file that is deleted or locked between listing and sizing is logged with
                    // bytes=0 and does not stop the listing.
                    try { len = new FileInfo(f).Length; } catch { }
                    sb.AppendLine($"FILE[{j}] {rel} bytes={len}");
                }
            }
            else
            {
                // If interactive folder is not present, list interactive-like files around the package.
                var cand = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => IsLikelyInteractiveDiagnosticCandidate(Path.GetRelativePath(folder, f).Replace('\\', '/')))
                    .Take(200).ToList();
                // The filter sees relative paths, so a keyword in the book folder's own path
                // cannot make every file match; this listing is capped at 200.
                sb.AppendLine($"Interactive-like files shown: {cand.Count}");
                int j = 0;
                foreach (var f in cand)
                {
                    j++;
                    var rel = Path.GetRelativePath(folder, f).Replace('\\', '/');
                    long len = 0;
                    try { len = new FileInfo(f).Length; } catch { }
                    sb.AppendLine($"FILE[{j}] {rel} bytes={len}");
                }
            }
            // The block is written in a single append, so an exception earlier leaves no partial
            // header in the log.
            File.AppendAllText(InteractiveDebugLogPath, sb.ToString(), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Writes one timestamped line tagged with bookId. Each call opens and closes the file, so no
    /// handle is held between calls, and any error is ignored.
    /// </summary>
    public void InteractiveDiag(string bookId, string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            File.AppendAllText(InteractiveDebugLogPath, $"[{DateTimeOffset.Now:O}] [{bookId}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Accepts only messages posted by the injected script. The root must be an object with
    /// cymezoInteractiveDiag set to literal true; anything else is dropped silently.
    /// </summary>
    public void InteractiveDiagFromJson(string bookId, string json)
    {
        try
        {
            // Malformed JSON throws here and is logged by the catch below, together with the
            // shortened raw text.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            if (!doc.RootElement.TryGetProperty("cymezoInteractiveDiag", out var flag) || flag.ValueKind != JsonValueKind.True) return;
            // GetString throws for non-string values such as numbers, so such a message is logged
            // as a parse error rather than as a JS line.
            string kind = doc.RootElement.TryGetProperty("kind", out var k) ? (k.GetString() ?? "") : "";
            string value = doc.RootElement.TryGetProperty("value", out var v) ? (v.GetString() ?? "") : "";
            string tag = doc.RootElement.TryGetProperty("tag", out var tg) ? (tg.GetString() ?? "") : "";
            InteractiveDiag(bookId, $"JS kind={kind} tag={ShortDiag(tag)} value={ShortDiag(value)}");
        }
        catch (Exception ex)
        {
            InteractiveDiag(bookId, "JS parse error: " + ex.Message + " raw=" + ShortDiag(json));
        }
    }

    /// <summary>
    /// Matches text that contains any of five keywords, or that ends in a data or page extension
    /// optionally followed by a query or fragment. Example: 'Media/Page.HTML?x=1' lowers to
    /// 'media/page.html?x=1' and matches on '.html?', while 'img/cover.png' does not.
    /// </summary>
    public bool IsLikelyInteractiveDiagnosticCandidate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Escaped slashes such as \/ become /, so URLs taken from script text compare like plain
        // paths; lowering makes both tests case-insensitive.
        var s = text.Replace("\\/", "/").Replace("\\\\/", "/").ToLowerInvariant();
        return s.Contains("interactive") || s.Contains("quiz") || s.Contains("exercise") || s.Contains("question") || s.Contains("answer") || Regex.IsMatch(s, @"\.(json|xml|txt|csv|js|html|htm)(\?|#|$)");
    }

    /// <summary>
    /// Returns a self-invoking script that wraps fetch, XMLHttpRequest and jQuery.ajax and listens
    /// for errors, pointer events and DOM insertions. It posts only items that pass the same test
    /// as IsLikelyInteractiveDiagnosticCandidate, and each value is cut to 2500 characters. A
    /// window flag turns a second injection into the same page into a no-op. The jQuery hook is
    /// retried every second until jQuery appears. Page text is polled every 1200 ms and posted only
    /// when it changes and mentions quiz data or exercises. Every wrapper calls the original
    /// function, so requests proceed as before.
    /// </summary>
    public string BuildInteractiveDiagnosticScript(string bookId)
    {
        // Serializes to an object literal such as {"bookId":"..."}, which the script reads as
        // PP_INT.bookId; the serializer escapes quotes and backslashes in the id, so they cannot
        // break the script text.
        var payload = JsonSerializer.Serialize(new { bookId });
        return @"(() => {
  try {
    if (window.__CymeZoInteractiveDiagnosticInstalled) return;
    window.__CymeZoInteractiveDiagnosticInstalled = true;
    const PP_INT = __PAYLOAD__;
    function safe(v){try{return String(v==null?'':v).slice(0,2500);}catch(_){return '';}}
    function looks(v){try{let s=safe(v).replace(/\\\/\//g,'/').replace(/&amp;/g,'&').toLowerCase(); return s.indexOf('interactive')>=0 || s.indexOf('quiz')>=0 || s.indexOf('exercise')>=0 || s.indexOf('question')>=0 || s.indexOf('answer')>=0 || /\.(json|xml|txt|csv|js|html|htm)(\?|#|$)/i.test(s);}catch(_){return false;}}
    function post(kind,value,tag){try{ if(window.chrome && chrome.webview){ chrome.webview.postMessage({cymezoInteractiveDiag:true,kind:kind,value:safe(value),tag:safe(tag||'')}); } }catch(_){} }
    post('script-installed','book='+PP_INT.bookId,location.href);

    const nativeFetch = window.fetch;
    if(nativeFetch){
      window.fetch = function(input, init){
        let url = '';
        try{ url = (typeof input==='string') ? input : (input && input.url) || ''; }catch(_){ }
        if(looks(url)) post('fetch-start', url, location.href);
        return nativeFetch.apply(this, arguments).then(function(res){
          try{ if(looks(url) || looks(res && res.url)) post('fetch-result', 'status='+(res&&res.status)+' ok='+(res&&res.ok)+' url='+(res&&res.url||url), location.href); }catch(_){ }
          return res;
        }).catch(function(err){ try{ if(looks(url)) post('fetch-error', url+' :: '+(err&&err.message||err), location.href); }catch(_){ } throw err; });
      };
    } else post('fetch-missing','window.fetch missing',location.href);

    const oldOpen = XMLHttpRequest.prototype.open;
    const oldSend = XMLHttpRequest.prototype.send;
    XMLHttpRequest.prototype.open = function(method,url){ try{ this.__ppIntUrl = safe(url); this.__ppIntMethod = safe(method); if(looks(url)) post('xhr-open', method+' '+url, location.href); }catch(_){} return oldOpen.apply(this, arguments); };
    XMLHttpRequest.prototype.send = function(){
      try{
        if(looks(this.__ppIntUrl)){
          const self=this;
          self.addEventListener('load', function(){post('xhr-load', self.__ppIntMethod+' '+self.__ppIntUrl+' status='+self.status+' responseURL='+safe(self.responseURL), location.href);});
          self.addEventListener('error', function(){post('xhr-error', self.__ppIntMethod+' '+self.__ppIntUrl+' status='+self.status, location.href);});
          self.addEventListener('abort', function(){post('xhr-abort', self.__ppIntMethod+' '+self.__ppIntUrl+' status='+self.status, location.href);});
        }
      }catch(_){}
      return oldSend.apply(this, arguments);
    };

    function hookJquery(){
      try{
        if(window.__CymeZoJqueryInteractiveHooked) return;
        const $ = window.jQuery || window.$;
        if(!$ || !$.ajax) return;
        window.__CymeZoJqueryInteractiveHooked = true;
        const oldAjax = $.ajax;
        $.ajax = function(opts){
          try{let u = (typeof opts==='string') ? opts : (opts && opts.url) || ''; if(looks(u)) post('jquery-ajax', u, location.href);}catch(_){}
          return oldAjax.apply(this, arguments);
        };
        post('jquery-hooked','jQuery ajax hooked', location.href);
      }catch(e){post('jquery-hook-error', String(e), location.href);}
    }
    hookJquery(); setInterval(hookJquery, 1000);

    window.addEventListener('error', function(e){try{post('window-error', (e.message||'')+' at '+(e.filename||'')+':'+(e.lineno||''), location.href);}catch(_){}}, true);
    window.addEventListener('unhandledrejection', function(e){try{post('unhandledrejection', (e.reason&&e.reason.message)||e.reason||'', location.href);}catch(_){}}, true);

    function scanEl(el,kind){try{ if(!el || !el.getAttribute) return; let tag=el.tagName||''; ['src','href','data','onclick','data-url','data-src'].forEach(a=>{let v=el.getAttribute(a); if(looks(v)) post(kind+' '+a,v,tag);}); }catch(_){} }
    function scanAll(kind){try{document.querySelectorAll('script,link,a,iframe,object,embed,button,div,span,img,area,input').forEach(el=>scanEl(el,kind));}catch(_){} }
    ['click','mousedown','mouseup','touchstart','touchend','pointerdown','pointerup'].forEach(evName=>{
      document.addEventListener(evName,function(ev){try{let node=ev.target&&ev.target.closest?ev.target.closest('[onclick],a,button,img,div,span,area,input,iframe,object,embed'):ev.target; if(!node)return; let tag=node.tagName||''; let text=(node.getAttribute&&((node.getAttribute('onclick')||'')+' '+(node.getAttribute('href')||'')+' '+(node.getAttribute('src')||'')+' '+(node.getAttribute('data')||'')+' '+(node.getAttribute('data-url')||'')+' '+(node.getAttribute('data-src')||'')))+' '+(node.outerHTML||''); if(looks(text)) post('event '+evName,text,tag);}catch(_){}},true);
    });

    let lastErrText='';
    setInterval(function(){try{let body=(document.body&&document.body.innerText||'').slice(0,4000); if(body!==lastErrText && /error loading quiz data|quiz data|exercise/i.test(body)){lastErrText=body; post('body-text-detected', body, location.href);}}catch(_){}}, 1200);
    if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',()=>scanAll('domcontent')); else scanAll('initial');
    new MutationObserver(m=>{try{for(const x of m){for(const n of x.addedNodes){if(n.nodeType===1){scanEl(n,'mutate'); if(n.querySelectorAll)n.querySelectorAll('script,link,a,iframe,object,embed,button,div,span,img,area,input').forEach(el=>scanEl(el,'mutate-child'));}}}}catch(_){}}).observe(document.documentElement||document,{subtree:true,childList:true,attributes:true,attributeFilter:['src','href','data','onclick','data-url','data-src']});
  } catch(e) { try{ if(window.chrome && chrome.webview) chrome.webview.postMessage({cymezoInteractiveDiag:true,kind:'script-error',value:String(e),tag:''}); }catch(_){} }
})();".Replace("__PAYLOAD__", payload);
    }

    /// <summary>
    /// Returns the PEM text from ReaderKeyVault.GetPrivateKeyPem as it is.
    /// </summary>
    private string ReadEmbeddedPrivateKeyPem()
    {
        return ReaderKeyVault.GetPrivateKeyPem();
    }
    /// <summary>
    /// These fields are static, so the dictionaries and their locks are shared by all
    /// PackageService instances.
    /// </summary>
    private static readonly object VideoPackMemoryLock = new();
    /// <summary>
    /// Keys are compared without regard to case; each record pairs a signature string with zip
    /// bytes held in memory.
    /// </summary>
    private static readonly Dictionary<string, VideoPackMemoryRecord> VideoPackMemoryCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _licenceDiagLock = new();
    /// <summary>
    /// Holds one timestamp per case-insensitive key, paired with the lock declared above it.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> _licenceDiagLast = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Skips null, empty and whitespace-only values and stores the rest trimmed, so ' A ' and 'A'
    /// become one entry. The set is a reference, so the caller sees each addition.
    /// </summary>
    private static void AddTrimmedValue(string value, ref ValueSetState state)
    {
        if (!string.IsNullOrWhiteSpace(value)) state.set.Add(value.Trim());
    }

    /// <summary>
    /// Trims before AppPaths.SafeName, so inputs that differ only in surrounding whitespace give
    /// one candidate.
    /// </summary>
    private static void AddSafeNameCandidate(string s, ref CandidateState state)
    {
        if (!string.IsNullOrWhiteSpace(s))
            state.candidates.Add(AppPaths.SafeName(s.Trim()));
    }


    /// <summary>
    /// Adds two pairs for each matching video: the trimmed id and the same id prefixed with vimeo:,
    /// both pointing at one offline URL, so a lookup by either form resolves. Nothing is added when
    /// the id or path is blank, when the normalized path is blank, or when the pack lacks that
    /// entry. The result is a list, so repeating an id adds duplicate pairs.
    /// </summary>
    private void AddVideoPackUrl(string id, string rel, ref VideoPackUrlState state)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(rel)) return;
        // Normalized before the existence check, so the check and the URL use the same entry path.
        rel = NormalizeZipEntryPath(rel);
        if (string.IsNullOrWhiteSpace(rel) || !VideoPackEntryExists(state.packFile, state.packId, rel)) return;
        var firstUrl = OfflineVideoUrl(state.packId, rel);
        state.result.Add(new KeyValuePair<string,string>(id.Trim(), firstUrl));
        state.result.Add(new KeyValuePair<string,string>("vimeo:" + id.Trim(), firstUrl));
    }

    /// <summary>
    /// Escapes the pack id and each path segment separately and keeps slashes as separators.
    /// Example: pack 'p 1' with path 'clips/intro 1.mp4' gives the host root followed by
    /// p%201/clips/intro%201.mp4.
    /// </summary>
    private static string OfflineVideoUrl(string packId, string rel) =>
        "https://cymezo-offline-video.local/" + Uri.EscapeDataString(packId) + "/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Both properties default to empty values rather than null, so a fresh record can be read
    /// without null checks.
    /// </summary>
    private sealed class VideoPackMemoryRecord
    {
        public string Signature { get; set; } = "";
        public byte[] ZipBytes { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// The start and expiry times are nullable, so a missing value stays distinct from a default
    /// timestamp; the string fields default to empty.
    /// </summary>
    private sealed class Pp5Decoded
    {
        public string BookId { get; set; } = "";
        public string DeviceFingerprint { get; set; } = "";
        public string LicenceId { get; set; } = "";
        public int DurationValue { get; set; }
        public string Policy { get; set; } = "";
        public string DurationUnit { get; set; } = "";
        public DateTimeOffset? GeneratedStartsAt { get; set; }
        public DateTimeOffset? GeneratedExpiresAt { get; set; }
    }

    /// <summary>
    /// Both maps ignore key case; HasAny is true as soon as either map holds an entry.
    /// </summary>
    public sealed class OfflineMediaMaps
    {
        public Dictionary<string, string> AudioMap { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> VideoMap { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public bool HasAny => AudioMap.Count > 0 || VideoMap.Count > 0;
    }

    private struct ValueSetState
    {
        public HashSet<string> @set;
    }

    /// <summary>
    /// ids must be assigned before use, since a new instance leaves it null. AddId and ContainsId
    /// both trim, so ' x ' added matches 'x' looked up, and blank input is ignored or reported as
    /// absent.
    /// </summary>
    private sealed class IdMatcher
    {
        public HashSet<string> ids;

        public Func<string, bool> filter;

        internal void AddId(string v)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                ids.Add(v.Trim());
            }
        }

        internal bool ContainsId(string x)
        {
            return !string.IsNullOrWhiteSpace(x) && ids.Contains(x.Trim());
        }
    }

    private struct CandidateState
    {
        public HashSet<string> candidates;
    }

    /// <summary>
    /// Bundles the pack file, pack id and output list that AddVideoPackUrl reads and appends to.
    /// </summary>
    private struct VideoPackUrlState
    {
        public PackageService owner;
        public string packFile;
        public string packId;
        public List<KeyValuePair<string, string>> result;
    }
}
