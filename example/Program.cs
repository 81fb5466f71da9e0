/*
 * Runs one update from the command line, with the download URL as the first argument and the
 * application folder as the second. It prints progress and the MD5 of the saved file, then
 * installs the archive into that folder.
 */
using System;
using System.IO;
using System.Linq;

namespace Downloader.Example
{
  // The updater flow: download the update zip into the application's folder, check it, unzip it and install it.
  public static class Program
  {
    public static int Main(string[] args)
    {
      // Without both arguments it prints usage and exits with code 1 before touching any file.
      if (args.Length < 2)
      {
        Console.Error.WriteLine("usage: dotnet run --project example -- URL APP_FOLDER");
        return 1;
      }

      string appFolder = args[1];
      // The file is saved in the application folder under the URL's last path segment, so
      // "a/b/update.zip" becomes "update.zip".
      var downloader = new FileDownloader(args[0], Path.Combine(appFolder, args[0].Split('/').Last()));
      downloader.ProgressChanged += (sender, e) => Console.WriteLine(downloader.LoadedLength + "/" + downloader.Length);
      downloader.DownloadCompleted += (sender, e) => Console.WriteLine("Downloaded " + downloader.FileName);
      downloader.StartDownload();
      Console.WriteLine("MD5: " + downloader.GetMD5());

      downloader.UnZip(appFolder);
      // Cleaning runs only when the unpacked update brought a deletion list.
      if (File.Exists(Path.Combine(appFolder, "FilesToDelete.txt")))
        downloader.RunOldFilesCleaning(appFolder);
      downloader.ProcessSysFiles(appFolder);
      downloader.ProcessUserFiles(appFolder);
      return 0;
    }
  }
}
