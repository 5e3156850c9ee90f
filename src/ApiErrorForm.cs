/*
 * Shows an API connection failure as a modal dialog with the error's CorrelationId and Message,
 * and buttons to test the network, copy the text, optionally retry and close. ShowError builds it
 * over an owner window, disposes it afterwards and reports whether Retry closed it. A network
 * test, started from its button or once on Shown, passes the error's DiagnosticEndpoints and the
 * form's token to ConnectionDiagnostics.CollectAsync, then appends the result and Snapshot() to
 * the box. Closing the form cancels that token.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace OpenVPNManager { internal sealed class ApiErrorForm:Form{
readonly ApiConnectionException error;readonly TextBox details=new TextBox();readonly Button networkTest=new Button();readonly Label status=new Label();readonly CancellationTokenSource stop=new CancellationTokenSource();
private ApiErrorForm(string title,ApiConnectionException error,bool allowRetry,bool runNetworkTest){
this.error=error;Text="IxleLia — "+title;StartPosition=FormStartPosition.CenterParent;Size=new Size(860,600);MinimumSize=new Size(700,480);Font=new Font("Segoe UI",10F);BackColor=Color.White;
var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=5,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Absolute,30));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,32));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
root.Controls.Add(new Label{Text=title,Dock=DockStyle.Fill,Font=new Font("Segoe UI",14F,FontStyle.Bold)},0,0);
root.Controls.Add(new Label{Text="Kayıt: "+error?.CorrelationId,Dock=DockStyle.Fill},0,1);
// Line ends are first folded to \n and then widened to Environment.NewLine, because a multiline
// TextBox breaks lines only on CRLF. For example, "a\nb\r\nc" shows on three lines.
details.Dock=DockStyle.Fill;details.Multiline=true;details.ReadOnly=true;details.ScrollBars=ScrollBars.Vertical;details.Font=new Font("Consolas",9F);details.BackColor=Color.FromArgb(246,248,251);details.Text=(error?.Message??"").Replace("\r\n","\n").Replace("\n",Environment.NewLine);root.Controls.Add(details,0,2);
status.Dock=DockStyle.Fill;status.Text="API bağlantısı kurulamadı.";root.Controls.Add(status,0,3);
var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};networkTest.Text="Ayrıntılı ağ testi";networkTest.Width=170;networkTest.Height=34;networkTest.Click+=async(s,e)=>await NetworkTestAsync();actions.Controls.Add(networkTest);
// Clipboard.SetText throws for an empty string and when the clipboard is busy. Both cases end in
// the catch and only change the status text.
var copy=new Button{Text="Metni kopyala",Width=140,Height=34};copy.Click+=(s,e)=>{try{Clipboard.SetText(details.Text);status.Text="Hata metni kopyalandı.";}catch{status.Text="Pano kullanılamadı.";}};actions.Controls.Add(copy);
if(allowRetry){var retry=new Button{Text="Tekrar dene",Width=130,Height=34,DialogResult=DialogResult.Retry};actions.Controls.Add(retry);}
var close=new Button{Text="Kapat",Width=110,Height=34,DialogResult=DialogResult.Cancel};actions.Controls.Add(close);CancelButton=close;Shown+=(s,e)=>close.Focus();root.Controls.Add(actions,0,4);Controls.Add(root);
FormClosed+=(s,e)=>stop.Cancel();
if(runNetworkTest)Shown+=async(s,e)=>await NetworkTestAsync();
}
/// <summary>
/// The button stays disabled until a run ends, so runs never overlap. The IsDisposed checks after
/// the await cover a form closed mid-run. Cancellation from that close ends quietly, and any other
/// error is shown after ApiPrivacy.Redact.
/// </summary>
private async System.Threading.Tasks.Task NetworkTestAsync(){
networkTest.Enabled=false;status.Text="Ayrıntılı ağ testi çalışıyor...";
try{string result=await ConnectionDiagnostics.CollectAsync(error?.DiagnosticEndpoints??new Uri[0],stop.Token);if(IsDisposed)return;details.AppendText(Environment.NewLine+Environment.NewLine+result+Environment.NewLine+Environment.NewLine+ConnectionDiagnostics.Snapshot());status.Text="Ayrıntılı ağ testi tamamlandı.";}
catch(OperationCanceledException){}catch(Exception ex){if(!IsDisposed)status.Text="Ağ testi tamamlanamadı: "+ApiPrivacy.Redact(ex.Message);}
finally{if(!IsDisposed)networkTest.Enabled=true;}
}
/// <summary>
/// Returns true only for Retry; Esc, Kapat and the close box give false. The using is needed
/// because a form shown with ShowDialog is not disposed when it closes.
/// </summary>
internal static bool ShowError(IWin32Window owner,string title,ApiConnectionException error,bool allowRetry,bool runNetworkTest){
using(var form=new ApiErrorForm(title,error,allowRetry,runNetworkTest))return form.ShowDialog(owner)==DialogResult.Retry;
}
}}
