using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace FenroRen;

public sealed partial class PackageService
{
    private static readonly HttpClient AudioHttp = new();

    public OfflineMediaMaps BuildOfflineMediaMaps(string bookId) =>
        new() { AudioMap = BuildOfflineAudioMap(bookId), VideoMap = BuildOfflineVideoMap(bookId) };

    public object AudioStatus(string bookId)
    {
        try
        {
            var manifest = ReadAudioManifest(bookId);
            var total = manifest.Items.Count;
            var downloaded = CountStoredAudio(bookId, manifest);
            var scanned = File.Exists(AudioManifestPath(bookId));
            var status = !scanned ? "Offline audio: not scanned" : total == 0 ? "Offline audio: no audio links" : $"Offline audio: {downloaded} of {total} downloaded";
            return new { ok = true, bookId, scanned, total, downloaded, missing = total - downloaded, status };
        }
        catch (Exception ex) { return new { ok = false, bookId, message = ex.Message }; }
    }

    public object AudioScan(string bookId)
    {
        if (!IsActiveObject(Status(bookId))) return new { ok = false, expired = true, status = Status(bookId) };
        try
        {
            var folder = ExtractBook(bookId);
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is not (".html" or ".htm" or ".js" or ".json" or ".xml")) continue;
                // Decoded the way the diagnostics decode, so "&amp;" and "\/" inside markup or
                // script strings give the same URL the page will request.
                var text = DecodeJsUrlText(WebUtility.HtmlDecode(File.ReadAllText(file)));
                foreach (Match m in Regex.Matches(text, @"https?://[^\s'""<>()\\`]+", RegexOptions.IgnoreCase))
                {
                    var url = m.Value.TrimEnd('.', ',', ';');
                    if (IsLikelyAudioDiagnosticCandidate(url) && IsSafeAudioKey(url) && seen.Add(url)) found.Add(url);
                }
            }

