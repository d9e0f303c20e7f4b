/*
 * Defines the thirty career cities and the screen where the player picks the next one.
 * CareerCity.All builds the city table on first use from fixed name, level and successor tables,
 * then overlays per-city values from career.twk. CareerSelectScreen fills up to three panels from
 * the session's current city, each with a preview movie and a highlight frame. Arrow keys and
 * mouse clicks move the selection, Enter starts or enters the chosen city, and Escape returns to
 * the main menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using VRopter.Missions;
using VRopter.UI;
namespace VRopter.Menus {
public sealed class CareerCity {
	public const int Count=30;
	/// <summary>
	/// successors lists the cities offered after this one; the last city has none.
	/// </summary>
	public int index; public string name; public int level; public int[] successors; public int difficulty;
	/// <summary>
	/// Each city gets its own weights array from the initializer below, so overriding one city's
	/// weights leaves the others unchanged.
	/// </summary>
	public int pointsNeeded;
	// Event weights, day flag and cash multiplier; career.twk may override them per city.
	public int[] weights={26,20,8,12,20,14,0}; public bool day=true; public int cashEarned=1;
	/// <summary>
	/// Only city 29 has level 12, so it alone shows Final Level.
	/// </summary>
	public string MapName=>"city"+index; public string LevelName=>level<12?"Level "+level:"Final Level";
	private static CareerCity[] all;
	/// <summary>
	/// Casting to uint folds negatives into the range check: -1 becomes 4294967295, which is at
	/// least Count, so any index outside 0..29 yields city 0 instead of throwing.
	/// </summary>
	public static CareerCity Get(int index)=>All[(uint)index>=Count?0:index];
	public static CareerCity[] All { get {
		if (all == null) Build();
		return all;
	} }
	private static void Build(){
		string[] names={"Sea Cliff","Islandtown","Diabloville","CatNip Cove","Cypress","Berkeley","Treeton","Keithly","Circlopolis",
			"River Rail","Cumberland","Scotville","Kentown","Tigger Town","Terraton","Happyland","Roseland","Waterton",
			"Myrtle Dam","River Valley","Canyon","Hidden Valley","Cancer","Calebopolis","Valley","Whattheheck",
			"Four Cities","Toronto","Conville","Metropolis"};
		// Three cities per level for levels 1 to 7, two per level for levels 8 to 11, and one city
		// at level 12; entry i belongs to city i.
		int[] levels={1,1,1,2,2,2,3,3,3,4,4,4,5,5,5,6,6,6,7,7,7,8,8,9,9,10,10,11,11,12};
		// next[i] is city i's successor list: three entries for cities 0-17, two for 18-26, one
		// for 27 and 28, none for 29, so the three preview panels always suffice.
		int[][] next={new[]{3,4,1},new[]{3,4,5},new[]{1,4,5},new[]{4,6,7},new[]{6,7,8},new[]{4,7,8},new[]{7,9,10},
			new[]{9,10,11},new[]{7,10,11},new[]{10,12,13},new[]{12,13,14},new[]{10,13,14},new[]{13,15,16},new[]{15,16,17},
			new[]{13,16,17},new[]{16,18,19},new[]{18,19,20},new[]{16,19,20},new[]{19,21},new[]{21,22},new[]{19,22},
			new[]{23,24},new[]{23,24},new[]{25,26},new[]{25,26},new[]{27,28},new[]{27,28},new[]{29},new[]{29},Array.Empty<int>()};
		all=new CareerCity[Count];
		// Default difficulty is i*4/30 in integer steps: 0 for cities 0-7, 1 for 8-14, 2 for 15-22
		// and 3 for 23-29, before any tweak override.
		for (int i=0;i<Count;i++) all[i]=new CareerCity{ index=i, name=names[i], level=levels[i], successors=next[i], difficulty=i*4/Count};
		LoadTweaks();
	}
	private static void LoadTweaks(){
		string path=Path.Combine(GameFiles.Root,"tweak","career.twk");
		if(!File.Exists(path))return;
		Dictionary<int,int> section=null; int city=-1;
		foreach(var raw in File.ReadLines(path)){
			string line=raw.Trim();
			// A header first flushes the previous block through Apply, then opens an empty one;
			// Substring(5, Length-6) takes the text between "[City" and "]", so "[City12]" gives
			// 12.
			if(line.StartsWith("[City")&&line.EndsWith("]")){ Apply(city,section); section=new Dictionary<int,int>();
				int.TryParse(line.Substring(5,line.Length-6),out city); continue; }
			// u stays -1 before the first header, for lines not starting with Ctrl, and for lines
			// without _Value=, so all such lines are skipped.
			int u=section==null||!line.StartsWith("Ctrl")?-1:line.IndexOf("_Value="); if(u<0) continue;
			// Ctrl3_Value=15 stores 15 under control 3; values must be whole integers, and a
			// repeated control keeps the last value.
			if(int.TryParse(line.Substring(4,u-4),out int ctrl)&&int.TryParse(line[(u+7)..],NumberStyles.Integer,CultureInfo.InvariantCulture,out int v)) section[ctrl]=v;
		}
		// The last block has no following header, so it is flushed here.
		Apply(city,section);
	}
	/// <summary>
	/// Control 0 sets difficulty, 1-7 the seven weights in order, 8 day (nonzero is true), 9
	/// pointsNeeded, 10 the cash multiplier; absent controls leave fields as they were.
	/// </summary>
	private static void Apply(int city,Dictionary<int,int> v){ if(v==null||city<0||city>=Count)return; var c=all[city]; if(v.TryGetValue(0,out int d))c.difficulty=d;
		for(int i=0;i<7;i++)if(v.TryGetValue(1+i,out int w))c.weights[i]=w; if(v.TryGetValue(8,out int day))c.day=day!=0; if(v.TryGetValue(9,out int n))c.pointsNeeded=n;
		// 0 or -2 in the file both become 1.
		if(v.TryGetValue(10,out int m)) c.cashEarned=Math.Max(1,m); }
}

/// <summary>
/// Panel p shows city cities[p]; the arrays below are sized for three and only the first
/// cities.Count slots are filled.
/// </summary>
public class CareerSelectScreen : MenuScreen {
	private readonly List<int> cities=new();
	private readonly UnityEngine.UI.Image[][] glow=new UnityEngine.UI.Image[3][];
	private readonly IMovie[] previews=new IMovie[3];
	private readonly UnityEngine.UI.RawImage[] previewScreens=new UnityEngine.UI.RawImage[3];
	private TMPro.TextMeshProUGUI cityName, levelName; private MenuButton ok,cancel;
	private bool newCareer; private int selected;

	// Preview panel bounds.
	private static readonly RectInt[] PanelRects={new(77,71,200,108),new(339,71,200,108),new(77,249,200,108)};
	// Highlight frame strips around each panel.
	private static RectInt Strip(int l,int t,int r,int b)=>new(l,t,r-l,b-t);
	/// <summary>
	/// Strip converts left, top, right and bottom edges to position and size, so
	/// Strip(54,51,77,216) is x 54, y 51, width 23, height 165.
	/// </summary>
	private static readonly RectInt[][] GlowStrips={
		new[]{Strip(54,51,77,216),Strip(77,51,276,69),Strip(276,51,305,216),Strip(77,180,276,216)},
		new[]{Strip(312,51,339,216),Strip(339,51,537,69),Strip(537,51,556,216),Strip(339,180,556,216)},
		new[]{Strip(54,217,77,382),Strip(77,217,276,248),Strip(276,217,305,382),Strip(77,359,276,382)}};
	// Next panel for left, right, up and down from each panel.
	private static readonly int[][] Wheel={new[]{2,1,2,2},new[]{0,2,0,2},new[]{1,0,0,0}};

	private void Awake() {
		BuildPage(true);
		newCareer=GameFlow.NewCareer;
		// A new career offers cities 0, 1 and 2; otherwise the current city's successors, and the
		// last city offers itself again.
		if(newCareer) cities.AddRange(new[]{0,1,2});
		else { foreach(int i in Session.CurrentCareerCity.successors) cities.Add(i); if(cities.Count==0)cities.Add(Session.CareerCityIndex); }
		var career=OriginalArt.Load("career");
		HudUi.Page(career,Page);
		var frame=OriginalArt.Load("carsel");
		for(int p=0;p<cities.Count;p++){
			// panel copies p because the click lambda would otherwise capture the shared loop
			// variable and see its final value.
			int panel=p; var r=PanelRects[p];
			previews[p]=Movies.Open($"city{cities[p]}_s.smk",true);
			previewScreens[p]=Movies.Screen("Preview "+p,Page,r.x,r.y,r.width,r.height); Movies.Show(previewScreens[p],previews[p]);
			glow[p]=new UnityEngine.UI.Image[GlowStrips[p].Length];
			for(int i=0;i<GlowStrips[p].Length;i++){var s=GlowStrips[p][i]; glow[p][i]=HudUi.Image("Glow "+p+"."+i,Page,frame.Sprite(s.x,s.y,s.width,s.height),s.x,s.y,s.width,s.height);}
			var area=HudUi.Area("Panel "+p,Page,r.x,r.y,r.width,r.height); area.up=(v,b)=>{ if(b==UnityEngine.EventSystems.PointerEventData.InputButton.Left&&area.Inside) Select(panel,true);};
		}
		cityName=HudUi.Text("City name",Page,334,236,200,26,18,ReadoutInk,TMPro.TextAlignmentOptions.Center);
		levelName=HudUi.Text("Level name",Page,334,271,200,26,18,ReadoutInk,TMPro.TextAlignmentOptions.Center);
		var buttons=OriginalArt.Load("button");
		// Only a new career gets Cancel; otherwise cancel stays null and Update ignores Escape.
		if(newCareer){ ok=new MenuButton(Page,buttons,100,28,327,338,"OK",Accept); cancel=new MenuButton(Page,buttons,100,28,431,338,"Cancel",Cancel); }
		else ok=new MenuButton(Page,buttons,100,28,380,338,"OK",Accept);
		Select(0,false); Sound("career.wav");
	}
	private void Select(int index,bool sound){
		selected=index;
		for(int p=0;p<cities.Count;p++)foreach(var seam in glow[p])seam.enabled=p==selected;
		var c=CareerCity.Get(cities[selected]);
		cityName.text=c.name; levelName.text=c.LevelName;
		if(sound) Sound("carsel.wav");
	}
	private void Move(int direction){int n=selected;
		// With three cities Wheel[panel][direction] is used, direction 0 left, 1 right, 2 up, 3
		// down; from panel 0 right goes to 1 and other keys to 2. Two cities toggle 0 and 1; one
		// city stays put but still clicks.
		if(cities.Count==3)n=Wheel[selected][direction];else if(cities.Count==2)n=1-selected;Select(n,true);}
	private void Accept(){var c=cities[selected]; if(newCareer)Session.StartCareer(c);else Session.EnterCareerCity(c);MenuScene.Instance.ShowCityIntro(c);}
	private void Cancel()=>MenuScene.Instance.ShowMain();
	/// <summary>
	/// Previews advance on unscaled time, so they keep playing while Time.timeScale is zero.
	/// </summary>
	private void Update(){for(int i=0;i<cities.Count;i++){previews[i].Tick(Time.unscaledDeltaTime);Movies.Show(previewScreens[i],previews[i]);}
		// Without a keyboard only the mouse works; the else-if chain handles one key per frame.
		var k=UnityEngine.InputSystem.Keyboard.current; if(k==null)return;
		if(k.leftArrowKey.wasPressedThisFrame)Move(0);else if(k.rightArrowKey.wasPressedThisFrame)Move(1);
		else if(k.upArrowKey.wasPressedThisFrame)Move(2);else if(k.downArrowKey.wasPressedThisFrame)Move(3);
		else if(k.enterKey.wasPressedThisFrame||k.numpadEnterKey.wasPressedThisFrame)Accept();
		else if(k.escapeKey.wasPressedThisFrame&&cancel!=null)Cancel();}
	/// <summary>
	/// Slots past cities.Count were never opened, hence the null-conditional dispose.
	/// </summary>
	protected override void OnDestroy(){base.OnDestroy();foreach(var m in previews)m?.Dispose();}
}
}
