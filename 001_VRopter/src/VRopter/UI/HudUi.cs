/*
 * Builds Unity UI elements in a page-pixel frame with its origin at the top-left, x to the right
 * and y downward. Node creates a RectTransform child, and Image, Page, Rect, Text and Area all go
 * through it. Every graphic they create has raycastTarget off, except the clear image behind an
 * Area. That image is what lets PointerArea receive pointer events, which it turns back into the
 * same page-pixel frame and passes to callbacks the owner assigns.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
namespace VRopter.UI {
/// <summary>Small Canvas helpers so HUD modules do not each grow their own
/// RectTransform plumbing.  Positions are page pixels (origin top-left).</summary>
public static class HudUi{
 static Sprite white;
 /// <summary>
 /// Builds a 1x1 white texture on first access and caches the sprite; Rect tints it, and Area uses
 /// it as an invisible hit surface.
 /// </summary>
 public static Sprite White { get {
  if(white!=null) return white;
  var texture=new Texture2D(1,1,TextureFormat.RGBA32,false); texture.SetPixel(0,0,Color.white); texture.Apply();
  white=Sprite.Create(texture,new Rect(0,0,1,1),new Vector2(.5f,.5f)); return white;
 } }
 public static RectTransform Node(string name,Transform parent,float x,float y,float w,float h){
  // The new object takes the parent's layer, so it renders and raycasts together with the rest of
  // the canvas.
  var rt=new GameObject(name,typeof(RectTransform)){layer=parent.gameObject.layer}.transform as RectTransform;
  rt.SetParent(parent,false); Place(rt,x,y,w,h); return rt;
 }
 public static void Place(RectTransform rt,float x,float y,float w,float h){
  // With anchors and pivot both at the top-left, anchoredPosition runs from the parent's top-left
  // corner to the node's own. y is negated because UI y points up, so y=13 becomes
  // anchoredPosition.y=-13, which is 13 pixels down.
  rt.anchorMin=rt.anchorMax=new Vector2(0,1); rt.pivot=new Vector2(0,1);
  rt.anchoredPosition=new Vector2(x,-y); rt.sizeDelta=new Vector2(w,h);
 }
 public static Image Image(string name,Transform parent,Sprite sprite,float x,float y,float w,float h){
  var i=Node(name,parent,x,y,w,h).gameObject.AddComponent<Image>(); i.sprite=sprite; i.raycastTarget=false; return i;
 }
 /// <summary>
 /// The image takes the page's own width and height, so the art shows at one pixel per page pixel.
 /// </summary>
 public static Image Page(ArtPage page,Transform parent,float x=0,float y=0){ return Image(page.name,parent,page.Whole,x,y,page.width,page.height); }
 public static Image Rect(string name,Transform parent,Color color,float x,float y,float w,float h){
  var i=Image(name,parent,White,x,y,w,h); i.color=color; return i;
 }
 public static TextMeshProUGUI Text(string name,Transform parent,float x,float y,float w,float h,float size,Color color,TextAlignmentOptions alignment=TextAlignmentOptions.Left){
  var t=Node(name,parent,x,y,w,h).gameObject.AddComponent<TextMeshProUGUI>();
  // With no wrapping and the Overflow mode, long text spills past the box instead of wrapping onto
  // a new line.
  t.fontSize=size; t.color=color; t.alignment=alignment; t.textWrappingMode=TextWrappingModes.NoWrap;
  t.overflowMode=TextOverflowModes.Overflow; t.raycastTarget=false; return t;
 }
 public static PointerArea Area(string name,Transform parent,float x,float y,float w,float h){
  var obj=Node(name,parent,x,y,w,h);
  // A fully clear Image still takes part in raycasts, so the area can be hit while nothing is
  // visible.
  var image=obj.gameObject.AddComponent<Image>(); image.sprite=White; image.color=Color.clear;
  return obj.gameObject.AddComponent<PointerArea>();
 }
}

/// <summary>A transparent hit target reporting the pointer position in
/// page pixels (x right, y down from the top-left).</summary>
public class PointerArea:MonoBehaviour,IPointerDownHandler,IPointerUpHandler,IDragHandler,IPointerEnterHandler,IPointerExitHandler{
 public System.Action<Vector2,PointerEventData.InputButton> down,up;
 public System.Action<Vector2> drag;
 public System.Action<bool> hover;
 public bool Held { get; private set; }
 public bool Inside { get; private set; }
 Vector2 PagePoint(PointerEventData e){
  RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform,e.position,e.pressEventCamera,out var p);
  // Flipping local y gives values that grow downward from the pivot, which Place puts at the
  // top-left; a point inside a 15x15 area reads 0..15 on both axes.
  return new Vector2(p.x,-p.y);
 }
 public void OnPointerDown(PointerEventData e){ Held=true; down?.Invoke(PagePoint(e),e.button); }
 /// <summary>
 /// The up position can lie outside the area, so callers must check bounds themselves.
 /// </summary>
 public void OnPointerUp(PointerEventData e){ Held=false; up?.Invoke(PagePoint(e),e.button); }
 public void OnDrag(PointerEventData e){ drag?.Invoke(PagePoint(e)); }
 public void OnPointerEnter(PointerEventData e){ Inside=true; hover?.Invoke(true); }
 public void OnPointerExit(PointerEventData e){ Inside=false; hover?.Invoke(false); }
 /// <summary>
 /// Both flags are cleared on disable, so the area never reads as held or hovered once it is
 /// enabled again.
 /// </summary>
 void OnDisable(){ Held=Inside=false; }
}
}
