/*
 * Builds a per-site JavaScript snippet that overrides browser APIs so pages read slightly altered
 * device details: navigator values, canvas and WebGL pixels and strings, audio data, screen area
 * and text widths. A random key held by the instance and the site name go through an HMAC to give
 * a 32-bit seed. ScriptFor writes that seed into the script, where it drives an xorshift
 * generator. The noise therefore repeats for one site on one instance and changes once a new
 * instance draws a new key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BravaRio.Core.Shields;

public sealed class FingerprintGuard
{
    /// <summary>
    /// The whole script sits in an outer try/catch, and a non-configurable window flag stops a
    /// second injection from wrapping the APIs twice. Canvases larger than 4e6 pixels are exported
    /// unchanged. getImageData flips length&gt;&gt;13 bytes, with a minimum of one: a 100x100 image
    /// has 40000 bytes, so 40000&gt;&gt;13 gives 4 flips.
    /// </summary>
    private const string Script = "(()=>{try{\nif(window.__neoFp)return;Object.defineProperty(window,'__neoFp',{value:1});\nlet s=__SEED__>>>0;const rnd=()=>{s^=s<<13;s>>>=0;s^=s>>>17;s^=s<<5;s>>>=0;return s/4294967296;};\nconst def=(o,p,v)=>{try{Object.defineProperty(o,p,{get:()=>v,configurable:true});}catch(e){}};\nconst N=Navigator.prototype;\ndef(N,'hardwareConcurrency',[2,4,8][Math.floor(rnd()*3)]);\nif('deviceMemory' in N)def(N,'deviceMemory',8);\ndef(N,'plugins',Object.create(PluginArray.prototype));\n// Canvas: winziges Rauschen in wenigen Pixeln, bevor Bilddaten die Seite verlassen\nconst noise=(ctx,w,h)=>{try{if(!w||!h)return;const d=getImg.call(ctx,0,0,w,h);const n=Math.max(1,Math.floor(w*h/2000));\nfor(let i=0;i<n;i++){const p=(Math.floor(rnd()*w*h))*4;d.data[p]^=1;d.data[p+1]^=(rnd()<.5?1:0);}ctx.putImageData(d,0,0);}catch(e){}};\nconst C=HTMLCanvasElement.prototype,toURL=C.toDataURL,toBlob=C.toBlob,getImg=CanvasRenderingContext2D.prototype.getImageData;\nconst farble=c=>{try{if(c.width*c.height>4e6)return c;const k=document.createElement('canvas');k.width=c.width;k.height=c.height;\nconst x=k.getContext('2d');x.drawImage(c,0,0);noise(x,k.width,k.height);return k;}catch(e){return c;}};\nC.toDataURL=function(...a){return toURL.apply(farble(this),a);};\nC.toBlob=function(...a){return toBlob.apply(farble(this),a);};\nCanvasRenderingContext2D.prototype.getImageData=function(...a){const d=getImg.apply(this,a);try{const n=Math.max(1,d.data.length>>13);\nfor(let i=0;i<n;i++){const p=Math.floor(rnd()*(d.data.length>>2))*4;d.data[p]^=1;}}catch(e){}return d;};\n// WebGL: Hersteller/Renderer verallgemeinern, readPixels verrauschen\nfor(const G of [window.WebGLRenderingContext,window.WebGL2RenderingContext]){if(!G)continue;const P=G.prototype,gp=P.getParameter,rp=P.readPixels;\nP.getParameter=function(p){if(p===37445)return 'Google Inc.';if(p===37446)return 'ANGLE (Generic GPU)';return gp.call(this,p);};\nP.readPixels=function(...a){rp.apply(this,a);try{const b=a[6];if(b&&b.length){const n=Math.max(1,b.length>>12);for(let i=0;i<n;i++){b[Math.floor(rnd()*b.length)]^=1;}}}catch(e){}};}\n// Audio: Analyse-Werte minimal verändern\nif(window.AnalyserNode){const A=AnalyserNode.prototype,ff=A.getFloatFrequencyData;A.getFloatFrequencyData=function(arr){ff.call(this,arr);for(let i=0;i<arr.length;i+=97)arr[i]+=(rnd()-.5)*1e-4;};}\nif(window.AudioBuffer){const B=AudioBuffer.prototype,gc=B.getChannelData,done=new WeakSet();B.getChannelData=function(...a){const d=gc.apply(this,a);\nif(!done.has(d)){done.add(d);for(let i=0;i<d.length;i+=211)d[i]+=(rnd()-.5)*1e-7;}return d;};}\n// Bildschirm: verfügbare Größe = Bildschirmgröße (keine Taskleisten-Lage)\ntry{def(Screen.prototype,'availWidth',screen.width);def(Screen.prototype,'availHeight',screen.height);def(Screen.prototype,'availLeft',0);def(Screen.prototype,'availTop',0);}catch(e){}\n// Schriften per Breitenmessung: Breiten leicht variieren\nconst M=CanvasRenderingContext2D.prototype,mt=M.measureText;M.measureText=function(t){const r=mt.call(this,t);try{const w=r.width*(1+(rnd()-.5)*2e-5);\nreturn new Proxy(r,{get:(o,p)=>p==='width'?w:(typeof o[p]==='function'?o[p].bind(o):o[p])});}catch(e){return r;}};\n}catch(e){}})();";

    /// <summary>
    /// Drawn once per instance and used only as the HMAC key, so seeds hold steady for the life of
    /// the instance and differ between instances.
    /// </summary>
    private readonly byte[] _sessionKey = RandomNumberGenerator.GetBytes(32);

    // Stable per site within a session, different between sessions; always odd so the xorshift state is never zero.
    public uint SeedFor(string site)
    {
        // The same site string always gives the same hash under this key, so each page load of
        // that site gets the same seed.
        byte[] hash = HMACSHA256.HashData(_sessionKey, Encoding.UTF8.GetBytes(site));
        // Takes the first four hash bytes as an unsigned integer and sets the lowest bit. For
        // example, 0x1234ABCC becomes 0x1234ABCD, while an odd value stays unchanged.
        return BitConverter.ToUInt32(hash, 0) | 1u;
    }

    public string ScriptFor(string site)
    {
        // Invariant formatting writes plain decimal digits such as 305441741 with no group
        // separators, so the result is always a valid JavaScript number literal; the script's >>>0
        // then keeps it an unsigned 32-bit value.
        return Script.Replace("__SEED__", SeedFor(site).ToString(CultureInfo.InvariantCulture));
    }
}
