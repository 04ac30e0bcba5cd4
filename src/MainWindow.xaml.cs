/*
 * Drives a playlist sync between a MediaMonkey database and a Traktor collection file, plus a
 * duplicate search on either side. Each long action calls BeginBusy, loads the repositories on
 * pool threads through the Load*Async helpers, and calls EndBusy in a finally block. The shared
 * _isBusy flag keeps these async handlers from overlapping. A comparison fills _items from
 * SyncEngine.Compare, the user sets a direction on selected rows, and SyncClick writes those
 * choices, reloads both files, saves the new state and compares again.
 */
using Microsoft.Win32;
using MonkeyTraktorSync.Models;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
namespace MonkeyTraktorSync {
 public partial class MainWindow:Window {
  /// <summary>
  /// _mm and _traktor hold the repositories from the last successful comparison or sync and stay
  /// null until then. _items is the list bound to the Changes grid.
  /// </summary>
  MediaMonkeyRepository? _mm; TraktorRepository? _traktor; readonly ObservableCollection<SyncItem> _items=new();
  /// <summary>
  /// Prefills the inputs from the default MediaMonkey5 database path, the newest Traktor collection
  /// found, and the saved music root.
  /// </summary>
  public MainWindow(){InitializeComponent();Changes.ItemsSource=_items;
   SourceInitialized+=(_,_)=>EnableDarkTitleBar();
   // Switches the maximize button between two glyphs to match the window state.
   StateChanged+=(_,_)=>MaximizeButton.Content=WindowState==WindowState.Maximized?"\uE923":"\uE922";
   MmPath.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MediaMonkey5","MM5.DB");
   NmlPath.Text=FindLatestNml();
   MusicRoot.Text=StateStore.LoadSettings().MusicRoot;
  }
  /// <summary>
  /// Set by BeginBusy and cleared by EndBusy. Every async handler returns early while it is set,
  /// and CloseClick refuses to close.
  /// </summary>
  private bool _isBusy=false;
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
  /// <summary>
  /// Runs on SourceInitialized, when the window handle exists. It tries attribute 20 first and
  /// retries with 19 only when that call returns a nonzero result.
  /// </summary>
  private void EnableDarkTitleBar(){
   var enabled=1;
   var hwnd=new System.Windows.Interop.WindowInteropHelper(this).Handle;
   if(DwmSetWindowAttribute(hwnd,20,ref enabled,sizeof(int))!=0)
    DwmSetWindowAttribute(hwnd,19,ref enabled,sizeof(int));
  }
  private void MinimizeClick(object sender,RoutedEventArgs e)=>WindowState=WindowState.Minimized;
  private void MaximizeClick(object sender,RoutedEventArgs e)=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
  /// <summary>
  /// While busy, the close button only shows a notice; minimizing still works.
  /// </summary>
  private void CloseClick(object sender,RoutedEventArgs e){if(_isBusy){MessageBox.Show(this,"Der laufende Vorgang wird zuerst abgeschlossen. Das Fenster kann weiterhin minimiert werden.","Vorgang läuft",MessageBoxButton.OK,MessageBoxImage.Information);return;}Close();}
  /// <summary>
  /// Searches every subfolder of Documents\Native Instruments for collection.nml and takes the one
  /// with the latest write time. If nothing is found or any exception occurs, such as a missing
  /// folder, it returns an empty string.
  /// </summary>
  static string FindLatestNml(){var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Native Instruments");try{return Directory.EnumerateFiles(root,"collection.nml",SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()??"";}catch{return "";}}
  void ChooseMm(object sender,RoutedEventArgs e){var d=new OpenFileDialog{Filter="MediaMonkey-Datenbank|MM5.DB|Datenbanken|*.DB"};if(d.ShowDialog()==true)MmPath.Text=d.FileName;}
  void ChooseNml(object sender,RoutedEventArgs e){var d=new OpenFileDialog{Filter="Traktor Collection|collection.nml|NML-Dateien|*.nml"};if(d.ShowDialog()==true)NmlPath.Text=d.FileName;}
  /// <summary>
  /// The folder dialog starts at the current root if that folder exists, and a chosen folder is
  /// saved at once.
  /// </summary>
  void ChooseMusicRoot(object sender,RoutedEventArgs e){
   var d=new OpenFolderDialog{Title="Fallback-Laufwerk oder Musikstamm auswählen",Multiselect=false};
   if(Directory.Exists(MusicRoot.Text))d.InitialDirectory=MusicRoot.Text;
   if(d.ShowDialog()==true){MusicRoot.Text=d.FolderName;SaveSettings();}
  }
  /// <summary>
  /// Only the trimmed music root is persisted.
  /// </summary>
  void SaveSettings()=>StateStore.SaveSettings(new AppSettings{MusicRoot=MusicRoot.Text.Trim()});

  /// <summary>
  /// Locks the input, action and list panels and shows the load panel. The initial progress has
  /// Total 0, so the bar starts indeterminate.
  /// </summary>
  void BeginBusy(string phase){
   _isBusy=true;
   InputPanel.IsEnabled=false;
   ActionPanel.IsEnabled=false;
   Changes.IsEnabled=false;
   LoadPanel.Visibility=Visibility.Visible;
   UpdateLoading("Vorbereitung",new RepositoryLoadProgress(phase,0,0));
  }
  void EndBusy(){
   _isBusy=false;
   InputPanel.IsEnabled=true;
   ActionPanel.IsEnabled=true;
   Changes.IsEnabled=true;
   LoadPanel.Visibility=Visibility.Collapsed;
  }
  /// <summary>
  /// With Current 250 and Total 1000, percent is 25, so the bar shows 25 and the detail reads "250
  /// / 1,000 · 25%" (the group separator depends on culture). Clamp caps values outside 0–100.
  /// </summary>
  void UpdateLoading(string source,RepositoryLoadProgress progress){
   LoadPhase.Text=source+" · "+progress.Step;
   Status.Text=source+" wird gelesen …";
   if(progress.Total>0){
    var percent=Math.Clamp(progress.Current*100.0/progress.Total,0,100);
    LoadProgressBar.IsIndeterminate=false;
    LoadProgressBar.Value=percent;
    LoadDetail.Text=$"{progress.Current:N0} / {progress.Total:N0}  ·  {percent:0}%";
   } else {
    LoadProgressBar.IsIndeterminate=true;
    LoadDetail.Text="Bitte warten …";
   }
  }
  /// <summary>
  /// The Progress is created on the UI thread, so reports raised by Load on the pool thread are
  /// posted back there before UpdateLoading touches controls.
  /// </summary>
  async Task<MediaMonkeyRepository> LoadMediaMonkeyAsync(string path,string musicRoot){
   var repository=new MediaMonkeyRepository(path,musicRoot);
   var progress=new Progress<RepositoryLoadProgress>(value=>UpdateLoading("MediaMonkey",value));
   await Task.Run(()=>repository.Load(progress));
   return repository;
  }
  async Task<TraktorRepository> LoadTraktorAsync(string path,string musicRoot){
   var repository=new TraktorRepository(path,musicRoot);
   var progress=new Progress<RepositoryLoadProgress>(value=>UpdateLoading("Traktor",value));
   await Task.Run(()=>repository.Load(progress));
   return repository;
  }
  async void CompareClick(object sender,RoutedEventArgs e)=>await CompareLibrariesAsync();

  /// <summary>
  /// Returns true only when both files loaded and the comparison finished; it returns false when
  /// busy or on any exception. MediaMonkey loads before Traktor, and Compare also receives the
  /// state last stored by StateStore.
  /// </summary>
  async Task<bool> CompareLibrariesAsync(){
   if(_isBusy)return false;
   try{
    BeginBusy("Ladevorgang starten");
    SaveSettings();
    _mm=await LoadMediaMonkeyAsync(MmPath.Text,MusicRoot.Text);
    _traktor=await LoadTraktorAsync(NmlPath.Text,MusicRoot.Text);
    UpdateLoading("Vergleich",new RepositoryLoadProgress("Playlist-Unterschiede berechnen",0,0));
    _items.Clear();
    foreach(var item in SyncEngine.Compare(_mm,_traktor,StateStore.Load()))_items.Add(item);
    var unresolvedMM=_mm.UnresolvedAutoPlaylists.Count;
    var unresolvedTraktor=_traktor.UnresolvedSmartPlaylists.Count;
    // The counts of skipped MM auto playlists and Traktor smartlists are appended only when
    // nonzero.
    Status.Text=$"{_items.Count} Playlist-Unterschiede · Metadaten werden nicht verglichen"+(unresolvedMM>0?$" · {unresolvedMM} intelligente MM-Playlists ohne gespeicherten Inhalt übersprungen":"")+(unresolvedTraktor>0?$" · {unresolvedTraktor} Traktor-Smartlists mit unbekanntem Filter übersprungen":"");
    return true;
   }catch(Exception ex){MessageBox.Show(this,ex.Message,"Vergleich fehlgeschlagen",MessageBoxButton.OK,MessageBoxImage.Error);Status.Text="Fehler";return false;}
   finally{EndBusy();}
  }

  /// <summary>
  /// Needs at least one selected row. Each selected row gets the decision, and its Reason is
  /// replaced with the manual marker.
  /// </summary>
  void SetDecision(Decision decision){
   var selected=Changes.SelectedItems.Cast<SyncItem>().ToList();
   if(selected.Count==0){MessageBox.Show(this,"Bitte mindestens eine Zeile markieren.","Auswahl");return;}
   foreach(var item in selected){item.Decision=decision;item.Reason="Manuelle Entscheidung";}
  }
  void MmToTraktorClick(object sender,RoutedEventArgs e)=>SetDecision(Decision.MediaMonkeyToTraktor);
  void TraktorToMmClick(object sender,RoutedEventArgs e)=>SetDecision(Decision.TraktorToMediaMonkey);
  void IgnoreClick(object sender,RoutedEventArgs e)=>SetDecision(Decision.Ignore);

  /// <summary>
  /// Loads a separate MediaMonkey copy and leaves _mm untouched. rows stays null on failure, so the
  /// result window opens only after success and after EndBusy has unlocked the UI.
  /// </summary>
  async void DuplicatesMmClick(object sender,RoutedEventArgs e){
   if(_isBusy)return;
   List<DuplicateRow>? rows=null;
   try{
    BeginBusy("Duplikatsuche vorbereiten");
    SaveSettings();
    var library=await LoadMediaMonkeyAsync(MmPath.Text,MusicRoot.Text);
    UpdateLoading("MediaMonkey",new RepositoryLoadProgress("Duplikate ermitteln",0,0));
    rows=await Task.Run(()=>DuplicateFinder.Find(library.Tracks.Values));
   }catch(Exception x){MessageBox.Show(this,x.Message,"Duplikatsuche fehlgeschlagen",MessageBoxButton.OK,MessageBoxImage.Error);}
   finally{EndBusy();Status.Text="Bereit";}
   if(rows!=null)ShowDuplicates("MediaMonkey",rows);
  }
  /// <summary>
  /// Same flow as the MediaMonkey search, using a fresh Traktor load.
  /// </summary>
  async void DuplicatesTraktorClick(object sender,RoutedEventArgs e){
   if(_isBusy)return;
   List<DuplicateRow>? rows=null;
   try{
    BeginBusy("Duplikatsuche vorbereiten");
    SaveSettings();
    var library=await LoadTraktorAsync(NmlPath.Text,MusicRoot.Text);
    UpdateLoading("Traktor",new RepositoryLoadProgress("Duplikate ermitteln",0,0));
    rows=await Task.Run(()=>DuplicateFinder.Find(library.Tracks.Values));
   }catch(Exception x){MessageBox.Show(this,x.Message,"Duplikatsuche fehlgeschlagen",MessageBoxButton.OK,MessageBoxImage.Error);}
   finally{EndBusy();Status.Text="Bereit";}
   if(rows!=null)ShowDuplicates("Traktor",rows);
  }
  /// <summary>
  /// An empty result gives a message naming the match rules; otherwise a modal DuplicateWindow
  /// owned by this window opens.
  /// </summary>
  void ShowDuplicates(string source,List<DuplicateRow> rows){
   if(rows.Count==0){MessageBox.Show(this,$"In {source} wurden keine Duplikate nach Interpret, Titel und Songlänge (±2 Sekunden) gefunden.","Keine Duplikate",MessageBoxButton.OK,MessageBoxImage.Information);return;}
   new DuplicateWindow(source,rows){Owner=this}.ShowDialog();
  }
  /// <summary>
  /// Checks run in order: compare first if nothing is loaded, then refuse on open conflicts, then
  /// refuse while a MediaMonkey or Traktor process runs, then ask for confirmation.
  /// </summary>
  async void SyncClick(object sender,RoutedEventArgs e){
   if(_isBusy)return;
   if(_mm==null||_traktor==null){var loaded=await CompareLibrariesAsync();if(!loaded)return;}
   var conflicts=_items.Count(x=>x.Decision==Decision.Conflict);
   if(conflicts>0){MessageBox.Show(this,$"Noch {conflicts} Konflikte. Bitte eine Richtung wählen oder ignorieren.","Offene Konflikte",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
   if(Process.GetProcessesByName("MediaMonkey").Length>0||Process.GetProcessesByName("Traktor").Length>0){MessageBox.Show(this,"Bitte MediaMonkey und Traktor vollständig beenden.","Programme laufen noch",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
   if(MessageBox.Show(this,"Jetzt werden Sicherungen erstellt und die ausgewählten Änderungen geschrieben. Fortfahren?","Synchronisieren",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
   try{
    BeginBusy("Sicherungen erstellen");
    // Local copies fix the repositories used by the background write, even though _mm and _traktor
    // are reassigned later.
    var mm=_mm; var traktor=_traktor;
    // Keys compare case-insensitively, so a later row with the same key overwrites an earlier one.
    var toMm=new Dictionary<string,PlaylistData>(StringComparer.OrdinalIgnoreCase); var toTr=new Dictionary<string,PlaylistData>(StringComparer.OrdinalIgnoreCase); var blocked=new List<string>();
    // A row whose direction has no source playlist on that side would mean a deletion, so its name
    // goes to blocked. Any blocked row aborts the sync before backups or writes.
    foreach(var item in _items.Where(x=>x.Decision is Decision.MediaMonkeyToTraktor or Decision.TraktorToMediaMonkey)){
     if(item.Decision==Decision.MediaMonkeyToTraktor && mm.Playlists.TryGetValue(item.Key,out var source))toTr[item.Key]=source;
     else if(item.Decision==Decision.TraktorToMediaMonkey && traktor.Playlists.TryGetValue(item.Key,out var traktorSource))toMm[item.Key]=traktorSource;
     else blocked.Add(item.Name);
    }
    if(blocked.Count>0)throw new InvalidOperationException("Das Löschen vollständiger Playlists wird aus Sicherheitsgründen nicht automatisch ausgeführt: "+string.Join(", ",blocked));
    // Both files are backed up before either write. The Traktor file is saved only when at least
    // one playlist was written to it.
    var writeResult=await Task.Run(()=>{StateStore.Backup(mm.DatabasePath,"MM5");StateStore.Backup(traktor.NmlPath,"collection");var mmResult=mm.WritePlaylists(toMm.Values);var trResult=traktor.WritePlaylists(toTr.Values);if(trResult.Written>0)traktor.Save();return (mmResult,trResult);});
    // Reloading from disk makes the stored state and the new comparison reflect what was actually
    // written.
    _mm=await LoadMediaMonkeyAsync(mm.DatabasePath,mm.MusicRoot);_traktor=await LoadTraktorAsync(traktor.NmlPath,traktor.MusicRoot);
    StateStore.Save(SyncEngine.BuildState(_mm,_traktor));_items.Clear();foreach(var item in SyncEngine.Compare(_mm,_traktor,StateStore.Load()))_items.Add(item);
    // Skipped is the sum of both sides' skipped counts.
    var(m,tr)=writeResult;Status.Text=$"Fertig · MM: {m.Written} Playlists · Traktor: {tr.Written} Playlists · übersprungen: {m.Skipped+tr.Skipped}";
    MessageBox.Show(this,Status.Text,"Synchronisierung abgeschlossen",MessageBoxButton.OK,MessageBoxImage.Information);
   }catch(Exception ex){MessageBox.Show(this,"Backups wurden vor dem Schreiben angelegt.\n\n"+ex.Message,"Synchronisierung fehlgeschlagen",MessageBoxButton.OK,MessageBoxImage.Error);Status.Text="Fehler – Backups prüfen";}
   finally{EndBusy();}
  }
 }
}
