/*
 * Matches Revit rooms and areas against an MSSK classifier and a user dictionary, then writes the
 * chosen code and name back into two element parameters. OnFind groups placed spatial elements by
 * normalized name and apartment flag. Rematch then scores each group, and Fill turns the groups
 * into an editable table whose hidden h_i column indexes back into the groups list. Manual edits
 * and candidate picks mark rows as "вручную". OnWrite applies the ticked rows inside one
 * transaction and stores the manual choices in the user dictionary, which is saved to the config.
 * Any rebuild of groups must be followed by Fill, because row indexes are only valid for the
 * current list.
 */
namespace IxtaTix {
using System; using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.IO;
using System.Linq; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls;
using System.Windows.Input; using System.Windows.Media; using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Microsoft.Win32;

/// <summary>Подбор кода МССК для помещений и зон (IfcSpace): классификатор, пользовательский словарь,
/// запись двумя параметрами — кодом и наименованием.</summary>
public partial class RoomCodesWindow : AgrWindow {
  /// <summary>
  /// Each brush is frozen once so the shared static instances are read-only and can back every
  /// candidate row.
  /// </summary>
  static Brush FrozenBrush(byte r, byte g, byte b){ SolidColorBrush s=new SolidColorBrush(System.Windows.Media.Color.FromRgb(r,g,b)); s.Freeze(); return s; }
  /// <summary>
  /// Colors for the candidate score bands: at least 88 is green, at least 62 is amber, anything
  /// lower is red.
  /// </summary>
  static readonly Brush BrOk=FrozenBrush(143,214,143), BrWarn=FrozenBrush(243,197,83), BrBad=FrozenBrush(255,143,122), BrMuted=FrozenBrush(168,154,130);
  readonly Document doc;
  List<Grp> groups=new List<Grp>();
  List<MsskCode> cls;
  Dictionary<string,string> userDict;
  Mapping map;
  AgrTable table;
  /// <summary>
  /// ready keeps event handlers that fire during construction from running early, and quiet stops
  /// OnCellChanged from reacting to cell writes made by this code itself.
  /// </summary>
  bool ready, quiet;

  /// <summary>
  /// Each group becomes one table row and holds the elements that share a normalized name and
  /// apartment flag. Names keeps their raw spellings, and Cur keeps the distinct codes already in
  /// the model.
  /// </summary>
  class Grp { public string Norm; public string Name; public bool Apt; public List<Element> Els=new List<Element>();
              public HashSet<string> Names=new HashSet<string>(); public HashSet<string> Cur=new HashSet<string>();
              public List<CodeMatch> Matches=new List<CodeMatch>(); }

  /// <summary>
  /// If the saved classifier path fails to load, the error is suppressed and cls stays null, so the
  /// built-in list is used instead.
  /// </summary>
  public RoomCodesWindow(UIApplication app){
    InitializeComponent(); Init(app); doc=app.ActiveUIDocument.Document;
    userDict=acfg.Map("codes_dict");
    FillMapCombo(mapCombo,"");
    chkOverwrite.IsChecked=acfg.B("codes_overwrite",false); chkOnlyEmpty.IsChecked=acfg.B("codes_only_empty",false);
    string clsPath=acfg.S("codes_cls","");
    if(clsPath.Length>0 && File.Exists(clsPath)) LoadCls(clsPath,true);
    if(cls==null) UseBuiltin();
    ready=true; LoadMap(); UpdateDictInfo();
  }

  /// <summary>
  /// The parameter names are looked up from the current map on every read, so picking another
  /// mapping changes the write targets without collecting again.
  /// </summary>
  string PCode => AgrWindow.ParamFor(map,"IfcSpace","RUS_MSSK_SpaceAndZone_Code");
  string PName => AgrWindow.ParamFor(map,"IfcSpace","RUS_MSSK_SpaceAndZone_Name");
  string PGroup => AgrWindow.ParamFor(map,"IfcSpace","RUS_Group_Type");

  void OnMapBrowse(object s, RoutedEventArgs e){ BrowseMapping(mapCombo); }
  void OnMapChanged(object s, RoutedEventArgs e){ if(!ready) return; LoadMap(); }
  void LoadMap(){
    string path=CurMapPath(mapCombo);
    map=TryLoadMapping(path);
    // The "not read" prefix appears only when a path was chosen but no mapping came back.
    paramInfo.Text=(path.Length>0 && map==null ? "Маппинг не прочитан. " : "")
      +"Код → «"+PCode+"», наименование → «"+PName+"», квартира / МОП — по «"+PGroup+"» (содержит «кварт» — квартира)"
      +(map==null?" · без маппинга: параметры с именами свойств":"");
  }

