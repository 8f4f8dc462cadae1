/*
 * Manages graphics override profiles. Preset and custom values are held in a Values record,
 * persisted through BepInEx config entries, and pushed into Unity QualitySettings and the game's
 * static controllers by Native. The first Apply captures the pre-override state and base
 * resolution so that Restore can put it back. While a profile is active, LateUpdate rewrites the
 * post-effect, shadow and cloud statics every frame. Harmony postfixes on the game's own option
 * Apply and window close schedule a full reapply 0.15 s later. Draw renders the IMGUI panel, and
 * static properties expose the vegetation, swarm and particle-distance choices of the active
 * profile.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using SyteTo;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SolvaRio
{
public sealed class GraphicsSettings : MonoBehaviour
{
    /// <summary>
    /// A flat snapshot of every setting. Copy is a MemberwiseClone, which gives a full copy because
    /// every field is a value type.
    /// </summary>
    internal sealed class Values
    {
        public int texture,aa,aniso,fps,resolution,bloom;
        public float lod,shadowDistance,dof,effectDistance;
        public bool shadows,vsync,post,ssao,fxaa,clouds,nephogram,vegetation,swarm;
        public Values Copy(){return (Values)MemberwiseClone();}
    }
    static GraphicsSettings instance;
    ConfigEntry<bool> enabledOverride;
    ConfigEntry<int> texture,aa,aniso,fps,resolution,bloom,baseWidth,baseHeight;
    ConfigEntry<float> lod,distance,dof,effectDistance;
    ConfigEntry<bool> shadows,vsync,post,ssao,fxaa,clouds,nephogram,vegetation,swarm;
    string profile="Normal";
    /// <summary>
    /// pendingNative and reapplyAt hold a deferred reapply that NativeOptionsChanged sets and
    /// LateUpdate consumes.
    /// </summary>
    bool customOpen,pendingNative;float reapplyAt;
    bool oldTerrainShadow;
    int oldNativeShadowMode,oldVsyncCount,oldAppFps;
    ShadowQuality oldUnityShadow;
    /// <summary>
    /// active is the profile currently enforced and is null when none is. original is captured
    /// once, on the first Apply, and is what Restore returns to.
    /// </summary>
    Values active,original;
    /// <summary>
    /// The reference resolution that the resolution percentage scales.
    /// </summary>
    int oldWidth,oldHeight;
    bool oldFullscreen;
    bool screenOpen,effectsOpen,detailsOpen;
    /// <summary>
    /// Falls back to the live screen size until a reference resolution has been captured.
    /// </summary>
    internal static int ReferenceWidth{get{return instance!=null&&instance.oldWidth>0?instance.oldWidth:Screen.width;}}
    internal static int ReferenceHeight{get{return instance!=null&&instance.oldHeight>0?instance.oldHeight:Screen.height;}}
    /// <summary>
    /// Maps the panel's grid index (Potato, Low, Normal, High) to preset ids 2, 1, 0, 3. Draw
    /// handles Custom (index 4) itself, so only 0–3 arrive here.
    /// </summary>
    internal static int ProfileId(int displayIndex)
    {return new int[]{2,1,0,3}[displayIndex];}

    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(GameOption),"Apply"),postfix:new HarmonyMethod(typeof(GraphicsSettings),"NativeOptionsChanged"));
        h.Patch(AccessTools.Method(typeof(UIOptionWindow),"_OnClose"),postfix:new HarmonyMethod(typeof(GraphicsSettings),"NativeOptionsChanged"));
    }
    /// <summary>
    /// Runs only while a profile is active. The 0.15 s delay in unscaled time lets the game finish
    /// writing its own options before ReapplyNative overwrites them.
    /// </summary>
    static void NativeOptionsChanged(){if(instance==null||instance.active==null)return;instance.pendingNative=true;instance.reapplyAt=Time.unscaledTime+.15f;}

    /// <summary>
    /// Re-pushes the active values and scaled resolution. Unlike Apply, it keeps the current
    /// fullscreen flag and saves nothing.
    /// </summary>
    void ReapplyNative()
    {
        if(active==null)return;
        Native(active);
        // Integer scaling, floored at 640×360: for example 1920 at 85% gives 1920*85/100 = 1632.
        int w=Math.Max(640,oldWidth*active.resolution/100),h=Math.Max(360,oldHeight*active.resolution/100);
        if(Screen.width!=w||Screen.height!=h)Screen.SetResolution(w,h,Screen.fullScreen);
    }
    /// <summary>
    /// True only when an active profile turns vegetation off, the plugin is ready and the menu demo
    /// is not running. HideSwarm follows the same pattern.
    /// </summary>
    internal static bool HideVegetation{get{return instance!=null&&instance.active!=null&&!instance.active.vegetation&&UtilitiesPlugin.Ready&&!DSPGame.IsMenuDemo;}}
    internal static bool HideSwarm{get{return instance!=null&&instance.active!=null&&!instance.active.swarm&&UtilitiesPlugin.Ready&&!DSPGame.IsMenuDemo;}}
    /// <summary>
    /// 0 when no profile is active, which the config description defines as unlimited.
    /// </summary>
    internal static float EffectDistance{get{return instance!=null&&instance.active!=null?instance.active.effectDistance:0f;}}
    /// <summary>
    /// Returns a copy with the texture mip limit forced to 0. Apply sends every profile through
    /// this, so no texture reduction ever reaches Native.
    /// </summary>
    internal static Values SafeProfile(Values requested)
    {Values v=requested.Copy();v.texture=0;return v;}

    /// <summary>
    /// Ids match Profile's names: 1 Low, 2 Potato, 3 High. Example: Potato gives 50% resolution,
    /// LOD bias 0.15, a 60 m particle distance, and no vegetation or swarm. High gives 100%
    /// resolution, 4× MSAA, forced anisotropic filtering, 400 shadow distance and every effect on.
    /// Id 0 is never applied, because Profile calls Restore for it.
    /// </summary>
    internal static Values Preset(int id)
    {
        return new Values{texture=0,aa=id==3?4:0,aniso=id==3?2:0,fps=0,
            resolution=id==2?50:id==1?85:100,
            lod=id==2?.15f:id==1?.65f:2f,shadowDistance=id==3?400:0,
            shadows=id==3,vsync=false,post=id==3,ssao=id==3,fxaa=id==3,bloom=id==3?2:0,dof=id==3?1:0,
            clouds=id==3,nephogram=id==3,vegetation=id!=2,swarm=id!=2,effectDistance=id==2?60f:id==1?200f:0f};
    }

    /// <summary>
    /// Binds every entry before Apply runs, because Apply reads baseWidth, baseHeight and
    /// enabledOverride while capturing.
    /// </summary>
    void Awake()
    {
        instance=this;var c=UtilitiesPlugin.Instance.Config;
        baseWidth=c.Bind("Graphics","ReferenceWidth",0,"Captured screen width before Utilities resolution overrides; prevents repeated reduction after restart.");baseHeight=c.Bind("Graphics","ReferenceHeight",0,"Captured screen height before Utilities resolution overrides.");
        enabledOverride=c.Bind("Graphics","OverrideGraphics",false,"Enable saved rendering overrides.");
        texture=c.Bind("Graphics","TextureMipLimit",0,new ConfigDescription("Legacy key; active profiles force 0 to preserve DSP item icons.",new AcceptableValueRange<int>(0,3)));
        aa=c.Bind("Graphics","AntiAliasing",0,"MSAA 0/2/4/8.");aniso=c.Bind("Graphics","AnisotropicFiltering",1,"0 off, 1 per texture, 2 forced.");
        fps=c.Bind("Graphics","FrameRateLimit",0,new ConfigDescription("0 uncapped.",new AcceptableValueRange<int>(0,360)));
        resolution=c.Bind("Graphics","ResolutionPercent",100,new ConfigDescription("Full screen resolution scale, including UI.",new AcceptableValueRange<int>(50,100)));
        lod=c.Bind("Graphics","LODBias",1f,new ConfigDescription("Unity LOD bias (custom DSP meshes may use their own LOD).",new AcceptableValueRange<float>(.15f,4)));
        distance=c.Bind("Graphics","ShadowDistance",150f,new ConfigDescription("Shadow distance.",new AcceptableValueRange<float>(0,1000)));
        shadows=c.Bind("Graphics","Shadows",true,"Native DSP and Unity shadows.");vsync=c.Bind("Graphics","VSync",false,"VSync.");
        post=c.Bind("Effects","PostProcessing",true,"Native DSP postprocessing master switch.");ssao=c.Bind("Effects","AmbientOcclusion",true,"Native DSP ambient occlusion.");fxaa=c.Bind("Effects","FXAA",true,"Native DSP FXAA.");bloom=c.Bind("Effects","Bloom",2,new ConfigDescription("0 off, 1 low, 2 full.",new AcceptableValueRange<int>(0,2)));dof=c.Bind("Effects","DepthOfField",1f,new ConfigDescription("Native DSP depth of field.",new AcceptableValueRange<float>(0,1.25f)));
        clouds=c.Bind("Effects","CloudParticles",true,"Native cloud particles.");nephogram=c.Bind("Effects","CloudLayer",true,"Native cloud layer.");
        vegetation=c.Bind("Details","Vegetation",true,"Render vegetation. Does not remove trees/rocks, resources or collisions.");swarm=c.Bind("Details","SolarSails",true,"Render swarm sails in universe view. Editor and starmap remain visible; simulation unchanged.");
        effectDistance=c.Bind("Details","ParticleDistance",0f,new ConfigDescription("0 unlimited; otherwise hide distant ParticleSystemRenderer visuals, keeping simulation and UI effects.",new AcceptableValueRange<float>(0,1000)));
        // With the override already enabled, Apply takes the saved reference size (if at least
        // 640×360) instead of the current, possibly already scaled, screen size.
        if(enabledOverride.Value)Apply(Read(),"Saved");
    }
    Values Read()
    {return new Values{texture=texture.Value,aa=aa.Value,aniso=aniso.Value,fps=fps.Value,resolution=resolution.Value,lod=lod.Value,shadowDistance=distance.Value,shadows=shadows.Value,vsync=vsync.Value,post=post.Value,ssao=ssao.Value,fxaa=fxaa.Value,bloom=bloom.Value,dof=dof.Value,clouds=clouds.Value,nephogram=nephogram.Value,vegetation=vegetation.Value,swarm=swarm.Value,effectDistance=effectDistance.Value};}
    void Store(Values v)
    {texture.Value=v.texture;aa.Value=v.aa;aniso.Value=v.aniso;fps.Value=v.fps;resolution.Value=v.resolution;lod.Value=v.lod;distance.Value=v.shadowDistance;shadows.Value=v.shadows;vsync.Value=v.vsync;post.Value=v.post;ssao.Value=v.ssao;fxaa.Value=v.fxaa;bloom.Value=v.bloom;dof.Value=v.dof;clouds.Value=v.clouds;nephogram.Value=v.nephogram;vegetation.Value=v.vegetation;swarm.Value=v.swarm;effectDistance.Value=v.effectDistance;}
    /// <summary>
    /// Reads live game and Unity state. Resolution, vegetation, swarm and particle distance are not
    /// read from the game and are set to the neutral 100 / true / true / 0.
    /// </summary>
    Values Capture()
    {
        // FPS menu stores 1000 for uncapped while keeping -1 in Application.
        return new Values{texture=QualitySettings.globalTextureMipmapLimit,aa=QualitySettings.antiAliasing,aniso=(int)QualitySettings.anisotropicFiltering,fps=FPSController.targetFPS>=1000?0:(int)FPSController.targetFPS,resolution=100,lod=QualitySettings.lodBias,shadowDistance=QualitySettings.shadowDistance,shadows=PostEffectController.shadowMode!=1,vsync=FPSController.vSync,post=PostEffectController.masterToggle,ssao=PostEffectController.ssaoOn,fxaa=PostEffectController.aaOn,bloom=PostEffectController.bloomLevel,dof=PostEffectController.dofBlurStrength,clouds=CloudSimulator.renderCloudParticles,nephogram=CloudSimulator.renderNephogram,vegetation=true,swarm=true,effectDistance=0};
    }
    /// <summary>
    /// Writes every field. An fps of 0 becomes -1 for Application and 1000 for FPSController, which
    /// is the reverse of Capture's mapping. Shadows switch Unity ShadowQuality, the game's
    /// shadowMode (0 on, 1 off) and terrain shadow casting together.
    /// </summary>
    static void Native(Values v)
    {
        QualitySettings.globalTextureMipmapLimit=v.texture;QualitySettings.antiAliasing=v.aa;QualitySettings.lodBias=v.lod;QualitySettings.shadowDistance=v.shadowDistance;
        QualitySettings.shadows=v.shadows?ShadowQuality.All:ShadowQuality.Disable;QualitySettings.anisotropicFiltering=(AnisotropicFiltering)v.aniso;
        QualitySettings.vSyncCount=v.vsync?1:0;Application.targetFrameRate=v.fps==0?-1:v.fps;FPSController.vSync=v.vsync;FPSController.targetFPS=v.fps==0?1000:v.fps;
        PostEffectController.masterToggle=v.post;PostEffectController.ssaoOn=v.ssao;PostEffectController.aaOn=v.fxaa;PostEffectController.bloomLevel=v.bloom;PostEffectController.dofBlurStrength=v.dof;
        PostEffectController.shadowMode=v.shadows?0:1;PlanetSimulator.sOptionCastShadow=v.shadows;CloudSimulator.renderCloudParticles=v.clouds;CloudSimulator.renderNephogram=v.nephogram;
    }
    void Apply(Values v,string name)
    {
        v=SafeProfile(v);
        // Besides the Values snapshot, the raw shadow mode, vsync count, application frame rate,
        // Unity shadow quality and terrain shadow flag are kept. Native cannot reproduce those raw
        // values from a Values record, so Restore writes them back after Native(original).
        if(original==null){original=Capture();oldNativeShadowMode=PostEffectController.shadowMode;oldVsyncCount=QualitySettings.vSyncCount;oldAppFps=Application.targetFrameRate;oldUnityShadow=QualitySettings.shadows;oldTerrainShadow=PlanetSimulator.sOptionCastShadow;oldWidth=enabledOverride.Value&&baseWidth.Value>=640?baseWidth.Value:Screen.width;oldHeight=enabledOverride.Value&&baseHeight.Value>=360?baseHeight.Value:Screen.height;oldFullscreen=Screen.fullScreen;}
        // active holds its own copy of the values.
        active=v.Copy();Native(active);
        // Scaled from the captured reference, not from the current screen size, so repeated
        // applies do not shrink the resolution further.
        int w=Math.Max(640,oldWidth*v.resolution/100),h=Math.Max(360,oldHeight*v.resolution/100);
        if(Screen.width!=w||Screen.height!=h)Screen.SetResolution(w,h,oldFullscreen);
        // Persists the reference size, values and enabled flag, then saves, so the next Awake
        // reapplies the same profile.
        baseWidth.Value=oldWidth;baseHeight.Value=oldHeight;profile=name;Store(v);enabledOverride.Value=true;UtilitiesPlugin.Instance.Config.Save();
    }
    /// <summary>
    /// Does nothing before Awake. If nothing was captured, it only clears the override state.
    /// Store(original) writes the captured values back into the config entries, so the custom
    /// controls show them. Passing save = false skips writing the config file.
    /// </summary>
    public static void Restore(bool save=true)
    {
        var g=instance;if(g==null)return;
        if(g.original!=null)
        {Native(g.original);PostEffectController.shadowMode=g.oldNativeShadowMode;QualitySettings.shadows=g.oldUnityShadow;PlanetSimulator.sOptionCastShadow=g.oldTerrainShadow;QualitySettings.vSyncCount=g.oldVsyncCount;Application.targetFrameRate=g.oldAppFps;if(Screen.width!=g.oldWidth||Screen.height!=g.oldHeight)Screen.SetResolution(g.oldWidth,g.oldHeight,g.oldFullscreen);g.Store(g.original);}
        g.active=null;g.pendingNative=false;g.profile="Normal";g.enabledOverride.Value=false;
        // Also resets any DistantEffects components on the same GameObject.
        foreach(var e in g.GetComponents<DistantEffects>())e.Restore();
        if(save)UtilitiesPlugin.Instance.Config.Save();
    }
    void Profile(int id)
    {customOpen=false;if(id==0)Restore();else Apply(Preset(id),new string[]{"Normal","Low","Potato","High"}[id]);}
    /// <summary>
    /// First consumes a due deferred reapply. Then, while a profile is active, it forces the
    /// post-effect, shadow and cloud statics back to the profile every frame, overriding changes
    /// made to them earlier in the frame.
    /// </summary>
    void LateUpdate()
    {
        if(pendingNative&&Time.unscaledTime>=reapplyAt){pendingNative=false;ReapplyNative();}
        if(active!=null)
        {
            PostEffectController.masterToggle=active.post;PostEffectController.ssaoOn=active.ssao;PostEffectController.aaOn=active.fxaa;
            PostEffectController.bloomLevel=active.bloom;PostEffectController.dofBlurStrength=active.dof;PostEffectController.shadowMode=active.shadows?0:1;PlanetSimulator.sOptionCastShadow=active.shadows;CloudSimulator.renderCloudParticles=active.clouds;CloudSimulator.renderNephogram=active.nephogram;
        }
    }
    public static void Draw()
    {
        var g=instance;if(g==null)return;
        GUILayout.Label(L10n.Text("GRAPHICS · active: "+g.profile+" · "+Screen.width+" × "+Screen.height));
        GUILayout.Label(L10n.Text("GPU API: "+SystemInfo.graphicsDeviceType+" · settings affect rendering, not factory ticks."));
        // Passing -1 as the selection makes the grid act as buttons: it returns -1 unless a cell
        // was clicked this frame.
        int p=GUILayout.SelectionGrid(-1,L10n.Text(new string[]{"Potato","Low","Normal","High","Custom"}),5);
        if(p==4)g.customOpen=true;else if(p>=0)g.Profile(ProfileId(p));
        GUILayout.Label(L10n.Text("Normal = your captured settings. Potato = 50% screen size, minimal effects, no vegetation/swarm visuals. Item textures preserved.\nSails still produce power. Editor/starmap stay visible. Utilities windows keep their relative size when resolution changes."));
        // The custom sections appear only after Custom is clicked. Choosing any preset closes them
        // again through Profile.
        if(!g.customOpen)return;
        g.screenOpen=GUILayout.Toggle(g.screenOpen,L10n.Text("Screen and image quality"));
        if(g.screenOpen)
        {
            // The controls edit config entries directly. Nothing reaches the renderer until the
            // Apply button reads them back through Read.
            g.vsync.Value=GUILayout.Toggle(g.vsync.Value,L10n.Text("VSync"));
            GUILayout.Label(L10n.Text("Screen size: "+g.resolution.Value+"%")); g.resolution.Value=Mathf.RoundToInt(GUILayout.HorizontalSlider(g.resolution.Value,50,100));
            GUILayout.Label(L10n.Text("Texture reduction disabled to preserve item icons."));
            GUILayout.Label(L10n.Text("LOD bias: "+g.lod.Value.ToString("0.00"))); g.lod.Value=GUILayout.HorizontalSlider(g.lod.Value,.15f,4);
            // An unrecognised stored sample count shows as Off, because IndexOf returns -1 and
            // Math.Max turns it into 0. The chosen index is mapped back to 0, 2, 4 or 8.
            GUILayout.Label(L10n.Text("MSAA")); g.aa.Value=new int[]{0,2,4,8}[GUILayout.SelectionGrid(Math.Max(0,Array.IndexOf(new[]{0,2,4,8},g.aa.Value)),L10n.Text(new string[]{"Off","2x","4x","8x"}),4)];
            g.aniso.Value=GUILayout.SelectionGrid(Mathf.Clamp(g.aniso.Value,0,2),L10n.Text(new string[]{"Aniso off","Per texture","Forced"}),3);
            // The slider covers 0–240, where 0 means uncapped, even though the config entry
            // accepts up to 360.
            GUILayout.Label(L10n.Text("FPS cap: "+(g.fps.Value==0?"uncapped":g.fps.Value.ToString()))); g.fps.Value=Mathf.RoundToInt(GUILayout.HorizontalSlider(g.fps.Value,0,240));
        }
        g.effectsOpen=GUILayout.Toggle(g.effectsOpen,L10n.Text("DSP effects and shadows"));
        if(g.effectsOpen)
        {
            g.post.Value=GUILayout.Toggle(g.post.Value,L10n.Text("Postprocessing"));
            g.ssao.Value=GUILayout.Toggle(g.ssao.Value,L10n.Text("Ambient occlusion"));
            g.fxaa.Value=GUILayout.Toggle(g.fxaa.Value,L10n.Text("FXAA"));
            GUILayout.Label(L10n.Text("Bloom")); g.bloom.Value=GUILayout.SelectionGrid(g.bloom.Value,L10n.Text(new string[]{"Off","Low","Full"}),3);
            GUILayout.Label(L10n.Text("Depth of field: "+g.dof.Value.ToString("0.00"))); g.dof.Value=GUILayout.HorizontalSlider(g.dof.Value,0,1.25f);
            g.shadows.Value=GUILayout.Toggle(g.shadows.Value,L10n.Text("Native DSP / Unity shadows"));
            GUILayout.Label(L10n.Text("Shadow distance: "+g.distance.Value.ToString("0"))); g.distance.Value=GUILayout.HorizontalSlider(g.distance.Value,0,1000);
            g.clouds.Value=GUILayout.Toggle(g.clouds.Value,L10n.Text("Cloud particles"));
            g.nephogram.Value=GUILayout.Toggle(g.nephogram.Value,L10n.Text("Cloud layer"));
        }
        g.detailsOpen=GUILayout.Toggle(g.detailsOpen,L10n.Text("Extra visual reductions"));
        if(g.detailsOpen)
        {
            g.vegetation.Value=GUILayout.Toggle(g.vegetation.Value,L10n.Text("Vegetation visible (mining/collisions remain)"));
            g.swarm.Value=GUILayout.Toggle(g.swarm.Value,L10n.Text("Swarm sails visible in universe view"));
            GUILayout.Label(L10n.Text("Particle visual distance: "+(g.effectDistance.Value<=0?"unlimited":g.effectDistance.Value.ToString("0")+" m")));
            g.effectDistance.Value=GUILayout.HorizontalSlider(g.effectDistance.Value,0,1000);
            GUILayout.Label(L10n.Text("Distant particles keep simulating; only rendering is hidden. Native/custom GPU meshes may ignore Unity LOD."));
        }
        // Applies whatever the config entries currently hold, under the profile name "Custom".
        if(GUILayout.Button(L10n.Text("Apply manual settings")))g.Apply(g.Read(),"Custom");
    }
}
}
