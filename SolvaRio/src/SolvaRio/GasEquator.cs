/*
 * Draws a gold ring on screen where the y = 0 plane cuts a sphere slightly larger than the local
 * gas giant, and labels it as the equator. OnGUI samples 257 points around a circle centred on the
 * world origin and projects each to screen space. It joins neighbouring visible points with a dark
 * outline and then a gold stroke, and puts a box label beside the sample closest to screen centre.
 * A config toggle gates the drawing, and DrawSetting exposes that toggle in a settings panel.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using SyteTo;
using UnityEngine;
using UnityEngine.UI;

namespace SolvaRio
{
public sealed class GasEquator : MonoBehaviour
{
    static ConfigEntry<bool> visible;
    internal static void Configure(ConfigFile config)
    { visible = config.Bind("Construction","GasGiantEquator",true,"Highlight latitude zero on the local gas giant, where orbital collectors are placed. Visual only; does not change collector spacing or production."); }
    internal static Vector3 Point(float radius,float angle){return new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);}
    internal static void DrawSetting(){if(visible!=null)visible.Value=GUILayout.Toggle(visible.Value,L10n.Text("Highlight gas giant equator"));}
    /// <summary>
    /// Draws a thick IMGUI line by rotating the GUI matrix about a to the segment's angle and
    /// stretching a white texture to the segment length, centred on the line. The matrix and colour
    /// are saved first and restored afterwards, so later GUI calls are unaffected.
    /// </summary>
    static void Line(Vector2 a,Vector2 b,float width,Color color){var m=GUI.matrix;var c=GUI.color;GUI.color=color;GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg,a);GUI.DrawTexture(new Rect(a.x,a.y-width*.5f,(b-a).magnitude,width),Texture2D.whiteTexture);GUI.matrix=m;GUI.color=c;}
    void OnGUI()
    {
        if(visible==null||!visible.Value||!UtilitiesPlugin.Ready||DSPGame.IsMenuDemo)return;
        var planet=GameMain.localPlanet;var cam=GameCamera.main;if(planet==null||planet.type!=EPlanetType.Gas||cam==null)return;
        float radius=planet.realRadius+1f;Vector2 prev=Vector2.zero;bool havePrev=false;float best=float.MaxValue;Vector2 bestPoint=Vector2.zero;
        // The step is π/128, so i = 256 lands on 2π again and closes the loop.
        for(int i=0;i<=256;i++)
        {
            float angle=i*Mathf.PI/128f;Vector3 world=Point(radius,angle);Vector3 screen=cam.WorldToScreenPoint(world);
            // A sample is drawn only if it is in front of the camera and its position vector,
            // which serves as the outward normal of a circle centred at the origin, points toward
            // the camera, so the far side of the planet is hidden.
            bool front=screen.z>0&&Vector3.Dot(world,cam.transform.position-world)>0;
            if(front)
            {
                var p=new Vector2(screen.x,Screen.height-screen.y);
                // A segment is drawn only when the previous sample was also visible and the jump
                // is shorter than the screen width, so no line spans a gap.
                if(havePrev&&(p-prev).sqrMagnitude<Screen.width*Screen.width)
                {Line(prev,p,5,new Color(0,0,0,.7f));Line(prev,p,2,new Color(1,.75f,.15f,.95f));}
                float d=(p-new Vector2(Screen.width/2f,Screen.height/2f)).sqrMagnitude;if(d<best){best=d;bestPoint=p;}
                prev=p;
            }
            havePrev=front;
        }
        if(best<float.MaxValue)
        {
            var label=L10n.BeginGUI();
            try
            {
                // The clamps keep the 220×25 box on screen. Math.Max keeps the upper bound at
                // least 4 when the screen is very small.
                Rect labelRect=new Rect(Mathf.Clamp(bestPoint.x+8,4,Math.Max(4,Screen.width-225)),Mathf.Clamp(bestPoint.y-29,4,Math.Max(4,Screen.height-30)),220,25);
                GUI.Box(labelRect,L10n.Text("Equator 0° · orbital collectors"));
            }
            finally{L10n.EndGUI(label);}
        }
    }
}
}