  void UseBuiltin(){ cls=RoomCodesCore.Builtin();
    clsInfo.Text="Встроенный: МССК 5.0, лист «Помещения и зоны» — "+cls.Count+" кодов"; }
  /// <summary>
  /// On failure cls keeps its previous value and the saved path is left unchanged; only a
  /// successful load is remembered in the config.
  /// </summary>
  void LoadCls(string path, bool quietErr=false){
    try{ cls=RoomCodesCore.LoadXlsx(path);
      clsInfo.Text=Path.GetFileName(path)+" — "+cls.Count+" кодов"; clsInfo.ToolTip=path;
      acfg.Set("codes_cls",path); acfg.Save();
    }catch(Exception ex){ if(!quietErr) Msg("Не удалось прочитать классификатор: "+ex.Message); }
  }
  void OnLoadCls(object s, RoutedEventArgs e){
    OpenFileDialog d=new OpenFileDialog{Title="Классификатор МССК (XLSX)",Filter="Excel (*.xlsx)|*.xlsx"};
    if(!d.ShowDialog(this).GetValueOrDefault()) return;
    LoadCls(d.FileName); if(groups.Count>0) Rematch();
  }
  void OnBuiltinCls(object s, RoutedEventArgs e){ UseBuiltin(); clsInfo.ToolTip=null;
    acfg.Set("codes_cls",""); acfg.Save(); if(groups.Count>0) Rematch(); }
  void UpdateDictInfo(){ dictInfo.Text="Словарь соответствий: "+userDict.Count+" записей ("+Path.Combine(Config.Dir,"agr.json")+")"; }

  /// <summary>
  /// Uses ROOM_NAME first and falls back to the element name, ignoring any exception it throws; the
  /// result is trimmed and never null.
  /// </summary>
  static string NameOf(Element e){ string n=Extract.BipStr(e,"ROOM_NAME");
    if(n.Length==0) try{ n=e.Name; }catch(Exception){} return (n??"").Trim(); }

