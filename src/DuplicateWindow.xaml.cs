using Microsoft.VisualBasic.FileIO;
using System.Collections.ObjectModel;
using System.Windows;
namespace MonkeyTraktorSync {
 public partial class DuplicateWindow:Window {
  readonly ObservableCollection<DuplicateRow> _rows;
  public DuplicateWindow(string source,List<DuplicateRow> rows){InitializeComponent();Title=$"Duplikate {source}";_rows=new(rows);Rows.ItemsSource=_rows;}
  void RecycleClick(object sender,RoutedEventArgs e){
   // Copies the marked rows before the collection changes.
   var marked=_rows.Where(x=>x.MarkedForDeletion).ToList();
   if(marked.Count==0){MessageBox.Show(this,"Bitte mindestens eine Zeile markieren.","Auswahl");return;}
   if(MessageBox.Show(this,$"{marked.Count} markierte Dateien in den Papierkorb verschieben?","Papierkorb",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
   // A failure stops at that file; the rows of files already moved have left the grid.
   try{foreach(var row in marked){FileSystem.DeleteFile(row.Path,UIOption.OnlyErrorDialogs,RecycleOption.SendToRecycleBin);_rows.Remove(row);}}
   catch(Exception ex){MessageBox.Show(this,ex.Message,"Löschen fehlgeschlagen",MessageBoxButton.OK,MessageBoxImage.Error);}
  }
 }
}
