/*
 * Builds a picture browser on top of a shared view model, fed from a remote status timeline from
 * which only statuses of type PICTURE become ImageViewModels. The constructor calls Button_Click,
 * which loads the first page, records the oldest and newest ids in lastID and latestID, and starts
 * a timer whose every second tick asks for statuses newer than latestID and inserts them at the
 * front. GetMore walks backwards from lastID on a background thread, in batches of parallel per-id
 * requests, until enough pictures are found; the free flag lets only one such run go at a time.
 * Selecting a thumbnail shows its large image, downloading it once into imageCache, and fetches
 * the pictures of that status's conversation. Pictures can be saved into a local folder, one at a
 * time or a whole conversation, with BusyMask showing progress; keys switch the 3D and grouped
 * views, and a draggable config panel snaps open or shut.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Xml.Linq;
using FluidKit.Controls;
using IxroRix.Util;
using IxroRix.ViewModel;

namespace IxroRix.View.Window
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Static, so every MainWindow instance shares the same image collections.
        /// </summary>
        private static SolraroViewModel viewModel = new SolraroViewModel();
        /// <summary>
        /// Oldest status id loaded so far. GetMore asks for ids below it, and getImageJob lowers it
        /// by each batch size.
        /// </summary>
        private long lastID;
        /// <summary>
        /// Newest status id seen; the timer poll sends it as since_id.
        /// </summary>
        private long latestID;
        /// <summary>
        /// Ties ConfigPanel's RenderTransform to ConfigContent.ActualHeight through TestConvert. It
        /// is cleared while the panel is open and set again when it closes.
        /// </summary>
        private Binding positionBinding;
        /// <summary>
        /// Large image elements by status id, filled by DownloadBigImageCompleteCallBack so a
        /// picture selected again shows without another download.
        /// </summary>
        private Dictionary<long, FrameworkElement> imageCache = new Dictionary<long, FrameworkElement>();
        /// <summary>
        /// Flipped on every tick, so the poll for new statuses runs on every other tick, every 10
        /// seconds with the 5-second interval.
        /// </summary>
        private bool checkNew = true;
        /// <summary>
        /// True while the config panel is fully open; Thumb_DragCompleted uses it to choose which
        /// threshold decides opening or closing.
        /// </summary>
        private bool isConfiguring = false;
        /// <summary>
        /// False while a GetMoreProc thread runs; only the end of GetMoreProc sets it back.
        /// </summary>
        private bool free = true;
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Status ids whose thumbnail failed once, so Image_ImageFailed swaps in the fallback only
        /// once per status.
        /// </summary>
        private List<long> failedThumbnailList = new List<long>();
        // Define all the layouts to use in this project
        LayoutBase[] layouts = new LayoutBase[]
        {
            new FluidKit.Controls.Wall (),
        };
        /// <summary>
        /// Index of the layout the next F12 shows. With one layout, the first F12 shows the Wall
        /// and sets 1; the second finds 1 equal to layouts.Length, hides the view and resets to 0.
        /// </summary>
        private int viewid = 0;
        public MainWindow()
        {
            // Any unhandled exception in the app domain ends in a message box with its message.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException; 
            InitializeComponent();

            DataContext = viewModel;
            // A local null stops BigImage inheriting the window's view model; selection later sets
            // the picture as its context.
            BigImage.DataContext = null;
            // Clicking the big image opens the popup whose buttons call SaveSingleImage or
            // SaveConversitionImages.
            BigImage.MouseDown += new MouseButtonEventHandler(BigImage_MouseDown);
            // The folder that both save methods write into, created once at startup.
            if (!Directory.Exists(@"c:\\rensea\"))
            {
                Directory.CreateDirectory(@"c:\\rensea\");
            }
            // Loads the first page and starts polling; the handler ignores its arguments, so nulls
            // are passed.
            Button_Click(null, null);
            positionBinding = new Binding("ActualHeight");
            positionBinding.Source = ConfigContent;
            positionBinding.Converter = new TestConvert();
            // The panel's starting offset follows the content height until the user opens it.
            ConfigPanel.SetBinding(TabControl.RenderTransformProperty, positionBinding);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show((e.ExceptionObject as Exception).Message);
        }

        /// <summary>
        /// F12 cycles the 3D view through layouts, F11 groups the wrap list by user name, and C
        /// removes the grouping and hides that list.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                if (viewid < layouts.Length)
                {
                    // Assigning Layout makes the ElementFlow set itself as the layout's Owner,
                    // which the Wall reads its gaps from.
                    _elementFlow.Layout = layouts[viewid];
                    // ItemsSource is set again on every F12, so the flow rebuilds its planes from
                    // the current Images.
                    _elementFlow.ItemsSource = viewModel.Images;
                    RockViewGrid.Visibility = System.Windows.Visibility.Visible;
                    viewid++;
                }
                else
                {
                    RockViewGrid.Visibility = System.Windows.Visibility.Hidden;
                    viewid = 0;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.F11)
            {
                // The group header style comes from the window resource GroupItemStyle.
                wrapList.GroupStyle.Add(new GroupStyle { ContainerStyle = (Style)this.Resources["GroupItemStyle"] });
                // The path reaches through each item's StatusModel to the user name parsed from
                // the status XML.
                wrapList.Items.GroupDescriptions.Add(new PropertyGroupDescription("StatusModel.User.UserName"));
                WrapViewGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else if (e.Key == Key.C)
            {
                wrapList.GroupStyle.Clear();
                wrapList.Items.GroupDescriptions.Clear();
                WrapViewGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
            // Runs for every key, including an F12 already marked handled.
            base.OnKeyDown(e);
        }

        void BigImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = true;
        }

        /// <summary>
        /// Saves the shown picture unless it is already local; the file is named by status id plus
        /// the extension of its URL, so status 123 with a URL ending in .jpg becomes 123.jpg.
        /// </summary>
        private void SaveSingleImage()
        {
            // ShowState false shows a single percentage rather than a per-picture count.
            BusyMask.DataContext = new SavingStateViewModel { ShowState = false };
            ImageViewModel imageVM = BigImage.DataContext as ImageViewModel;
            // A picture that is already local shows no mask and starts no download.
            if (!imageVM.IsLocal)
            {
                BusyMask.Visibility = System.Windows.Visibility.Visible;
                WebClient client = new WebClient();
                // The download request carries a fixed Referer header.
                client.Headers.Add(HttpRequestHeader.Referer, "http://solraro.com/home");
                // WebClient raises its async events on the synchronization context it started on,
                // here the UI thread, so the view model can be updated directly.
                client.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                {
                    (BusyMask.DataContext as SavingStateViewModel).Percentage = e.ProgressPercentage;
                };
                client.DownloadFileCompleted += (object s, AsyncCompletedEventArgs e) =>
                {
                    // UserState is the client passed as the last argument of DownloadFileAsync, so
                    // the handler disposes the same client that finished.
                    WebClient worker = e.UserState as WebClient;
                    if (worker != null)
                    {
                        worker.Dispose();
                    }
                    BusyMask.Visibility = System.Windows.Visibility.Hidden;
                    // The picture counts as local only if the download neither failed nor was
                    // cancelled.
                    imageVM.IsLocal = e.Error == null && !e.Cancelled;
                };
                client.DownloadFileAsync(new Uri(imageVM.ImageUrl), @"c:\\rensea\" + imageVM.StatusID.ToString() + Path.GetExtension(imageVM.ImageUrl), client);
            }
        }
        /// <summary>
        /// Fetches up to 50 timeline statuses synchronously on the UI thread, adds the pictures,
        /// tops up to 15 through GetMore and (re)starts the poll timer.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;

            IEnumerable<ImageViewModel> images;
            string xml;
            try
            {
                // A network failure returns before lastID, latestID or the timer are set.
                xml = client.DownloadString("http://api.solraro.com/statuses/public_timeline.xml?count=50");
            }
            catch (WebException)
            {
                // Nothing is loaded and polling does not start; Refresh tries again.
                return;
            }
            var doc = xml.ParseToXElement();
            // The query is deferred: Count and foreach each run it again and build new
            // ImageViewModels, and the ones added are those from the foreach. A status without
            // status_type throws here.
            images = from status in doc.Elements("status")
                     where status.Element("status_type").Value == "PICTURE"
                     select new ImageViewModel(status.ToString())
                     {
                         // The explicit long conversion parses the id element's text.
                         StatusID = (long)status.Element("id"),
                         ImageUrl = status.Element("original_url").Value,
                         ThumbnailUrl = status.Element("thumbnail").Value
                     };
            // The last status is taken as the oldest and the first as the newest. An answer with
            // no status elements throws from Last.
            lastID = (long)(doc.Elements("status").Last().Element("id"));
            latestID = (long)(doc.Elements("status").First().Element("id"));

            if (images.Count() > 0)
            {
                foreach (var image in images)
                {
                    viewModel.AddImage(image);
                }
            }

            // If 9 pictures are loaded, GetMore(6) asks for 6 more.
            if (viewModel.Images.Count < 15)
            {
                GetMore(15 - viewModel.Images.Count);
            }
            // Removing before adding leaves one handler however often this method runs.
            this.timer.Tick -= new EventHandler(dispatcherTimer_Tick);
            this.timer.Tick += new EventHandler(dispatcherTimer_Tick);
            this.timer.Interval = new TimeSpan(0, 0, 5);
            this.timer.Start();
        }

        /// <summary>
        /// Builds the whole multipart body in memory first, so ContentLength is known, then sends
        /// it and shows the response text in a message box. Each nvc entry becomes a form field
        /// before the files, and each file becomes a part named picture.
        /// </summary>
        public static void UploadFilesToRemoteUrl(string url, string[] files, NameValueCollection nvc)
        {
            // The boundary is the current tick count in hex after a run of dashes, so it changes
            // on each call.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest webrequest = (HttpWebRequest)HttpWebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";

            webrequest.KeepAlive = true;
            webrequest.Credentials = new NetworkCredential("demo_user", "<password>");

            Stream memStream = new MemoryStream();

            // Each part starts with CRLF, dashes and the boundary, so it begins on a fresh line
            // after the previous data.
            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
            foreach (string key in nvc.Keys)
            {
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                memStream.Write(formitembytes, 0, formitembytes.Length);
            }
            string headerTemplate = "Content-Disposition: file; name=\"{0}\"; filename=\"{1}\"\r\n Content-Type: application/octet-stream\r\n\r\n";

            for (int i = 0; i < files.Length; i++)
            {
                memStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(headerTemplate, "picture", Path.GetFileName(files[i]));
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                memStream.Write(headerbytes, 0, headerbytes.Length);

                FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[1024];
                var bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, bytesRead);
                }
                fileStream.Close();
            }
            byte[] trailerbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            memStream.Write(trailerbytes, 0, trailerbytes.Length);
            // ContentLength has to be set before GetRequestStream is called.
            webrequest.ContentLength = memStream.Length;

            Stream requestStream = webrequest.GetRequestStream();

            // The stream is rewound so the whole body is read back into one array before it is
            // written to the request.
            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();

            requestStream.Write(tempBuffer, 0, tempBuffer.Length);

            requestStream.Close();

            WebResponse httpWebResponse = webrequest.GetResponse();

            Stream responseStream = httpWebResponse.GetResponseStream();

            StreamReader httpWebStreamReader = new StreamReader(responseStream);

            MessageBox.Show(httpWebStreamReader.ReadToEnd());
            httpWebResponse.Close();
            webrequest = null;
            httpWebResponse = null;
        }

        /// <summary>
        /// Sends one file as multipart form data, streaming it from disk after a header with two
        /// fixed text fields, and returns the response body as a string.
        /// </summary>
        public static string UploadFileEx(string uploadfile, string url,
            string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
        {
            // An empty or null field name falls back to file.
            if ((fileFormName == null) ||
                (fileFormName.Length == 0))
            {
                fileFormName = "file";
            }

            // An empty or null content type falls back to image/jpg.
            if ((contenttype == null) ||
                (contenttype.Length == 0))
            {
                contenttype = "image/jpg";
            }

            string postdata = "?";
            if (querystring != null)
            {
                foreach (string key in querystring.Keys)
                {
                    postdata += key + "=" + HttpUtility.UrlDecode(querystring.Get(key)) + "&";
                }
            }
            Uri uri = new Uri(url);
            // Boundary from the current ticks in hex, as in UploadFilesToRemoteUrl.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest webrequest = (HttpWebRequest)HttpWebRequest.Create(uri);
            webrequest.CookieContainer = cookies;
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";
            webrequest.Credentials = new NetworkCredential("demo_user", "<password>");
            // Build up the post message header
            var strBuilder = new StringBuilder();
            // Each part is CRLF-terminated dashes plus boundary, a Content-Disposition line, a
            // blank line and the value.
            strBuilder.Append("--" + boundary);
            strBuilder.Append("\r\n");
            strBuilder.Append("Content-Disposition: form-data; name=\"");
            strBuilder.Append("text");
            strBuilder.Append("\"");
            strBuilder.Append("\r\n\r\n");
            strBuilder.Append("testtesttest");
            strBuilder.Append("\r\n");

            strBuilder.Append("--" + boundary);
            strBuilder.Append("\r\n");
            strBuilder.Append("Content-Disposition: form-data; name=\"");
            strBuilder.Append("source");
            strBuilder.Append("\"");
            strBuilder.Append("\r\n\r\n");
            strBuilder.Append("人间风景");
            strBuilder.Append("\r\n");

            strBuilder.Append("--" + boundary);
            strBuilder.Append("\r\n");
            strBuilder.Append("Content-Disposition: form-data; name=\"");
            strBuilder.Append(fileFormName);
            strBuilder.Append("\"; filename=\"");
            strBuilder.Append(Path.GetFileName(uploadfile));
            strBuilder.Append("\"");
            strBuilder.Append("\r\n");
            strBuilder.Append("Content-Type: ");
            strBuilder.Append(contenttype);
            strBuilder.Append("\r\n");
            strBuilder.Append("\r\n");

            string header = strBuilder.ToString();
            // UTF-8 is needed because the source field holds non-ASCII text; the header length is
            // counted in these bytes, not characters.
            byte[] postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(header);

            // Build the closing boundary string as a byte array
            // ensuring the boundary appears on a line by itself
            byte[] boundaryBytes =
                System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            FileStream fileStream = new FileStream(uploadfile,
                                FileMode.Open, FileAccess.Read);
            // The length is known before writing: a 300-byte header, a 10,000-byte file and a
            // 20-byte trailer give 10,320.
            long length = postHeaderBytes.Length + fileStream.Length +
                                                    boundaryBytes.Length;
            webrequest.ContentLength = length;

            Stream requestStream = webrequest.GetRequestStream();

            // Write out our post header
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

            // Write out the file contents
            byte[] buffer = new Byte[Math.Min(4096, (int)fileStream.Length)];
            int bytesRead = 0;
            // With an empty file the buffer has length 0, Read returns 0 and nothing is copied;
            // otherwise the file goes in chunks of at most 4096 bytes.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                requestStream.Write(buffer, 0, bytesRead);

            // Write out the trailing boundary
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            fileStream.Close();
            requestStream.Close();
            // The response is disposed when the body has been read.
            using (WebResponse responce = webrequest.GetResponse())
            {
                Stream s = responce.GetResponseStream();
                StreamReader sr = new StreamReader(s);

                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Clears NewImages on every tick; on every other tick it fetches, off the UI thread, up to
        /// 500 statuses newer than latestID and inserts their pictures at the front of Images.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            viewModel.NewImages.Clear();
            if (checkNew)
            {
                Task<XElement> newXMLTask = Task.Factory.StartNew(() =>
                {
                    WebClient client = new WebClient();
                    client.Encoding = Encoding.UTF8;
                    // since_id limits the answer to statuses newer than the newest one already
                    // seen.
                    string xml = client.DownloadString(string.Format("http://api.solraro.com/statuses/public_timeline.xml?since_id={0}&count=500", latestID));
                    client.Dispose();
                    return xml.ParseToXElement();
                });

                // OnlyOnRanToCompletion means a failed download or parse runs no continuation, so
                // that poll is dropped and the next one retries with the same latestID.
                newXMLTask.ContinueWith(task =>
                {
                    var doc = task.Result;
                    IEnumerable<ImageViewModel> images = from status in doc.Elements("status")
                                                         where status.Element("status_type").Value == "PICTURE"
                                                         select new ImageViewModel(status.ToString())
                                                         {
                                                             StatusID = (long)status.Element("id"),
                                                             ImageUrl = status.Element("original_url").Value,
                                                             ThumbnailUrl = status.Element("thumbnail").Value
                                                         };
                    // Inserting at 0, 1, 2 keeps the answer's order: new ids 105 and 104 go before
                    // the old front item 103.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        int index = 0;
                        foreach (var image in images)
                        {
                            viewModel.NewImages.Add(image);
                            //重要
                            viewModel.Images.Insert(index++, image);
                        }
                    }));
                    // latestID is moved only when the answer has child elements, so an empty
                    // answer leaves since_id as it was.
                    if (doc.HasElements)
                    {
                        latestID = (long)(doc.Elements("status").First().Element("id"));
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            checkNew = !checkNew;
        }

        /// <summary>
        /// Handles selection in both imageList and conversitionImageList; e.Source tells them apart
        /// further down.
        /// </summary>
        private void imageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes a selection adds nothing to show.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }
            // Selecting the last thumbnail loads more and scrolls to the right end.
            if (imageList.SelectedIndex == imageList.Items.Count - 1)
            {
                GetMore();
                ScrollViewer scrollViewer = FindScroll(imageList);
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth);
            }
            // Clearing first keeps the previous picture from showing while the new one loads.
            BigImage.DataContext = null;
            BigImage.Content = null;
            ImageViewModel imageVM = e.AddedItems[0] as ImageViewModel;
            viewModel.CurrentImage = imageVM;
            BigImage.DataContext = imageVM;

            // A cached picture shows at once; a collapsed progress bar stays collapsed rather than
            // turning Hidden.
            if (imageCache.ContainsKey(imageVM.StatusID))
            {
                BigImage.Content = imageCache[imageVM.StatusID];
                if (progressBarLoading.Visibility != System.Windows.Visibility.Collapsed)
                {
                    progressBarLoading.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                // The callback removes itself after its first completion, so each download
                // subscribes once.
                imageVM.DownloadStreamCompleted += DownloadBigImageCompleteCallBack;
                progressBarLoading.DataContext = imageVM;
                progressBarLoading.Visibility = System.Windows.Visibility.Visible;
                imageVM.DownloadStreamAsync();
            }

            // Selecting inside the conversation list keeps that list as it is.
            if (e.Source != this.conversitionImageList)
            {
                // Reloading is skipped if the selected status is already one of the conversation's
                // pictures.
                if (viewModel.ConversitionImages == null || viewModel.ConversitionImages.FirstOrDefault(imgVM => imgVM.StatusID == imageVM.StatusID) == null)
                {
                    viewModel.ConversitionImages.Clear();
                    // Any failure in the fetch or parse is caught and dropped, and the
                    // conversation list stays empty.
                    Task.Factory.StartNew(() =>
                    {
                        WebClient client;
                        try
                        {
                            client = new WebClient();
                            client.Credentials = new NetworkCredential("dummy", "<password>");
                            client.Encoding = Encoding.UTF8;
                            string xml = client.DownloadString(string.Format("http://api.solraro.com/conversations/show_by_status/{0}.xml?show_all=true", imageVM.StatusID.ToString()));
                            client.Dispose();
                            var doc = xml.ParseToXElement();
                            IEnumerable<XElement> images = from status in doc.Elements("status")
                                                           where status.Element("status_type") != null && status.Element("status_type").Value == "PICTURE"
                                                           select status;
                            this.Dispatcher.Invoke(new Action(() => 
                            {
                                // Filled only if the list is still empty and the selection has not
                                // moved on, so a slow answer for an earlier picture is dropped;
                                // Send priority runs it ahead of other queued dispatcher work.
                                if (viewModel.ConversitionImages.Count == 0 && imageVM.StatusID == viewModel.CurrentImage.StatusID)
                                foreach (var image in images)
                                {
                                    viewModel.ConversitionImages.Add(
                                        new ImageViewModel(image.ToString())
                                        {
                                            StatusID = (long)image.Element("id"),
                                            ImageUrl = image.Element("original_url").Value,
                                            ThumbnailUrl = image.Element("thumbnail").Value
                                        });
                                }
                            }),DispatcherPriority.Send);
                        }
                        catch
                        {
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Caches the downloaded image once per status id and shows it only if that status is still
        /// the selection.
        /// </summary>
        private void DownloadBigImageCompleteCallBack(object sender, EventArgs e)
        {
            ImageViewModel imageVM = sender as ImageViewModel;
            if (!imageCache.ContainsKey(imageVM.StatusID))
            {
                imageCache.Add(imageVM.StatusID, imageVM.Image);
            }
            if (imageVM.StatusID == viewModel.CurrentImage.StatusID)
            {
                BigImage.Content = imageCache[imageVM.StatusID];
                progressBarLoading.Visibility = System.Windows.Visibility.Hidden;
            }
            imageVM.DownloadStreamCompleted -= DownloadBigImageCompleteCallBack;
        }

        /// <summary>
        /// Wheel up scrolls left by 50, wheel down right by 50, and reaching the right end loads
        /// more.
        /// </summary>
        private void imageList_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            if (e.Delta > 0)
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 50);
            }
            else
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 50);
                if (scrollViewer.HorizontalOffset >= scrollViewer.ScrollableWidth)
                {
                    GetMore();
                }
            }
        }

        /// <summary>
        /// Five more pictures by default.
        /// </summary>
        private void GetMore()
        {
            GetMore(5);
        }
        /// <summary>
        /// A call while a run is active is dropped, not queued.
        /// </summary>
        private void GetMore(int max)
        {
            if (free)
            {
                free = false;
                viewModel.IsBusy = true;
                // A background thread, so it does not keep the process alive on exit.
                new Thread(new ParameterizedThreadStart(GetMoreProc)) { IsBackground = true }.Start(max);
            }
        }

        /// <summary>
        /// Fetches one status by id and returns it only if it is a PICTURE with both URLs;
        /// otherwise null. Ids of 1 or less return null without a request.
        /// </summary>
        private XElement getImageStatus(object i)
        {
            long current_status_id = (long)i;
            try
            {
                if (current_status_id <= 1)
                {
                    return null;
                }
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    string xml = client.DownloadString(string.Format("http://api.solraro.com/statuses/show/{0}.xml", current_status_id));
                    var doc = xml.ParseToXElement();
                    if (doc.Element("status_type").Value == "PICTURE" && doc.Element("original_url") != null && doc.Element("thumbnail") != null)
                    {
                        return doc;
                    }
                }
                return null;
            }
            catch (WebException ex)
            {
                // A status the server refuses or lacks is skipped; no answer or a server error fails the batch.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // An HTTP status below 500 skips this id. Anything else is rethrown, faults its
                // task, and turns into an AggregateException in getImageJob.
                if (response != null && (int)response.StatusCode < 500)
                {
                    return null;
                }
                throw;
            }
            catch { return null; }
        }

        /// <summary>
        /// Starts one task for each id in the tryRange ids below lastID and returns the pictures,
        /// newest first. With lastID 1000 and range 3, ids 997, 998, 999 go to slots 2, 1, 0, the
        /// result runs 999, 998, 997, and lastID becomes 997.
        /// </summary>
        private List<XElement> getImageJob(object tryRangeObj)
        {
            int tryRange = (int)tryRangeObj;
            var imageTask = new Task<XElement>[tryRange];
            for (long i = lastID - tryRange, j = tryRange - 1; i < lastID; i++, j--)
            {
                imageTask[j] = Task.Factory.StartNew<XElement>(getImageStatus, i);
            }
            // Lowered before waiting, so the next batch starts below this one.
            lastID -= tryRange;
            try
            {
                // Result blocks until each task is done; a faulted task throws an
                // AggregateException.
                return imageTask.Where(task => task.Result != null).Select(task => task.Result).ToList();
            }
            catch (AggregateException)
            {
                // The batch's ids are put back, so the next GetMore asks for them again.
                lastID += tryRange;
                throw;
            }
        }

        /// <summary>
        /// Dynamic because it is given a List of XElement; the items are added on the UI thread in
        /// list order, appended by AddImage after the older pictures.
        /// </summary>
        private void addImageJob(dynamic imageStatus)
        {
            this.Dispatcher.Invoke(new Action(() => 
            {
                foreach (var xmlStatus in imageStatus)
                {
                    ImageViewModel newImageVM = new ImageViewModel(xmlStatus.ToString())
                    {
                        StatusID = (long)xmlStatus.Element("id"),
                        ImageUrl = xmlStatus.Element("original_url").Value,
                        ThumbnailUrl = xmlStatus.Element("thumbnail").Value
                    };
                    viewModel.AddImage(newImageVM);
                }
            }));
            // A full collection is forced after each batch.
            GC.Collect();
        }

        /// <summary>
        /// Runs batches until maxCount pictures are found, ids run out at 1, or a batch fails. The
        /// next batch starts before the current one's pictures are added, so fetching overlaps
        /// adding.
        /// </summary>
        private void GetMoreProc(object max)
        {
            int maxCount = (int)max;
            int count = 0;
            bool continueTry = true;
            int tryRange = 50;
            // After two empty batches in a row, each further empty one doubles tryRange. The next
            // batch has already started by then, so if batches 1 and 2 both find nothing, batch 3
            // still asks for 50 ids and batch 4 for 100.
            int noneResultCount = 0;
            Task<List<XElement>> getImageTask = Task.Factory.StartNew<List<XElement>>(getImageJob, tryRange);
            while (continueTry)
            {
                List<XElement> awaiterResult;
                try
                {
                    awaiterResult = getImageTask.Result;
                }
                catch (AggregateException)
                {
                    // A failed batch ends the run; getImageJob has already put its ids back into
                    // lastID.
                    break;
                }
                count += awaiterResult.Count;
                // Once lastID is at or below 1 there is nothing older to ask for.
                if (count < maxCount && lastID > 1)
                {
                    getImageTask = Task.Factory.StartNew<List<XElement>>(getImageJob, tryRange);
                }
                else
                {
                    continueTry = false;
                }

                if (awaiterResult.Count != 0)
                {
                    addImageJob(awaiterResult);
                    noneResultCount = 0;
                }
                else
                {
                    noneResultCount++;
                    if (noneResultCount >= 2)
                    {
                        tryRange *= 2;
                    }
                }
            }
            // Reset here so later GetMore calls can start a run again; IsBusy is changed on the UI
            // thread.
            free = true;
            this.Dispatcher.Invoke(new Action(() =>
            {
                viewModel.IsBusy = false;
            }));
        }

        /// <summary>
        /// Expects the control's first visual child to be a Border holding a ScrollViewer, and
        /// returns null for any other template.
        /// </summary>
        public static ScrollViewer FindScroll(DependencyObject listBox)
        {
            var border = VisualTreeHelper.GetChild(listBox, 0) as Border;
            if (border == null)
                return null;

            var scroll = border.Child as ScrollViewer;
            return scroll;
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A triple click on a picture saves the whole conversation.
            if (e.ClickCount == 3)
            {
                SaveConversitionImages();
            }
        }

        /// <summary>
        /// Starts one download per conversation picture, all at once, with per-picture progress;
        /// the mask is hidden when the last one completes.
        /// </summary>
        private void SaveConversitionImages()
        {
            // With no pictures no download completes, so the mask would never be hidden.
            if (viewModel.ConversitionImages.Count == 0)
            {
                return;
            }
            SavingMultiImageStateViewModel saveState = new SavingMultiImageStateViewModel() 
            {
                ShowState = true,
                Count = viewModel.ConversitionImages.Count
            };
            BusyMask.DataContext = saveState;
            BusyMask.Visibility = System.Windows.Visibility.Visible;
            // Captured so the finish check compares against the count at the start, even if the
            // collection changes meanwhile.
            int closureImageCount = viewModel.ConversitionImages.Count;
            // Cleared by a download that fails or is cancelled; then no picture is marked as saved.
            bool allSaved = true;
            for (int i = 0; i < viewModel.ConversitionImages.Count; i++)
            {
                WebClient client = new WebClient();
                client.Headers.Add(HttpRequestHeader.Referer, "http://solraro.com/home");
                client.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                {
                    // UserState is an anonymous object, so dynamic is used to read its Index and
                    // DownloadWorker.
                    dynamic state = e.UserState;
                    saveState.SetPerentage(state.Index, e.ProgressPercentage);
                };
                client.DownloadFileCompleted += (object s, AsyncCompletedEventArgs e) =>
                {
                    saveState.Position += 1;
                    allSaved &= e.Error == null && !e.Cancelled;
                    dynamic state = e.UserState;
                    WebClient worker = state.DownloadWorker;
                    if (worker != null)
                    {
                        worker.Dispose();
                    }
                    // With 3 pictures, the third completion raises Position to 3 and finishes,
                    // whatever order they end in.
                    if (saveState.Position == closureImageCount)
                    {
                        if (allSaved)
                        {
                            // The local flags are refreshed only if every download succeeded.
                            viewModel.UpdateImagesIsLocalStatus();
                        }
                        BusyMask.Visibility = System.Windows.Visibility.Hidden;
                    }
                };
                // Every picture is downloaded, with no IsLocal check, to the same
                // id-plus-extension file name as SaveSingleImage.
                client.DownloadFileAsync(new Uri(viewModel.ConversitionImages[i].ImageUrl), @"c:\\rensea\" +
                                            viewModel.ConversitionImages[i].StatusID.ToString() +
                                            Path.GetExtension(viewModel.ConversitionImages[i].ImageUrl), new { DownloadWorker = client, Index = i });
            }
        }

        /// <summary>
        /// Downloads the conversation pictures one after another with a single client, skipping
        /// local ones. Each step moves the progress and reads IsLocal through the Dispatcher, so it
        /// expects to run off the UI thread.
        /// </summary>
        private void SaveConversitionImagesProc(object dataContext)
        {
            SavingStateViewModel savingState = dataContext as SavingStateViewModel;
            using (WebClient client = new WebClient())
            {
                foreach (var img in viewModel.ConversitionImages)
                {
                    // Dispatcher.Invoke returns object, so the result of the Func is cast back to
                    // bool.
                    if (!(bool)this.Dispatcher.Invoke(new Func<bool>(() => { savingState.Position += 1; return img.IsLocal; })))
                    {
                        client.DownloadFile(img.ImageUrl, @"c:\\rensea\" +
                                            img.StatusID.ToString() +
                                            Path.GetExtension(img.ImageUrl));
                    }
                }
            }
            this.Dispatcher.Invoke(new Action(() => 
                                                { 
                                                    viewModel.UpdateImagesIsLocalStatus();
                                                    BusyMask.Visibility = System.Windows.Visibility.Hidden;
                                                }));
        }

        /// <summary>
        /// Scrolls the thumbnails left by 80.
        /// </summary>
        private void RepeatButtonLeft_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 80);
        }

        /// <summary>
        /// Scrolls right by 80 and loads more once the right end is reached.
        /// </summary>
        private void RepeatButtonRight_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 80);
            if (scrollViewer.HorizontalOffset >= scrollViewer.ScrollableWidth)
            {
                GetMore();
            }
        }
        private void ButtonNavigateHead_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.ScrollToLeftEnd();
        }

        private void ButtonNavigateEnd_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.ScrollToRightEnd();
        }

        /// <summary>
        /// The popup is closed before the save starts.
        /// </summary>
        private void SaveAllButtonClicked(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = false;
            SaveConversitionImages();
        }

        private void SaveImageButtonClicked(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = false;
            SaveSingleImage();
        }

        /// <summary>
        /// On a failed image load, switches the source once to the item's Thumbnail and records the
        /// status, so a second failure is left alone.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            dynamic image = e.Source;
            //如果在失敗列表裡則不再嘗試下載
            if (!failedThumbnailList.Contains(image.DataContext.StatusID))
            {
                image.Source = image.DataContext.Thumbnail;
                failedThumbnailList.Add(image.DataContext.StatusID);
            }
        }

        #region ======== SHOW CONFIG PANEL STUFF ========
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
        }

        /// <summary>
        /// Moves the panel by the drag's vertical change.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            TranslateTransform moveTransform = ConfigPanel.RenderTransform as TranslateTransform;
            moveTransform.Y += e.VerticalChange;
        }

        /// <summary>
        /// Snaps the panel open (Y 0) or shut (8 above minus the content height) over 0.1 seconds.
        /// A closed panel opens when window height plus Y is above 100: height 600 and Y -550 give
        /// 50, so it shuts again. An open panel stays open unless dragged above -80.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            TranslateTransform moveTransform = ConfigPanel.RenderTransform as TranslateTransform;
            //auto scroll
            DoubleAnimation expandAnimation = new DoubleAnimation();
            expandAnimation.Duration = TimeSpan.FromSeconds(0.1);
            expandAnimation.Completed += new EventHandler(expandAnimation_Completed);
            if ((this.ActualHeight + moveTransform.Y > 100 && !isConfiguring) || (moveTransform.Y > -80 && isConfiguring) )
            {
                expandAnimation.To = 0;
            }
            else
            {
                expandAnimation.To = -8 - ConfigContent.ActualHeight;
            }
            ConfigPanel.RenderTransform.BeginAnimation(TranslateTransform.YProperty, expandAnimation);
        }

        /// <summary>
        /// Keeps where the animation ended and switches between the open state, free of the
        /// binding, and the closed state, bound to the content height.
        /// </summary>
        void expandAnimation_Completed(object sender, EventArgs e)
        {
            TranslateTransform moveTransform = ConfigPanel.RenderTransform as TranslateTransform;
            double endValue = moveTransform.Y;
            // Writing the animated value as a local value and then removing the animation keeps
            // the end position; otherwise the held animation would override later drag changes.
            moveTransform.Y = endValue;
            moveTransform.BeginAnimation(TranslateTransform.YProperty, null);
            if (0 == endValue)
            {
                // Open: the height binding would move the panel, so it is removed and a fresh
                // transform at 0 takes its place.
                BindingOperations.ClearBinding(ConfigPanel, TabControl.RenderTransformProperty);
                ConfigPanel.RenderTransform = new TranslateTransform(0, 0);
                ConfigMask.Visibility = System.Windows.Visibility.Visible;
                isConfiguring = true;
            }
            else
            {
                // Closed: the binding comes back, so the panel follows the content height again.
                ConfigPanel.SetBinding(TabControl.RenderTransformProperty, positionBinding);
                ConfigMask.Visibility = System.Windows.Visibility.Hidden;
                isConfiguring = false;
            }
        }
        #endregion
    }
}
