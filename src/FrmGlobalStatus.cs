/*
 * Main window that lists the servers and keeps the local OpenVPN config folder matched to the API.
 * On Shown, LoadAsync uses one ApiTransport to post getsv and fill the list, then posts getupdate2
 * for the expected MD5 of configs2.zip. It downloads the archive only when the cached copy under
 * LocalApplicationData\ixlelia does not match, then installs it into the config subfolder off the
 * UI thread. The token that is cancelled on close goes to every call.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenVPNManager { internal sealed class FrmGlobalStatus:Form{
readonly ListView servers=new ListView();readonly Label status=new Label();readonly CancellationTokenSource stop=new CancellationTokenSource();
internal FrmGlobalStatus(string[] args){
Text="IxleLia "+typeof(FrmGlobalStatus).Assembly.GetName().Version;StartPosition=FormStartPosition.CenterScreen;Size=new Size(760,560);MinimumSize=new Size(560,420);Font=new Font("Segoe UI",10F);BackColor=Color.White;
var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=3,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
root.Controls.Add(new Label{Text="Sunucular",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16F,FontStyle.Bold)},0,0);
servers.Dock=DockStyle.Fill;servers.View=View.Details;servers.FullRowSelect=true;servers.GridLines=true;servers.Columns.Add("Sunucu",300);servers.Columns.Add("Ülke",200);servers.Columns.Add("Çevrimiçi",120);root.Controls.Add(servers,0,1);
status.Dock=DockStyle.Fill;status.Text="Hazırlanıyor...";root.Controls.Add(status,0,2);Controls.Add(root);
FormClosed+=(s,e)=>stop.Cancel();Shown+=async(s,e)=>await LoadAsync();
}
private async Task LoadAsync(){
// The loop repeats only when an ApiConnectionException is notified and the user picks Retry in
// ApiErrorForm. Success, cancellation, IO or data errors, and a declined or unnotified API failure
// all return.
while(!IsDisposed){
// operation names the call in progress, so the log line and ApiFailurePolicy.ShouldNotify get the
// call that failed.
string operation="getsv";status.Text="Sunucu listesi alınıyor...";
try{
 string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ixlelia");
 using(var client=new ApiTransport(AppProcess.ConfiguredApiAddresses,a=>{},AppProcess.apiUsername,AppProcess.apiPassword,credentials:AppProcess.CredentialsFor)){
  var list=JArray.Parse((await client.PostAsync(new RestRequest("api.php",Method.Post).AddParameter("process","getsv",true),stop.Token)).Content);
  servers.Items.Clear();foreach(JToken server in list)servers.Items.Add(new ListViewItem(new[]{(string)server["svname"],(string)server["country"],(string)server["online"]}));
  operation="getupdate2";status.Text="VPN yapılandırması denetleniyor...";
  // The expected MD5 comes from the first element of the returned array.
  string md5=(string)JArray.Parse((await client.PostAsync(new RestRequest("api.php",Method.Post).AddParameter("process","getupdate2",true),stop.Token)).Content).First["md5"];
  string cache=Path.Combine(folder,"configs2.zip"),archive=cache;Directory.CreateDirectory(folder);
  // The download goes to a unique temporary file, and CacheVerified returns the path to install
  // from. When that path is not the cache file, the finally below deletes it after the install.
  if(!ConfigArchive.HasExpectedMd5(cache,md5)){string temporary=Path.Combine(Path.GetTempPath(),"ixlelia-configs2-"+Guid.NewGuid().ToString("N")+".zip");await client.DownloadAsync("configs2.zip",temporary,md5,stop.Token);archive=ConfigArchive.CacheVerified(temporary,cache,md5,stop.Token);}
  // Install runs on a pool thread. With 12 servers, 3 updated and 40 unchanged, the status reads
  // "12 sunucu. VPN yapılandırması: 3 güncellendi, 40 değişmedi."
  try{var result=await Task.Run(()=>ConfigArchive.Install(archive,Path.Combine(folder,"config"),stop.Token));status.Text=list.Count+" sunucu. VPN yapılandırması: "+result.Updated+" güncellendi, "+result.Unchanged+" değişmedi.";Logger.Log("Config install updated="+result.Updated+" unchanged="+result.Unchanged);}
  finally{if(archive!=cache)try{File.Delete(archive);}catch{}}
 }
 return;
}catch(OperationCanceledException){return;}
catch(ApiConnectionException ex){if(IsDisposed)return;status.Text="API bağlantısı kurulamadı. Kayıt: "+ex.CorrelationId;Logger.Log("API "+operation+" failed: "+ex.Message);if(!ApiFailurePolicy.ShouldNotify(operation)||!ApiErrorForm.ShowError(this,"API bağlantısı kurulamadı",ex,true,false))return;}
catch(Exception ex) when(ex is IOException||ex is InvalidDataException){string message=ApiPrivacy.Redact(ex.Message);Logger.Log("VPN yapılandırması güncellenemedi: "+message);if(!IsDisposed)status.Text="VPN yapılandırması güncellenemedi: "+message;return;}
}
}
}}
