using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Downloader.Tests
{
  public class FileDownloaderTests : IDisposable
  {
    private static readonly byte[] Content = CreateContent();
    private readonly string directory = Directory.CreateTempSubdirectory("downloader").FullName;

    private static byte[] CreateContent()
    {
      byte[] content = new byte[1 << 20];
      new Random(1).NextBytes(content);
      return content;
    }

    public void Dispose()
    {
      Directory.Delete(this.directory, true);
    }

    [Fact]
    public void StartDownloadSavesTheFileWithProgressThenCompletes()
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
        Assert.Equal(loaded.Distinct().OrderBy(x => x), loaded);
        Assert.InRange(loaded.Last(), 1, downloader.Length);
        Assert.Equal(Content.Length, downloader.LoadedLength);
      }
    }

    [Fact]
    public void CancelKeepsThePartAndANewDownloadAsksOnlyForTheRest()
    {
      using (var server = new TestServer(Content))
      {
        string path = Path.Combine(this.directory, "update.zip");
        var canceled = new FileDownloader(server.URL, path);
        bool completed = false;
        canceled.ProgressChanged += canceled.CancelEventHandler;
        canceled.DownloadCompleted += (sender, e) => completed = true;

        canceled.StartDownload();

        long partLength = new FileInfo(path + ".part").Length;
        Assert.False(completed);
        Assert.False(File.Exists(path));
        Assert.InRange(partLength, 1, canceled.Length - 1);

        new FileDownloader(server.URL, path).StartDownload();

        Assert.StartsWith("bytes=" + partLength + "-", server.Ranges.Last());
        Assert.Equal(Content, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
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

        Assert.Equal(BitConverter.ToString(MD5.HashData(Content)), downloader.GetMD5());
      }
    }
  }
}
