/*
 * Draws a cockpit map as palette indices into a 124x98 byte buffer, then uploads it as a
 * point-filtered texture over the "dash5" panel art. Build must run first to create the texture,
 * buttons and label. Refresh then runs every frame: it handles clicks and keys, updates the label
 * and button faces, and calls Render at most once per 0.1 s of unscaled time. Render clears the
 * buffer and draws terrain tiles, the heading needle, mission lines and icons, then service
 * routes, each layer overwriting the ones before it. Zoom is static, so all panels share one zoom
 * level.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VRopter.Missions;
using VRopter.World;
using VRopter2K.LorroliaBMP;

namespace VRopter.UI
{
    /// <summary>Owns the map panel: colour raster, mission overlays, buttons and label.</summary>
    public class MapPanel
    {
        public const int Width = 185;
        public const int Height = 148;

        /// <summary>
        /// The raster sits at (BufferX, BufferY) inside the panel art; buffer row 0 is the top row.
        /// </summary>
        const int BufferWidth = 124;
        const int BufferHeight = 98;
        const int BufferX = 54;
        const int BufferY = 13;
        const int ViewX = 10;          // first tile column inside the buffer
        const int ViewY = 9;           // top tile row inside the buffer
        /// <summary>
        /// These are the tile counts at zoom 0. Each zoom step doubles the cell size and halves the
        /// count, so zoom 3 shows 13x10 tiles of 8 pixels each.
        /// </summary>
        const int ViewTilesX = 104;
        const int ViewTilesY = 80;
        /// <summary>
        /// The helicopter's pixel is the middle of the tile view: 62 = ViewX + 104/2, and 49 =
        /// ViewY + 80/2.
        /// </summary>
        const int CentreX = 62;
        const int CentreY = 49;
        const int MaxZoom = 3;
        /// <summary>
        /// Also caps how many service routes are drawn in one pass.
        /// </summary>
        const int HeadingSteps = 20;
        const float RasterInterval = 0.1f;

        /// <summary>
        /// Palette indices written into the buffer; index 0 is kept for transparency.
        /// </summary>
        const byte Water = 144;
        const byte LandRamp = 80;      // ground types 32..47, plus terrain height 0..15
        const byte GroundRamp = 128;   // other ground types, plus terrain height 0..15
        const byte Park = 92;
        const byte Network = 212;
        const byte Building = 59;
        const byte Hospital = 234;
        const byte Police = 154;
        const byte FireStation = 26;
        const byte Airport = 202;
        const byte Heading = 112;
        const byte Grid = 232;         // zoom-in gridlines

        bool showMissionBlips = true;
        bool showServiceBlips = true;

        /// <summary>
        /// Countdown in seconds; setting it to zero forces a redraw on the next Refresh.
        /// </summary>
        float rasterTimer;
        readonly byte[] buffer = new byte[BufferWidth * BufferHeight];
        /// <summary>
        /// Rows run bottom-up here, the reverse of buffer, to match SetPixels32.
        /// </summary>
        readonly Color32[] pixels = new Color32[BufferWidth * BufferHeight];
        Texture2D texture;
        Color32[] palette;
        readonly Image[] buttons = new Image[6];
        readonly PointerArea[] buttonAreas = new PointerArea[6];
        /// <summary>
        /// Index [button,0] holds the up face and [button,1] the down face.
        /// </summary>
        readonly Sprite[,] buttonFaces = new Sprite[6, 2];
        /// <summary>
        /// Keyed by page index. A failed load is stored as null, so it is not retried until
        /// StepMission clears the cache.
        /// </summary>
        readonly Dictionary<int, LorroliaImage> iconSheets = new Dictionary<int, LorroliaImage>();
        readonly List<EmergencyDispatch.ServiceRoute> serviceRoutes = new List<EmergencyDispatch.ServiceRoute>();
        TextMeshProUGUI label;
        /// <summary>
        /// The airport mask is cached for one xbld instance and origin pair.
        /// </summary>
        bool[,] airportTiles;
        XBLD airportXbld;
        Vector2Int airportOrigin;
        /// <summary>
        /// DrawMissions sets these on every render, and Pixel, Line and DrawServiceVehicles read
        /// them afterwards.
        /// </summary>
        Vector2Int mapCentre;
        Vector2Int mapEast;
        Vector2Int mapNorth;

        // The cockpit map zoom; the zoom-in/out buttons move it.
        public static int Zoom { get; set; }
        int zoom { get { return Zoom; } set { Zoom = value; } }

        public void Build(Transform parent,float x,float y)
        {
            // Everything hangs under the panel art so one anchor moves the whole
            // composition.
            var art=OriginalArt.Load("dash5");
            var root=HudUi.Page(art,parent,x,y).transform;

            // Point filtering keeps the tile boundaries as sharp squares.
            texture=new Texture2D(BufferWidth,BufferHeight,TextureFormat.RGBA32,false)
            {
                filterMode=FilterMode.Point, wrapMode=TextureWrapMode.Clamp, name="Cockpit map"
            };
            // The raster node is exactly the buffer size, so one texel maps to one page pixel.
            var raster=HudUi.Node("Raster",root,BufferX,BufferY,BufferWidth,BufferHeight)
                .gameObject.AddComponent<RawImage>();
            raster.texture=texture; raster.raycastTarget=false;

            // Buttons: the up frame sits in the left two columns of the sheet and
            // the down frame two cells further along.
            var sheet=OriginalArt.Load("mapbttn");
            for(int i=0;i<6;i++){
                // Even buttons take sheet column 0 and odd buttons column 16, while i>>1 picks the
                // row; for i=3, the up face is at (16,16) and the down face at (48,16).
                int cx=(i&1)*16, cy=(i>>1)*16;
                buttonFaces[i,0]=sheet.Sprite(cx,cy,16,16);
                buttonFaces[i,1]=sheet.Sprite(cx+32,cy,16,16);
                int left=ButtonOrigins[i,0], top=ButtonOrigins[i,1];
                buttons[i]=HudUi.Image("Button"+i,root,buttonFaces[i,0],left,top,16,16);
                // A local copy gives each lambda its own button number; capturing i directly would
                // make every lambda share the final loop value.
                int index=i;
                var area=HudUi.Area("ButtonHit"+i,root,left,top,15,15);
                // The press fires only when the left button is released inside the 15x15 hit box,
                // so dragging off the button before release cancels it.
                area.up=(at,b)=>{ if(b==PointerEventData.InputButton.Left && at.x>=0&&at.y>=0
                    &&at.x<15&&at.y<15) Press(index); };
                buttonAreas[i]=area;
            }
            label=HudUi.Text("Label",root,30,126,145,13,9,
                              new Color(.94f,.94f,.94f),TextAlignmentOptions.Center);
            label.text="";
        }

        // Order: zoom out, zoom in, previous step, next step, mission blips, service blips.
        static readonly int[,] ButtonOrigins={
            {9,54}, {27,54}, {9,73}, {27,73},
            {9,92}, {27,92}
        };

        /// <summary>
        /// Zoom stays within 0..MaxZoom. Every press resets the timer, so the map redraws on the
        /// next Refresh.
        /// </summary>
        void Press(int button){
            switch(button){
            case 0: zoom = Mathf.Max(0, zoom-1); break;
            case 1: zoom = Mathf.Min(MaxZoom, zoom+1); break;
            case 2: StepMission(-1); break;
            case 3: StepMission(1); break;
            case 4: showMissionBlips=!showMissionBlips; break;
            case 5: showServiceBlips=!showServiceBlips; break;
            }
            rasterTimer=0;
        }

        void StepMission(int step){
            // Dropping the cached sheets makes them decode again on the next draw; EnsureSelection
            // gets HasIcon, the same table the map uses to choose icons.
            iconSheets.Clear();
            MissionSystem.SelectStep(step);
            MissionSystem.EnsureSelection(HasIcon);
        }

        public void Refresh(HudContext context)
        {
            var keyboard=Keyboard.current;
            // Keys are ignored when there is no keyboard or a menu is open; '=' or numpad '+'
            // zooms in, and '-' or numpad '-' zooms out.
            if(keyboard!=null && !CursorCapture.MenuOpen){
                if(keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame) Press(1);
                if(keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame) Press(0);
                if(OriginalInput.Pressed(OriginalInput.Action.PreviousMission)) Press(2);
                if(OriginalInput.Pressed(OriginalInput.Action.NextMission)) Press(3);
            }
            MissionSystem.EnsureSelection(HasIcon);
            var current = MissionSystem.Current;
            // The label stays empty unless the current mission is live. Its text is only set when
            // it changes.
            string name = current!=null && current.live ? current.name : "";
            if(label.text!=name) label.text=name;

            for(int i=0;i<6;i++){
                // A button shows pressed only while it is held and the pointer is still over it,
                // which matches the release test in Build.
                bool down = buttonAreas[i].Held && buttonAreas[i].Inside;
                // The two mode buttons show lit while their mode is on.
                if(i==4) down |= showMissionBlips;
                if(i==5) down |= showServiceBlips;
                buttons[i].sprite=buttonFaces[i, down?1:0];
            }

            // Unscaled time keeps the map refreshing even when Time.timeScale is zero.
            rasterTimer-=Time.unscaledDeltaTime;
            if(rasterTimer>0) return;
            rasterTimer=RasterInterval;
            Render(context);
        }

        void Render(HudContext context)
        {
            // Clear = palette index 0, drawn fully transparent.
            Array.Clear(buffer,0,buffer.Length);

            // Terrain needs xbld, xter and a grid, while the needle is always drawn; with no
            // terrain it appears over a transparent background.
            if(context.xbld!=null && context.xter!=null && context.xbld.Grid!=null) RasteriseTiles(context);
            DrawHeadingNeedle(context.heli.model.heading);
            if(context.xbld!=null && context.xbld.Grid!=null) DrawMissions(context);
            // This layer shares DrawMissions' guard, so the map centre and axes it reads were set
            // earlier in the same render.
            if(context.xbld!=null && context.xbld.Grid!=null) DrawServiceVehicles();

            if(palette==null) palette=OriginalArt.Palette;
            for(var y=0;y<BufferHeight;y++)
            {
                // The rows are flipped because texture row 0 is the bottom row, while buffer row 0
                // is the top.
                int row=(BufferHeight-1-y)*BufferWidth;
                for(var x=0;x<BufferWidth;x++)
                {
                    byte index=buffer[y*BufferWidth+x];
                    // Index 0 becomes default Color32, which has zero alpha and so is fully
                    // transparent.
                    pixels[row+x]= index==0 ? default : palette[index];
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false,false); // keep the CPU copy for the next raster
        }

        /// <summary>One cell per grid tile, centred on the heli and rotated with it.</summary>
        void RasteriseTiles(HudContext context)
        {
            var xbld=context.xbld; var xter=context.xter; var grid=xbld.Grid;
            EnsureAirport(xbld);
            var centre=grid.InverseTransformPoint(context.heli.transform.position);
            // A tile's x comes from grid z and its y from grid x. Flooring sends negative
            // fractions to the lower tile.
            var tile=new Vector2Int(Mathf.FloorToInt(centre.z),Mathf.FloorToInt(centre.x));
            // World right and forward are expressed in grid space and rounded to whole tile steps;
            // a view offset is then taken along these steps.
            var east=GridStep(grid.InverseTransformDirection(Vector3.right));
            var north=GridStep(grid.InverseTransformDirection(Vector3.forward));
            // A cell is 1, 2, 4 or 8 pixels wide for zoom levels 0 to 3.
            int cell = 1 << zoom;
            int viewCols = ViewTilesX >> zoom;
            int viewRows = ViewTilesY >> zoom;
            bool traces = zoom>=2;
            // Gridlines appear from zoom 2 onward: rows 0 and 1 of a 4-pixel cell at zoom 2, and
            // rows 0 and 7 of an 8-pixel cell at zoom 3.
            int lastBold = zoom==2 ? 1 : Mathf.Max(cell-1, 0);
            for(int vy=0; vy<viewRows; vy++){
                int top=ViewY+vy*cell;
                for(int vx=0; vx<viewCols; vx++){
                    // Column vx lies vx-viewCols/2 tiles east and row vy lies viewRows/2-vy tiles
                    // north, so at zoom 0 the cell (52,40) is the helicopter's own tile.
                    Vector2Int t= tile+east*(vx-viewCols/2)+ north*(viewRows/2-vy);
                    // When zoomed in, the helicopter's tile is painted in the heading colour as a
                    // marker.
                    byte colour=traces&&vx==viewCols/2&&vy==viewRows/2 ? Heading : TileColor(xbld, xter, t.x,t.y);
                    int pixX=ViewX+vx*cell;
                    for(int u=0;u<cell;u++) Set(pixX+u, top, traces&&u==0 ? Grid : colour);
                }
                // The remaining rows of each cell copy the first one, with a gridline
                // when zoomed in.
                for(int u=1;u<cell;u++){
                    int y=top+u; if(y>=BufferHeight) break;
                    for(int column=0; column<ViewTilesX; column++)
                        Set(ViewX+column, y, traces&&u==lastBold
                            ? Grid : buffer[top*BufferWidth+ViewX+column]);
                }
            }
        }

        /// <summary>The tile steps for a grid-local direction.</summary>
        static Vector2Int GridStep(Vector3 localDirection){
            return new Vector2Int(Mathf.RoundToInt(localDirection.z),
                                  Mathf.RoundToInt(localDirection.x));
        }

        byte TileColor(XBLD xbld,XTER xter,int x,int y)
        {
            // Outside the grid, the chunk value counts as 0.
            bool inside = x>=0 && x<XBLD.Size && y>=0 && y<XBLD.Size;
            byte chunk = inside ? xbld.bytes[x,y] : (byte)0;

            // The checks run in order: service chunks first, then the airport mask, then park
            // codes; after that, chunks below 29 take their colour from the terrain, chunks from
            // FirstBuilding up are buildings, and everything else is network.
            if(chunk==209) return Hospital;
            if(chunk==210) return Police;
            if(chunk==211) return FireStation;
            if(inside && airportTiles!=null && airportTiles[x,y]) return Airport;

            if(chunk>=6 && chunk<=13 || chunk==213) return Park;
            if(chunk<29)
            {
                byte ground=xter.GroundTypeAt(x,y);
                if(ground<10) return Water;
                // Height is divided by 64 and clamped to 0..15. A height of 700 gives band 10, so
                // ground type 40 draws as LandRamp+10.
                int band=Mathf.Clamp(xter.HeightSampleAt(x,y)>>6,0,15);
                return (byte)((ground>=32 && ground<=47 ? LandRamp : GroundRamp) + band);
            }
            if(chunk>=XBLD.FirstBuilding) return Building;
            return Network;
        }

        void EnsureAirport(XBLD xbld)
        {
            var origin=xbld.airportOrigin;
            // The mask is rebuilt only when the xbld instance or the airport origin changes; a
            // fallback origin leaves it all false.
            if(airportTiles!=null && airportXbld==xbld && airportOrigin==origin) return;
            airportXbld=xbld; airportOrigin=origin;
            airportTiles=new bool[XBLD.Size,XBLD.Size];
            if(global::Airport.IsFallback(origin)) return;
            // Marks the 4x4 block of file tiles from the origin, converted to grid tiles, and
            // skips any that fall outside the grid.
            for(int c=0;c<4;c++) for(int r=0;r<4;r++){
                var t=global::Airport.FileToGrid(origin.x+c,origin.y+r);
                if(t.x>=0 && t.x<XBLD.Size && t.y>=0 && t.y<XBLD.Size) airportTiles[t.x,t.y]=true;
            }
        }

        /// <summary>Lines from the heli to the current mission's targets, then icons
        /// for the other live missions.</summary>
        void DrawMissions(HudContext context)
        {
            // Same rotated mapping as the terrain.
            var grid=context.xbld.Grid;
            // This is the same centre and axes as the terrain, stored for Pixel and the later
            // layers.
            var centre=grid.InverseTransformPoint(context.heli.transform.position);
            mapCentre=new Vector2Int(Mathf.FloorToInt(centre.z),Mathf.FloorToInt(centre.x));
            mapEast=GridStep(grid.InverseTransformDirection(Vector3.right));
            mapNorth=GridStep(grid.InverseTransformDirection(Vector3.forward));

            var current = MissionSystem.Current;
            if(current!=null && current.live){
                // Secondary coordinates replace the primary ones when present; an x of -1 means
                // there is no target.
                int x = current.HasSecondary?current.x2:current.x;
                int y = current.HasSecondary?current.y2:current.y;
                if(x!=-1) Line(x,y,63,16);
                if(current.x3!=-1) Line(current.x3,current.y3,106,8);
                IconCells(current.type,out int c1,out int c2);
                if(c1>=0 && x!=-1) Icon(c1,Pixel(x,y));
                if(c2>=0 && current.x3!=-1) Icon(c2,Pixel(current.x3,current.y3));
            }
            // The blip toggle hides only the other missions; the current mission is always drawn.
            if(!showMissionBlips) return;
            foreach(var mission in MissionSystem.Records){
                if(!mission.live || mission.category==2 || mission==current) continue;
                IconCells(mission.type,out int a,out int b);
                int x = mission.HasSecondary?mission.x2:mission.x;
                int y = mission.HasSecondary?mission.y2:mission.y;
                if(a>=0 && x!=-1) Icon(a,Pixel(x,y));
                if(b>=0 && mission.x3!=-1) Icon(b,Pixel(mission.x3,mission.y3));
            }
        }

        Vector2Int Pixel(int x,int y)
        {
            // The tile offset is projected onto the east and north steps, scaled by the cell size,
            // with north drawn upward. With east (0,1), north (1,0), an offset of (2,3) and zoom
            // 1, the result is (62+6, 49-4) = (68,45).
            var d=new Vector2Int(x,y)-mapCentre;
            int east=d.x*mapEast.x+d.y*mapEast.y;
            int north=d.x*mapNorth.x+d.y*mapNorth.y;
            return new Vector2Int(CentreX+(east<<zoom),CentreY-(north<<zoom));
        }

        /// <summary>A line from the map centre to the target whose colour index
        /// fades with distance; nothing is drawn once it fades to zero.</summary>
        void Line(int x,int y,int baseColour,int fade)
        {
            // The distance is twice the larger axis offset plus the smaller one. With base 63 and
            // fade 16, offsets of 30 and 10 give 70, and 16*70/388 = 2, so the colour is 61.
            int distance=2*Mathf.Max(Mathf.Abs(x-mapCentre.x),Mathf.Abs(y-mapCentre.y))
                +Mathf.Min(Mathf.Abs(x-mapCentre.x),Mathf.Abs(y-mapCentre.y));
            int colour=baseColour-fade*distance/388;
            if(colour<=0) return;
            var to=Pixel(x,y);

            // Bresenham's algorithm runs from the centre outward, so a target beyond the buffer
            // still gets the visible part of its line before the edge check stops it.
            int x0=CentreX,y0=CentreY,x1=to.x,y1=to.y;
            int sx=x1>x0?1:-1, sy=y1>y0?1:-1;
            int dx=Mathf.Abs(x1-x0), dy=-Mathf.Abs(y1-y0), err=dx+dy;
            for(int i=0;i<4096;i++){
                if(x0<0||y0<0||x0>=BufferWidth||y0>=BufferHeight) break;
                Set(x0,y0,(byte)colour);
                if(x0==x1 && y0==y1) break;
                int e2=2*err;
                if(e2>=dy){ err+=dy; x0+=sx; }
                if(e2<=dx){ err+=dx; y0+=sy; }
            }
        }

        public static bool HasIcon(int type)
        {
            IconCells(type,out int a,out int b);
            // True when the type maps to at least one icon cell.
            return a>=0 || b>=0;
        }

        static void IconCells(int type,out int c1,out int c2)
        {
            c1=c2=-1;
            // Types match as whole values; c1 marks the primary target, c2 the third target, and
            // -1 means no icon.
            switch(type){
            case 1: case 9: case 1032: c1=7; break;
            case 16: case 144: case 272: case 524304: c1=4; break;
            case 12: case 256: c1=7; c2=1; break;
            case 64: c2=3; break;
            case 32: c1=1; c2=4; break;
            case (1<<11): c1=5; c2=5; break; case (1<<12): c1=6; break;
            case 512: case (1<<13): case (1<<14): case (1<<16): case (1<<17): case (1<<18): c1=2; break;
            }
        }

        LorroliaImage IconSheet(int index)
        {
            if(iconSheets.TryGetValue(index,out var cached)) return cached;
            try{
                // Each cache miss decodes every "sim3d" image and keeps only the requested page; a
                // missing page or an exception caches null.
                var pages=MaxTextureLoader.DecodeImages("sim3d");
                cached = pages!=null && pages.Length>index ? pages[index] : null;
            }catch(Exception failure){ Debug.LogWarning("Map icons: "+failure.Message); }
            iconSheets[index]=cached;
            return cached;
        }

        /// <summary>Emergency service routes in view, coloured by service, with an
        /// optional icon at the route start.</summary>
        void DrawServiceVehicles()
        {
            var dispatch=EmergencyDispatch.Instance;
            if(dispatch==null) return;
            // The dispatcher fills the reused list, and at most HeadingSteps routes are drawn.
            dispatch.CollectRoutes(serviceRoutes);
            int cols=ViewTilesX>>zoom, rows=ViewTilesY>>zoom;
            int halfCols=cols>>1, halfRows=rows>>1;
            var font=showServiceBlips?IconSheet(12):null;
            int count=Mathf.Min(serviceRoutes.Count,HeadingSteps);
            for(int i=0;i<count;i++){
                var route=serviceRoutes[i];
                int east=(route.from-mapCentre).x*mapEast.x+(route.from-mapCentre).y*mapEast.y;
                int north=(route.from-mapCentre).x*mapNorth.x+(route.from-mapCentre).y*mapNorth.y;
                // Skips routes whose start lies outside the tile window; at zoom 0 that window is
                // east -52..51 and north -39..40, matching the tile loop.
                if(east<-halfCols||east>=cols-halfCols||north<=-(rows-halfRows)||north>halfRows) continue;
                var start=Pixel(route.from.x,route.from.y);
                var end=Pixel(route.to.x,route.to.y);
                byte colour=route.type==0
                    ?FireStation:route.type==1
                        ?Police:route.type==2
                            ?Hospital:Heading;
                // Steps along the longer pixel span, drawn one pixel up and to the left, and stops
                // at the first pixel outside the buffer.
                int steps=Mathf.Max(Mathf.Abs(end.x-start.x),Mathf.Abs(end.y-start.y));
                for(int s=0;s<=steps;s++){
                    float t=steps==0?0:(float)s/steps;
                    int x=start.x+Mathf.RoundToInt((end.x-start.x)*t)-1;
                    int y=start.y+Mathf.RoundToInt((end.y-start.y)*t)-1;
                    if(x<0||y<0||x>=BufferWidth||y>=BufferHeight) break;
                    Set(x,y,colour);
                }
                // Icons are drawn only while service blips are shown. Page 12 holds h-by-h glyphs
                // side by side, chosen by route type, and the icon is skipped if the page is too
                // narrow.
                if(font==null) continue;
                int h=font.height;
                if((route.type+1)*h>font.width) continue;
                for(int r=0;r<h;r++) for(int c=0;c<h;c++){
                    byte pixel=font.Index(route.type*h+c,r);
                    if(pixel!=0) Set(start.x-1+c,start.y-1+r,pixel);
                }
            }
        }

        void Icon(int cell,Vector2Int at)
        {
            var sheet=IconSheet(3); if(sheet==null) return;
            int h=sheet.height;
            // Skips a cell beyond the sheet width. The clamp keeps the whole icon inside the
            // buffer, so a target near an edge gets an icon pinned to that edge.
            if((cell+1)*h>sheet.width) return;
            int left=Mathf.Clamp(at.x-h/2,0,BufferWidth-h);
            int top=Mathf.Clamp(at.y-h/2,0,BufferHeight-h);
            for(int y=0;y<h;y++)
            {
                for(int x=0;x<h;x++)
                {
                    byte c=sheet.Index(cell*h+x,y);
                    if(c!=0) Set(left+x,top+y,c);
                }
            }
        }

        /// <summary>A short needle from the map centre along the heading (tenths of a degree).</summary>
        void DrawHeadingNeedle(float headingTenths)
        {
            float radians=headingTenths*0.1f*Mathf.Deg2Rad;
            // Negating the cosine makes heading 0 point up and larger headings turn clockwise on
            // screen; 900 tenths points right.
            float sine=Mathf.Sin(radians), cosine=-Mathf.Cos(radians);
            for(int i=0;i<HeadingSteps;i++){
                Set(CentreX+Mathf.FloorToInt(sine*i),
                    CentreY+Mathf.FloorToInt(cosine*i), Heading);
            }
        }

        void Set(int x,int y,byte color)
        {
            // Out-of-range writes are dropped, so every drawing routine can run past the buffer
            // edges.
            if(x<0||y<0||x>=BufferWidth||y>=BufferHeight) return;
            buffer[y*BufferWidth+x]=color;
        }
    }
}
