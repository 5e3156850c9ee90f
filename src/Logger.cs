/*
 * Appends timestamped, redacted, single-line messages of at most 2048 characters to a log under
 * local application data. A lock serialises writers, and any failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace OpenVPNManager
{
  public class Logger
  {
    private static readonly object Sync=new object();
    public static string DirectoryPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ixlelia","logs-net481-test");}}
    public static string FilePath{get{return Path.Combine(DirectoryPath,"ixlelia.log");}}
    public static void Log(string message)
    {
      try{
        lock(Sync){
          Directory.CreateDirectory(DirectoryPath);
          // At 2 MiB the log becomes ".1", replacing the older one.
          if(File.Exists(FilePath) && new FileInfo(FilePath).Length>=2097152){if(File.Exists(FilePath+".1"))File.Delete(FilePath+".1");File.Move(FilePath,FilePath+".1");}
          string safe=ApiPrivacy.Redact(message);safe=safe.Replace('\r',' ').Replace('\n',' ');
          if(safe.Length>2048)safe=safe.Substring(0,2048);
          File.AppendAllText(FilePath,DateTimeOffset.Now.ToString("o")+" "+safe+Environment.NewLine,new UTF8Encoding(false));
        }
      }catch{}
    }
  }
}
