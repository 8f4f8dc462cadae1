// Stand-in for the game (Assembly-CSharp): rendering settings and draws, the camera and options.
using System.Collections.Generic;
using UnityEngine;

public enum ERenderPlace { Universe, Starmap, Dysonmap }

public class GPUInstancingManager
{
    public bool renderVegetable = true;
    public int specifyPlanet;
    /// <summary>Vegetation draw calls of the last Render: only while renderVegetable is on.</summary>
    public int vegetationDraws;
    public void Render()
    {
        int draws = 0;
        if (renderVegetable) draws = 1;
        vegetationDraws = draws;
    }
}

public class DysonSwarm
{
    /// <summary>Every place the swarm was drawn for, in order.</summary>
    public readonly List<ERenderPlace> Draws = new List<ERenderPlace>();
    public void DrawModel(ERenderPlace place) { Draws.Add(place); }
    public void DrawPost(ERenderPlace place) { Draws.Add(place); }
}

public static class FPSController { public static float targetFPS = 60; public static bool vSync = true; }
public static class PostEffectController
{
    public static int shadowMode, bloomLevel = 2;
    public static bool masterToggle = true, ssaoOn = true, aaOn = true;
    public static float dofBlurStrength = 1f;
}
public static class PlanetSimulator { public static bool sOptionCastShadow = true; }
public static class CloudSimulator { public static bool renderCloudParticles = true, renderNephogram = true; }

public class GameCamera
{
    public static Camera main;
    public static GameCamera instance;
    public bool isBuildMode;
}

/// <summary>The game's options menu values; Apply writes them to the engine and the game's controllers.</summary>
public class GameOption
{
    public int msaa = 2, fps = 60, shadowLevel = 2;
    public float lodBias = 1f, shadowDistance = 150f;
    public bool vsync = true, postEffect = true;
    public void Apply()
    {
        QualitySettings.antiAliasing = msaa; QualitySettings.lodBias = lodBias; QualitySettings.shadowDistance = shadowDistance;
        QualitySettings.shadows = shadowLevel > 0 ? ShadowQuality.All : ShadowQuality.Disable; QualitySettings.vSyncCount = vsync ? 1 : 0;
        FPSController.targetFPS = fps; FPSController.vSync = vsync; PostEffectController.masterToggle = postEffect; PostEffectController.shadowMode = shadowLevel > 0 ? 0 : 1;
    }
}
