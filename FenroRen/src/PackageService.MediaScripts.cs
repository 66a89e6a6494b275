/*
 * Produces JavaScript to run inside a WebView2 page for one book, and writes an audio diagnostic
 * log. BuildOfflineMediaScript serializes the book's audio and video maps into a script. That
 * script rewrites media URLs on the page to their mapped values and plays them in its own overlay
 * players. BuildAudioDiagnosticScript returns a watcher that only reports audio-looking URLs as
 * web messages. AudioDiagFromJson takes those messages, tries each value against the same audio
 * map through MatchOfflineAudioDiagnostic, and appends a line to the file at AudioDebugLogPath.
 * StartAudioDiagnostic writes a header block to that file, and ClearOfflineVideoRuntimeCache
 * empties a runtime video folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenroRen;

public sealed partial class PackageService
{
public string BuildOfflineMediaScript(string bookId)
{
    var audio = BuildOfflineAudioMap(bookId);
    // makeVideo builds the custom player. A 200 ms interval hides the control bar after 2600 ms
    // without activity. It never hides it while paused, ended, or dragging a slider, and it clears
    // itself once the box leaves the document. Volume and mute state persist in localStorage under
    // ppVideoVolume and ppVideoMuted, clamped to 0 to 1 on load. fmt adds hours only when nonzero,
    // so 3725 seconds shows as 1:02:05 and 65 seconds as 1:05. A seek click at 30% of the track on
    // a 200 second video sets currentTime to 60.
    var video = BuildOfflineVideoMap(bookId);
    // The serialized property names must stay audioMap and videoMap after serialization with
    // _json, since the script reads exactly PP_MEDIA.audioMap and PP_MEDIA.videoMap.
    var payload = JsonSerializer.Serialize(new { audioMap = audio, videoMap = video }, _json);

    // makeOverlay reuses an existing element with the same id. Its close button pauses each media
    // element, removes its src and calls load so playback and loading stop, then drops every child
    // but itself and hides the overlay. showVideo and showAudio clear non-button children before
    // appending, so one overlay holds one player. URLs are intercepted in several places:
    // window.open, the Audio constructor, src, href and data setters on the media, frame and
    // anchor prototypes, setAttribute, and a capturing document click handler. A scan also runs
    // every 700 ms, after DOMContentLoaded, and on every node a MutationObserver sees added.
    return
        @"(function(){
  try{
    if(window.__CymeZoOfflineMediaWebView2)return;
    window.__CymeZoOfflineMediaWebView2=true;
    const PP_MEDIA = __PAYLOAD__;
    function clean(u){try{return decodeURIComponent(String(u||''));}catch(_){return String(u||'');}}
    function norm(u){try{let x=new URL(String(u||''), location.href); x.hash=''; return x.href.replace(/\/$/,'');}catch(_){return clean(String(u||'')).split('#')[0].replace(/\/$/,'');}}
    function noQuery(u){try{let x=new URL(String(u||''), location.href); x.hash=''; x.search=''; return x.href.replace(/\/$/,'');}catch(_){return clean(String(u||'')).split('?')[0].split('#')[0].replace(/\/$/,'');}}
    function audioFor(u){let raw=clean(u); let m=PP_MEDIA.audioMap||{}; if(!raw)return null; if(m[raw])return m[raw]; let n=norm(raw); if(m[n])return m[n]; let q=noQuery(raw); if(m[q])return m[q]; for(let k in m){if(k && raw.indexOf(k)>=0)return m[k]; let nk=noQuery(k); if(nk && raw.indexOf(nk)>=0)return m[k];} return null;}
    function extractVimeo(text){text=String(text||''); let m=text.match(/(?:player\.)?vimeo\.com\/(?:video\/)?(\d{6,12})/i); if(m)return m[1]; m=text.match(/vimeo[^0-9]{0,80}(\d{6,12})/i); if(m)return m[1]; m=text.match(/\b(\d{6,12})\b/); if(m)return m[1]; return null;}
    function videoForText(t){const id=extractVimeo(t); return id && PP_MEDIA.videoMap && PP_MEDIA.videoMap[id] ? PP_MEDIA.videoMap[id] : null;}
    function makeVideo(src){
      let box=document.createElement('div'); box.style.cssText='position:relative;width:100%;height:100%;max-width:100%;max-height:100%;background:#000;overflow:hidden;';
      let v=document.createElement('video'); v.src=src; v.controls=false; v.autoplay=true; v.playsInline=true; v.preload='metadata'; v.setAttribute('controlsList','nodownload noremoteplayback noplaybackrate'); v.setAttribute('disablePictureInPicture',''); v.setAttribute('draggable','false');
      try{v.controlsList&&v.controlsList.add('nodownload');v.disablePictureInPicture=true;}catch(_){}
      v.oncontextmenu=function(e){try{e.preventDefault();}catch(_){} return false;};
      v.style.cssText='position:absolute;inset:0;width:100%;height:100%;background:#000;object-fit:contain';
      let bar=document.createElement('div'); bar.style.cssText='position:absolute;left:0;right:0;bottom:0;min-height:64px;background:linear-gradient(transparent,rgba(0,0,0,.94));display:flex;align-items:center;gap:10px;padding:14px 16px;box-sizing:border-box;z-index:5;opacity:1;visibility:visible;transition:opacity .2s ease,visibility .2s ease;';
      function makeBtn(txt){let b=document.createElement('button'); b.type='button'; b.textContent=txt; b.style.cssText='height:34px;min-width:42px;border:0;border-radius:4px;background:rgba(255,255,255,.18);color:#fff;font-size:16px;cursor:pointer;'; return b;}
      let btn=makeBtn('❚❚'); let rew=makeBtn('-10s'); let fwd=makeBtn('+10s'); let mute=makeBtn('🔊'); mute.title='Mute / Unmute'; let full=makeBtn('⛶'); full.title='Fullscreen'; full.style.fontSize='18px';
      let track=document.createElement('div'); track.title='Seek'; track.style.cssText='position:relative;flex:1;height:22px;border-radius:20px;background:rgba(255,255,255,.28);cursor:pointer;touch-action:none;';
      let fill=document.createElement('div'); fill.style.cssText='position:absolute;left:0;top:0;bottom:0;width:0%;border-radius:20px;background:#fff;';
      let knob=document.createElement('div'); knob.style.cssText='position:absolute;top:50%;left:0%;width:18px;height:18px;border-radius:50%;background:#fff;transform:translate(-50%,-50%);box-shadow:0 0 0 2px rgba(0,0,0,.25);';
      track.appendChild(fill); track.appendChild(knob);
      let t=document.createElement('div'); t.textContent='0:00 / 0:00'; t.style.cssText='min-width:108px;color:#fff;font:14px Arial;text-align:right';
      let voltrack=document.createElement('div'); voltrack.title='Volume'; voltrack.setAttribute('role','slider'); voltrack.setAttribute('aria-valuemin','0'); voltrack.setAttribute('aria-valuemax','100'); voltrack.setAttribute('aria-valuenow','100'); voltrack.style.cssText='position:relative;width:96px;min-width:78px;height:18px;border-radius:18px;background:rgba(255,255,255,.28);cursor:pointer;touch-action:none;';
      let volfill=document.createElement('div'); volfill.style.cssText='position:absolute;left:0;top:0;bottom:0;width:100%;border-radius:18px;background:#fff;';
      let volknob=document.createElement('div'); volknob.style.cssText='position:absolute;top:50%;left:100%;width:16px;height:16px;border-radius:50%;background:#fff;transform:translate(-50%,-50%);box-shadow:0 0 0 2px rgba(0,0,0,.25);';
      voltrack.appendChild(volfill); voltrack.appendChild(volknob);
      let dragging=false, voldragging=false, controlsVisible=true, lastActivity=Date.now(), lastMouseX=null, lastMouseY=null;
      function hideControls(){if(dragging||voldragging||v.paused||v.ended)return;controlsVisible=false;bar.style.opacity='0';bar.style.visibility='hidden';bar.style.pointerEvents='none';box.style.cursor='none';}
      function showControls(autoHide){controlsVisible=true;bar.style.opacity='1';bar.style.visibility='visible';bar.style.pointerEvents='auto';box.style.cursor='default';if(autoHide!==false)lastActivity=Date.now();}
      function markActivity(){lastActivity=Date.now();showControls(true);}
      function onRealMouseMove(e){let x=Number(e.clientX),y=Number(e.clientY);if(lastMouseX===null||lastMouseY===null||x!==lastMouseX||y!==lastMouseY){lastMouseX=x;lastMouseY=y;markActivity();}}
      let hideTimer=setInterval(function(){try{if(!box.isConnected){clearInterval(hideTimer);return;}if(!dragging&&!voldragging&&!v.paused&&!v.ended&&Date.now()-lastActivity>=2600)hideControls();}catch(_){}},200);
      function loadAudioState(){try{let saved=localStorage.getItem('ppVideoVolume'); if(saved!==null&&!isNaN(parseFloat(saved))) v.volume=Math.max(0,Math.min(1,parseFloat(saved))); let m=localStorage.getItem('ppVideoMuted'); if(m!==null)v.muted=m==='1';}catch(_){} syncVolume();}
      function saveAudioState(){try{localStorage.setItem('ppVideoVolume',String(v.volume)); localStorage.setItem('ppVideoMuted',v.muted?'1':'0');}catch(_){}}
      function setVolumeUi(r){try{r=Math.max(0,Math.min(1,r||0));volfill.style.width=(r*100)+'%';volknob.style.left=(r*100)+'%';voltrack.setAttribute('aria-valuenow',String(Math.round(r*100)));}catch(_){}}
      function syncVolume(){try{setVolumeUi(v.muted?0:(v.volume||0)); mute.textContent=(v.muted||v.volume<=0)?'🔇':'🔊';}catch(_){}}
      function volumeRatio(e){let ev=(e.touches&&e.touches.length)?e.touches[0]:e;let r=voltrack.getBoundingClientRect();let x=(ev.clientX-r.left)/(r.width||1);return Math.max(0,Math.min(1,x));}
      function setVolumeRatio(r){r=Math.max(0,Math.min(1,r||0)); v.volume=r; v.muted=r<=0; saveAudioState(); syncVolume();}
      function volumeFromEvent(e){try{e.preventDefault();}catch(_){} setVolumeRatio(volumeRatio(e));}
      function fmt(s){s=isFinite(s)?Math.max(0,s):0;let h=Math.floor(s/3600),m=Math.floor((s%3600)/60),x=Math.floor(s%60);return (h?h+':':'')+(h&&m<10?'0':'')+m+':'+(x<10?'0':'')+x;}
      function dur(){return isFinite(v.duration)&&v.duration>0?v.duration:0;}
      function setUiRatio(r){r=Math.max(0,Math.min(1,r||0)); fill.style.width=(r*100)+'%'; knob.style.left=(r*100)+'%';}
      function sync(){let d=dur(),c=v.currentTime||0;if(!dragging)setUiRatio(d?c/d:0);t.textContent=fmt(c)+' / '+fmt(d);btn.textContent=v.paused?'▶':'❚❚';syncVolume();}
      function eventRatio(e){let ev=(e.touches&&e.touches.length)?e.touches[0]:e;let r=track.getBoundingClientRect();let x=(ev.clientX-r.left)/(r.width||1);return Math.max(0,Math.min(1,x));}
      function seekToRatio(r){let d=dur(); if(!d)return; r=Math.max(0,Math.min(1,r)); try{v.currentTime=r*d;}catch(_){} setUiRatio(r); sync();}
      function seekFromEvent(e){try{e.preventDefault();}catch(_){} seekToRatio(eventRatio(e));}
      function seekBy(sec){let d=dur(); if(!d)return; let nt=Math.max(0,Math.min(d,(v.currentTime||0)+sec)); try{v.currentTime=nt;}catch(_){} setUiRatio(d?nt/d:0); sync();}
      btn.onclick=function(e){try{e.preventDefault();}catch(_){} if(v.paused){v.play();markActivity();}else{v.pause();showControls(false);}sync();};
      rew.onclick=function(e){try{e.preventDefault();}catch(_){} seekBy(-10);markActivity();}; fwd.onclick=function(e){try{e.preventDefault();}catch(_){} seekBy(10);markActivity();};
      mute.onclick=function(e){try{e.preventDefault();}catch(_){} v.muted=!v.muted; if(!v.muted&&v.volume<=0)v.volume=.5; saveAudioState(); syncVolume();markActivity();};
      voltrack.addEventListener('mousedown',function(e){voldragging=true;showControls(false);volumeFromEvent(e);},true);
      voltrack.addEventListener('touchstart',function(e){voldragging=true;showControls(false);volumeFromEvent(e);},true);
      document.addEventListener('mousemove',function(e){if(voldragging)volumeFromEvent(e);},true);
      document.addEventListener('touchmove',function(e){if(voldragging)volumeFromEvent(e);},true);
      document.addEventListener('mouseup',function(e){if(voldragging){volumeFromEvent(e);voldragging=false;markActivity();}},true);
      document.addEventListener('touchend',function(){if(voldragging){voldragging=false;syncVolume();markActivity();}},true);
      voltrack.addEventListener('click',function(e){volumeFromEvent(e);markActivity();},true);
      track.addEventListener('mousedown',function(e){dragging=true;showControls(false);seekFromEvent(e);},true); track.addEventListener('touchstart',function(e){dragging=true;showControls(false);seekFromEvent(e);},true);
      document.addEventListener('mousemove',function(e){if(dragging)seekFromEvent(e);},true); document.addEventListener('touchmove',function(e){if(dragging)seekFromEvent(e);},true);
      document.addEventListener('mouseup',function(e){if(dragging){seekFromEvent(e);dragging=false;markActivity();}},true); document.addEventListener('touchend',function(){let wasDragging=dragging;dragging=false;sync();if(wasDragging)markActivity();},true);
      track.addEventListener('click',function(e){seekFromEvent(e);markActivity();},true);
      full.onclick=function(e){try{e.preventDefault();}catch(_){} try{let d=document;if(d.fullscreenElement||d.webkitFullscreenElement||d.msFullscreenElement){(d.exitFullscreen||d.webkitExitFullscreen||d.msExitFullscreen||function(){}).call(d);}else{(box.requestFullscreen||box.webkitRequestFullscreen||box.msRequestFullscreen||v.requestFullscreen||v.webkitRequestFullscreen||v.msRequestFullscreen||function(){}).call(box.requestFullscreen||box.webkitRequestFullscreen||box.msRequestFullscreen?box:v);}}catch(_){} };
      document.addEventListener('keydown',function(e){if(!box.isConnected)return;if(e.key==='ArrowLeft')seekBy(-10);else if(e.key==='ArrowRight')seekBy(10);else if(e.key==='ArrowUp'){v.volume=Math.min(1,(v.volume||0)+.1);v.muted=false;saveAudioState();syncVolume();}else if(e.key==='ArrowDown'){v.volume=Math.max(0,(v.volume||0)-.1);v.muted=v.volume<=0;saveAudioState();syncVolume();}else if(e.key==='m'||e.key==='M')mute.click();else if(e.key==='f'||e.key==='F')full.click();},true);
      v.addEventListener('timeupdate',sync);v.addEventListener('loadedmetadata',sync);v.addEventListener('durationchange',sync);v.addEventListener('play',function(){sync();markActivity();});v.addEventListener('pause',function(){sync();showControls(false);});v.addEventListener('ended',function(){sync();showControls(false);});v.addEventListener('seeked',sync);v.addEventListener('volumechange',function(){saveAudioState();syncVolume();});
      box.addEventListener('mousemove',onRealMouseMove,true);box.addEventListener('pointermove',onRealMouseMove,true);box.addEventListener('mouseenter',markActivity,true);box.addEventListener('click',function(e){if(e.target===v||e.target===box)markActivity();},true);box.addEventListener('touchstart',function(e){if(e.target===v||e.target===box)markActivity();},true);
      box.addEventListener('contextmenu',function(e){e.preventDefault();return false;},true); box.addEventListener('dragstart',function(e){e.preventDefault();return false;},true);
      bar.appendChild(btn);bar.appendChild(rew);bar.appendChild(track);bar.appendChild(fwd);bar.appendChild(t);bar.appendChild(mute);bar.appendChild(voltrack);bar.appendChild(full);box.appendChild(v);box.appendChild(bar);loadAudioState();markActivity();setTimeout(function(){try{v.play();}catch(_){} sync();markActivity();},200); return box;
    }

    function makeOverlay(id,bg){
      let ov=document.getElementById(id); if(ov)return ov;
      ov=document.createElement('div'); ov.id=id; ov.style.cssText='position:fixed;inset:0;z-index:2147483647;display:none;align-items:center;justify-content:center;background:'+bg+';';
      let close=document.createElement('button'); close.type='button'; close.textContent='✕'; close.title='Close'; close.style.cssText='position:absolute;top:12px;right:12px;z-index:10;width:42px;height:42px;border:0;border-radius:50%;background:rgba(255,255,255,.18);color:#fff;font-size:20px;cursor:pointer;';
      close.onclick=function(e){try{e.preventDefault();e.stopPropagation();}catch(_){} ov.querySelectorAll('video,audio').forEach(function(m){try{m.pause();m.removeAttribute('src');m.load();}catch(_){}}); Array.from(ov.children).forEach(x=>{if(x!==close)x.remove();}); ov.style.display='none';};
      ov.addEventListener('contextmenu',function(e){e.preventDefault();return false;},true);
      ov.appendChild(close); (document.body||document.documentElement).appendChild(ov); return ov;
    }
    function makeAudio(src){
      let box=document.createElement('div'); box.style.cssText='position:relative;width:560px;max-width:92vw;display:flex;align-items:center;gap:10px;padding:18px 16px;box-sizing:border-box;border-radius:10px;background:rgba(20,20,20,.96);box-shadow:0 8px 30px rgba(0,0,0,.5);';
      let a=document.createElement('audio'); a.src=src; a.controls=false; a.autoplay=true; a.preload='metadata'; a.setAttribute('controlsList','nodownload noplaybackrate');
      a.oncontextmenu=function(e){try{e.preventDefault();}catch(_){} return false;};
      function makeBtn(txt){let b=document.createElement('button'); b.type='button'; b.textContent=txt; b.style.cssText='height:34px;min-width:42px;border:0;border-radius:4px;background:rgba(255,255,255,.18);color:#fff;font-size:16px;cursor:pointer;'; return b;}
      let btn=makeBtn('❚❚'); let rew=makeBtn('-10s'); let fwd=makeBtn('+10s'); let mute=makeBtn('🔊'); mute.title='Mute / Unmute';
      let track=document.createElement('div'); track.title='Seek'; track.style.cssText='position:relative;flex:1;height:22px;border-radius:20px;background:rgba(255,255,255,.28);cursor:pointer;';
      let fill=document.createElement('div'); fill.style.cssText='position:absolute;left:0;top:0;bottom:0;width:0%;border-radius:20px;background:#fff;';
      track.appendChild(fill);
      let t=document.createElement('div'); t.textContent='0:00 / 0:00'; t.style.cssText='min-width:96px;color:#fff;font:14px Arial;text-align:right';
      function fmt(s){s=isFinite(s)?Math.max(0,s):0;let m=Math.floor(s/60),x=Math.floor(s%60);return m+':'+(x<10?'0':'')+x;}
      function dur(){return isFinite(a.duration)&&a.duration>0?a.duration:0;}
      function sync(){let d=dur(),c=a.currentTime||0; fill.style.width=(d?c/d*100:0)+'%'; t.textContent=fmt(c)+' / '+fmt(d); btn.textContent=a.paused?'▶':'❚❚'; mute.textContent=a.muted?'🔇':'🔊';}
      function seekBy(sec){let d=dur(); if(!d)return; try{a.currentTime=Math.max(0,Math.min(d,(a.currentTime||0)+sec));}catch(_){} sync();}
      btn.onclick=function(e){try{e.preventDefault();}catch(_){} if(a.paused)a.play(); else a.pause(); sync();};
      rew.onclick=function(e){try{e.preventDefault();}catch(_){} seekBy(-10);}; fwd.onclick=function(e){try{e.preventDefault();}catch(_){} seekBy(10);};
      mute.onclick=function(e){try{e.preventDefault();}catch(_){} a.muted=!a.muted; sync();};
      track.addEventListener('click',function(e){let d=dur(); if(!d)return; let r=track.getBoundingClientRect(); try{a.currentTime=Math.max(0,Math.min(1,(e.clientX-r.left)/(r.width||1)))*d;}catch(_){} sync();},true);
      ['timeupdate','loadedmetadata','durationchange','play','pause','ended','seeked','volumechange'].forEach(function(n){a.addEventListener(n,sync);});
      box.addEventListener('contextmenu',function(e){e.preventDefault();return false;},true);
      box.appendChild(a);box.appendChild(btn);box.appendChild(rew);box.appendChild(track);box.appendChild(fwd);box.appendChild(t);box.appendChild(mute);setTimeout(function(){try{a.play();}catch(_){} sync();},200); return box;
    }

    function showVideo(src){let ov=makeOverlay('cymezo-offline-video-overlay','rgba(0,0,0,.94)'); Array.from(ov.children).forEach(x=>{if(x.tagName!=='BUTTON')x.remove();}); ov.appendChild(makeVideo(src)); ov.style.display='flex';}
    function showAudio(src){let ov=makeOverlay('cymezo-offline-audio-overlay','rgba(0,0,0,.72)'); Array.from(ov.children).forEach(x=>{if(x.tagName!=='BUTTON')x.remove();}); ov.appendChild(makeAudio(src)); ov.style.display='flex';}
    window.__CymeZoPlayOfflineAudio=function(src){showAudio(src);};
    const nativeOpen=window.open; window.open=function(u,n,f){let a=audioFor(u); if(a){showAudio(a);return null;} let v=videoForText(u); if(v){showVideo(v);return null;} return nativeOpen.call(window,u,n,f);};
    const NativeAudio=window.Audio; if(NativeAudio){window.Audio=function(src){let a=new NativeAudio(); if(src)a.src=audioFor(src)||src; return a;}; window.Audio.prototype=NativeAudio.prototype;}
    function hookProto(proto,prop,fn){try{let d=Object.getOwnPropertyDescriptor(proto,prop); if(!d||!d.set||d.__ppHooked)return; Object.defineProperty(proto,prop,{get:d.get,set:function(v){return d.set.call(this,fn.call(this,v));},configurable:true,enumerable:d.enumerable}); Object.getOwnPropertyDescriptor(proto,prop).__ppHooked=true;}catch(_){} }
    try{hookProto(HTMLMediaElement.prototype,'src',function(v){return audioFor(v)||videoForText(v)||v;});}catch(_){ }
    try{hookProto(HTMLSourceElement.prototype,'src',function(v){return audioFor(v)||videoForText(v)||v;});}catch(_){ }
    try{hookProto(HTMLAudioElement.prototype,'src',function(v){return audioFor(v)||v;});}catch(_){ }
    try{hookProto(HTMLIFrameElement.prototype,'src',function(v){return videoForText(v)||v;});}catch(_){ }
    try{hookProto(HTMLEmbedElement.prototype,'src',function(v){return videoForText(v)||v;});}catch(_){ }
    try{hookProto(HTMLObjectElement.prototype,'data',function(v){return videoForText(v)||v;});}catch(_){ }
    try{hookProto(HTMLAnchorElement.prototype,'href',function(v){return audioFor(v)||v;});}catch(_){ }
    const oldSet=Element.prototype.setAttribute; Element.prototype.setAttribute=function(name,value){try{let tag=(this.tagName||'').toLowerCase(); if(/^src$/i.test(name||'')){ if(tag==='audio'||tag==='source'||tag==='video') value=audioFor(value)||videoForText(value)||value; else if(/^(iframe|embed)$/i.test(tag)) value=videoForText(value)||value; } else if(/^href$/i.test(name||'') && tag==='a'){ value=audioFor(value)||value; } else if(/^data$/i.test(name||'') && tag==='object') value=videoForText(value)||value; }catch(_){} return oldSet.call(this,name,value);};
    function patchEl(el){try{let tag=(el.tagName||'').toLowerCase(); ['src','href','data'].forEach(function(a){let v=el.getAttribute&&el.getAttribute(a); if(!v)return; if(a==='href'&&tag==='a'){let av=audioFor(v); if(av){el.setAttribute(a,av); return;}} if(tag==='audio'||tag==='source'){let av=audioFor(v); if(av){el.setAttribute(a,av); try{el.load&&el.load();}catch(_){} return;}} let vv=videoForText(v); if(vv){ if(/^(iframe|embed|object)$/i.test(tag)) el.replaceWith(makeVideo(vv)); else if(tag==='video'||tag==='source') el.setAttribute(a,vv); } });}catch(_){} }
    function replace(root){try{(root||document).querySelectorAll('audio,video,source,a,iframe,embed,object').forEach(patchEl);}catch(_){} }
    document.addEventListener('click',function(ev){try{let node=ev.target.closest('[onclick],a,button,img,div,span,area'); if(!node)return; let text=(node.getAttribute('onclick')||'')+' '+(node.getAttribute('href')||'')+' '+(node.getAttribute('src')||'')+' '+(node.getAttribute('data')||'')+' '+(node.outerHTML||''); let a=audioFor(text); if(a){ev.preventDefault();ev.stopImmediatePropagation();showAudio(a);return false;} let v=videoForText(text); if(v){ev.preventDefault();ev.stopImmediatePropagation();showVideo(v);return false;}}catch(_){}},true);
    function scan(){replace(document);} setInterval(scan,700); if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',scan); else scan(); new MutationObserver(m=>{for(const x of m){for(const n of x.addedNodes){if(n.nodeType===1)replace(n);}}}).observe(document.documentElement||document,{subtree:true,childList:true,attributes:true,attributeFilter:['src','href','data']});
  }catch(e){console.warn('CymeZo offline media injector failed',e);}
})();"
.Replace("__PAYLOAD__", payload);
}

    /// <summary>
    /// StartAudioDiagnostic, AudioDiag and the JSON message path all append to this one file, and
    /// nothing in this class truncates it.
    /// </summary>
    public string AudioDebugLogPath => Path.Combine(AppPaths.Logs, "audio_debug.log");

    /// <summary>
    /// Appends one block describing the offline audio state for bookId: the paths, whether the
    /// index file exists, every map key and value up to a limit, and the audio.json manifest
    /// entries. The block is built in memory and written with a single append, so a failure before
    /// that point writes nothing at all. Every exception, including a failed write, is swallowed,
    /// so calling this cannot interrupt the caller.
    /// </summary>
    public void StartAudioDiagnostic(string bookId, string folder, string indexPath)
    {
        try
        {
            // The folder is created first so that the append at the end does not fail on a fresh
            // install where the logs folder is absent.
            Directory.CreateDirectory(AppPaths.Logs);
            var sb = new StringBuilder();
            sb.AppendLine("============================================================");
            // The timestamp uses the round-trip "O" format with offset, the same format AudioDiag
            // stamps on each line, so header blocks and message lines read alike.
            sb.AppendLine($"CymeZo WebView2 Audio Diagnostic v2.9.120w | {DateTimeOffset.Now:O}");
            sb.AppendLine($"BookId: {bookId}");
            sb.AppendLine($"Folder: {folder}");
            sb.AppendLine($"Index: {indexPath}");
            // A false value here explains a page that never loaded, before any audio lookup is
            // even attempted.
            sb.AppendLine($"Index exists: {File.Exists(indexPath)}");
            sb.AppendLine($"OfflineAudio dir: {Path.Combine(AppPaths.OfflineAudio, bookId)}");
            sb.AppendLine($"Audio manifest: {Path.Combine(AppPaths.OfflineAudio, bookId, "audio.json")}");
            // This is the same call BuildOfflineMediaScript makes for the same book, so the logged
            // keys are what the media script would embed if built now.
            var map = BuildOfflineAudioMap(bookId);
            sb.AppendLine($"OfflineAudio map keys: {map.Count}");
            int n = 0;
            // Only the first 80 entries are written, which keeps one block bounded, while the
            // count line above still reports the full total. Each entry gets two lines under the
            // same 1-based index, e.g. MAP[1] key=... followed by MAP[1] val=....
            foreach (var kv in map.Take(80))
            {
                n++;
                sb.AppendLine($"MAP[{n}] key={kv.Key}");
                sb.AppendLine($"MAP[{n}] val={kv.Value}");
            }
            // This is the same path already printed as the audio manifest line above.
            var manifestPath = Path.Combine(AppPaths.OfflineAudio, bookId, "audio.json");
            if (File.Exists(manifestPath))
            {
                try
                {
                    // A JSON null document becomes an empty manifest. A malformed file throws into
                    // the inner catch, which logs the message, and the block is still written
                    // afterwards.
                    var manifest = JsonSerializer.Deserialize<AudioManifest>(File.ReadAllText(manifestPath), _json) ?? new AudioManifest();
                    // The full item count is logged even though the loop below shows at most 80
                    // items.
                    sb.AppendLine($"Manifest items: {manifest.Items.Count}");
                    int i = 0;
                    foreach (var item in manifest.Items.Take(80))
                    {
                        i++;
                        // A blank FileName gives an empty local path, and then exists= reports
                        // False without checking the disk.
                        var local = string.IsNullOrWhiteSpace(item.FileName) ? "" : Path.Combine(AppPaths.OfflineAudio, bookId, item.FileName);
                        sb.AppendLine($"ITEM[{i}] downloaded={item.Downloaded} fileName={item.FileName} exists={(!string.IsNullOrWhiteSpace(local) && File.Exists(local))}");
                        sb.AppendLine($"ITEM[{i}] original={item.OriginalUrl}");
                        sb.AppendLine($"ITEM[{i}] resolved={item.ResolvedUrl}");
                    }
                }
                catch (Exception mex) { sb.AppendLine("Manifest read error: " + mex.Message); }
            }
            else sb.AppendLine("Manifest file not found.");
            // This is the only write in the method, and it happens after the whole block, manifest
            // section included, has been assembled.
            File.AppendAllText(AudioDebugLogPath, sb.ToString(), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Appends one line of the form [timestamp] [bookId] message. It ensures the logs folder exists
    /// first, so it works even if StartAudioDiagnostic never ran, and any error is swallowed.
    /// </summary>
    public void AudioDiag(string bookId, string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            // The message is written as given; callers that pass page text run it through
            // ShortDiag first so one entry stays on one line.
            File.AppendAllText(AudioDebugLogPath, $"[{DateTimeOffset.Now:O}] [{bookId}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }
    }

    public void AudioDiagFromJson(string bookId, string json)
    {
        try
        {
            // Parse failures and non-string fields both reach the catch below, so every bad
            // message still leaves a log line.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only messages tagged cymezoAudioDiag:true are logged, and any other web message is
            // dropped silently. If a field is present but not a string, GetString throws, and the
            // catch logs it as a parse error.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cymezoAudioDiag", out var tagEl) || tagEl.ValueKind != JsonValueKind.True) return;
            string kind = root.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
            string value = root.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
            string tag = root.TryGetProperty("tag", out var t) ? t.GetString() ?? "" : "";
            // Matching uses the full value, which the page already capped at 2000 characters,
            // while the log shows only the ShortDiag form of at most 600.
            var match = MatchOfflineAudioDiagnostic(bookId, value);
            AudioDiag(bookId, $"JS kind={kind} tag={tag} value={ShortDiag(value)} match={(string.IsNullOrWhiteSpace(match) ? "NO" : "YES -> " + match)}");
        }
        catch (Exception ex) { AudioDiag(bookId, "JS parse error: " + ex.Message + " raw=" + ShortDiag(json)); }
    }

    /// <summary>
    /// Public wrapper that returns exactly the map the media script would embed for this book.
    /// </summary>
    public Dictionary<string, string> BuildOfflineAudioDiagnosticMap(string bookId) => BuildOfflineAudioMap(bookId);

    /// <summary>
    /// Each call rebuilds the whole audio map before matching, so each diagnostic message costs one
    /// full BuildOfflineAudioMap.
    /// </summary>
    public string MatchOfflineAudioDiagnostic(string bookId, string requestUrl) => MatchAudioUrl(requestUrl, BuildOfflineAudioMap(bookId));

    /// <summary>
    /// Mirrors looksAudio in the diagnostic script, with the same extension list, the same
    /// mediafire check, and the same rule of "audio" plus download, play or sound. The host and the
    /// page therefore agree on what counts as a candidate.
    /// </summary>
    public bool IsLikelyAudioDiagnosticCandidate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The text is decoded from HTML entities and then from JS escapes, so markup such as
        // "&amp;" or "\/" still matches. Lowercasing lets the extension test ignore case.
        var u = DecodeJsUrlText(WebUtility.HtmlDecode(text)).ToLowerInvariant();
        // An extension counts only when followed by ?, #, a quote, <, >, whitespace, ) or the end
        // of the text. So "a.mp3?x=1" and "'a.mp3'" match, while "a.mp3x" and "a.mp3/b" do not.
        // The last rule needs "audio" together with one of three words, so "audio-download"
        // matches but a bare "audio" does not.
        return Regex.IsMatch(u, @"\.(mp3|m4a|wav|ogg|aac|flac)(\?|#|['""<>\s)]|$)") ||
               u.Contains("mediafire.com") ||
               (u.Contains("audio") && (u.Contains("download") || u.Contains("play") || u.Contains("sound")));
    }

    /// <summary>
    /// Returns a watcher that changes no URL. Each wrapped call still runs the native function with
    /// its original arguments and only posts {cymezoAudioDiag:true, kind, value, tag} through
    /// chrome.webview when looksAudio accepts the text. Value and tag are cut to 2000 characters
    /// before posting. That message shape is exactly what AudioDiagFromJson checks and reads.
    /// </summary>
    public string BuildAudioDiagnosticScript(string bookId)
    {
        // Only bookId is serialized, with default options, so the script finds it as
        // PP_DIAG.bookId and reports it in the first script-installed message.
        var payload = JsonSerializer.Serialize(new { bookId });
        // The script listens in the capture phase for seven pointer, mouse and touch events, so
        // one user click can post several messages with different kinds. It also wraps
        // HTMLMediaElement.play to report currentSrc, and scans added nodes together with their
        // descendants. If setup throws, it posts kind script-error with the exception text so the
        // failure still reaches the log.
        return
@"(() => {
  try {
    if (window.__CymeZoAudioDiagnosticInstalled) return;
    window.__CymeZoAudioDiagnosticInstalled = true;
    const PP_DIAG = __PAYLOAD__;
    function safe(v){try{return String(v||'').slice(0,2000);}catch(_){return '';}}
    function post(kind,value,tag){try{ if(window.chrome && chrome.webview){ chrome.webview.postMessage({cymezoAudioDiag:true,kind:kind,value:safe(value),tag:safe(tag||'')}); } }catch(_){} }
    function looksAudio(v){try{let s=safe(v).replace(/\\\//g,'/').replace(/&amp;/g,'&').toLowerCase(); return /\.(mp3|m4a|wav|ogg|aac|flac)(\?|#|['\x22<>\s)]|$)/i.test(s) || s.indexOf('mediafire.com')>=0 || (s.indexOf('audio')>=0 && (s.indexOf('download')>=0||s.indexOf('play')>=0||s.indexOf('sound')>=0));}catch(_){return false;}}
    post('script-installed','book='+PP_DIAG.bookId,location.href);
    const nativeOpen = window.open;
    window.open = function(u,n,f){ if(looksAudio(u)) post('window.open',u,'window'); return nativeOpen.apply(window,arguments); };
    const NativeAudio = window.Audio;
    if (NativeAudio) {
      window.Audio = function(src){ if(looksAudio(src)) post('new Audio()',src,'Audio'); return new NativeAudio(src); };
      window.Audio.prototype = NativeAudio.prototype;
    }
    const oldSet = Element.prototype.setAttribute;
    Element.prototype.setAttribute = function(name,value){ try{ if(/^(src|href|data)$/i.test(name||'') && looksAudio(value)) post('setAttribute '+name,value,this.tagName||''); }catch(_){} return oldSet.apply(this,arguments); };
    function scanEl(el,kind){try{ if(!el || !el.getAttribute) return; let tag=el.tagName||''; ['src','href','data','onclick'].forEach(a=>{let v=el.getAttribute(a); if(looksAudio(v)) post(kind+' '+a,v,tag);}); }catch(_){} }
    function scanAll(kind){try{document.querySelectorAll('audio,source,video,a,iframe,embed,object,img,area,button,div,span').forEach(el=>scanEl(el,kind));}catch(_){} }
    ['click','mousedown','mouseup','touchstart','touchend','pointerdown','pointerup'].forEach(evName=>{
      document.addEventListener(evName,function(ev){try{let node=ev.target&&ev.target.closest?ev.target.closest('[onclick],a,button,img,div,span,area,audio,source,video,iframe,embed,object'):ev.target; if(!node)return; let tag=node.tagName||''; let text=(node.getAttribute&&((node.getAttribute('onclick')||'')+' '+(node.getAttribute('href')||'')+' '+(node.getAttribute('src')||'')+' '+(node.getAttribute('data')||'')))+' '+(node.outerHTML||''); if(looksAudio(text)) post('event '+evName,text,tag);}catch(_){}},true);
    });
    try{HTMLMediaElement.prototype.play = (function(old){return function(){try{let v=this.currentSrc||this.src||this.getAttribute('src')||''; if(looksAudio(v)) post('media.play',v,this.tagName||'');}catch(_){} return old.apply(this,arguments);};})(HTMLMediaElement.prototype.play);}catch(_){}
    if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',()=>scanAll('domcontent')); else scanAll('initial');
    new MutationObserver(m=>{try{for(const x of m){for(const n of x.addedNodes){if(n.nodeType===1){scanEl(n,'mutate'); if(n.querySelectorAll)n.querySelectorAll('audio,source,video,a,iframe,embed,object,img,area,button,div,span').forEach(el=>scanEl(el,'mutate-child'));}}}}catch(_){}}).observe(document.documentElement||document,{subtree:true,childList:true,attributes:true,attributeFilter:['src','href','data','onclick']});
  } catch(e) { try{ if(window.chrome && chrome.webview) chrome.webview.postMessage({cymezoAudioDiag:true,kind:'script-error',value:String(e),tag:''}); }catch(_){} }
})();".Replace("__PAYLOAD__", payload);
    }

    /// <summary>
    /// Turns CR and LF into spaces so one message stays on one log line, then cuts long text.
    /// Example: a 1000-character value becomes its first 600 characters followed by "...". Null or
    /// empty input gives an empty string.
    /// </summary>
    private static string ShortDiag(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        value = value.Replace("\r", " ").Replace("\n", " ");
        // A value of exactly 600 characters is returned whole, with no trailing dots.
        return value.Length <= 600 ? value : value.Substring(0, 600) + "...";
    }

/// <summary>
/// Recursively deletes the runtime video folder and recreates it empty, so the path exists
/// afterwards even if it did not before. Errors are swallowed.
/// </summary>
public void ClearOfflineVideoRuntimeCache()
    {
        try
        {
            // If a file inside is in use, Delete throws and the catch skips CreateDirectory, so
            // the folder may be left partly deleted until the next call.
            if (Directory.Exists(AppPaths.OfflineVideoRuntime)) Directory.Delete(AppPaths.OfflineVideoRuntime, true);
            Directory.CreateDirectory(AppPaths.OfflineVideoRuntime);
        }
        catch { }
    }

}