  void OnFind(object s, RoutedEventArgs e){
    List<BuiltInCategory> cats=new List<BuiltInCategory>();
    if(chkRooms.IsChecked.GetValueOrDefault()) cats.Add(BuiltInCategory.OST_Rooms);
    if(chkAreas.IsChecked.GetValueOrDefault()) cats.Add(BuiltInCategory.OST_Areas);
    if(cats.Count==0){ Msg("Отметьте «Помещения» и/или «Зоны»."); return; }
    Status("Сбор помещений…",0.2);
    Dictionary<string,Grp> byKey=new Dictionary<string,Grp>();
    string pCode=PCode, pGroup=PGroup; int noName=0;
    foreach(BuiltInCategory bic in cats)
      foreach(Element el in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()){
        try{
          // Non-spatial elements and those with zero area are skipped, such as unplaced or
          // unenclosed rooms.
          SpatialElement sp=el as SpatialElement; if(sp==null || sp.Area<=0) continue;
          string cur=AgrWindow.Str(el,pCode);
          // With "only empty" checked, elements that already have a code are left out of the
          // groups entirely.
          if(chkOnlyEmpty.IsChecked.GetValueOrDefault() && cur.Length>0) continue;
          string name=NameOf(el), norm=RoomCodesCore.Normalize(name);
          // Unnamed elements share the sentinel key "\x01", so they collapse into one group per
          // apartment flag and later get no candidates.
          if(norm.Length==0){ noName++; norm="\x01"; }
          // An element counts as an apartment when its group-type parameter contains "кварт" in
          // any letter case.
          bool apt=AgrWindow.Str(el,pGroup).ToLowerInvariant().Contains("кварт");
          string k=RoomCodesCore.DictKey(norm,apt);
          // The first element seen provides the group's display name.
          Grp g; if(!byKey.TryGetValue(k,out g)) byKey[k]=g=new Grp{Norm=norm,Name=name,Apt=apt};
          g.Els.Add(el); g.Names.Add(name); if(cur.Length>0) g.Cur.Add(cur);
        }catch(Exception){}
      }
    // Apartments come first, then names in culture-aware, case-insensitive order.
    groups=byKey.Values.OrderBy(g=>g.Apt?0:1).ThenBy(g=>g.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
    Rematch(); Status("Помещений: "+groups.Sum(g=>g.Els.Count)+", имён: "+groups.Count+(noName>0?" · без имени: "+noName:""),1);
  }

  void Rematch(){
    foreach(Grp g in groups)
      g.Matches = g.Norm=="\x01"? new List<CodeMatch>() : RoomCodesCore.Match(g.Name,g.Apt,cls,userDict,12);
    Fill();
  }

  /// <summary>
  /// For example, a score of 90 gives ok, 70 gives warning and 50 gives error.
  /// </summary>
  static string StatusOf(int score){ return score>=88?"ok": score>=62?"warning":"error"; }

  void Fill(){
    // The hidden h_i column holds the group index and h_st holds the status that the filter and
    // the summary read.
    table=new AgrTable("on","✓",typeof(bool),"name","Имя помещения",typeof(string),"type","Тип",typeof(string),
      "cnt","Кол-во",typeof(int),"code","Код МССК",typeof(string),"mssk","Наименование МССК",typeof(string),
      "pct","Совпадение",typeof(string),"cur","Сейчас в модели",typeof(string),"state","Результат",typeof(string),
      "h_i","",typeof(int),"h_st","",typeof(string));
    table.Editable.Add("on"); table.Editable.Add("code");
    table.Widths["on"]=40; table.Widths["name"]="*"; table.Widths["code"]=130; table.Widths["mssk"]=260;
    table.Widths["pct"]=110; table.Widths["type"]=90; table.Widths["cnt"]=72; table.Widths["state"]=170; table.Widths["cur"]=150;
    // Rows are added before the change handler is attached to the new DataTable, and quiet is also
    // set while adding.
    quiet=true;
    for(int i=0;i<groups.Count;i++){
      Grp g=groups[i]; CodeMatch m=g.Matches.FirstOrDefault();
      // Three spellings give "Name  (+2 варианта написания)"; two spellings give the singular
      // "вариант".
      string title=g.Names.Count>1? g.Name+"  (+"+(g.Names.Count-1)+" вариант"+(g.Names.Count==2?"":"а")+" написания)" : g.Name;
      if(g.Norm=="\x01") title="(без имени)";
      int score = m==null? 0 : m.Score;
      // A row is pre-ticked only at a score of 88 or more, and the code and name are pre-filled
      // only at 62 or more. Below that the score is still shown but the code is left empty.
      table.Add(m!=null && score>=88, title, g.Apt?"Квартира":"МОП", g.Els.Count,
        m!=null && score>=62? m.Item.Code : "", m!=null && score>=62? m.Item.Name : "",
        m==null? "—" : score+" %"+(m.Source=="словарь"?" · словарь":""),
        string.Join(", ",g.Cur), "", i, m==null? "error" : StatusOf(score));
    }
    quiet=false;
    table.Dt.ColumnChanged += OnCellChanged;
    Bind(grid,table); ApplyFilter();
    btnWrite.IsEnabled=groups.Count>0; UpdateSummary();
  }

  void UpdateSummary(){
    if(table==null) return;
    int ok=0,warn=0,bad=0;
    foreach(DataRow r in table.Dt.Rows){
      string st=Convert.ToString(r["h_st"],AgrWindow.Inv);
      // Any status other than ok or warning is counted as not found.
      if(st=="ok") ok++; else if(st=="warning") warn++; else bad++;
    }
    summary.Text="Имён: "+table.Dt.Rows.Count+" · уверенно: "+ok+" · проверить: "+warn+" · не найдено: "+bad
      +" · помещений: "+groups.Sum(g=>g.Els.Count);
    fOk.Content="Уверенно "+ok; fCheck.Content="Проверить "+warn; fNone.Content="Не найдено "+bad;
  }

  /// <summary>
  /// Normalizes a typed code by collapsing whitespace, upper-casing it and adding the "ПЗ " prefix
  /// when absent, so " 01.02 " becomes "ПЗ 01.02". The normalized value is written back under quiet
  /// to avoid recursion. A code missing from the classifier is unticked and marked error.
  /// </summary>
  void OnCellChanged(object s, DataColumnChangeEventArgs e){
    if(quiet || e.Column.ColumnName!="code") return;
    quiet=true;
    try{
      DataRow r=e.Row;
      string code=Regex.Replace(Convert.ToString(r["code"],AgrWindow.Inv)??"","\\s+"," ").Trim().ToUpperInvariant();
      if(code.Length>0 && !code.StartsWith("ПЗ",StringComparison.Ordinal)) code="ПЗ "+code;
      MsskCode m=cls.FirstOrDefault(c=>c.Code==code);
      r["code"]=code; r["mssk"]=(m!=null? m.Name : null) ?? (code.Length>0?"нет в классификаторе":"");
      r["pct"]="вручную"; r["on"]=(m!=null); r["h_st"]= m!=null? "ok" : "error"; UpdateSummary();
    }finally{ quiet=false; }
  }

  /// <summary>
  /// quiet is set around the writes so the edit handler does not re-normalize or overwrite them.
  /// </summary>
  void Assign(DataRow r, MsskCode c){
    quiet=true; r["code"]=c.Code; r["mssk"]=c.Name; r["pct"]="вручную"; r["on"]=true; r["h_st"]="ok"; quiet=false;
  }

  void OnFilter(object s, RoutedEventArgs e){ if(ready) ApplyFilter(); }
  void ApplyFilter(){
    if(table==null) return;
    // The first checked filter wins, in the order ok, warning, error; none checked shows all rows.
    string s=fOk.IsChecked.GetValueOrDefault()?"ok": fCheck.IsChecked.GetValueOrDefault()?"warning": fNone.IsChecked.GetValueOrDefault()?"error":"";
    table.Dt.DefaultView.RowFilter = s.Length==0? "" : "h_st = '"+s+"'";
  }

  List<DataRow> SelRows(){ return grid.SelectedItems.OfType<DataRowView>().Select(v=>v.Row).ToList(); }

  void OnRowSelected(object s, SelectionChangedEventArgs e){
    List<DataRow> rows=SelRows();
    // While the search box has text, the candidate list keeps the search results; an empty
    // selection clears the list.
    if(rows.Count==0 || searchBox.Text.Trim().Length>0){ if(rows.Count==0) candList.ItemsSource=null; return; }
    // Only the first selected row supplies candidates.
    Grp g=groups[(int)rows[0]["h_i"]];
    ShowCands(g.Matches);
  }
  void ShowCands(List<CodeMatch> matches){
    // Dictionary hits are labeled and shown green. Matches by code or by the name containing the
    // code show no percentage, and all others show their score.
    candList.ItemsSource=matches.Select(m=>new Cand{Code=m.Item.Code,Name=m.Item.Name,
      Pct = m.Source=="словарь"? "словарь" : (m.Source=="код" || m.Source=="есть в имени")? "" : m.Score+" %",
      PctBrush = m.Source=="словарь"? BrOk : (m.Score>=88?BrOk: m.Score>=62?BrWarn:BrBad)}).ToList();
  }
  public class Cand { public string Code {get;set;} public string Name {get;set;} public string Pct {get;set;} public Brush PctBrush {get;set;} }

  void OnSearch(object s, TextChangedEventArgs e){
    if(!ready) return;
    string q=searchBox.Text.Trim();
    // Clearing the query restores the candidates of the selected row.
    if(q.Length==0){ OnRowSelected(null,null); return; }
    List<DataRow> rows=SelRows();
    // The first selected row's apartment flag steers the search; up to 30 results.
    bool apt = rows.Count>0 && groups[(int)rows[0]["h_i"]].Apt;
    ShowCands(RoomCodesCore.Search(q,apt,cls,30));
  }

  void OnPickCandidate(object s, MouseButtonEventArgs e){
    Cand c=candList.SelectedItem as Cand; if(c==null) return;
    MsskCode m=cls.FirstOrDefault(x=>x.Code==c.Code);
    List<DataRow> rows=SelRows();
    if(m==null || rows.Count==0){ Status("Выделите строки слева, затем дважды щёлкните вариант"); return; }
    // A double-click assigns the picked code to every selected row.
    foreach(DataRow r in rows) Assign(r,m);
    UpdateSummary(); Status("Назначено «"+m.Code+" "+m.Name+"» строкам: "+rows.Count);
  }

  void OnSelectRevit(object s, RoutedEventArgs e){
    List<long> ids=SelRows().SelectMany(r=>groups[(int)r["h_i"]].Els).Select(el=>Rvt.Id(el)).ToList();
    SelectInRevit(ids);
  }

  void OnWrite(object s, RoutedEventArgs e){
    // The pending cell edit is committed first so a just-typed code is included.
    if(table==null) return; grid.CommitEdit(DataGridEditingUnit.Row,true);
    List<DataRow> rows=table.Dt.Rows.Cast<DataRow>().Where(r=>r["on"] is bool && (bool)r["on"] && Convert.ToString(r["code"],AgrWindow.Inv).Length>0).ToList();
    if(rows.Count==0){ Msg("Нет отмеченных строк с кодом."); return; }
    bool overwrite=chkOverwrite.IsChecked.GetValueOrDefault();
    // The checkbox states are put into the config here and persisted by the acfg.Save call after
    // the transaction.
    acfg.Set("codes_overwrite",overwrite); acfg.Set("codes_only_empty",chkOnlyEmpty.IsChecked.GetValueOrDefault());
    RememberMapping(mapCombo);
    int total=rows.Sum(r=>groups[(int)r["h_i"]].Els.Count);
    if(!Ask("Записать коды МССК в "+total+" помещений ("+rows.Count+" имён)?\n\n"
        +"Код → «"+PCode+"», наименование → «"+PName+"»"+(overwrite?"\nЗаполненные значения будут перезаписаны.":"\nУже заполненные коды не меняются.")))
      return;
    int written=0,kept=0,failed=0; Dictionary<string,int> reasons=new Dictionary<string,int>();
    string pCode=PCode, pName=PName;
    using(Transaction tr=new Transaction(doc,"PELRANO: коды помещений")){
      tr.Start();
      foreach(DataRow r in rows){
        Grp g=groups[(int)r["h_i"]];
        string code=Convert.ToString(r["code"],AgrWindow.Inv), mssk=Convert.ToString(r["mssk"],AgrWindow.Inv);
        int rOk=0,rKeep=0,rBad=0;
        foreach(Element el in g.Els){
          string cur=AgrWindow.Str(el,pCode);
          // An element that already holds a different code is kept unless overwrite is on; an
          // identical code is simply written again.
          if(cur.Length>0 && cur!=code && !overwrite){ rKeep++; continue; }
          string whyCode=AgrWindow.SetStr(el,pCode,code);
          // The name is written only when it is a real classifier name, not the "нет в
          // классификаторе" placeholder.
          string whyName=(mssk.Length>0 && mssk!="нет в классификаторе")? AgrWindow.SetStr(el,pName,mssk) : null;
          // SetStr returns null on success; any other result is counted as a failure and its text
          // is tallied as a reason.
          if(whyCode==null && whyName==null) rOk++;
          else { rBad++; foreach(string reason in new[]{whyCode,whyName}.Where(x=>x!=null)){ int c;
            reasons[reason]=reasons.TryGetValue(reason,out c)?c+1:1; } }
        }
        written+=rOk; kept+=rKeep; failed+=rBad;
        r["state"]="записано "+rOk+(rKeep>0?", оставлено "+rKeep:"")+(rBad>0?", ошибок "+rBad:"");
        // Manually chosen codes are stored under the same name-and-apartment key, so the next
        // match can return them as dictionary hits.
        if(g.Norm!="\x01" && Convert.ToString(r["pct"],AgrWindow.Inv)=="вручную") userDict[RoomCodesCore.DictKey(g.Norm,g.Apt)]=code;
      }
      tr.Commit();
    }
    // The dictionary values are boxed to object for the config map and saved after the commit.
    acfg.Set("codes_dict",userDict.ToDictionary(k=>k.Key,k=>(object)k.Value)); acfg.Save(); UpdateDictInfo();
    string msg="Записано: "+written+" · оставлено (код уже был): "+kept+" · не удалось: "+failed;
    Status(msg);
    // Only the 12 most frequent failure reasons are listed.
    if(reasons.Count>0) Msg(msg+"\n\nПричины:\n"+string.Join("\n",reasons.OrderByDescending(kv=>kv.Value).Take(12).Select(kv=>"• "+kv.Key+" — "+kv.Value)));
  }

  void OnClearDict(object s, RoutedEventArgs e){
    if(userDict.Count==0 || !Ask("Очистить словарь ("+userDict.Count+" записей)?")) return;
    userDict.Clear(); acfg.Set("codes_dict",new Dictionary<string,object>()); acfg.Save(); UpdateDictInfo();
    // Rematching drops the dictionary hits that came from the cleared entries.
    if(groups.Count>0) Rematch();
  }

  void OnXlsx(object s, RoutedEventArgs e){
    if(table==null) return;
    // Exports the current table to a single worksheet.
    SaveXlsx("Коды_помещений.xlsx",new List<Report.Sheet>{SheetOf("Коды помещений",table)});
  }
}
}
