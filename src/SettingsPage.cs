/*
 * A settings panel that draws and handles, at fixed positions, a row of colour-theme swatches, a
 * card of five on/off toggles, a subscription card, an update card with a progress bar, and a
 * statistics card. OnMouseMove writes the hover indices, StepAnim moves each AF value toward the
 * target set by hover or by the stored toggle state, and OnPaint reads those values to blend
 * colours and slide the switch knobs. OnMouseDown uses the same rectangle methods as painting, so
 * layout and hit-testing stay in step. Toggle states live in f.cfg as "1"/"0" strings and are
 * saved as soon as they change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorviZa {
public class SettingsPage : PageBase {
  /// <summary>
  /// A value of -1 means nothing is hovered. OnMouseMove sets these, OnMouseLeave clears them, and
  /// StepAnim turns them into animation targets.
  /// </summary>
  int hoverRow=-1, hoverBtn=-1, hoverSwatch=-1;
  /// <summary>
  /// One value per toggle row for the hover highlight; swA holds each switch's on position.
  /// </summary>
  AF[] rowHovA=new AF[5];
  /// <summary>
  /// btnA indices follow OnMouseMove: 0 edit, 1 refresh servers, 2 check, 3 update.
  /// </summary>
  AF[] swA=new AF[5]; AF[] btnA=new AF[4];
  AF[] swatchHov=new AF[PcThemes.List.Length];
  /// <summary>
  /// Index i matches ToggleNames[i] and slot i of rowHovA and swA, which are sized 5 by hand, so
  /// all must change together.
  /// </summary>
  readonly string[] ToggleKeys={"autostart","tray","notes","autoconnect","auto"};
  readonly string[] ToggleNames={"Запускать с Windows","Сворачивать в трей","Показывать уведомления","Подключаться при запуске","Авто-выбор сервера"};

  public SettingsPage(MainForm form):base(form){
    for (int i=0;i<5;i++){ rowHovA[i]=new AF(0); swA[i]=new AF(0); }
    for (int i=0;i<4;i++) btnA[i]=new AF(0);
    // Snap puts each switch straight at its saved state, so the first paint does not slide it in
    // from off.
    for (int i=0;i<5;i++) swA[i].Snap(Val(i) ? 1f : 0f);
    for (int i=0;i<swatchHov.Length;i++) swatchHov[i]=new AF(0);
  }

  /// <summary>
  /// Swatches are 28 px squares on a 34 px step, placed so the last ends 156 px from the right
  /// edge. Example: width 900 and 4 themes gives x0=614, and swatch 3 spans 716–744.
  /// </summary>
  Rectangle SwatchRect(int i) {
    int n=PcThemes.List.Length;
    int x0=ClientSize.Width - 150 - n*34;
    return new Rectangle(x0 + i*34, 18, 28, 28);
  }

  /// <summary>
  /// Each value is retargeted and then stepped. The result is true while any value is still moving,
  /// so the caller can keep asking for frames.
  /// </summary>
  public override bool StepAnim(float dt) {
    bool more=false;
    for (int i=0;i<5;i++){
      rowHovA[i].To(hoverRow==i?1f:0f);
      swA[i].To(Val(i)?1f:0f);
      // Both Step calls sit in separate ifs, so every value advances even after one has set more.
      if (rowHovA[i].Step(dt)) more=true; if (swA[i].Step(dt)) more=true;
    }
    for (int i=0;i<4;i++){ btnA[i].To(hoverBtn==i?1f:0f); if (btnA[i].Step(dt)) more=true; }
    for (int i=0;i<swatchHov.Length;i++){ swatchHov[i].To(hoverSwatch==i?1f:0f); if (swatchHov[i].Step(dt)) more=true; }
    return more;
  }

  Rectangle BehRect(){ return new Rectangle(28, 86, ClientSize.Width-56, 232); }
  /// <summary>
  /// Rows are 36 px tall, starting 44 px below the card top. Row 4 spans y 274–310, inside the card
  /// that ends at 318.
  /// </summary>
  Rectangle RowRect(int i){ Rectangle r=BehRect(); return new Rectangle(r.X+12, r.Y+44 + i*36, r.Width-24, 36); }
  /// <summary>
  /// A 40×22 switch is centred vertically in its 36 px row (7+22+7) and sits 14 px in from the
  /// row's right edge.
  /// </summary>
  Rectangle SwitchRect(int i){ Rectangle r=RowRect(i); return new Rectangle(r.Right-54, r.Y+7, 40, 22); }
  Rectangle SubRect(){ return new Rectangle(28, 334, ClientSize.Width-56, 104); }
  Rectangle SubEditRect(){ Rectangle r=SubRect(); return new Rectangle(r.Right-18-106, r.Y+54, 106, 34); }
  /// <summary>
  /// Refresh sits to the left of the edit button with an 8 px gap.
  /// </summary>
  Rectangle SubRefRect(){ Rectangle r=SubRect(); return new Rectangle(r.Right-18-106-8-150, r.Y+54, 150, 34); }
  Rectangle UpdRect(){ return new Rectangle(28, 454, ClientSize.Width-56, 120); }
  Rectangle UpdCheckRect(){ Rectangle r=UpdRect(); return new Rectangle(r.Right-18-112-8-110, r.Y+70, 110, 34); }
  Rectangle UpdGoRect(){ Rectangle r=UpdRect(); return new Rectangle(r.Right-18-112, r.Y+70, 112, 34); }
  Rectangle StatsRect(){ return new Rectangle(28, 590, ClientSize.Width-56, 148); }

  /// <summary>
  /// "notes" and "auto" count as on when the key is absent, while the other keys count as off. A
  /// stored value other than "1" is always off.
  /// </summary>
  bool Val(int i){
    string k=ToggleKeys[i];
    if (k=="notes") return !f.cfg.ContainsKey("notes") || f.cfg["notes"]=="1";
    if (k=="auto") return !f.cfg.ContainsKey("auto") || f.cfg["auto"]=="1";
    return f.cfg.ContainsKey(k) && f.cfg[k]=="1";
  }
  void SetVal(int i,bool v){
    // The change is saved at once. For "autostart" only, SetAutostartEx also gets the new value.
    f.cfg[ToggleKeys[i]] = v?"1":"0"; f.SaveCfg();
    if (ToggleKeys[i]=="autostart") f.SetAutostartEx(v);
  }

  /// <summary>
  /// Toggle rows are tested before the buttons, and Rectangle.Empty is returned when nothing
  /// matches.
  /// </summary>
  Rectangle BtnHit(Point p){
    for (int i=0;i<ToggleKeys.Length;i++) if (RowRect(i).Contains(p)) return RowRect(i);
    if (SubEditRect().Contains(p)) return SubEditRect(); if (SubRefRect().Contains(p)) return SubRefRect();
    if (UpdCheckRect().Contains(p)) return UpdCheckRect(); if (UpdGoRect().Contains(p)) return UpdGoRect();
    return Rectangle.Empty;
  }

  protected override void OnMouseMove(MouseEventArgs e){
    base.OnMouseMove(e);
    // The loop does not break, but rows do not overlap, so at most one row matches.
    int hr=-1; for (int i=0;i<ToggleKeys.Length;i++) if (RowRect(i).Contains(e.Location)) hr=i;
    int hb=-1;
    if (SubEditRect().Contains(e.Location)) hb=0; else if (SubRefRect().Contains(e.Location)) hb=1; else if (UpdCheckRect().Contains(e.Location)) hb=2; else if (UpdGoRect().Contains(e.Location)) hb=3;
    int hs=-1; for (int i=0;i<PcThemes.List.Length;i++) if (SwatchRect(i).Contains(e.Location)) hs=i;
    // The cursor is only reassigned when some hover index changes, and it shows a hand over any
    // clickable area.
    if (hr!=hoverRow || hb!=hoverBtn || hs!=hoverSwatch){ hoverRow=hr; hoverBtn=hb; hoverSwatch=hs; Cursor=(hr<0&&hb<0&&hs<0)?Cursors.Default:Cursors.Hand; }
  }
  protected override void OnMouseLeave(EventArgs e){ base.OnMouseLeave(e); hoverRow=-1; hoverBtn=-1; hoverSwatch=-1; Cursor=Cursors.Default; }

  protected override void OnMouseDown(MouseEventArgs e){
    base.OnMouseDown(e);
    // A right click anywhere opens the window menu at the screen position of the click.
    if (e.Button==MouseButtons.Right) { f.ShowWindowMenu(PointToScreen(e.Location)); return; }
    if (e.Button!=MouseButtons.Left) return;
    // Swatches are tested first and then rows. A click that hits nothing falls through to
    // HeaderMouseDown.
    for (int i=0;i<PcThemes.List.Length;i++) if (SwatchRect(i).Contains(e.Location)) { f.SetTheme(PcThemes.List[i].Id); return; }
    for (int i=0;i<ToggleKeys.Length;i++) if (RowRect(i).Contains(e.Location)) { SetVal(i,!Val(i)); Invalidate(); return; }
    if (SubEditRect().Contains(e.Location)) { EditSub(); }
    else if (SubRefRect().Contains(e.Location)) { f.LoadNodes(); f.Report("Серверы обновлены"); Invalidate(); }
    else if (UpdCheckRect().Contains(e.Location)) { f.CheckUpdates(); }
    else if (UpdGoRect().Contains(e.Location)) { f.UpdatePc(); Invalidate(); }
    else HeaderMouseDown(e);
  }

  void EditSub(){
    using (InputForm dlg=new InputForm("Ссылка подписки",f.cfg["sub"])) {
      // On OK the link is trimmed, saved and the nodes are reloaded. Cancel leaves the config
      // unchanged.
      if (dlg.ShowDialog(this)==DialogResult.OK) { f.cfg["sub"]=dlg.Value.Trim(); f.SaveCfg(); f.LoadNodes(); Invalidate(); }
    }
  }

  /// <summary>
  /// A primary button brightens toward White on hover, or uses fixed disabled colours. A secondary
  /// button blends its fill, outline and text by hover.
  /// </summary>
  void Btn(Graphics g,Rectangle r,string text,float hover,bool primary,bool enabled){
    if (primary){
      Color c= enabled ? AnimUtil.Mix(D.Btn, D.White, hover) : D.BtnDisabled;
      Draw.FillRound(g, r, 10, c);
      using (Font f=T.F(9.5f,true)) Draw.TxtC(g, text, f, enabled?D.Ink:D.Dim, r);
    } else {
      Draw.FillRound(g, r, 10, AnimUtil.Mix(D.Side, D.Raised, hover));
      Draw.StrokeRound(g, new RectangleF(r.X+.5f,r.Y+.5f,r.Width-1,r.Height-1), 10, AnimUtil.Mix(D.FieldLine, D.LineHi, hover), 1);
      using (Font f=T.F(9.5f,false)) Draw.TxtC(g, text, f, AnimUtil.Mix(D.Text, D.White, hover), r);
    }
  }

  /// <summary>
  /// on runs from 0 to 1. The track blends from off to on colour, and the outline is only drawn
  /// until on nearly reaches 1. For a 40 px switch the knob travels 18 px: on=0.5 gives
  /// knobX=r.X+12.
  /// </summary>
  void Switch(Graphics g,Rectangle r,float on,float hover){
    Color off = AnimUtil.Mix(D.ToggleOff, D.ToggleOffHover, hover);
    Color onC = AnimUtil.Mix(D.Text, D.White, hover);
    Draw.FillRound(g, r, 11, AnimUtil.Mix(off, onC, on));
    if (on<.99f) Draw.StrokeRound(g,new RectangleF(r.X+.5f,r.Y+.5f,r.Width-1,r.Height-1),11, AnimUtil.Mix(D.LineMid,D.LineHi,hover),1);
    float knobX = r.X + 3 + (r.Width-22)*on;
    Draw.Dot(g,knobX + 8, r.Y+11, 8, AnimUtil.Mix(D.Dim, D.Ink, on));
  }

  protected override void OnPaint(PaintEventArgs e){
    Graphics g=e.Graphics; Draw.Setup(g);
    using (var b=new SolidBrush(D.Bg)) g.FillRectangle(b,ClientRectangle);
    PaintHeader(g,"Настройки","Поведение, подписка и обновления");
    using (Font t=T.F(9f,false)) Draw.TxtR(g, D.T.Title, t, D.Dim, SwatchRect(0).X - 12, 25);
    for (int i=0;i<PcThemes.List.Length;i++){
      PcTheme th=PcThemes.List[i]; Rectangle r=SwatchRect(i); bool sel=D.T.Id==th.Id;
      float hov=swatchHov[i].V;
      float cx=r.X+14f, cy=r.Y+14f, ro=9 + hov*1.5f;
      float rim = Math.Max(hov, sel?1f:0f);
      Draw.Dot(g,cx,cy, ro + (sel?2.4f:1.6f), AnimUtil.Mix(th.CardLine, sel?D.White:D.Dim, rim));
      Draw.Dot(g,cx,cy, ro, th.Bg);
      Draw.Dot(g,cx,cy, ro*.45f, AnimUtil.Mix(th.Text, th.White, .6f));
    }

    Rectangle beh=BehRect(); Draw.Card(g,beh);
    using (Font t=T.F(11f,true)) Draw.Txt(g,"Поведение",t,D.Text,beh.X+20,beh.Y+14);
    for (int i=0;i<ToggleKeys.Length;i++){
      Rectangle r=RowRect(i);
      float hov=rowHovA[i].V;
      // The hover fill's alpha is hov×255. Values under 0.01 are skipped so no invisible fill is
      // drawn.
      if (hov>.01f) Draw.FillRound(g,r,10,Color.FromArgb((int)(hov*255),D.Hover.R,D.Hover.G,D.Hover.B));
      using (Font t=T.F(10.5f,false)) Draw.Txt(g,ToggleNames[i],t,D.Text,r.X+12,r.Y + (r.Height-19)/2 - 1);
      Switch(g,SwitchRect(i), swA[i].V, hov);
    }

    Rectangle sub=SubRect(); Draw.Card(g,sub);
    using (Font t=T.F(11f,true)) Draw.Txt(g,"Подписка",t,D.Text,sub.X+20,sub.Y+16);
    using (Font t=T.F(9.5f,false)) Draw.TxtClip(g,f.cfg["sub"],t,D.Dim,sub.X+20,sub.Y+40,sub.Width-40);
    Btn(g,SubRefRect(),"Обновить серверы", btnA[1].V,false,true);
    Btn(g,SubEditRect(),"Изменить…", btnA[0].V,false,true);

    Rectangle upd=UpdRect(); Draw.Card(g,upd);
    using (Font t=T.F(11f,true)) Draw.Txt(g,"Обновление приложения",t,D.Text,upd.X+20,upd.Y+16);
    using (Font t=T.F(9.5f,false)) Draw.Txt(g,"Установлена версия 2.4.3 · sing-box 1.14.9",t,D.Dim,upd.X+20,upd.Y+40);
    RectangleF bar=new RectangleF(upd.X+20,upd.Y+70,320,6);
    Draw.FillRound(g,bar,3,D.Raised);
    // Progress is clamped to 0–1, and the fill is skipped below 1% so no sliver shows.
    float p=f.updProgress; if (p<0) p=0; if (p>1) p=1;
    if (p>.01f) Draw.FillRound(g,new RectangleF(bar.X,bar.Y,bar.Width*p,bar.Height),3,D.Text);
    using (Font t=T.F(8.5f,false)) Draw.Txt(g,f.updStatus,t,D.Dim,upd.X+352,upd.Y+62);
    Btn(g,UpdCheckRect(),"Проверить", btnA[2].V,false,true);
    // Only this primary button can be disabled, and it is disabled while f.updating is true.
    Btn(g,UpdGoRect(),"Обновить", btnA[3].V,true,!f.updating);

    Rectangle st=StatsRect(); Draw.Card(g,st);
    using (Font t=T.F(11f,true)) Draw.Txt(g,"Статистика",t,D.Text,st.X+20,st.Y+14);
    // Stats is reloaded on every paint, so the card shows current totals.
    Stats.Load();
    using (Font t=T.F(9.5f,false))
    {
      Draw.Txt(g, "Сегодня: " + Gfx.Size(Stats.TodayDown) + " ↓ · " + Gfx.Size(Stats.TodayUp) + " ↑", t, D.Text, st.X+20, st.Y+40);
      Draw.TxtR(g, "сессий: " + Stats.Sessions, t, D.Dim, st.Right - 20, st.Y+40);
      Draw.Txt(g, "Всего: " + Gfx.Size(Stats.TotalDown) + " ↓ · " + Gfx.Size(Stats.TotalUp) + " ↑", t, D.Dim, st.X+20, st.Y+60);
      using (Font tF = T.F(8.5f, false))
      {
        if (Stats.LastConnect.Length>0) Draw.TxtR(g, "последняя: "+Stats.LastConnect, tF, D.Dim, st.Right-20, st.Y+62);
        Draw.Txt(g, "Горячая клавиша Ctrl+Alt+V — быстрое вкл/выкл", tF, D.Dim, st.X+20, st.Y+80);
        int ry = st.Y+102; int shown=0;
        // Walks History from the end to show the two newest entries, each clipped to the card
        // width.
        for (int i=Stats.History.Count-1;i>=0 && shown<2;i--){ Draw.TxtClip(g, "• "+Stats.History[i], tF, D.Faint, st.X+20, ry, st.Width-40); ry+=16; shown++; }
        // With empty history a placeholder line is drawn in the first entry's place.
        if (Stats.History.Count==0) Draw.Txt(g, "• история подключений появится после первой сессии", tF, D.Faint, st.X+20, ry);
      }
    }
  }
}
}