            // A rescan keeps what is recorded, downloads included, and only appends new links.
            var manifest = ReadAudioManifest(bookId);
            int added = 0;
            foreach (var url in found)
            {
                if (manifest.Items.Any(i => string.Equals(i.OriginalUrl, url, StringComparison.OrdinalIgnoreCase))) continue;
                manifest.Items.Add(new AudioManifestItem { OriginalUrl = url, FileName = AudioFileNameFor(url, manifest.Items) });
                added++;
            }
            SaveAudioManifest(bookId, manifest);
            return new { ok = true, bookId, found = found.Count, added, total = manifest.Items.Count, downloaded = CountStoredAudio(bookId, manifest) };
        }
        catch (Exception ex) { return new { ok = false, bookId, message = ex.Message }; }
    }

    public async Task<object> AudioDownloadAsync(string bookId, Action<object>? progress = null)
    {
        if (!IsActiveObject(Status(bookId))) return new { ok = false, expired = true, status = Status(bookId) };
        try
        {
            var manifest = ReadAudioManifest(bookId);
            var total = manifest.Items.Count;
            if (total == 0) return new { ok = false, bookId, message = "No audio links are recorded for this book. Scan it first." };
            int downloaded = 0, failed = 0, index = 0;
            foreach (var item in manifest.Items)
            {
                index++;
                var path = ResolveStoredAudioPath(bookId, item);
                if (item.Downloaded && path.Length > 0 && File.Exists(path)) { downloaded++; continue; }
                progress?.Invoke(new { bookId, index, total, fileName = item.FileName, percent = (index - 1) * 100 / total, status = "Downloading " + item.FileName + "..." });
                try
                {
                    using var resp = await AudioHttp.GetAsync(item.OriginalUrl);
                    resp.EnsureSuccessStatusCode();
                    var bytes = await resp.Content.ReadAsByteArrayAsync();
                    WriteProtectedAudio(path, bookId, bytes);
                    // The address after redirects is kept too, so a page that asks for the final
                    // address is also matched (BuildOfflineAudioMap maps both).
                    item.ResolvedUrl = resp.RequestMessage?.RequestUri?.AbsoluteUri;
                    item.Downloaded = true;
                    downloaded++;
                }
                catch { item.Downloaded = false; failed++; }
                // Saved after every file, so an interrupted run keeps what it finished.
                SaveAudioManifest(bookId, manifest);
            }
            var status = failed == 0 ? "Offline audio ready." : failed + " audio file(s) could not be downloaded.";
            progress?.Invoke(new { bookId, index = total, total, percent = 100, downloaded, failed, status });
            return new { ok = failed == 0, bookId, downloaded, failed, total, status };
        }
        catch (Exception ex) { return new { ok = false, bookId, message = ex.Message }; }
    }

    /// <summary>
    /// Audio is stored protected in place, under its FileName in OfflineAudio\&lt;bookId&gt;, the
    /// path the local URL and the diagnostics name. "" when the name would leave that folder.
    /// </summary>
    private string ResolveStoredAudioPath(string bookId, AudioManifestItem item)
    {
        if (string.IsNullOrWhiteSpace(bookId) || string.IsNullOrWhiteSpace(item.FileName)) return "";
        try { return PathInsideFolder(AppPaths.OfflineAudio, Path.Combine(bookId, item.FileName)); }
        catch { return ""; }
    }

    private void MigratePlainOfflineAudioFiles(string bookId)
    {
        // Runs on every audio map build, i.e. for each audio-looking request, so with nothing to
        // do it only reads the manifest and each file's first bytes. A file that fails stays as it
        // was and is tried again next time; nothing is thrown.
        try
        {
            if (!File.Exists(AudioManifestPath(bookId))) return;
            foreach (var item in ReadAudioManifest(bookId).Items)
            {
                try
                {
                    var path = ResolveStoredAudioPath(bookId, item);
                    if (!item.Downloaded || path.Length == 0 || !File.Exists(path) || HasProtectedAudioMagic(path)) continue;
                    WriteProtectedAudio(path, bookId, File.ReadAllBytes(path));
                }
                catch { }
            }
        }
        catch { }
    }

    public string MatchOfflineAudioUrl(OfflineMediaMaps maps, string? requestUrl) => MatchAudioUrl(requestUrl, maps.AudioMap);

    /// <summary>
    /// The C# twin of the script's audioFor: exact key, then without fragment, then without query,
    /// then any key found inside the URL. Returns the mapped local URL, or "".
    /// </summary>
    private static string MatchAudioUrl(string? requestUrl, Dictionary<string, string> map)
    {
        if (string.IsNullOrWhiteSpace(requestUrl) || map.Count == 0) return "";
        string raw;
        try { raw = Uri.UnescapeDataString(requestUrl); } catch { raw = requestUrl!; }
        raw = DecodeJsUrlText(raw).Trim();
        foreach (var key in new[] { raw, NormalizeForJsMap(raw, false), NormalizeForJsMap(raw, true) })
            if (map.TryGetValue(key, out var local)) return local;
        foreach (var kv in map)
        {
            if (raw.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
            var nk = NormalizeForJsMap(kv.Key, true);
            if (nk.Length > 0 && raw.IndexOf(nk, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
        }
        return "";
    }

    private static bool IsSafeAudioKey(string key)
    {
        // Keys are also looked for inside longer URLs, so only a full http(s) address with a path
        // is a key: a bare host or a short fragment would capture every request to that site, and
        // quotes or control characters would not survive being a map key in the page.
        if (string.IsNullOrWhiteSpace(key) || key.Length < 12 || key.Any(c => char.IsControl(c) || c == '"' || c == '\'' || c == '<' || c == '>')) return false;
        return Uri.TryCreate(key, UriKind.Absolute, out var u) &&
               (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) &&
               u.AbsolutePath.Trim('/').Length > 0;
    }

    /// <summary>Undoes the JS string escapes found in URL text: \/, \\, \uXXXX and \xXX.</summary>
    private static string DecodeJsUrlText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Regex.Replace(text, @"\\(u[0-9a-fA-F]{4}|x[0-9a-fA-F]{2}|[/\\])", m =>
        {
            var s = m.Groups[1].Value;
            return s.Length == 1 ? s : ((char)Convert.ToInt32(s.Substring(1), 16)).ToString();
        });
    }

    public string MatchOfflineVideoUrl(OfflineMediaMaps maps, string? requestUrl)
    {
        if (string.IsNullOrWhiteSpace(requestUrl) || maps.VideoMap.Count == 0) return "";
        // Only the two Vimeo-anchored rules of the script's extractVimeo. Its last fallback (any
        // 6-12 digit run) is left out: NavigationStarting also sees the book's own
        // file:///…/Runtime/<bookId>/index.html, and digits there would cancel the book.
        var text = DecodeJsUrlText(requestUrl!);
        var m = Regex.Match(text, @"(?:player\.)?vimeo\.com/(?:video/)?(\d{6,12})", RegexOptions.IgnoreCase);
        if (!m.Success) m = Regex.Match(text, @"vimeo[^0-9]{0,80}(\d{6,12})", RegexOptions.IgnoreCase);
        if (!m.Success) return "";
        var id = m.Groups[1].Value;
        return maps.VideoMap.TryGetValue(id, out var url) || maps.VideoMap.TryGetValue("vimeo:" + id, out url) ? url : "";
    }

    /// <summary>
    /// Sees every request of the book view, so anything that is not ours gets null. Offline video
    /// goes to the protected video handler; offline audio is decrypted from its stored file.
    /// </summary>
    public CoreWebView2WebResourceResponse? CreateOfflineMediaWebResourceResponse(CoreWebView2Environment env, OfflineMediaMaps maps, string requestUrl, CoreWebView2WebResourceContext context, string? rangeHeader)
    {
        if (string.IsNullOrWhiteSpace(requestUrl)) return null;
        // A player that fetches a mapped online link itself (media, XHR, fetch) gets the stored
        // copy too. Documents are left to the NavigationStarting and NewWindowRequested handlers.
        if (context != CoreWebView2WebResourceContext.Document)
        {
            var local = MatchAudioUrl(requestUrl, maps.AudioMap);
            if (local.Length > 0) requestUrl = local;
        }
        if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri)) return null;
        if (uri.Host.Equals("cymezo-offline-video.local", StringComparison.OrdinalIgnoreCase))
            return CreateProtectedOfflineVideoWebResourceResponse(env, requestUrl, rangeHeader);
        // The folder mapping of this host would hand out the protected bytes, so it is answered here.
        if (!uri.Host.Equals("cymezo-offline-audio.local", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var item = parts.Length != 2 ? null : ReadAudioManifest(parts[0]).Items.FirstOrDefault(i => i.Downloaded && string.Equals(i.FileName, parts[1], StringComparison.OrdinalIgnoreCase));
            var path = item == null ? "" : ResolveStoredAudioPath(parts[0], item);
            if (path.Length == 0 || !File.Exists(path))
                return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 404, "Not Found", "Cache-Control: no-store");
            return CreateVideoBytesWebResourceResponse(env, ReadStoredAudioBytes(path, parts[0]), rangeHeader, AudioContentType(parts[1]));
        }
        catch
        {
            return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 500, "Error", "Cache-Control: no-store");
        }
    }

    /// <summary>
    /// The book runs from file://, and Chromium refuses XHR and fetch of file:// from such a page
    /// ("error loading quiz data"). The book's own files are answered here with CORS allowed;
    /// anything outside the book folder, or missing, gets null.
    /// </summary>
    public CoreWebView2WebResourceResponse? CreateInteractiveWebResourceResponse(CoreWebView2Environment env, string bookFolder, string requestUrl, CoreWebView2WebResourceContext context)
    {
        // Page navigations load natively; only what the page requests is answered.
        if (context == CoreWebView2WebResourceContext.Document) return null;
        try
        {
            if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri) || !uri.IsFile) return null;
            var path = PathInsideFolder(bookFolder, uri.LocalPath);
            if (!File.Exists(path)) return null;
            var type = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".json" => "application/json",
                ".xml" => "application/xml",
                ".txt" => "text/plain",
                ".csv" => "text/csv",
                ".js" => "application/javascript",
                ".html" or ".htm" => "text/html",
                ".css" => "text/css",
                _ => "application/octet-stream"
            };
            var headers = "Content-Type: " + type + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store";
            return env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path), false), 200, "OK", headers);
        }
        catch { return null; }
    }

    /// <summary>
    /// The video window's page: the in-book makeVideo player as a document, with the fullscreen
    /// button asking the host window to toggle.
    /// </summary>
    public string BuildVideoPlayerHtml(string videoUrl)
    {
        // The default JSON encoder escapes <, > and &, so no URL can close the script block.
        var src = JsonSerializer.Serialize(videoUrl ?? "");
        return @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>CymeZo Offline Video</title>
<style>
html,body{margin:0;height:100%;background:#000;overflow:hidden;user-select:none}
video{position:absolute;inset:0;width:100%;height:100%;object-fit:contain;background:#000}
#bar{position:absolute;left:0;right:0;bottom:0;min-height:64px;display:flex;align-items:center;gap:10px;padding:14px 16px;box-sizing:border-box;background:linear-gradient(transparent,rgba(0,0,0,.94));transition:opacity .2s ease}
button{height:34px;min-width:42px;border:0;border-radius:4px;background:rgba(255,255,255,.18);color:#fff;font-size:16px;cursor:pointer}
input[type=range]{accent-color:#fff;cursor:pointer}
#seek{flex:1}#vol{width:96px}#time{min-width:108px;color:#fff;font:14px Arial;text-align:right}
</style></head>
<body oncontextmenu=""return false"">
<video id=""v"" autoplay playsinline preload=""metadata"" controlslist=""nodownload noremoteplayback noplaybackrate"" disablepictureinpicture draggable=""false""></video>
<div id=""bar""><button id=""play"" type=""button"">❚❚</button><button id=""rew"" type=""button"">-10s</button><input id=""seek"" type=""range"" min=""0"" max=""1000"" value=""0"" title=""Seek""><button id=""fwd"" type=""button"">+10s</button><span id=""time"">0:00 / 0:00</span><button id=""mute"" type=""button"" title=""Mute / Unmute"">🔊</button><input id=""vol"" type=""range"" min=""0"" max=""100"" value=""100"" title=""Volume""><button id=""full"" type=""button"" title=""Fullscreen"">⛶</button></div>
<script>
(function(){
  const $=function(id){return document.getElementById(id);};
  const v=$('v'),bar=$('bar'),play=$('play'),rew=$('rew'),fwd=$('fwd'),seek=$('seek'),time=$('time'),mute=$('mute'),vol=$('vol'),full=$('full');
  let seeking=false,last=Date.now();
  v.src=__SRC__;
  try{let s=localStorage.getItem('ppVideoVolume'); if(s!==null&&!isNaN(parseFloat(s)))v.volume=Math.max(0,Math.min(1,parseFloat(s))); v.muted=localStorage.getItem('ppVideoMuted')==='1';}catch(_){}
  function save(){try{localStorage.setItem('ppVideoVolume',String(v.volume)); localStorage.setItem('ppVideoMuted',v.muted?'1':'0');}catch(_){}}
  function fmt(s){s=isFinite(s)?Math.max(0,s):0;let h=Math.floor(s/3600),m=Math.floor((s%3600)/60),x=Math.floor(s%60);return (h?h+':':'')+(h&&m<10?'0':'')+m+':'+(x<10?'0':'')+x;}
  function dur(){return isFinite(v.duration)&&v.duration>0?v.duration:0;}
  function sync(){let d=dur(),c=v.currentTime||0; if(!seeking)seek.value=d?Math.round(c/d*1000):0; time.textContent=fmt(c)+' / '+fmt(d); play.textContent=v.paused?'▶':'❚❚'; mute.textContent=(v.muted||v.volume<=0)?'🔇':'🔊'; vol.value=Math.round((v.muted?0:v.volume)*100);}
  function show(){last=Date.now(); bar.style.opacity='1'; document.body.style.cursor='default';}
  setInterval(function(){if(!seeking&&!v.paused&&!v.ended&&Date.now()-last>=2600){bar.style.opacity='0'; document.body.style.cursor='none';}},200);
  function by(s){let d=dur(); if(d)v.currentTime=Math.max(0,Math.min(d,(v.currentTime||0)+s)); show();}
  function toggleFull(){try{chrome.webview.postMessage({type:'cymezo-video-fullscreen-toggle'});}catch(_){} show();}
  play.onclick=function(){if(v.paused)v.play(); else v.pause(); show();};
  v.onclick=play.onclick; v.ondblclick=toggleFull; full.onclick=toggleFull;
  rew.onclick=function(){by(-10);}; fwd.onclick=function(){by(10);};
  seek.oninput=function(){seeking=true; let d=dur(); if(d)v.currentTime=seek.value/1000*d; show();};
  seek.onchange=function(){seeking=false; sync();};
  mute.onclick=function(){v.muted=!v.muted; if(!v.muted&&v.volume<=0)v.volume=.5; save(); sync(); show();};
  vol.oninput=function(){v.volume=vol.value/100; v.muted=v.volume<=0; save(); sync(); show();};
  document.addEventListener('mousemove',show,true);
  document.addEventListener('dragstart',function(e){e.preventDefault();},true);
  document.addEventListener('keydown',function(e){if(e.key===' '){e.preventDefault(); play.onclick();} else if(e.key==='ArrowLeft')by(-10); else if(e.key==='ArrowRight')by(10); else if(e.key==='m'||e.key==='M')mute.onclick(); else if(e.key==='f'||e.key==='F')toggleFull();},true);
  ['timeupdate','loadedmetadata','durationchange','play','pause','ended','seeked','volumechange'].forEach(function(n){v.addEventListener(n,sync);});
  v.addEventListener('pause',show); sync();
})();
</script></body></html>".Replace("__SRC__", src);
    }

    private static string AudioManifestPath(string bookId) => Path.Combine(AppPaths.OfflineAudio, bookId, "audio.json");

    private AudioManifest ReadAudioManifest(string bookId)
    {
        var file = AudioManifestPath(bookId);
        return File.Exists(file) ? JsonSerializer.Deserialize<AudioManifest>(File.ReadAllText(file), _json) ?? new AudioManifest() : new AudioManifest();
    }

    private void SaveAudioManifest(string bookId, AudioManifest manifest)
    {
        var file = AudioManifestPath(bookId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(manifest, _json));
    }

    private int CountStoredAudio(string bookId, AudioManifest manifest) =>
        manifest.Items.Count(i => i.Downloaded && File.Exists(ResolveStoredAudioPath(bookId, i)));

    /// <summary>
    /// The link's own file name, made safe and given an audio extension; a name already taken
    /// gets a prefix from the link's hash, so two "audio.mp3" links stay apart.
    /// </summary>
    private static string AudioFileNameFor(string url, List<AudioManifestItem> items)
    {
        var name = "";
        try { name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)); } catch { }
        name = AppPaths.SafeName(name);
        if (!Regex.IsMatch(name, @"\.(mp3|m4a|wav|ogg|aac|flac)$", RegexOptions.IgnoreCase)) name += ".mp3";
        if (items.Any(i => string.Equals(i.FileName, name, StringComparison.OrdinalIgnoreCase)))
            name = AppPaths.Sha256(Encoding.UTF8.GetBytes(url)).Substring(0, 10) + "_" + name;
        return name;
    }

    private static string AudioContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".aac" => "audio/aac",
        ".flac" => "audio/flac",
        _ => "audio/mpeg"
    };

    /// <summary>
    /// Device-bound AES-256 key for a book's stored audio, derived like the PPVID1 pack key with
    /// its own label, so the files are unreadable outside this device.
    /// </summary>
    private static byte[] BuildProtectedAudioKey(string bookId)
    {
        var raw = "CymeZoProtectedAudio:v1|" + bookId + "|" + AppPaths.DeviceId();
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
    }

    private static bool HasProtectedAudioMagic(string file)
    {
        var magic = Encoding.ASCII.GetBytes(ProtectedAudioMagic);
        using var raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buf = new byte[magic.Length];
        return raw.Length >= magic.Length + 16 && raw.Read(buf, 0, buf.Length) == buf.Length && buf.SequenceEqual(magic);
    }

    /// <summary>
    /// Same layout as PPVID1: the magic, a fresh 16-byte IV, then AES-CBC ciphertext. Written to a
    /// ".protecting" sibling first, so the file is replaced only by a complete protected copy.
    /// </summary>
    private static void WriteProtectedAudio(string file, string bookId, byte[] plain)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".protecting";
        var iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = BuildProtectedAudioKey(bookId);
            aes.IV = iv;
            using var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            var magic = Encoding.ASCII.GetBytes(ProtectedAudioMagic);
            output.Write(magic, 0, magic.Length);
            output.Write(iv, 0, iv.Length);
            using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
            crypto.Write(plain, 0, plain.Length);
            crypto.FlushFinalBlock();
        }
        if (File.Exists(file)) File.Delete(file);
        File.Move(tmp, file);
    }

    /// <summary>Decrypts a PPAUD1 file; a plain file not yet migrated is returned as it is.</summary>
    private static byte[] ReadStoredAudioBytes(string file, string bookId)
    {
        var all = File.ReadAllBytes(file);
        var magic = Encoding.ASCII.GetBytes(ProtectedAudioMagic);
        if (all.Length < magic.Length + 16 || !all.Take(magic.Length).SequenceEqual(magic)) return all;
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = BuildProtectedAudioKey(bookId);
        aes.IV = all.Skip(magic.Length).Take(16).ToArray();
        int offset = magic.Length + 16;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(all, offset, all.Length - offset);
    }
}
