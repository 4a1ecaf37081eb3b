/*
 * Tests the view models: the status fields an ImageViewModel parses, its background download
 * against a local HttpListener, and the overall progress of a multi-picture save.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxroRix.ViewModel;
using Xunit;

namespace IxroRix.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void ImageViewModelReadsTimeAndUserOfItsStatus()
        {
            var image = new ImageViewModel("<status><id>7</id><status_type>PICTURE</status_type>"
                + "<created_at>2026-12-14 10:20:00</created_at><user><name>bob</name></user></status>");
            Assert.Equal("2026-12-14 10:20:00", image.StatusModel.CreateTime);
            Assert.Equal("bob", image.StatusModel.User.UserName);
        }

        [Fact]
        public void DownloadStreamSendsRefererAndReportsCompletion()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once so the
            // HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                var image = new ImageViewModel("<status><created_at>2026-12-14 10:20:00</created_at><user><name>bob</name></user></status>")
                {
                    ImageUrl = prefix + "pictures/7.png"
                };
                var completed = new ManualResetEvent(false);
                object sender = null;
                image.DownloadStreamCompleted += (s, e) => { sender = s; completed.Set(); };
                image.DownloadStreamAsync();

                // GetContext blocks until the view model's request arrives, so the Referer header
                // is checked before any reply is written.
                HttpListenerContext context = server.GetContext();
                Assert.Equal("http://solraro.com/home", context.Request.Headers["Referer"]);
                context.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                context.Response.Close();
                // Closing the response ends the download; completion must then fire within five
                // seconds, with the view model as sender.
                Assert.True(completed.WaitOne(5000));
                Assert.Same(image, sender);
            }
        }

        [Fact]
        public void SaveAllProgressIsTheMeanOfEveryDownload()
        {
            // Each index keeps its own value, so the mean is (30+60+90)/3 = 60, then resetting
            // index 1 to 90 gives (30+90+90)/3 = 70.
            var state = new SavingMultiImageStateViewModel { Count = 3 };
            state.SetPerentage(0, 30);
            state.SetPerentage(1, 60);
            state.SetPerentage(2, 90);
            Assert.Equal(60, state.Percentage);
            state.SetPerentage(1, 90);
            Assert.Equal(70, state.Percentage);
            state.SetPerentage(0, 100);
            state.SetPerentage(1, 100);
            state.SetPerentage(2, 100);
            Assert.Equal(100, state.Percentage);
        }
    }
}
