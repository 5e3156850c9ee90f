/*
 * Runs a staged check of the API transport and shows each scenario as a list row. Every configured
 * address is first tried alone, with a real request and a verified ZIP download, and then all
 * addresses are tried together while the first k are blocked. The Attempt observer streams one
 * line per transport try into the details box. RunTestsAsync drives ScenarioAsync one scenario at
 * a time, and both share the passed and failed counters and finalError with Report and the
 * error-preview button. One cancellation source, cancelled when the form closes, stops every delay
 * and request.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenVPNManager { internal sealed class ApiDiagnosticsForm:Form{
/// <summary>
/// finalError is set only by a scenario that expects every address to fail. The stop source is
/// never recreated, so once the form is closed any later await is cancelled at once.
/// </summary>
readonly ListView results=new ListView();readonly TextBox details=new TextBox();readonly Button start=new Button(),errorPreview=new Button();readonly Label status=new Label();readonly CancellationTokenSource stop=new CancellationTokenSource();int passed,failed;ApiConnectionException finalError;
internal ApiDiagnosticsForm(bool autoRun=false){
Text="IxleLia "+typeof(ApiDiagnosticsForm).Assembly.GetName().Version+" — API yedek geçiş testi"+(autoRun?" (otomatik)":"")+" — "+ApiTransport.TlsModeName;StartPosition=FormStartPosition.CenterScreen;Size=new Size(1100,760);MinimumSize=new Size(920,620);Font=new Font("Segoe UI",10F);BackColor=Color.White;
// Six rows, top to bottom: title, description, results list at a fixed 252 px, details box taking
// all remaining height, status line and button bar.
var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=6,ColumnCount=1};foreach(int h in new[]{36,54,252})root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,32));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
root.Controls.Add(new Label{Text="API yedek geçiş testi",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16F,FontStyle.Bold)},0,0);
root.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Önce her API tek başına gerçek POST ve ZIP indirmesiyle denenir.\r\nArdından API adresleri sırayla engellenerek yedek geçiş ve hata raporu kontrol edilir."},0,1);
results.Dock=DockStyle.Fill;results.View=View.Details;results.FullRowSelect=true;results.GridLines=true;results.Columns.Add("Senaryo",205);results.Columns.Add("Devre dışı",200);results.Columns.Add("Yanıtlayan",100);results.Columns.Add("Sunucu",75);results.Columns.Add("Sonuç",180);results.Columns.Add("Süre",100);root.Controls.Add(results,0,2);
details.Dock=DockStyle.Fill;details.Multiline=true;details.ReadOnly=true;details.ScrollBars=ScrollBars.Vertical;details.Font=new Font("Consolas",9F);details.BackColor=Color.FromArgb(246,248,251);root.Controls.Add(details,0,3);
status.Dock=DockStyle.Fill;status.Text="Test başlamadı. Başlat düğmesine basın.";root.Controls.Add(status,0,4);
// The error-preview button stays disabled until a run has captured finalError. The copy handler
// catches clipboard failures and reports them in the status line.
var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};start.Text="Testleri başlat";start.Width=150;start.Height=34;start.Click+=async(s,e)=>await RunTestsAsync();errorPreview.Text="Hata penceresini göster";errorPreview.Width=205;errorPreview.Height=34;errorPreview.Enabled=false;errorPreview.Click+=(s,e)=>ApiErrorForm.ShowError(this,"Tüm API'ler engelliyken kontrollü test",finalError,false,true);var copy=new Button{Text="Test metnini kopyala",Width=180,Height=34};copy.Click+=(s,e)=>{try{Clipboard.SetText(Report());status.Text="Test raporu kopyalandı.";}catch{status.Text="Pano kullanılamadı.";}};var openMain=new Button{Text="IxleLia'i aç",Width=135,Height=34};openMain.Click+=(s,e)=>{using(var form=new FrmGlobalStatus(new string[0])) form.ShowDialog(this);};actions.Controls.Add(start);actions.Controls.Add(errorPreview);actions.Controls.Add(copy);actions.Controls.Add(openMain);root.Controls.Add(actions,0,5);Controls.Add(root);
FormClosed+=(s,e)=>stop.Cancel();
// In auto mode the run starts 1.4 s after the window is shown. If the form closes during that
// delay, the cancelled delay ends the handler before any test runs, and the captured error is
// shown automatically only if the run produced one.
if(autoRun){start.Enabled=false;Shown+=async(s,e)=>{try{await Task.Delay(1400,stop.Token);}catch(OperationCanceledException){return;}await RunTestsAsync();if(!IsDisposed&&finalError!=null)ApiErrorForm.ShowError(this,"Tüm API'ler engelliyken kontrollü test — beklenen sonuç",finalError,false,true);};}
}
/// <summary>
/// The transport may call this observer off the UI thread, so the call is re-posted with
/// BeginInvoke. Calls are dropped before the handle exists or after disposal.
/// </summary>
private void Attempt(ApiAttemptInfo info){if(IsDisposed||!IsHandleCreated)return;if(InvokeRequired){BeginInvoke(new Action<ApiAttemptInfo>(Attempt),info);return;}
// A blocked try is labelled as blocked even if other flags are set, and a failed try shows the
// transport's own failure text.
string state=info.Blocked?"TESTTE ENGELLİ":info.Success?"BAŞARILI":info.Failure;details.AppendText(DateTime.Now.ToString("HH:mm:ss")+" "+info.Api+" "+info.Operation+" HTTP="+info.HttpCode+" "+info.DurationMilliseconds+" ms "+state+Environment.NewLine);}
private async Task RunTestsAsync(){
// The counters are reset here, but finalError keeps its previous value until a new all-blocked
// scenario overwrites it.
start.Enabled=false;errorPreview.Enabled=false;results.Items.Clear();details.Clear();passed=failed=0;
try{
 string[] all=AppProcess.ConfiguredApiAddresses();
 for(int index=0;index<all.Length;index++)await ScenarioAsync("API"+(index+1)+" tek başına",new[]{all[index]},new string[0],false,true);
 // With N addresses this runs N+1 scenarios, blocking the first k for k = 0..N. For N=3 that gives
 // all open, first 1, first 2, and all blocked, and only the last one expects failure.
 for(int blocked=0;blocked<=all.Length;blocked++)
  await ScenarioAsync(blocked==0?"Hepsi açık":blocked==all.Length?"Hepsi engelli":"İlk "+blocked+" API engelli",all,all.Take(blocked).ToArray(),blocked==all.Length,false);
 // The report is rewritten on every completed run, in UTF-8 without a byte-order mark, inside the
 // log directory.
 status.Text="Test tamamlandı: "+passed+" başarılı senaryo, "+failed+" beklenmeyen hata. Engeller yalnızca test kapsamındaydı.";Directory.CreateDirectory(Logger.DirectoryPath);File.WriteAllText(Path.Combine(Logger.DirectoryPath,"api-yedek-test-sonucu.txt"),Report(),new System.Text.UTF8Encoding(false));errorPreview.Enabled=finalError!=null;
}catch(OperationCanceledException) {status.Text="Test iptal edildi.";}catch(Exception ex){status.Text="Test tamamlanamadı: "+ApiPrivacy.Redact(ex.Message);}
finally{if(!IsDisposed)start.Enabled=true;}
}
private async Task ScenarioAsync(string name,string[] addresses,string[] blocked,bool expectFailure,bool verifyDownload){
// Columns are scenario, blocked labels or "Yok", responder, server count, result and duration.
// Addresses only ever appear through ApiPrivacy.Label.
var row=new ListViewItem(new[]{name,blocked.Length==0?"Yok":string.Join(", ",blocked.Select(a=>ApiPrivacy.Label(a))),"—","—","Çalışıyor...","—"});results.Items.Add(row);row.EnsureVisible();status.Text=name+" deneniyor...";
await Task.Delay(450,stop.Token);var watch=Stopwatch.StartNew();string selected=null;
// The transport gets this scenario's address list, a callback that records which address answered,
// a block predicate for the scenario's blocked set, and Attempt as its observer.
using(var client=new ApiTransport(()=>addresses,a=>selected=ApiPrivacy.Label(a),AppProcess.apiUsername,AppProcess.apiPassword,credentials:AppProcess.CredentialsFor,blocked:a=>blocked.Contains(a),observer:Attempt)){
// Cancellation is rethrown to end the whole run. An ApiConnectionException counts as a pass only
// when failure was expected, and any other exception marks the row failed.
try{
 // The server column is the element count of the JSON array returned by getsv.
 var response=await client.PostAsync(new RestRequest("api.php",Method.Get).AddParameter("process","getsv",true),stop.Token);row.SubItems[2].Text=selected;row.SubItems[3].Text=JArray.Parse(response.Content).Count.ToString();
 // In the all-blocked scenario, getting a response is itself the error. InvalidOperationException
 // is not an ApiConnectionException, so this lands in the general failure catch.
 if(expectFailure)throw new InvalidOperationException("Tüm API'ler engelliyken beklenmeyen yanıt alındı.");
 // The expected MD5 comes from the first element of the getupdate2 array. The ZIP goes to a
 // uniquely named temp file that is deleted whether or not the download verifies.
 if(verifyDownload){var version=JArray.Parse((await client.PostAsync(new RestRequest("api.php",Method.Get).AddParameter("process","getupdate2",true),stop.Token)).Content);string md5=(string)version.First["md5"];string temporary=Path.Combine(Path.GetTempPath(),"ixlelia-api-test-"+Guid.NewGuid().ToString("N")+".zip");try{await client.DownloadAsync("configs2.zip",temporary,md5,stop.Token);}finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}}
 row.SubItems[4].Text=verifyDownload?"POST + ZIP doğrulandı":"Yedek geçiş başarılı";row.ForeColor=Color.DarkGreen;passed++;
}catch(OperationCanceledException) {throw;}catch(ApiConnectionException ex) when(expectFailure){finalError=ex;row.SubItems[4].Text="Beklenen güvenli hata";row.ForeColor=Color.DarkGreen;passed++;details.AppendText("Tüm API'ler engelli: "+ApiPrivacy.Redact(ex.Message)+Environment.NewLine);}
catch(Exception ex){row.SubItems[4].Text="BAŞARISIZ";row.ForeColor=Color.Firebrick;failed++;details.AppendText(ApiPrivacy.Redact(ex.Message)+Environment.NewLine);}
}
// The elapsed time covers the request and any download. The short pauses pace the rows and also
// end the run on cancellation.
row.SubItems[5].Text=watch.ElapsedMilliseconds+" ms";await Task.Delay(550,stop.Token);
}
/// <summary>
/// The report holds a header, TLS mode, ISO timestamp, counts, each row's cells joined by " | ",
/// then the details log, and the whole text passes through Redact.
/// </summary>
private string Report(){
var text=new System.Text.StringBuilder("IxleLia ").Append(typeof(ApiDiagnosticsForm).Assembly.GetName().Version).AppendLine(" — API bağlantı testi");
text.AppendLine("API TLS modu: "+ApiTransport.TlsModeName);
text.AppendLine(DateTimeOffset.Now.ToString("o"));text.AppendLine("Sonuç: "+passed+" başarılı, "+failed+" başarısız.");
foreach(ListViewItem item in results.Items)text.AppendLine(string.Join(" | ",item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s=>s.Text)));
text.AppendLine();text.AppendLine(details.Text);return ApiPrivacy.Redact(text.ToString());
}
}}
