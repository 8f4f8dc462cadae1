/*
 * Hides particle effects whose bounds centre is farther than the configured distance from the game
 * camera. Each renderer's own forceRenderingOff value is kept in original, so Restore can put it
 * back when the feature turns off, when the renderer disappears, or when the component is
 * destroyed.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine; namespace SolvaRio{public sealed class DistantEffects:MonoBehaviour{readonly Dictionary<ParticleSystemRenderer,bool> original=new Dictionary<ParticleSystemRenderer,bool>();float nextScan;public void Restore(){foreach(var p in original)if(p.Key!=null)p.Key.forceRenderingOff=p.Value;original.Clear();}
/// <summary>
/// Scans at most once per unscaled second. A renderer that was already off stays off. With distance
/// 100, a renderer 150 away gives 22500 &gt; 10000, so it is hidden.
/// </summary>
void Update(){float distance=GraphicsSettings.EffectDistance;if(distance<=0||!UtilitiesPlugin.Ready||DSPGame.IsMenuDemo){if(original.Count>0)Restore();return;}if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+1;Camera c=GameCamera.main;if(c==null)return;var renderers=FindObjectsOfType<ParticleSystemRenderer>();var found=new HashSet<ParticleSystemRenderer>(renderers);foreach(ParticleSystemRenderer k in original.Keys.Where(k=>k==null||!found.Contains(k)).ToArray()){if(k!=null)k.forceRenderingOff=original[k];original.Remove(k);}foreach(ParticleSystemRenderer r in renderers){if(r.GetComponentInParent<Canvas>()!=null)continue;bool before;if(!original.TryGetValue(r,out before))original[r]=before=r.forceRenderingOff;bool far=(r.bounds.center-c.transform.position).sqrMagnitude>distance*distance;r.forceRenderingOff=before||far;}}
void OnDestroy(){Restore();}}}
