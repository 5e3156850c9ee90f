/*
 * Installs a configuration ZIP into a target directory so that a failure can be rolled back. Every
 * entry is checked before anything is extracted, the archive is unpacked into a sibling staging
 * folder, and at least one .ovpn file is required. Changed files are then moved into place one by
 * one, and the files they replace are kept in a sibling backup folder. On failure the installed
 * files are undone newest first and the error is usually wrapped in ConfigInstallException.
 * HasExpectedMd5 and CacheVerified check a download against an MD5 hex string before caching it,
 * and every file operation goes through Retry, which only retries in-use errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace OpenVPNManager
{
  internal sealed class ConfigInstallResult
  { internal int Updated; internal int Unchanged; }

  internal sealed class ConfigInstallException:IOException
  {
    internal string Step{get;}
    internal string FileName{get;}
    internal bool PreviousFilesRestored{get;}
    internal string RecoveryDirectory{get;}
    /// <summary>
    /// The message adds an in-use hint when the low 16 bits of the inner HResult are 32 or 33, the
    /// same codes Retry treats as a file in use. The inner HResult is copied so callers can test it
    /// the same way.
    /// </summary>
    internal ConfigInstallException(string step,string file,bool restored,string recovery,Exception error):base(step+" sırasında dosya işlemi tamamlanamadı: "+file+". "+((error.HResult&0xFFFF)==32 || (error.HResult&0xFFFF)==33?"Dosya veya klasör başka bir işlem tarafından kullanılıyor. ":"")+(restored?"Önceki dosyalar korundu.":"Kurtarma dosyaları saklandı: "+recovery),error)
    { Step=step; FileName=file; PreviousFilesRestored=restored; RecoveryDirectory=recovery; HResult=error.HResult; }
  }

  internal static class ConfigArchive
  {
    private sealed class InstalledFile
    { internal string Destination; internal string Backup; internal byte[] Hash; }

    internal static ConfigInstallResult Install(string archivePath,string targetDirectory,CancellationToken token)
    {
      // Trimming the trailing separator makes GetDirectoryName return the real parent rather than
      // the target itself. Staging and backup folders are created beside the target, so the target
      // needs a parent.
      string target=Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar); string parent=Path.GetDirectoryName(target);
      string staging=Path.Combine(parent,"config-stage-"+Guid.NewGuid().ToString("N")); string backup=Path.Combine(parent,"config-backup-"+Guid.NewGuid().ToString("N"));
      // restored starts true because before any file is installed there is nothing to undo. step
      // and file track progress so the error names what failed.
      bool committed=false; bool restored=true; string step="ZIP dosyasını doğrulama"; string file="configs2.zip"; var installed=new List<InstalledFile>(); var result=new ConfigInstallResult();
      Directory.CreateDirectory(staging);
      try
      {
        // The separator suffix stops a sibling path such as "config-stage-abc2\x" from passing the
        // prefix check against "config-stage-abc".
        string root=staging+Path.DirectorySeparatorChar;
        using(var archive=ZipFile.OpenRead(archivePath))
        {
          // The first pass validates every entry before anything is written.
          long expanded=0; if(archive.Entries.Count>4096) throw new InvalidDataException("Arşivde çok fazla dosya var.");
          foreach(var entry in archive.Entries)
          {
            token.ThrowIfCancellationRequested();
            string relative=entry.FullName.Replace('/',Path.DirectorySeparatorChar);
            string destination=Path.GetFullPath(Path.Combine(staging,relative));
            // Rooted names, names containing a colon, and names whose resolved path leaves staging
            // through ".." are all rejected.
            if(Path.IsPathRooted(relative) || relative.Contains(":") || !destination.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Güvenli olmayan ZIP yolu.");
            // entry.Length is the uncompressed size, and checked turns an overflowing sum into
            // OverflowException. The total is capped at 128 MiB.
            expanded=checked(expanded+entry.Length); if(expanded>134217728L) throw new InvalidDataException("Yapılandırma arşivi çok büyük.");
          }
          foreach(var entry in archive.Entries)
          {
            token.ThrowIfCancellationRequested(); string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
            // Directory entries have an empty Name. Extraction never overwrites, so a duplicated
            // entry name throws.
            if(string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination,false); }
          }
        }
        if(Directory.GetFiles(staging,"*.ovpn",SearchOption.AllDirectories).Length==0) throw new InvalidDataException("Arşivde VPN yapılandırması yok.");
        step="VPN dosyasını yerleştirme"; Directory.CreateDirectory(target);
        // Ordinal case-insensitive ordering gives a fixed install order.
        var newFiles=Directory.GetFiles(staging,"*",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase);
        foreach(string source in newFiles)
        {
          token.ThrowIfCancellationRequested(); file=source.Substring(staging.Length+1); string destination=Path.Combine(target,file);
          byte[] newHash=Hash(source);
          // Files whose SHA-256 already matches are counted as unchanged and never backed up.
          if(File.Exists(destination) && Hash(destination).SequenceEqual(newHash)) { result.Unchanged++; continue; }
          Directory.CreateDirectory(Path.GetDirectoryName(destination));
          bool existed=File.Exists(destination); string previous=Path.Combine(backup,file);
          if(existed) Directory.CreateDirectory(Path.GetDirectoryName(previous));
          Retry(()=>
          {
            // File.Replace puts the staged file in place and keeps the old content at the backup
            // path. A file that did not exist before is simply moved.
            if(existed) File.Replace(source,destination,previous);
            else File.Move(source,destination);
          },token);
          // The new hash is stored so rollback can tell whether another process changed the file
          // since.
          installed.Add(new InstalledFile{Destination=destination,Backup=existed?previous:null,Hash=newHash}); result.Updated++;
        }
        // Cancellation is checked once more after the loop, so a late cancel still rolls
        // everything back.
        token.ThrowIfCancellationRequested(); committed=true; return result;
      }
      catch(Exception ex)
      {
        // A restore is abandoned when the installed file changed afterwards. Otherwise the backup
        // is moved back, or a newly added file is deleted, and any failure clears restored.
        foreach(var installedFile in installed.AsEnumerable().Reverse())
        {
          try
          {
            Retry(()=>
            {
              if(File.Exists(installedFile.Destination) && !Hash(installedFile.Destination).SequenceEqual(installedFile.Hash)) throw new IOException("Yapılandırma başka bir işlem tarafından değiştirildi.");
              if(installedFile.Backup!=null)
              {
                if(File.Exists(installedFile.Destination)) File.Replace(installedFile.Backup,installedFile.Destination,null);
                else File.Move(installedFile.Backup,installedFile.Destination);
              }
              else if(File.Exists(installedFile.Destination)) File.Delete(installedFile.Destination);
            },CancellationToken.None);
          }
          catch(Exception) { restored=false; }
        }
        // Cancellation and bad archive data are rethrown unchanged only when nothing is left
        // half-applied. Everything else is wrapped, with the backup folder name included only when
        // restoring failed.
        if(ex is OperationCanceledException && restored) throw;
        if(ex is InvalidDataException && installed.Count==0) throw;
        // The finally step always removes staging but removes the backup only after a commit or a
        // full restore, so the folder named in the exception survives.
        throw new ConfigInstallException(step,file,restored,restored?null:Path.GetFileName(backup),ex);
      }
      finally { DeleteTemporary(staging,parent); if(committed || restored) DeleteTemporary(backup,parent); }
    }

    /// <summary>
    /// A missing or unreadable file returns false rather than throwing. The hash becomes dashless
    /// uppercase hex and is compared ignoring case.
    /// </summary>
    internal static bool HasExpectedMd5(string path,string expected)
    {
      if(!File.Exists(path))return false;
      try{
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
        using(var md5=MD5.Create())return string.Equals(BitConverter.ToString(md5.ComputeHash(stream)).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase);
      }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
    }

    /// <summary>
    /// A mismatched download throws. If the cache already matches, the cache path is returned and
    /// the temporary file is left alone. If moving into the cache fails, the verified temporary
    /// path is returned instead.
    /// </summary>
    internal static string CacheVerified(string temporary,string cache,string expected,CancellationToken token)
    {
      if(!HasExpectedMd5(temporary,expected))throw new InvalidDataException("İndirilen ZIP özeti eşleşmiyor.");
      if(HasExpectedMd5(cache,expected))return cache;
      try{
        Retry(()=>{if(File.Exists(cache))File.Replace(temporary,cache,null);else File.Move(temporary,cache);},token);
        return cache;
      }catch(IOException){return temporary;}catch(UnauthorizedAccessException){return temporary;}
    }

    private static byte[] Hash(string path)
    {
      byte[] value=null; Retry(()=>{ using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var sha=SHA256.Create()) value=sha.ComputeHash(stream); },CancellationToken.None); return value;
    }
    /// <summary>
    /// Only in-use errors are retried, up to six tries in all with 150 ms waits. A cancel during a
    /// wait throws at once, and any other error, or the sixth in-use failure, propagates.
    /// </summary>
    private static void Retry(Action action,CancellationToken token)
    {
      for(int attempt=0;;attempt++)
      {
        token.ThrowIfCancellationRequested();
        try{action();return;}catch(IOException ex) when(attempt<5 && ((ex.HResult&0xFFFF)==32 || (ex.HResult&0xFFFF)==33)){ if(token.WaitHandle.WaitOne(150)) token.ThrowIfCancellationRequested(); }
      }
    }
    /// <summary>
    /// Deletes only a directory directly under parent whose name carries a staging or backup
    /// prefix, which keeps the recursive delete from reaching any other path. Errors are ignored.
    /// </summary>
    private static void DeleteTemporary(string path,string parent)
    {
      try
      {
        string full=Path.GetFullPath(path); string name=Path.GetFileName(full);
        if(string.Equals(Path.GetDirectoryName(full),Path.GetFullPath(parent),StringComparison.OrdinalIgnoreCase) && (name.StartsWith("config-stage-",StringComparison.Ordinal) || name.StartsWith("config-backup-",StringComparison.Ordinal)) && Directory.Exists(full)) Directory.Delete(full,true);
      }catch{}
    }
  }
}
