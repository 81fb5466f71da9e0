/*
 * xUnit tests for FileDownloader, run against a local TestServer that serves one fixed block of
 * bytes, or against files the test writes itself. Each test gets its own temporary folder, which
 * Dispose removes, so no test sees another's files. They cover the resumable download through a
 * ".part" file, cancellation, size probing, the MD5 string, unzipping, and the three install
 * steps: listed deletions, SysFiles and UserFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Downloader.Tests
{
  public class FileDownloaderTests : IDisposable
  {
    /// <summary>
    /// Static and built once, so every test serves the same bytes.
    /// </summary>
    private static readonly byte[] Content = CreateContent();
    private readonly string directory = Directory.CreateTempSubdirectory("downloader").FullName;

    private static byte[] CreateContent()
    {
      // 1 << 20 is 1,048,576 bytes, large enough to produce several progress events.
      byte[] content = new byte[1 << 20];
      // The fixed seed makes the content repeat on every run.
      new Random(1).NextBytes(content);
      return content;
    }

    public void Dispose()
    {
      // Recursive, so nested folders and leftover ".part" files go too.
      Directory.Delete(this.directory, true);
    }

    [Fact]
    public void StartDownloadSavesTheFileWithProgressThenCompletesOrFailsWhenTheServerSendsLess()
    {
      using (var server = new TestServer(Content))
      {
        string path = Path.Combine(this.directory, "update.zip");
        var downloader = new FileDownloader(server.URL, path);
        var loaded = new List<int>();
        int completed = 0;
        downloader.ProgressChanged += (sender, e) => loaded.Add(downloader.LoadedLength);
        downloader.DownloadCompleted += (sender, e) => completed++;

        downloader.StartDownload();

        Assert.Equal(Content, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
        Assert.Equal(1, completed);
        Assert.NotEmpty(loaded);
        // Comparing with the sorted distinct copy shows that progress values only grow and never
        // repeat.
        Assert.Equal(loaded.Distinct().OrderBy(x => x), loaded);
        Assert.InRange(loaded.Last(), 1, downloader.Length);
        Assert.Equal(Content.Length, downloader.LoadedLength);

        // With each response cut to 1000 bytes, the download must fail rather than complete. It
        // must leave exactly the first 1000 bytes in ".part" and no final file.
        server.MaxRangeLength = 1000;
        var cut = new FileDownloader(server.URL, path + ".cut");
        // Running on a task and waiting at most ten seconds turns a hang into a test failure
        // instead of blocking the run.
        Task<Exception> download = Task.Run(() => Record.Exception(cut.StartDownload));

        Assert.True(download.Wait(10000));
        Assert.NotNull(download.Result);
        Assert.Equal(Content.Take(1000), File.ReadAllBytes(path + ".cut.part"));
        Assert.False(File.Exists(path + ".cut"));
      }
    }

    [Fact]
    public void CancelKeepsThePartAndANewDownloadAsksOnlyForTheRestOrStartsOver()
    {
      using (var server = new TestServer(Content))
      {
        string path = Path.Combine(this.directory, "update.zip");
        var canceled = new FileDownloader(server.URL, path);
        bool completed = false;
        // Cancelling from the first progress event stops the download early without raising
        // DownloadCompleted.
        canceled.ProgressChanged += canceled.CancelEventHandler;
        canceled.DownloadCompleted += (sender, e) => completed = true;

        canceled.StartDownload();

        long partLength = new FileInfo(path + ".part").Length;
        Assert.False(completed);
        Assert.False(File.Exists(path));
        Assert.InRange(partLength, 1, canceled.Length - 1);

        new FileDownloader(server.URL, path).StartDownload();

        // A new downloader must resume from the part, so a 65536-byte part must produce a request
        // starting "bytes=65536-".
        Assert.StartsWith("bytes=" + partLength + "-", server.Ranges.Last());
        Assert.Equal(Content, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));

        // A part twice the full size cannot be resumed, yet the result must still equal the
        // content exactly.
        File.WriteAllBytes(path + ".part", Content.Concat(Content).ToArray());
        new FileDownloader(server.URL, path).StartDownload();

        Assert.Equal(Content, File.ReadAllBytes(path));

        // When the server sends the whole body despite the range, the downloader must not append
        // it to the 1000-byte part.
        server.IgnoresRange = true;
        File.WriteAllBytes(path + ".part", Content.Take(1000).ToArray());
        new FileDownloader(server.URL, path).StartDownload();

        Assert.Equal(Content, File.ReadAllBytes(path));
      }
    }

    [Fact]
    public void GetFullSizeSetsLengthWithoutSaving()
    {
      using (var server = new TestServer(Content))
      {
        var downloader = new FileDownloader(server.URL, Path.Combine(this.directory, "update.zip"));

        downloader.GetFullSize();

        Assert.Equal(Content.Length, downloader.Length);
        // Probing the size must create nothing, not even a ".part" file.
        Assert.Empty(Directory.GetFileSystemEntries(this.directory));
      }
    }

    [Fact]
    public void GetMD5OfTheSavedFileIsDashedHex()
    {
      using (var server = new TestServer(Content))
      {
        var downloader = new FileDownloader(server.URL, Path.Combine(this.directory, "update.zip"));
        downloader.StartDownload();

        // BitConverter.ToString writes uppercase hex pairs joined by dashes, so the bytes 0xAB and
        // 0x01 give "AB-01".
        Assert.Equal(BitConverter.ToString(MD5.HashData(Content)), downloader.GetMD5());
      }
    }

    [Fact]
    public void UnZipExtractsIntoTheDefaultFolderOrRemovesItOnFailure()
    {
      string content = Path.Combine(this.directory, "content");
      this.Write(content, "a.txt", "a");
      this.Write(content, "sub/b.txt", "b");
      string zip = Path.Combine(this.directory, "update.zip");
      ZipFile.CreateFromDirectory(content, zip);
      string target = Path.Combine(this.directory, "update");
      this.Write(target, "stale.txt", "stale");

      // With a null folder, files land in a folder named after the zip without its extension, next
      // to it. The stale file disappearing shows that the folder is emptied first, and with these
      // arguments the zip is deleted afterwards.
      new FileDownloader("http://127.0.0.1/update.zip", zip).UnZip(null, true);

      Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
      Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
      Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
      Assert.False(File.Exists(zip));

      File.WriteAllText(zip, "not a zip");
      // A broken archive must throw and leave no half-filled target folder.
      Assert.ThrowsAny<Exception>(() => new FileDownloader("http://127.0.0.1/update.zip", zip).UnZip());

      Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void RunOldFilesCleaningDeletesTheListedFilesInsideTheFolderOnly()
    {
      string root = Path.Combine(this.directory, "app");
      this.Write(root, "a.txt", "a");
      this.Write(root, "sub/b.txt", "b");
      this.Write(root, "keep.txt", "keep");
      this.Write(this.directory, "outside.txt", "outside");
      // The list mixes CRLF and LF endings, includes an empty line and has a "../" entry. Only the
      // two entries inside the folder are deleted, and the list file itself is gone afterwards.
      this.Write(root, "FilesToDelete.txt", "a.txt\r\n\nsub/b.txt\n../outside.txt\n");

      new FileDownloader("http://127.0.0.1/update.zip").RunOldFilesCleaning(root);

      Assert.Equal(new[] { Path.Combine(root, "keep.txt") }, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
      Assert.True(File.Exists(Path.Combine(this.directory, "outside.txt")));
    }

    [Fact]
    public void ProcessSysFilesMovesTheSystemFilesOverTheApplication()
    {
      string root = Path.Combine(this.directory, "app");
      this.Write(root, "a.txt", "old");
      this.Write(root, "SysFiles/a.txt", "new");
      this.Write(root, "SysFiles/sub/b.txt", "b");

      // SysFiles entries overwrite existing files unconditionally, recreate subfolders, and the
      // SysFiles folder is removed.
      new FileDownloader("http://127.0.0.1/update.zip").ProcessSysFiles(root);

      Assert.Equal("new", File.ReadAllText(Path.Combine(root, "a.txt")));
      Assert.Equal("b", File.ReadAllText(Path.Combine(root, "sub", "b.txt")));
      Assert.False(Directory.Exists(Path.Combine(root, "SysFiles")));
    }

    [Fact]
    public void ProcessUserFilesMovesInOnlyNewerOrMissingFiles()
    {
      string root = Path.Combine(this.directory, "app");
      this.Write(root, "older.txt", "mine");
      this.Write(root, "newer.txt", "mine");
      this.Write(root, "UserFiles/older.txt", "update");
      this.Write(root, "UserFiles/newer.txt", "update");
      this.Write(root, "UserFiles/sub/c.txt", "update");
      // The installed older.txt (2000) is older than its update (2010) and is replaced. The
      // installed newer.txt (2010) is newer than its update (2000) and is kept.
      File.SetCreationTime(Path.Combine(root, "older.txt"), new DateTime(2000, 1, 1));
      File.SetCreationTime(Path.Combine(root, "UserFiles", "older.txt"), new DateTime(2010, 1, 1));
      File.SetCreationTime(Path.Combine(root, "newer.txt"), new DateTime(2010, 1, 1));
      File.SetCreationTime(Path.Combine(root, "UserFiles", "newer.txt"), new DateTime(2000, 1, 1));

      new FileDownloader("http://127.0.0.1/update.zip").ProcessUserFiles(root);

      Assert.Equal("update", File.ReadAllText(Path.Combine(root, "older.txt")));
      Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "newer.txt")));
      Assert.Equal("update", File.ReadAllText(Path.Combine(root, "sub", "c.txt")));
      Assert.False(Directory.Exists(Path.Combine(root, "UserFiles")));
    }

    /// <summary>
    /// Creates any missing parent folders, so names may contain subpaths such as "sub/b.txt".
    /// </summary>
    private void Write(string folder, string name, string text)
    {
      string path = Path.Combine(folder, name);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, text);
    }
  }
}
