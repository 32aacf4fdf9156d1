/*
 * Builds all GUIStyles and solid backgrounds for the preview window from a single font. Each
 * background is a 1×1 texture made by Pixel, which records it so that Dispose can destroy every
 * one. The styles only reference these textures. Label sets the text properties, and Control adds
 * padding and per-state backgrounds for buttons.
 */
using System.Collections.Generic;
using UnityEngine;
namespace VABActionGroups {
internal sealed class PreviewWindowStyles{
static readonly Color32 Text=new Color32(234,240,245,255);
static readonly Color32 Secondary=new Color32(178,198,212,255);
static readonly Color32 Accent=new Color32(149,230,205,255);
readonly List<Texture2D>textures=new List<Texture2D>();
/// <summary>
/// Textures are created before the control styles that reference them. Header, Card and Divider are
/// exposed for direct drawing, and the rest stay local.
/// </summary>
internal PreviewWindowStyles(Font font){
 var window=Pixel(23,32,43);Header=Pixel(33,47,62);Card=Pixel(30,43,56);
 Divider=Pixel(62,80,96);var normal=Pixel(47,65,82);var hover=Pixel(64,86,103);
 var selected=Pixel(42,86,92);var selectedHover=Pixel(51,106,109);
 var confirm=Pixel(35,92,83);
 // The same background is given to onNormal so the window looks identical in its on state.
 Window=new GUIStyle();Window.normal.background=window;Window.onNormal.background=window;
 Title=Label(font,20,Text,TextAnchor.MiddleLeft,FontStyle.Bold);
 Heading=Label(font,18,Text,TextAnchor.UpperLeft,FontStyle.Bold,true);
 Subheading=Label(font,14,Text,TextAnchor.MiddleLeft,FontStyle.Bold,true);
 Body=Label(font,14,Text,TextAnchor.MiddleLeft);
 Wrap=Label(font,14,Text,TextAnchor.UpperLeft,FontStyle.Normal,true);
 Note=Label(font,12,Secondary,TextAnchor.UpperLeft,FontStyle.Normal,true);
 Result=Label(font,14,Accent,TextAnchor.MiddleLeft,FontStyle.Normal,true);
 Centered=Label(font,13,Text,TextAnchor.MiddleCenter);
 SmallCentered=Label(font,12,Secondary,TextAnchor.MiddleCenter);
 Muted=Label(font,12,Secondary,TextAnchor.MiddleLeft);
 MutedRight=Label(font,12,Secondary,TextAnchor.MiddleRight);
 // Each control passes a third texture as its pressed background, which Control assigns to the
 // active state.
 Button=Control(font,Text,normal,hover,window);
 Selected=Control(font,Text,selected,selectedHover,normal);
 Confirm=Control(font,Text,confirm,selectedHover,selected);
 Group=Control(font,Text,Card,hover,normal,TextAnchor.MiddleLeft);
 GroupSelected=Control(font,Accent,selected,selectedHover,normal,
  TextAnchor.MiddleLeft);
}
internal GUIStyle Window{get;}
internal Texture2D Header{get;}
internal Texture2D Card{get;}
internal Texture2D Divider{get;}
internal GUIStyle Title{get;}internal GUIStyle Heading{get;}
internal GUIStyle Subheading{get;}internal GUIStyle Body{get;}
internal GUIStyle Wrap{get;}internal GUIStyle Note{get;}
internal GUIStyle Result{get;}internal GUIStyle Centered{get;}
internal GUIStyle SmallCentered{get;}internal GUIStyle Muted{get;}
internal GUIStyle MutedRight{get;}
internal GUIStyle Button{get;}internal GUIStyle Selected{get;}
internal GUIStyle Confirm{get;}internal GUIStyle Group{get;}
internal GUIStyle GroupSelected{get;}
/// <summary>
/// After this, the styles still point at destroyed textures. PreviewWindow drops its reference and
/// builds new styles on its next Draw.
/// </summary>
internal void Dispose(){
 foreach(var texture in textures)UnityEngine.Object.Destroy(texture);
 textures.Clear();
}
/// <summary>
/// Apply with makeNoLongerReadable true uploads the pixel and frees the CPU-side copy. The texture
/// is tracked for Dispose.
/// </summary>
Texture2D Pixel(byte red,byte green,byte blue){
 var texture=new Texture2D(1,1,TextureFormat.RGBA32,false);
 texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Clamp;
 texture.SetPixel(0,0,new Color32(red,green,blue,255));
 texture.Apply(false,true);textures.Add(texture);return texture;
}
/// <summary>
/// Clipping cuts text off at the rectangle edge instead of letting it overflow.
/// </summary>
static GUIStyle Label(Font font,int size,Color color,TextAnchor alignment=
 TextAnchor.MiddleLeft,FontStyle weight=FontStyle.Normal,bool wrap=false){
 return new GUIStyle{font=font,fontSize=size,fontStyle=weight,alignment=
  alignment,wordWrap=wrap,clipping=TextClipping.Clip,
  normal={textColor=color}};
}
/// <summary>
/// The focused state reuses the hover background.
/// </summary>
static GUIStyle Control(Font font,Color color,Texture2D normal,Texture2D hover,
 Texture2D active,TextAnchor alignment=TextAnchor.MiddleCenter){
 var style=Label(font,13,color,alignment,FontStyle.Bold);
 style.padding=new RectOffset(7,7,1,1);
 SetState(style.normal,color,normal);
 SetState(style.hover,color,hover);
 SetState(style.active,color,active);
 SetState(style.focused,color,hover);
 return style;
}
static void SetState(GUIStyleState state,Color text,Texture2D background){
 state.textColor=text;state.background=background;
}
}
}
