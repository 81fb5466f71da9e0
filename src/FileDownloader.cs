/*
 * Downloads a file over HTTP into an in-memory buffer and mirrors each received block into a
 * ".part" file beside the target. If a ".part" file already exists, the download resumes from it
 * with a byte-range request. When the download finishes, the part file is renamed to the final
 * name. The other public methods work on the result: they hash it, extract it as a zip, delete
 * files listed in a text file, and move files from two staging subfolders into a root directory.
 * GetFile shares _totalBytes, _currentBytesSaved and IsCanceled with the progress properties and
 * the cancel handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Ionic.Zip;
using System.Security.Cryptography;

namespace Downloader
{
  public class FileDownloader
  {
    public FileDownloader(string url, string filePathToSave = null)
    {
      this.IsCanceled = false;
      this.FileName = filePathToSave != null ? filePathToSave : url.Split('/').Last();
      this.URL = url;
    }

    public string FileName { get; set; }
    public string URL { get; set; }


    private long _totalBytes = 0;
    /// <summary>
    /// Values above int.MaxValue make this getter throw OverflowException.
    /// </summary>
    public int Length
    {
      get
      {
        return Convert.ToInt32(_totalBytes);
      }
    }

    /// <summary>
    /// Count of bytes at the start of the buffer that are filled and written to the part file; it
    /// is also where a resumed range request starts.
    /// </summary>
    private int _currentBytesSaved = 0;
    public int LoadedLength
    {
      get
      {
        return this._currentBytesSaved;
      }
    }

    /// <summary>
    /// Checked before each block in GetFile and set by CancelEventHandler, so a cancel takes effect
    /// at the next block boundary.
    /// </summary>
    public bool IsCanceled { get; set; }

    public event EventHandler ProgressChanged;
    public event EventHandler DownloadCompleted;

    /// <summary>
    /// Counts SaveBlock calls so that ProgressChanged fires on every second block.
    /// </summary>
    private int _counter = 0;

    public void StartDownload()
    {
      this.GetFile();
    }

    /// <summary>
    /// Reads the whole file into memory and returns the digest as dash-separated uppercase hex
    /// pairs, e.g. "AB-CD-...".
    /// </summary>
    public string GetMD5()
    {
      using (FileStream fs = File.OpenRead(FileName))
      {
        MD5 calculator = new MD5CryptoServiceProvider();

        byte[] buffer = new byte[fs.Length];
        fs.Read(buffer, 0, (int)fs.Length);
        byte[] result = calculator.ComputeHash(buffer);
        return BitConverter.ToString(result);
      }
    }

    /// <summary>
    /// Makes two requests: the first sizes the buffer from Content-Length and loads any existing
    /// part file, and the second fetches the rest with a Range header.
    /// </summary>
    private void GetFile()
    {
      // create the request and get a response FROM the WEB
      HttpWebRequest request;
      int blockSize = 0x19000; // 100 KB
      request = (HttpWebRequest)HttpWebRequest.Create(URL);
      _totalBytes = 0;
      _currentBytesSaved = 0;

      byte[] result;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        // Throws if the header is missing; the whole file is held in memory in one array of this
        // size.
        _totalBytes = int.Parse(response.Headers["Content-Length"]);
        result = new byte[_totalBytes];

        try
        {
          if (File.Exists(this.FileName + ".part")) // Download is already started otherwise merge both parts
          {
            using (FileStream stream = new FileStream(this.FileName + ".part", FileMode.Open, FileAccess.Read))
            {
              byte[] buffer = new byte[stream.Length];
              stream.Read(buffer, 0, (int)stream.Length);
              // Copies the saved prefix into the buffer so the finished buffer is complete; a part
              // file longer than the total makes this throw, and the catch below discards it.
              WriteByteData(buffer, result, 0, buffer.Length);
              _currentBytesSaved = (int)stream.Length;
            }
          }
        }
        catch
        {
          // Any failure while loading the part file deletes it, and _currentBytesSaved stays 0, so
          // the download restarts from byte 0.
          File.Delete(this.FileName + ".part");
        }
      }

      request = (HttpWebRequest)HttpWebRequest.Create(URL);
      // Asks for data from the first unsaved byte, e.g. 300000 of 1000000 bytes saved gives a
      // range starting at 300000.
      request.AddRange(_currentBytesSaved, _totalBytes);

      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        // A server that ignores Range replies 200 and sends the body from byte 0, so the offset
        // resets and both the buffer and the part file are overwritten from the start.
        if (response.StatusCode != HttpStatusCode.PartialContent) // the server sends the whole file
          _currentBytesSaved = 0;

        try
        {
          using (Stream stream = response.GetResponseStream())
          {
            while ((_currentBytesSaved < result.Length) && (!this.IsCanceled))
            {
              long blockStart = _currentBytesSaved;
              // Each read asks for at most one block, e.g. 250000 bytes remaining gives 102400 and
              // 50000 remaining gives 50000.
              long length = (result.Length - _currentBytesSaved > blockSize) ?
                  blockSize :
                  result.Length - _currentBytesSaved;

              // Read may return fewer bytes than asked, so the block saved is exactly the bytes
              // read.
              int bytesRead = stream.Read(result, _currentBytesSaved, (int)length);
              // Zero bytes before the full length means the connection ended early.
              if (bytesRead == 0)
                throw new EndOfStreamException();
              _currentBytesSaved += bytesRead;

              SaveBlock(result, blockStart,
                  _currentBytesSaved - blockStart,
                  FileName);
            }
          }
        }
        catch (Exception exc)
        {
          // Only the message of the inner exception is kept, and the part file stays on disk for a
          // later resume.
          throw new Exception("File upload is interrupted!" + "\n\n" + exc.Message);
        }

        // After a cancel, the part file is left in place with no rename and no completion event.
        if (_currentBytesSaved > 0 && (!this.IsCanceled))
          SaveFullFile(result, FileName);
      }
    }

    /// <summary>
    /// Writes the byte range [blockStart, blockStart + length) of the buffer at the same offset in
    /// the part file; the Read call only advances the stream position to blockStart, and reopening
    /// the file for each block closes it after every write.
    /// </summary>
    private void SaveBlock(byte[] buffer, long blockStart, long length, string filePathToSave)
    {
      using (FileStream stream = new FileStream(filePathToSave + ".part",
              FileMode.OpenOrCreate, FileAccess.ReadWrite))
      {
        stream.Read(new byte[buffer.Length], 0, (int)blockStart);
        stream.Write(buffer, (int)blockStart, (int)length);
      }

      // The counter goes 1 then 2, fires and resets, so with full blocks progress is reported
      // about every 200 KB.
      _counter++;
      if (_counter > 1)
      {
        _counter = 0;
        OnProgressChanged();
      }
    }

    private void OnProgressChanged()
    {
      if (this.ProgressChanged != null)
      {
        // Passes null event args; subscribers read Length and LoadedLength from the sender.
        this.ProgressChanged.Invoke(this, null);
      }
    }

    /// <summary>
    /// Replaces any existing target with the part file and then raises DownloadCompleted; a missing
    /// part file, or an exception from a handler, surfaces as "Error saving file!".
    /// </summary>
    private void SaveFullFile(byte[] result, string filePathToSave)
    {
      try
      {
        if (File.Exists(filePathToSave + ".part"))
        {
          if (File.Exists(filePathToSave))
          {
            FileInfo fi = new FileInfo(filePathToSave);
            fi.Delete();
          }

          FileInfo fiPart = new FileInfo(filePathToSave + ".part");
          fiPart.MoveTo(filePathToSave);
        }
        else
          throw new Exception();

        this.OnDownloadCompleted();
      }
      catch (Exception exc)
      {
        throw new Exception("Error saving file!" + "\n\n" + exc.Message);
      }
    }

    public void UnZip(string unzipDirectory = null, bool cleanUnzip = false, bool cleanAfterUnZip = true)
    {
      // Normalize unzip directory path
      if (unzipDirectory == null)
        unzipDirectory = new FileInfo(this.FileName).DirectoryName + Path.DirectorySeparatorChar + this.FileName.Split(Path.DirectorySeparatorChar).Last().Split('.').First();

      try
      {
        ZipFile zipFile = ZipFile.Read(this.FileName);

        using (zipFile)
        {
          // Cleanning unzip directory if it exists
          if (cleanUnzip && Directory.Exists(unzipDirectory))
          {
            DirectoryInfo directory = new DirectoryInfo(unzipDirectory);
            // Clears file attributes first so read-only files do not block the recursive delete.
            this.SetAttributesNormal(directory);
            directory.Delete(true);
          }

          foreach (ZipEntry item in zipFile)
            item.Extract(unzipDirectory, ExtractExistingFileAction.OverwriteSilently);
        }

        // The zip is deleted only after the using block has closed it.
        if (cleanAfterUnZip)
        {
          FileInfo zipFileInfo = new FileInfo(this.FileName);
          zipFileInfo.Attributes = FileAttributes.Normal;
          zipFileInfo.Delete();
        }
      }
      catch
      {
        // On any failure the whole target directory is removed, including content that was there
        // before, and the original exception is rethrown.
        DirectoryInfo directory = new DirectoryInfo(unzipDirectory);
        SetAttributesNormal(directory);
        directory.Delete(true);
        throw;
      }
    }

    /// <summary>
    /// Reads relative paths one per line, splitting on CR and LF and dropping blank lines; a failed
    /// delete is ignored, and the list file is deleted at the end.
    /// </summary>
    public void RunOldFilesCleaning(string unzipDirectory, string fileName = "FilesToDelete.txt")
    {
      using (StreamReader sr = new StreamReader(unzipDirectory + Path.DirectorySeparatorChar + fileName))
      {
        String text = sr.ReadToEnd();
        foreach (var item in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
          try
          {
            // Entries that resolve outside unzipDirectory, e.g. "..\x.dll", are skipped.
            if (!IsInsideDirectory(unzipDirectory, unzipDirectory + Path.DirectorySeparatorChar + item))
              continue;

            FileInfo fi = new FileInfo(unzipDirectory + Path.DirectorySeparatorChar + item);
            fi.Delete();
          }
          catch
          {
          }
        }
      }

      FileInfo fiDelete = new FileInfo(unzipDirectory + Path.DirectorySeparatorChar + fileName);
      fiDelete.Delete();
    }

    /// <summary>
    /// Moves every file under root\subDirectory to the same relative path under root, replacing any
    /// existing file, and then removes the staging folder.
    /// </summary>
    public void ProcessSysFiles(string rootDirectory, string subDirectory = "SysFiles")
    {
      string sysFilesPath = rootDirectory + Path.DirectorySeparatorChar + subDirectory;
      if (Directory.Exists(sysFilesPath))
      {
        DirectoryInfo sysFilesDirectory = new DirectoryInfo(sysFilesPath);

        var files = Directory.GetFiles(sysFilesPath, "*", SearchOption.AllDirectories);
        foreach (var item in files)
        {
          // E.g. root "C:\app" and item "C:\app\SysFiles\bin\a.dll": Substring(6 + 8 + 1) gives
          // "\bin\a.dll", so the destination is "C:\app\bin\a.dll".
          string itemDest = rootDirectory + item.Substring(rootDirectory.Length + subDirectory.Length + 1);

          if (File.Exists(itemDest))
          {
            File.Delete(itemDest);
            File.Move(item, itemDest);
          }
          else
          {
            string folders = "";

            var itemParts = itemDest.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.None);
            // Accumulates the path segments before the file name and creates each missing folder
            // in turn.
            foreach (var dir in itemParts.Where(x => x != itemDest.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.RemoveEmptyEntries).Last()))
            {
              folders = folders + dir + Path.DirectorySeparatorChar;
              if (!Directory.Exists(folders))
              {
                Directory.CreateDirectory(folders);
              }
            }
            File.Move(item, itemDest);
          }
        }
        sysFilesDirectory.Delete(true);
      }
    }

    /// <summary>
    /// Works like ProcessSysFiles, but an existing file is replaced only when it was created
    /// earlier than the staged one.
    /// </summary>
    public void ProcessUserFiles(string rootDirectory, string subDirectory = "UserFiles")
    {
      string userFilesPath = rootDirectory + Path.DirectorySeparatorChar + subDirectory;
      if (Directory.Exists(userFilesPath))
      {
        DirectoryInfo userFilesDirectory = new DirectoryInfo(userFilesPath);

        var files = Directory.GetFiles(userFilesPath, "*", SearchOption.AllDirectories);
        foreach (var item in files)
        {
          string itemDest = rootDirectory + item.Substring(rootDirectory.Length + subDirectory.Length + 1);

          if (File.Exists(itemDest))
          {
            var itemDestCreationTime = new FileInfo(itemDest).CreationTime;
            var itemCreationTime = new FileInfo(item).CreationTime;

            // A staged file that loses this comparison is discarded when the staging folder is
            // deleted below.
            if (itemDestCreationTime < itemCreationTime)
            {
              File.Delete(itemDest);
              File.Move(item, itemDest);
            }
          }
          else
          {
            string folders = "";

            var itemParts = itemDest.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.None);
            foreach (var dir in itemParts.Where(x => x != itemDest.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.RemoveEmptyEntries).Last()))
            {
              folders = folders + dir + Path.DirectorySeparatorChar;
              if (!Directory.Exists(folders))
              {
                Directory.CreateDirectory(folders);
              }
            }

            File.Move(item, itemDest);
          }
        }
        userFilesDirectory.Delete(true);
      }
    }

    /// <summary>
    /// GetFullPath resolves ".." segments, and the trailing separator keeps "C:\app" from matching
    /// "C:\app2\x"; the comparison ignores case.
    /// </summary>
    private static bool IsInsideDirectory(string baseDirectory, string path)
    {
      string basePath = Path.GetFullPath(baseDirectory + Path.DirectorySeparatorChar);
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        basePath += Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies one element at a time and throws IndexOutOfRangeException when the target is too
    /// short.
    /// </summary>
    private static void WriteByteData(byte[] source, byte[] target, long targetStartIndex, long length)
    {
      for (long i = 0; i < length; i++)
      {
        target[targetStartIndex + i] = source[i];
      }
    }

    /// <summary>
    /// Recurses depth-first and resets attributes on files only; directory attributes are left
    /// unchanged.
    /// </summary>
    private void SetAttributesNormal(DirectoryInfo di)
    {
      foreach (DirectoryInfo dirInfo in di.GetDirectories())
        SetAttributesNormal(dirInfo);
      foreach (FileInfo fi in di.GetFiles())
      {
        fi.Attributes = FileAttributes.Normal;
      }
    }

    /// <summary>
    /// Its signature matches EventHandler, so it can be subscribed to any cancel event.
    /// </summary>
    public void CancelEventHandler(object sender, EventArgs e)
    {
      this.IsCanceled = true;
    }

    private void OnDownloadCompleted()
    {
      if (this.DownloadCompleted != null)
      {
        this.DownloadCompleted.Invoke(this, null);
      }
    }

    /// <summary>
    /// Sends a request only to read Content-Length, so Length is available before StartDownload;
    /// GetFile sets it again anyway.
    /// </summary>
    public void GetFullSize()
    {
      HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(URL);
      using (var response = (HttpWebResponse)request.GetResponse())
      {
        _totalBytes = int.Parse(response.Headers["Content-Length"]);
      }
    }
  }
}
