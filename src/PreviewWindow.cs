/*
 * Draws an immediate-mode Unity GUI window that lists a session's action groups and lets the user
 * pick an action set, switch between Execute and Test, run a group, and browse guide, binding and
 * option panels. Draw is called on each GUI pass. It builds styles lazily, refits the window to
 * the screen, and resets the scroll when the selected group or set changes. It then hands
 * DrawContents to GUI.Window. Every change to session state is wrapped in a lambda and passed to
 * session.Post rather than applied inside the draw callback. Scrolling panels measure their
 * content with a draw=false pass and then draw it through the same routine, so both passes share
 * one layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace VABActionGroups {
internal sealed class PreviewWindow{
/// <summary>
/// Layout sizes in pixels. WindowWidth and WindowHeight are maximums that Draw shrinks to leave 16
/// pixels of margin on smaller screens.
/// </summary>
const float HeaderHeight=42f,FooterHeight=70f,ScrollGutter=18f,
  WindowWidth=744f,WindowHeight=790f;
/// <summary>
/// The order must match the Panel enum, because DrawPanel casts the clicked index straight to
/// Panel.
/// </summary>
static readonly string[]PanelNames={"Guide","Bindings","Options"};
/// <summary>
/// Index 1 means Test: DrawGroups maps DryRun to index 1 and passes index==1 to SetDryRun.
/// </summary>
static readonly string[]RunModes={"Execute","Test"};
/// <summary>
/// Indexes are cast to PreviewDirection, so this order follows its first three members. FollowGroup
/// has no button, and a detail set to it shows no highlighted choice.
/// </summary>
static readonly string[]Directions={"Toggle","Extend","Retract"};
enum Panel{Guide,Bindings,Options}
readonly EditorSession session;
readonly Action close;
Panel panel;
Vector2 groupScroll,panelScroll;
/// <summary>
/// Initial position and size. The position carries across frames because Draw writes the dragged
/// and clamped rectangle back here.
/// </summary>
Rect bounds=new Rect(410f,76f,WindowWidth,WindowHeight);
/// <summary>
/// Last screen size seen. Both start at zero, so the first Draw on a real screen fits the window to
/// it.
/// </summary>
int screenWidth,screenHeight;
/// <summary>
/// Set when the primary button goes down inside the window and cleared once it is up. A drag that
/// leaves the window therefore still counts as over it.
/// </summary>
bool captured;
PreviewWindowStyles styles;
/// <summary>
/// Card heights from the measuring pass, reused by the drawing pass in the same frame so both
/// passes agree.
/// </summary>
readonly List<float> cardHeights=new List<float>();
/// <summary>
/// The group and set seen on the previous Draw, used to detect a selection change. Both start at
/// -1.
/// </summary>
int shownGroup=-1,shownSet=-1;
internal PreviewWindow(EditorSession session,Action close){this.session=session;this.close=close;}
/// <summary>
/// A release of the primary button clears the capture first, so a captured press keeps ownership
/// only while the button stays down. Otherwise ownership depends only on the point lying inside
/// bounds, the window's GUI rectangle.
/// </summary>
internal bool OwnsPointer(Vector2 screenPosition,bool primaryDown){
 if(!primaryDown)captured=false;
 return captured||bounds.Contains(screenPosition);
}
internal void ReleasePointer(){captured=false;}
// Release the Unity textures held by the styles.
internal void Dispose(){styles?.Dispose();styles=null;}
/// <summary>
/// Styles are built here on first use because they read GUI.skin.font, which Unity exposes only
/// during OnGUI.
/// </summary>
internal void Draw(int id){
 if(styles==null)styles=new PreviewWindowStyles(GUI.skin.font);
 // Refit on a screen size change. For example, on a 1280×720 screen the width stays 744 but the
 // height becomes min(790, 704)=704, and the position is then clamped so the window stays on
 // screen.
 if(screenWidth!=Screen.width||screenHeight!=Screen.height){
  screenWidth=Screen.width;screenHeight=Screen.height;
  bounds.width=Mathf.Min(WindowWidth,screenWidth-16f);
  bounds.height=Mathf.Min(WindowHeight,screenHeight-16f);
  ClampPosition(bounds.position);
 }
 // A new group or set makes the old Bindings scroll offset meaningless, so it resets. The other
 // panels keep their scroll.
 if(shownGroup!=session.SelectedGroup||shownSet!=session.Set){
  shownGroup=session.SelectedGroup;shownSet=session.Set;
  if(panel==Panel.Bindings)panelScroll=Vector2.zero;
 }
 // GUI.Window returns the rectangle after any drag handled in DrawContents. Clamping it back into
 // bounds both remembers the move and keeps the window on screen.
 var window=GUI.Window(id,bounds,DrawContents,GUIContent.none,styles.Window);
 ClampPosition(window.position);
}
/// <summary>
/// Because Draw keeps each dimension at least 16 pixels under the screen size, each upper clamp
/// limit is at least 16 and never negative.
/// </summary>
void ClampPosition(Vector2 position){
 bounds.x=Mathf.Clamp(position.x,0f,screenWidth-bounds.width);
 bounds.y=Mathf.Clamp(position.y,0f,screenHeight-bounds.height);
}
/// <summary>
/// Runs inside GUI.Window, so coordinates are relative to the window's top-left corner. A primary
/// press anywhere inside sets captured for OwnsPointer. DragWindow runs last and covers the header
/// except the strip holding the close button.
/// </summary>
void DrawContents(int id){
 var evt=Event.current;
 if(evt.type==EventType.MouseDown&&evt.button==0&&
    new Rect(0f,0f,bounds.width,bounds.height).Contains(evt.mousePosition))
  captured=true;
 GUI.DrawTexture(new Rect(0,0,bounds.width,HeaderHeight),styles.Header);
 GUI.Label(new Rect(14f,0f,bounds.width-68f,HeaderHeight),"VAB Action Groups - Test your Action Groups in the VAB!",styles.Title);
 // Closing goes through session.Post instead of running inside the window callback.
 if(Button(new Rect(bounds.width-45f,7f,32f,28f),"×",styles.Button))session.Post(close);
 float footerY=bounds.height-FooterHeight;
 // The main area spans from 12 pixels below the header to 40 above the footer. This leaves room
 // for the status line at footerY-25.
 var mainRect=new Rect(14f,HeaderHeight+12f,bounds.width-28f,
  footerY-HeaderHeight-40f);
 // The group column takes 42% of the width, capped at 275. With the full 716-pixel main area,
 // 0.42×716≈300.7, so 275 wins and the panel gets 716-275-24=417.
 float groupWidth=Mathf.Min(275f,mainRect.width*0.42f);
 var groupRect=new Rect(mainRect.x,mainRect.y,groupWidth,mainRect.height);
 var panelRect=new Rect(groupRect.xMax+24f,mainRect.y,
  mainRect.width-groupWidth-24f,mainRect.height);
 GUI.DrawTexture(new Rect(groupRect.xMax+11f,mainRect.y,1f,mainRect.height),
  styles.Divider);
 DrawGroups(groupRect);
 DrawPanel(panelRect);
 // The session's blocking message is shown when present. A null value shows an empty label.
 GUI.Label(new Rect(mainRect.x,footerY-25f,mainRect.width,20f),
  session.Blocked??"",styles.Muted);
 DrawFooter(new Rect(0f,footerY,bounds.width,FooterHeight));
 GUI.DragWindow(new Rect(0f,0f,bounds.width-54f,HeaderHeight));
}
void DrawGroups(Rect area){
 float y=area.y;
 GUI.Label(new Rect(area.x,y,area.width,20f),"Action set",styles.Subheading);y+=23f;
 // The arrows appear only with more than one set, and each is disabled at its end of the range.
 if(session.SetCount>1){
  if(Button(new Rect(area.x,y,26f,26f),"<",styles.Button,session.Set>0))
   session.Post(()=>session.SelectSet(session.Set-1));
  GUI.Label(new Rect(area.x+32f,y,area.width-64f,26f),session.SetLabel,styles.Centered);
  if(Button(new Rect(area.xMax-26f,y,26f,26f),">",styles.Button,
   session.Set+1<session.SetCount))
   session.Post(()=>session.SelectSet(session.Set+1));
 }else GUI.Label(new Rect(area.x,y,area.width,26f),session.SetLabel,styles.Body);
 y+=32f;
 SelectBar(new Rect(area.x,y,area.width,27f),RunModes,
  session.DryRun?1:0,index => session.Post(()=>session.SetDryRun(index==1)));
 y+=34f;
 var groupScrollRect=new Rect(area.x,y+20f,area.width,
  Mathf.Max(1f,area.yMax-y-20f));
 // The scroll bar gutter is reserved only when the 28-pixel rows overflow the visible height. For
 // example, 10 groups need 280 pixels, so a 250-pixel list loses 18 pixels of width.
 float contentWidth=area.width-(session.Counts.Length*28f>groupScrollRect.height?ScrollGutter:0f);
 GUI.Label(new Rect(area.x,y,contentWidth-118f,ScrollGutter),"Group",styles.Muted);
 GUI.Label(new Rect(area.x+contentWidth-68f-56f,y,60f,ScrollGutter),
  "Assigned",styles.SmallCentered);
 groupScroll=GUI.BeginScrollView(groupScrollRect,groupScroll,
  new Rect(0,0,contentWidth,session.Counts.Length*28f));
 for(int group=0;group<session.Counts.Length;group++){
  // The loop index is copied because the posted lambdas run later and would otherwise capture the
  // single shared loop variable.
  int rowGroup=group;float rowY=group*28f;
  if(Button(new Rect(0,rowY,contentWidth-68f-49f,24f),
   EditorCraft.GroupName(group),session.SelectedGroup==group?styles.GroupSelected:styles.Group)){
   // The panel switches locally at once, while the selection change itself is posted.
   Show(Panel.Bindings);session.Post(()=>session.SelectGroup(rowGroup));
  }
  int count=session.Counts[group];
  GUI.Label(new Rect(contentWidth-68f-45f,rowY,38f,24f),count.ToString(),styles.SmallCentered);
  // Disabled when CanExecute is false or the group has no bindings. Pressing it selects and then
  // runs the group in one posted action, in that order.
  if(Button(new Rect(contentWidth-68f,rowY,68f,24f),session.DryRun?"Test":"Execute",
   styles.Confirm,session.CanExecute&&count>0)){
   Show(Panel.Bindings);
   session.Post(()=>{session.SelectGroup(rowGroup);session.Execute(rowGroup);});
  }
 }
 GUI.EndScrollView();
}
void DrawPanel(Rect area){
 SelectBar(new Rect(area.x,area.y,area.width,26f),PanelNames,(int)panel,
  index => Show((Panel)index));
 // Content starts 37 pixels below the tab bar. Max(1) keeps the height positive in a cramped
 // window.
 var content=new Rect(area.x,area.y+37f,area.width,Mathf.Max(1f,area.height-37f));
 switch(panel){
  case Panel.Guide:DrawGuide(content);break;
  case Panel.Bindings:DrawBindings(content);break;
  case Panel.Options:DrawOptions(content);break;
 }
}
/// <summary>
/// Measures with draw=false to size the scroll content, then draws with the same call so the two
/// passes cannot disagree.
/// </summary>
void DrawGuide(Rect area){
 float width=area.width-ScrollGutter;
 float height=GuideContents(width,false);
 panelScroll=GUI.BeginScrollView(area,panelScroll,new Rect(0,0,width,height));
 GuideContents(width,true);
 GUI.EndScrollView();
}
/// <summary>
/// Each Write returns the y below its text, which feeds the next paragraph's position. With draw
/// false nothing is drawn, but the final bottom edge is still returned as the content height.
/// </summary>
float GuideContents(float width,bool draw){
 float y=Write("Basic Guide",0,0,width,styles.Heading,draw);
 y=Write("1. Assign part actions in KSP’s Action Groups tab. Existing "+
  "stock bindings such as Gear appear here too.",0,y+8,width,styles.Wrap,draw);
 y=Write("2. Select the action set and click a group name to review its "+
  "bindings and any skipped actions.",0,y+8,width,styles.Wrap,draw);
 y=Write("3. Select Test and click the group’s Test button to check its "+
  "targets. Switch to Execute and click the group’s Execute button to "+
  "apply supported changes.",0,y+8,width,styles.Wrap,draw);
 y=Write("Stock light, gear, and stock-style deployment toggles act "+
  "together. If any are on or extended, Execute turns them off or retracts "+
  "them. When they’re all off or retracted, Execute turns them on or extends "+
  "them.",0,y+8,width,styles.Wrap,draw);
 y=Write("Limitations",0,y+16,width,styles.Heading,draw);
 y=Write("Staging, vessel aborts, and engine or booster ignition require "+
  "flight. The Stage and Abort rows can preview supported part actions "+
  "assigned to those groups.",0,y+8,width,styles.Wrap,draw);
 y=Write("Known flight-only bindings show “Skip. Flight-only propulsion, "+
  "separation, parachute or resource system.”",0,y+8,width,styles.Wrap,draw);
 y=Write("Unrecognized actions show “Skip. No verified editor route for "+
  "this action.”",0,y+8,width,styles.Wrap,draw);
 y=Write("If you believe something should/could be covered, please create a "+
  "GitHub issue or create a post on the thread.",0,y+8,width,styles.Wrap,draw);
 y=Write("Notes",0,y+16,width,styles.Heading,draw);
 y=Write("Bind Toggle Fins for KRE grid fins. In Bindings, choose Extend or "+
  "Retract for repeatable positions, or Toggle to switch each fin. Use the "+
  "listed heights to find the upper and lower sets.",0,y+8,width,styles.Wrap,
  draw);
 y=Write("Kerbalism’s Start/Stop Fission reactor action switches each "+
  "assigned reactor’s editor setting between Running and Stopped.",0,y+8,
  width,styles.Wrap,draw);
 return Write("Use a duplicate craft for testing.",0,y+8,width,
  styles.Note,draw);
}
void DrawBindings(Rect area){
 // Both early exits draw plain text without a scroll view.
 if(session.SelectedGroup<0){
  Write("Select a group on the left to see its assigned actions.",
   area.x,area.y,area.width,styles.Wrap,true);return;
 }
 float y=Write(EditorCraft.GroupName(session.SelectedGroup),area.x,area.y,
  area.width,styles.Heading,true);
 if(session.Details.Count==0){
  Write("Assign a part action to this group in KSP’s Action Groups tab.",
   area.x,y+8,area.width,styles.Wrap,true);return;
 }
 // The symmetry toggle appears only when at least one binding offers a direction choice. The
 // current value is captured in on, so the posted action flips the state the user saw.
 if(session.Details.Exists(detail=>detail.DirectionChoice)){
  y+=7;bool on=session.ApplyToSymmetry;
  if(Button(new Rect(area.x,y,area.width,26f),
   on?"Apply to assigned symmetry · On":"Apply to assigned symmetry · Off",
   on?styles.Selected:styles.Button))
   session.Post(()=>session.ApplyToSymmetry=!on);
  y=Write("When on, your direction choice also applies to assigned "+
   "counterparts in this group. Choices last for this editor session.",
   area.x,y+30f,area.width,styles.Note,true);
 }
 y+=8;
 // The scroll view fills whatever height remains below the header.
 var bindingsRect=new Rect(area.x,y,area.width,Mathf.Max(1f,area.yMax-y));
 float viewWidth=bindingsRect.width-ScrollGutter;float height=0f;
 cardHeights.Clear();
 // The measuring pass fills cardHeights in Details order. The drawing loop reads them back by
 // index, so Details must keep its count and order between the two loops.
 foreach(var detail in session.Details){
  float cardHeight=BindingContents(detail,viewWidth,0f,false);
  cardHeights.Add(cardHeight);height+=cardHeight;
 }
 panelScroll=GUI.BeginScrollView(bindingsRect,panelScroll,
  new Rect(0,0,viewWidth,height));
 float top=0f;
 for(int i=0;i<cardHeights.Count;i++){
  // Each card background is 6 pixels shorter than its slot, leaving a visible gap between cards.
  GUI.DrawTexture(new Rect(0,top,viewWidth,cardHeights[i]-6f),styles.Card);
  BindingContents(session.Details[i],viewWidth,top,true);top+=cardHeights[i];
 }
 GUI.EndScrollView();
}
// Measure and draw through the same routine to avoid parallel layout rules.
float BindingContents(ActionDetail detail,float width,float top,bool draw){
 // Text is inset 9 pixels and narrowed by another gutter width inside the card.
 float contentWidth=width-ScrollGutter;
 float y=top+7;
 y=Write(detail.Action,9,y,contentWidth,styles.Subheading,draw);y+=2;
 y=Write(detail.Part,9,y,contentWidth,styles.Note,draw);y+=2;
 y=Write(detail.Module,9,y,contentWidth,styles.Note,draw);y+=4;
 y=Write(detail.Description,9,y,contentWidth,styles.Wrap,draw);
 if(detail.Outcome!=null)
  y=Write("Last run · "+detail.Outcome,9,y+3,contentWidth,styles.Result,draw);
 // The direction bar is drawn only in the draw pass, but its 32 pixels are added in both passes so
 // measured and drawn heights match.
 if(detail.DirectionChoice){
  if(draw){
   // The group is captured now so the posted change targets the group shown at the time of the
   // click.
   int group=session.SelectedGroup;
   SelectBar(new Rect(9,y+7,contentWidth,25f),Directions,(int)detail.Direction,
    index => session.Post(()=>
     session.SetDirection(group,detail.Address,(PreviewDirection)index)));
  }
  y+=32;
 }
 // The returned height adds the 7-pixel top inset to 13 pixels below the text, which covers the
 // 6-pixel gap under the card.
 return y-top+13f;
}
void DrawOptions(Rect area){
 float width=area.width-ScrollGutter;
 float height=OptionsContents(width,false);
 panelScroll=GUI.BeginScrollView(area,panelScroll,new Rect(0,0,width,height));
 OptionsContents(width,true);
 GUI.EndScrollView();
}
/// <summary>
/// Buttons are drawn only when draw is true. Their space is reserved through the fixed offsets y+52
/// and y+40, so the measured height matches the drawn one.
/// </summary>
float OptionsContents(float width,bool draw){
 float y=Write("Diagnostics",0,0,width,styles.Heading,draw);
 y=Write("Verbose logging records each binding and its route in KSP.log "+
  "during execution. Test mode always logs its plan.",0,y+8,width,
  styles.Wrap,draw);
 // Verbose is read once so the posted toggle flips the value that was displayed.
 bool verbose=session.Verbose;
 if(draw&&Button(new Rect(0,y+7,Mathf.Min(width,174f),27f),
  verbose?"Verbose log · On":"Verbose log · Off",
  verbose?styles.Selected:styles.Button))
  session.Post(()=>session.Verbose=!verbose);
 y=Write("Compatibility rules",0,y+52,width,styles.Subheading,draw);
 y=Write("Reload these rules after editing Compatibility.txt in the "+
  "VABActionGroups PluginData folder. They control the supported preview "+
  "routes and default directions.",0,y+4,width,styles.Wrap,draw);
 if(draw&&Button(new Rect(0,y+7,Mathf.Min(width,206f),27f),
  "Reload compatibility rules",styles.Button))
  session.Post(session.ReloadRules);
 return Write(session.RulesStatus,0,y+40,width,styles.Note,draw);
}
/// <summary>
/// Shows a placeholder until a report exists. Details switches to Bindings and resets the scroll
/// before posting InspectReport.
/// </summary>
void DrawFooter(Rect area){
 GUI.DrawTexture(area,styles.Header);
 var report=session.Report;
 if(report==null){
  GUI.Label(new Rect(14,area.y+10,area.width-28,24),"No group run yet",
   styles.Subheading);return;
 }
 // The title gets 62% of the inner width. The totals take the rest after a 5-pixel gap and end 14
 // pixels from the right edge.
 float totalsWidth=(area.width-28)*0.62f;
 GUI.Label(new Rect(14,area.y+7,totalsWidth,20),report.Title,styles.Subheading);
 GUI.Label(new Rect(19+totalsWidth,area.y+7,area.width-totalsWidth-33,20),
  report.Totals,styles.MutedRight);
 if(session.CanInspectReport&&Button(new Rect(area.width-89,area.y+30,75,24),
  "Details",styles.Button)){
  Show(Panel.Bindings);panelScroll=Vector2.zero;
  session.Post(session.InspectReport);
 }
 GUI.Label(new Rect(14,area.y+29,area.width-113,37),report.Outcomes,styles.Result);
}
/// <summary>
/// One scroll offset is shared by all panels, so it resets only on an actual panel change.
/// </summary>
void Show(Panel value){
 if(panel!=value)panelScroll=Vector2.zero;
 panel=value;
}
/// <summary>
/// Splits the width equally with 4-pixel gaps. For example, 275 pixels and 2 labels give
/// (275-4)/2=135.5 each. The selected index only picks the highlighted style, and select receives
/// the clicked index.
/// </summary>
void SelectBar(Rect area,string[] labels,int selected,Action<int>select){
 float width=(area.width-(labels.Length-1)*4f)/labels.Length;
 for(int i=0;i<labels.Length;i++)
  if(Button(new Rect(area.x+i*(width+4f),area.y,width,area.height),
   labels[i],i==selected?styles.Selected:styles.Button))select(i);
}
/// <summary>
/// The height from CalcHeight at this width is rounded up to whole pixels. Returning the bottom
/// edge lets successive calls chain.
/// </summary>
float Write(string text,float x,float y,float width,GUIStyle style,bool draw=true){
 float height=Mathf.Ceil(style.CalcHeight(new GUIContent(text),width));
 if(draw)GUI.Label(new Rect(x,y,width,height),text,style);
 return y+height;
}
/// <summary>
/// GUI.enabled is combined with enabled and then restored. A disabled button thus reports no press,
/// and an already disabled GUI stays disabled.
/// </summary>
static bool Button(Rect rect,string caption,GUIStyle style,bool enabled=true){
 bool original=GUI.enabled;GUI.enabled=original&&enabled;
 bool pressed=GUI.Button(rect,caption,style);GUI.enabled=original;
 return pressed;
}
}
}
