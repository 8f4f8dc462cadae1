/*
 * Shows pinned recipes as draggable, resizable windows and keeps them in a config entry as
 * semicolon-separated records of an ID plus a position and size normalized to the screen. Awake
 * decodes the saved records, Pin adds a recipe through the static instance, and OnGUI clamps each
 * window and draws it through Draw and Resize. Save rewrites the entry after a move once the left
 * button is released, or when a resize ends. A duplicate ID is skipped both on load and in Pin.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using BepInEx.Configuration; using UnityEngine; using SyteTo; namespace SolvaRio{public sealed class RecipePins:MonoBehaviour{static RecipePins instance;ConfigEntry<string> stored;List<PinData> pins=new List<PinData>();bool save;GUIStyle style;Texture2D black;sealed class PinData{internal int id;internal Rect rect;internal Vector2 scroll,dragStart,sizeStart,pendingSize;}
/// <summary>
/// float.TryParse accepts NaN and infinity, so they are rejected here before they can reach a Rect.
/// </summary>
internal static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
/// <summary>
/// Accepts "id,x,y" or "id,x,y,w,h" with a positive id. x and y are clamped to 0..1 and scaled by
/// the screen size. w and h must be positive and are scaled without clamping, and a three-part
/// entry gets 400×270. For example, "5,0.5,0.25" on a 1920×1080 screen gives (960,270,400,270).
/// </summary>
internal static bool Decode(string entry,int sw,int sh,out int id,out Rect rect){var p=entry.Split(',');id=0;rect=new Rect(30,90,400,270);float x,y,w=0,h=0;if((p.Length!=3&&p.Length!=5)||!int.TryParse(p[0],out id)||id<=0||!float.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!float.TryParse(p[2],NumberStyles.Float,CultureInfo.InvariantCulture,out y)||!Finite(x)||!Finite(y)||(p.Length==5&&(!float.TryParse(p[3],NumberStyles.Float,CultureInfo.InvariantCulture,out w)||!float.TryParse(p[4],NumberStyles.Float,CultureInfo.InvariantCulture,out h)||!Finite(w)||!Finite(h)||w<=0||h<=0)))return false;rect=new Rect(Mathf.Clamp01(x)*sw,Mathf.Clamp01(y)*sh,p.Length==5?w*sw:400,p.Length==5?h*sh:270);return true;}
/// <summary>
/// A malformed record is dropped without notice, and only the first record for an ID is kept.
/// </summary>
void Awake(){instance=this;stored=UtilitiesPlugin.Instance.Config.Bind("Recipes","PinnedRecipes","","Persistent recipe IDs, normalized positions and sizes. Middle-click a recipe; X removes it.");foreach(string s in stored.Value.Split(';')){int id;Rect r;if(Decode(s,UtilityGui.Width,UtilityGui.Height,out id,out r)&&!pins.Any(v=>v.id==id))pins.Add(new PinData{id=id,rect=r});}}
/// <summary>
/// Does nothing before Awake sets instance, or when the ID is already pinned. New windows cascade
/// by 28 pixels and wrap after six, so the seventh opens at (30,90) over the first.
/// </summary>
internal static void Pin(int id){if(instance==null||instance.pins.Any(p=>p.id==id))return;int i=instance.pins.Count;instance.pins.Add(new PinData{id=id,rect=new Rect(30+i%6*28,90+i%6*28,400,270)});instance.Save();}
/// <summary>
/// The round-trip format keeps the exact float, so saved fractions reload without drift.
/// </summary>
static string N(float x)=>x.ToString("R",CultureInfo.InvariantCulture);
/// <summary>
/// Divides by at least 1, so a zero screen size cannot produce infinite fractions. Writes the
/// config file and clears the pending-save flag.
/// </summary>
void Save(){stored.Value=string.Join(";",pins.Select(p=>p.id+","+N(p.rect.x/Math.Max(1,UtilityGui.Width))+","+N(p.rect.y/Math.Max(1,UtilityGui.Height))+","+N(p.rect.width/Math.Max(1,UtilityGui.Width))+","+N(p.rect.height/Math.Max(1,UtilityGui.Height))));UtilitiesPlugin.Instance.Config.Save();save=false;}
/// <summary>
/// The 9×9 bordered dark texture and window style are built once, on first use. Pins are iterated
/// as a copy because Draw can remove one. Before drawing, each size is clamped to at least 300×200
/// (or the screen, if smaller) and each position is kept on screen. Window IDs are offset by the
/// recipe ID. A size that Resize stores in pendingSize is applied after GUI.Window returns, because
/// the assignment from its return value would overwrite any change made inside Draw. While the
/// mouse is over a window, VFInput.onGUI is set and a held left button is consumed.
/// </summary>
void OnGUI(){if(!UtilitiesPlugin.Ready||DSPGame.IsMenuDemo||LDB.recipes?.dataArray==null)return;var old=UtilityGui.Begin();var oldFont=L10n.BeginGUI();var c=GUI.color;var bg=GUI.backgroundColor;GUI.backgroundColor=GUI.color=Color.white;try{if(style==null){black=new Texture2D(9,9,TextureFormat.ARGB32,false);var pix=new Color[81];for(int y=0;y<9;y++)for(int x=0;x<9;x++)pix[y*9+x]=(x==0||y==0||x==8||y==8)?new Color(.38f,.40f,.42f,1):new Color(.015f,.018f,.022f,1);black.SetPixels(pix);black.Apply();style=new GUIStyle(GUI.skin.window);foreach(GUIStyleState s in new[]{style.normal,style.hover,style.active,style.focused,style.onNormal,style.onHover,style.onActive,style.onFocused}){s.background=black;s.textColor=Color.white;}style.border=new RectOffset(1,1,1,1);}var items=pins.ToArray();for(int n=0;n<items.Length;n++){var p=items[n];p.rect.width=Mathf.Clamp(p.rect.width,Math.Min(300,UtilityGui.Width),Math.Max(1,UtilityGui.Width));p.rect.height=Mathf.Clamp(p.rect.height,Math.Min(200,UtilityGui.Height),Math.Max(1,UtilityGui.Height));p.rect.x=Mathf.Clamp(p.rect.x,0,Math.Max(0,UtilityGui.Width-p.rect.width));p.rect.y=Mathf.Clamp(p.rect.y,0,Math.Max(0,UtilityGui.Height-p.rect.height));Rect last=p.rect;p.rect=GUI.Window(754300+p.id,p.rect,id=>Draw(p),L10n.Text("Pinned recipe"),style);if(p.pendingSize.x>0){p.rect.size=p.pendingSize;p.pendingSize=Vector2.zero;}if(last!=p.rect)save=true;if(p.rect.Contains(UtilityGui.Mouse)){VFInput.onGUI=true;if(Input.GetMouseButton(0))VFInput.UseMouseLeft();}}if(save&&Input.GetMouseButtonUp(0))Save();}finally{GUI.matrix=old;GUI.color=c;GUI.backgroundColor=bg;L10n.EndGUI(oldFont);}}
/// <summary>
/// Crops the item's sprite out of its texture by turning textureRect into 0..1 coordinates. An
/// unknown item, or one without a sprite, draws nothing.
/// </summary>
static void Icon(int item,Rect r){var s=LDB.items.Select(item)?.iconSprite;if(s==null)return;var t=s.texture;var u=s.textureRect;GUI.DrawTextureWithTexCoords(r,t,new Rect(u.x/t.width,u.y/t.height,u.width/t.width,u.height/t.height),true);}
/// <summary>
/// The 23-pixel handle in the bottom-right corner takes hotControl on a left press. Dragging sets
/// the start size plus the mouse travel, clamped to at least 300×200 and to the space left before
/// the screen edge, and stores it for OnGUI to apply. Releasing frees the control and saves.
/// </summary>
void Resize(PinData p){int id=GUIUtility.GetControlID(754900+p.id,FocusType.Passive);Event e=Event.current;Rect h=new Rect(p.rect.width-23,p.rect.height-23,23,23);GUI.Label(new Rect(h.x+4,h.y+5,18,18),"//");Vector2 m=UtilityGui.Mouse;if(e.type==EventType.MouseDown&&e.button==0&&h.Contains(e.mousePosition)){GUIUtility.hotControl=id;p.dragStart=m;p.sizeStart=p.rect.size;e.Use();}else if(GUIUtility.hotControl==id)switch(e.type){case EventType.MouseDrag:Vector2 v=p.sizeStart+m-p.dragStart;p.pendingSize=new Vector2(Mathf.Clamp(v.x,Math.Min(300,UtilityGui.Width),Math.Max(1,UtilityGui.Width-p.rect.x)),Mathf.Clamp(v.y,Math.Min(200,UtilityGui.Height),Math.Max(1,UtilityGui.Height-p.rect.y)));save=true;e.Use();break;case EventType.MouseUp:GUIUtility.hotControl=0;Save();e.Use();break;}}
/// <summary>
/// Scales a base of 16 by the width relative to 400, limited to 1 to 2.5 times: a width of 600
/// gives 24, and 2000 gives 40.
/// </summary>
internal static int PinFont(float width)=>Mathf.RoundToInt(16*Mathf.Clamp(width/400,1,2.5f));
/// <summary>
/// The × button removes the pin and saves, returning before anything else is drawn. An ID missing
/// from LDB keeps its pin. TimeSpend is divided by 60, so 120 shows "2 s". Row i pairs ingredient i
/// with result i, and its height is the larger of icon+8 and the wrapped text heights. The row tops
/// add up so that both columns line up. Only the strip left of the close button drags the window.
/// </summary>
void Draw(PinData p){if(GUI.Button(new Rect(p.rect.width-28,2,24,20),"×")){pins.Remove(p);Save();return;}float sc=Mathf.Clamp(p.rect.width/400f,1,2.5f);GUIStyle l=new GUIStyle(GUI.skin.label){fontSize=PinFont(p.rect.width),wordWrap=true};l.normal.textColor=Color.white;GUIStyle title=new GUIStyle(l){fontSize=Mathf.RoundToInt(18*sc)};RecipeProto r=LDB.recipes.Select(p.id);if(r==null){GUI.Label(new Rect(12,35,p.rect.width-24,80),L10n.Text("Recipe unavailable in this profile. Pin retained."),l);}else{float titleHeight=Math.Max(26*sc,title.CalcHeight(new GUIContent(r.name),p.rect.width-24));GUI.Label(new Rect(12,27,p.rect.width-24,titleHeight),r.name,title);float y=27+titleHeight+2;GUI.Label(new Rect(12,y,p.rect.width-24,24*sc),(r.TimeSpend/60f).ToString("0.##")+" s"+((GameMain.history!=null&&!GameMain.history.RecipeUnlocked(r.ID))?" · "+L10n.Text("Locked"):""),l);string machine=r.madeFromString;GUIStyle made=new GUIStyle(l){fontSize=Mathf.RoundToInt(14*sc)};string madeText=L10n.Text("Made in")+": "+(string.IsNullOrEmpty(machine)?L10n.Text("Unknown machine"):machine);float madeY=y+26*sc;float madeHeight=Math.Max(24*sc,made.CalcHeight(new GUIContent(madeText),p.rect.width-24));GUI.Label(new Rect(12,madeY,p.rect.width-24,madeHeight),madeText,made);float rowsTop=madeY+madeHeight+6,width=p.rect.width-34,icon=36*sc,side=width/2;int rows=Math.Max(r.Items.Length,r.Results.Length);var tops=new float[rows];var heights=new float[rows];float total=0;for(int i=0;i<rows;i++){tops[i]=total;float h=icon+8;for(int c=0;c<2;c++){int[] ids=c==0?r.Items:r.Results;int[] amounts=c==0?r.ItemCounts:r.ResultCounts;if(i<ids.Length){string t=amounts[i]+" × "+(LDB.items.Select(ids[i])?.name??ids[i].ToString());h=Math.Max(h,l.CalcHeight(new GUIContent(t),Math.Max(25,side-icon-9))+8);}}heights[i]=h;total+=h;}Rect view=new Rect(8,rowsTop,p.rect.width-16,Math.Max(25,p.rect.height-rowsTop-23));p.scroll=GUI.BeginScrollView(view,p.scroll,new Rect(0,0,width,Math.Max(view.height-1,total)));for(int c=0;c<2;c++)for(int i=0;i<(c==0?r.Items:r.Results).Length;i++){int[] ids=c==0?r.Items:r.Results;int[] amounts=c==0?r.ItemCounts:r.ResultCounts;float x=c*side+3;Icon(ids[i],new Rect(x,tops[i],icon,icon));GUI.Label(new Rect(x+icon+5,tops[i],Math.Max(25,side-icon-9),heights[i]-4),amounts[i]+" × "+(LDB.items.Select(ids[i])?.name??ids[i].ToString()),l);}GUI.EndScrollView();}Resize(p);GUI.DragWindow(new Rect(0,0,p.rect.width-32,24));}}}
