/*
 * Starts the app and defines a picker that turns two local wall-clock minutes into a pair of
 * absolute instants. Editing a clock rebuilds its occurrence list when that minute repeats at a
 * daylight-saving fall-back, and Changed then resolves the range, shows any problem in the hint,
 * lays out again and raises RangeChanged. ResolveTimes is static and takes the zone and the
 * current time as arguments, so it needs no control. Arrange both measures the height and places
 * the controls.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CrashCart {
internal static class Program {
 [STAThread]
 public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(var f=new MainForm()){DisplayScale.Fit(f,true);Application.Run(f);}}
}

internal sealed class ReviewRangePicker : UserControl {
 readonly DateTimePicker start=new DateTimePicker(), end=new DateTimePicker();
 readonly ComboBox startFold=new ComboBox(), endFold=new ComboBox();
 readonly Label from=new Label(), to=new Label(), hint=new Label();
 readonly Button nowButton=new Button(), dayButton=new Button();
 internal event EventHandler RangeChanged;
 /// <summary>
 /// filling suppresses change handling while code sets clocks or rebuilds fold lists. ready stays
 /// false until construction finishes, so no layout runs early. arranging blocks re-entrant layout.
 /// </summary>
 bool filling, ready, arranging;
 internal ReviewRangePicker(string prefix){
  SuspendLayout();
  Name=prefix+"Fields";AutoScaleMode=AutoScaleMode.None;Dock=DockStyle.Top;Margin=new Padding(3,2,3,2);Padding=Padding.Empty;
  AutoSizeMode=AutoSizeMode.GrowAndShrink;AutoSize=true;TabStop=false;
  SetStyle(ControlStyles.OptimizedDoubleBuffer,true);
  Setup(prefix+"Start","Start",from,start,startFold,0);
  Setup(prefix+"End","End",to,end,endFold,2);
  Shortcut(nowButton,prefix+"Now","End now",4);nowButton.Click+=delegate{SetClocks(null,DateTimeOffset.Now);};
  Shortcut(dayButton,prefix+"Day","Last 24h",5);dayButton.Click+=delegate{ResetRange();};
  hint.Name=prefix+"Hint";hint.UseMnemonic=false;hint.TextAlign=ContentAlignment.MiddleLeft;Controls.Add(hint);
  ready=true;ResetRange();ResumeLayout(true);
 }
 void Setup(string id,string caption,Label label,DateTimePicker clock,ComboBox fold,int order){
  label.Text=caption;label.TextAlign=ContentAlignment.MiddleLeft;
  clock.Name=id;clock.AccessibleName=caption+" date and time on this PC";
  clock.Format=DateTimePickerFormat.Custom;clock.CustomFormat="MMM d, yyyy   h:mm tt";clock.TabIndex=order;
  fold.Name=id+"Repeated";fold.AccessibleName="Which occurrence of the "+caption.ToLowerInvariant()+" time";
  fold.DropDownStyle=ComboBoxStyle.DropDownList;fold.Visible=false;fold.TabIndex=order+1;
  Controls.AddRange(new Control[]{label,clock,fold});
  // A user edit rebuilds the fold list under filling, so list changes cannot raise Changed early,
  // and then Changed runs once. No fold item is selected, so a repeated minute must be chosen.
  clock.ValueChanged+=delegate{if(!filling){filling=true;try{OfferOccurrence(clock,fold,null);}finally{filling=false;}Changed();}};
  fold.SelectedIndexChanged+=delegate{if(!filling)Changed();};
 }
 void Shortcut(Button button,string id,string text,int order){
  button.Name=id;button.Text=text;button.UseVisualStyleBackColor=true;button.TabIndex=order;
  button.FlatStyle=FlatStyle.Flat;button.ForeColor=Color.FromArgb(20,90,86);
  button.FlatAppearance.BorderColor=Color.FromArgb(172,201,198);Controls.Add(button);
 }
 static DateTime Minute(DateTime time){return new DateTime(time.Year,time.Month,time.Day,time.Hour,time.Minute,0,DateTimeKind.Unspecified);}
 /// <summary>
 /// Offsets are sorted largest first, so in the usual fall-back case index 0 is the earlier pass,
 /// e.g. First (UTC-04:00) then Second (UTC-05:00). ReadMinute uses the same order. A missing or
 /// unmatched knownOffset leaves nothing selected.
 /// </summary>
 static void OfferOccurrence(DateTimePicker clock,ComboBox fold,TimeSpan? knownOffset){
  var wall=Minute(clock.Value);fold.Items.Clear();fold.Visible=false;
  if(!TimeZoneInfo.Local.IsAmbiguousTime(wall))return;
  var offsets=TimeZoneInfo.Local.GetAmbiguousTimeOffsets(wall).OrderByDescending(v=>v).ToArray();
  foreach(var offset in offsets)fold.Items.Add((fold.Items.Count==0?"First":"Second")+" (UTC"+new DateTimeOffset(wall,offset).ToString("zzz",CultureInfo.InvariantCulture)+")");
  fold.SelectedIndex=knownOffset.HasValue?Array.IndexOf(offsets,knownOffset.Value):-1;
  fold.Visible=true;
 }
 internal void ResetRange(){
  var now=DateTimeOffset.Now;
  // Subtracting in UTC gives exactly 24 elapsed hours, and ToLocalTime gives the start its own
  // offset, so across a clock change the wall times can be 23 or 25 hours apart.
  var first=now.ToUniversalTime().AddHours(-24).ToLocalTime();
  SetClocks(first,now);
 }
 /// <summary>
 /// Both offsets are known here, so a repeated minute gets its matching occurrence preselected. A
 /// null first leaves the start clock unchanged.
 /// </summary>
 void SetClocks(DateTimeOffset? first,DateTimeOffset last){
  filling=true;try{
   if(first.HasValue){start.Value=Minute(first.Value.DateTime);OfferOccurrence(start,startFold,first.Value.Offset);}
   end.Value=Minute(last.DateTime);OfferOccurrence(end,endFold,last.Offset);
  }finally{filling=false;}
  Changed();
 }
 void Changed(){
  DateTimeOffset first,last;var problem=Resolve(DateTimeOffset.Now,out first,out last);
  hint.ForeColor=problem==null?Color.FromArgb(69,95,96):Color.FromArgb(141,55,22);
  hint.Text=problem??"Local time. Includes the end minute up to now.";
  PerformLayout();
  if(Parent!=null)Parent.PerformLayout();
  var changed=RangeChanged;if(changed!=null)changed(this,EventArgs.Empty);
 }
 internal string Resolve(DateTimeOffset now,out DateTimeOffset first,out DateTimeOffset last){
  return ResolveTimes(start.Value,startFold.SelectedIndex,end.Value,endFold.SelectedIndex,TimeZoneInfo.Local,now,out first,out last);
 }
 /// <summary>
 /// Returns an error message, or null on success. A skipped minute is rejected. A repeated minute
 /// takes the chosen occurrence, and any other minute takes the zone's single offset.
 /// </summary>
 static string ReadMinute(string label,DateTime wall,int occurrence,TimeZoneInfo zone,out DateTimeOffset instant){
  instant=default(DateTimeOffset);wall=Minute(wall);
  if(zone.IsInvalidTime(wall))return label+" falls in a skipped hour. Choose another time.";
  var offset=zone.GetUtcOffset(wall);
  if(zone.IsAmbiguousTime(wall)){
   var offsets=zone.GetAmbiguousTimeOffsets(wall).OrderByDescending(v=>v).ToArray();
   if(occurrence<0||occurrence>=offsets.Length)return "Choose the first or second occurrence for "+label+".";
   offset=offsets[occurrence];
  }
  instant=new DateTimeOffset(wall,offset);return null;
 }
 /// <summary>
 /// Checks run in order: both minutes resolve, end is not before start, and neither is after now.
 /// The comparisons use instants, so an end on the second pass of a repeated hour counts as later
 /// than a start on the first pass.
 /// </summary>
 internal static string ResolveTimes(DateTime firstWall,int firstChoice,DateTime lastWall,int lastChoice,TimeZoneInfo zone,DateTimeOffset now,out DateTimeOffset first,out DateTimeOffset last){
  DateTimeOffset start,end;var problem=ReadMinute("Start",firstWall,firstChoice,zone,out start);
  last=first=default(DateTimeOffset);if(problem!=null)return problem;
  problem=ReadMinute("End",lastWall,lastChoice,zone,out end);if(problem!=null)return problem;
  if(end<start)return "End is before Start. Check both dates and times.";
  if(start>now||end>now)return "Choose dates and times at or before now.";
  // The displayed minute is truncated; treat a recent end as "now" throughout the
  // current minute (retaining its fold) and include earlier selected minutes fully.
  var through=now-end<TimeSpan.FromMinutes(1)?now.ToOffset(end.Offset):end.AddTicks(599999999);
  // Example: with end 10:15 and now 10:15:30, last is 10:15:30; with now 11:00, last is
  // 10:15:59.9999999. If start and end are both 10:15 and now is exactly 10:15:00, last equals
  // start and the range is rejected.
  if(through<=start)return "This minute just started. Wait a moment or choose an earlier start.";
  first=start;last=through;return null;
 }
 public override Size GetPreferredSize(Size proposedSize){
  if(!ready)return base.GetPreferredSize(proposedSize);
  // Proposed widths of zero or unbounded size fall back to the current width, or to 250 before the
  // control is sized. The height comes from a measuring pass.
  int width=proposedSize.Width;if(width<100||width>10000)width=Width<100?250:Width;
  return new Size(1,Arrange(width,false));
 }
 protected override void OnLayout(LayoutEventArgs e){
  base.OnLayout(e);
  if(!ready||arranging||Disposing||IsDisposed)return;
  arranging=true;
  try{
   int preferred=Arrange(ClientSize.Width,true);
   // Setting Height starts another layout, which the arranging flag turns away.
   if(AutoSize&&Height!=preferred)Height=preferred;
  }finally{arranging=false;}
 }
 /// <summary>
 /// Returns the height needed at this width; when apply is false it only measures.
 /// </summary>
 int Arrange(int width,bool apply){
  int gap=Math.Max(4,Font.Height/3);
  int labelWidth=TextRenderer.MeasureText("Start",Font).Width+gap;
  // Capacity comes from the widest real value, not the caption.
  int clockWidth=TextRenderer.MeasureText("WWW 28, 2026   12:58 PM",Font).Width+42;
  int shortcutWidth=TextRenderer.MeasureText("Last 24h",Font).Width+20;
  int cell=Math.Max(start.PreferredHeight,startFold.PreferredHeight)+2;
  // Start and end sit side by side when two label-and-clock pairs fit. Example: with labelWidth
  // 40, clockWidth 180 and gap 5, this needs 460; at width 500, half is 245 and clock is min(196,
  // 205) = 196.
  bool side=width>=(clockWidth+labelWidth+gap*2)*2;
  int half=side?(width-gap*2)/2:width;
  int clock=Math.Max(10,Math.Min(clockWidth+16,half-labelWidth));
  // A block gains a second row only while its fold list has items.
  int startHeight=cell+(startFold.Items.Count>0?cell+gap:0);
  int endHeight=cell+(endFold.Items.Count>0?cell+gap:0);
  int stacked=side?0:startHeight+gap;
  int rightX=side?Math.Min(half+gap*2,labelWidth+clock+gap*6):0;
  int shortcutY=(side?Math.Max(startHeight,endHeight):stacked+endHeight)+gap;
  bool shortcuts=width>=shortcutWidth*2+gap;
  int shortcutSpan=shortcuts?2*shortcutWidth+2*gap:0;
  // The local-time explanation moves below the buttons when there is little room beside them.
  bool below=width-shortcutSpan<270;
  int hintWidth=Math.Max(60,width-(below?0:shortcutSpan));
  int hintHeight=TextRenderer.MeasureText(hint.Text,Font,new Size(hintWidth,1000),
   TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+3;
  int shortcutHeight=Math.Max(cell+3,Font.Height+12);
  if(apply){
   // A clock narrower than its full text needs switches both pickers to the shorter numeric
   // format.
   string format=clock<clockWidth-22?"yyyy-MM-dd  HH:mm":"MMM d, yyyy   h:mm tt";
   if(start.CustomFormat!=format)start.CustomFormat=end.CustomFormat=format;
   from.SetBounds(0,0,labelWidth,cell);start.SetBounds(labelWidth,0,clock,cell);startFold.SetBounds(labelWidth,cell+gap,clock,cell);
   to.SetBounds(rightX,stacked,labelWidth,cell);end.SetBounds(rightX+labelWidth,stacked,clock,cell);endFold.SetBounds(rightX+labelWidth,stacked+cell+gap,clock,cell);
   nowButton.Visible=dayButton.Visible=shortcuts;
   nowButton.SetBounds(0,shortcutY,shortcutWidth,shortcutHeight);
   dayButton.SetBounds(shortcutWidth+gap,shortcutY,shortcutWidth,shortcutHeight);
   hint.SetBounds(below?0:shortcutSpan,shortcutY+(below&&shortcuts?shortcutHeight+gap:0),
    hintWidth,below?hintHeight:Math.Max(shortcutHeight,hintHeight));
  }
  // Mirrors the hint placement: below stacks the buttons and the hint, otherwise they share one
  // row of the taller height.
  return shortcutY+(below?(shortcuts?shortcutHeight+gap:0)+hintHeight:Math.Max(shortcutHeight,hintHeight))+2;
 }
}
}
