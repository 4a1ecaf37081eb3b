/*
 * Shows pictures from a public status timeline in a horizontal list. At start it loads the newest
 * 50 statuses, then polls a timer for newer ones. lastID and latestID mark the oldest and newest
 * status ids seen: the timer asks for statuses after latestID, while scrolling to the right end
 * makes GetMore walk back from lastID one status at a time on a worker thread. Selecting a picture
 * shows it large and loads the pictures of its conversation, which can be saved to disk together
 * or singly. Disk saves run on background threads behind BusyMask and return to the UI through the
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Resources;
using System.Drawing.Imaging;
using System.Drawing;
using ViewModel = IxroRix.ViewModel;

namespace WpfApplication1
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every MainWindow shares the same Images, NewImages and ConversitionImages
        /// collections.
        /// </summary>
        static ViewModel.SolraroViewModel viewModel = new ViewModel.SolraroViewModel();
        /// <summary>
        /// Keyed by StatusID; the element stored the first time a status is selected is reused on
        /// every later selection of it.
        /// </summary>
        Dictionary<long, FrameworkElement> imageCache = new Dictionary<long, FrameworkElement>();
        /// <summary>
        /// Oldest id reached so far; GetMoreProc decrements it before each request, so it is always
        /// the last id already asked for.
        /// </summary>
        long lastID = 0;
        /// <summary>
        /// Newest id seen, sent as since_id by each poll.
        /// </summary>
        long latestID = 0;
        /// <summary>
        /// Flipped on every tick, so with the 5 second interval the server is polled only every
        /// other tick, about every 10 seconds.
        /// </summary>
        bool checkNew = true;
        /// <summary>
        /// False while a GetMoreProc thread runs, so at most one walk back is in flight.
        /// </summary>
        bool free = true;
        DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// The DataContext is set before the first load, so the list binds to the collections that
        /// the load then fills.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = viewModel;
            BigImage.MouseDown += new MouseButtonEventHandler(BigImage_MouseDown);
            if (!Directory.Exists(@"c:\\rensea\"))
            {
                Directory.CreateDirectory(@"c:\\rensea\");
            }
            // Runs the first load synchronously on the UI thread and starts the polling timer.
            Button_Click(null, null);

        }

        void BigImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = true;
        }

        /// <summary>
        /// BigImage.DataContext must hold an ImageViewModel; the mask stays up until the worker
        /// hides it.
        /// </summary>
        private void SaveSingleImage()
        {
            BusyMask.Visibility = Visibility.Visible;
            new Thread(new ParameterizedThreadStart(SaveSingleImageProc)) { IsBackground = true }.Start((BigImage.DataContext as ViewModel.ImageViewModel).ImageUrl);
        }

        private void SaveSingleImageProc(object urlObject)
        {
            String imageUrl = urlObject.ToString();
            WebClient webClient = new WebClient();
            try
            {
                // The file is named from the current time to the second plus the URL's extension,
                // e.g. ".jpg"; a failed download is ignored.
                webClient.DownloadFile(imageUrl, @"c:\\rensea\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + Path.GetExtension(imageUrl));
            }
            catch (WebException)
            {
            }
            // Hides the mask whether or not the download succeeded.
            this.Dispatcher.Invoke(new Action(() => BusyMask.Visibility = Visibility.Collapsed));
        }

        /// <summary>
        /// Loads the first page. The first status becomes latestID and the last becomes lastID,
        /// which relies on the timeline listing newest first.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            WebClient webClient = new WebClient();
            webClient.Encoding = System.Text.Encoding.UTF8;
            String xmlString;
            try
            {
                xmlString = webClient.DownloadString("http://rensea.com/statuses/public_timeline.xml?count=50");
            }
            catch (WebException)
            {
                // Nothing is loaded and polling does not start; Refresh tries again.
                return;
            }
            XElement xml = XElement.Parse(xmlString);
            var relatedImages = from status in xml.Elements("status")
                                where status.Element("status_type").Value == "PICTURE"
                                select new ViewModel.ImageViewModel(status.ToString())
                                {
                                    StatusID = (long)status.Element("id"),
                                    ImageUrl = status.Element("original_url").Value,
                                    ThumbnailUrl = status.Element("thumbnail").Value
                                };

            lastID = (long)xml.Elements("status").Last().Element("id");
            latestID = (long)xml.Elements("status").First().Element("id");

            // If none of the 50 statuses is a picture, the list would be empty and could not
            // scroll, so older statuses are fetched directly.
            if (relatedImages.Count() == 0)
            {
                GetMore();
            }
            else
            {
                foreach (var image in relatedImages)
                    viewModel.Images.Add(image);
            }
            // Removing before adding keeps a single handler attached however often this runs.
            timer.Tick -= new EventHandler(dispatcherTimer_Tick);
            timer.Tick += new EventHandler(dispatcherTimer_Tick);
            timer.Interval = new TimeSpan(0, 0, 5);
            timer.Start();
        }

        /// <summary>
        /// NewImages is cleared on every tick, including ticks that skip the poll, so it holds the
        /// last batch for one tick only.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            viewModel.NewImages.Clear();
            if (checkNew)
            {
                try
                {
                    WebClient webClient = new WebClient();
                    webClient.Encoding = System.Text.Encoding.UTF8;
                    String xmlString = webClient.DownloadString(string.Format("http://rensea.com/statuses/public_timeline.xml?since_id={0}&count=500", latestID));
                    XElement xml = XElement.Parse(xmlString);
                    var relatedImages = from status in xml.Elements("status")
                                        where status.Element("status_type").Value == "PICTURE"
                                        select new ViewModel.ImageViewModel(status.ToString())
                                        {
                                            StatusID = (long)status.Element("id"),
                                            ImageUrl = status.Element("original_url").Value,
                                            ThumbnailUrl = status.Element("thumbnail").Value
                                        };
                    int index = 0;
                    foreach (var image in relatedImages)
                    {
                        viewModel.NewImages.Add(image);
                        // The batch goes to the front in its own order, so a response of ids 5, 4, 3
                        // ends up as 5, 4, 3 at the start of Images.
                        viewModel.Images.Insert(index++, image);
                    }
                    // A response with no children leaves latestID unchanged, so the next poll
                    // repeats the same since_id.
                    if (xml.HasElements)
                        latestID = (long)xml.Elements("status").First().Element("id");
                }
                catch (WebException)
                {
                    // A failed poll changes nothing; the next one asks again from the same latestID.
                }
            }
            checkNew = !checkNew;
        }

        /// <summary>
        /// Shows the selected picture large, then fetches its conversation synchronously on the UI
        /// thread.
        /// </summary>
        private void imageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0) return;
            ViewModel.ImageViewModel image = e.AddedItems[0] as ViewModel.ImageViewModel;
            if (!imageCache.ContainsKey(image.StatusID))
            {
                imageCache.Add(image.StatusID, image.Image);
            }
            BigImage.Content = imageCache[image.StatusID];
            try
            {
                // Cleared before the request, so a failed request leaves the conversation list
                // empty rather than showing the previous picture's.
                viewModel.ConversitionImages.Clear();
                WebClient webClient = new WebClient();
                webClient.Credentials = new NetworkCredential("YOUR_USERNAME", "YOUR_PASSWORD");
                webClient.Encoding = Encoding.UTF8;
                String xmlString = webClient.DownloadString(string.Format("http://rensea.com/conversations/show_by_status/{0}.xml?show_all=true", image.StatusID.ToString()));
                XElement xml = XElement.Parse(xmlString);
                var relatedImages = from status in xml.Elements("status")
                                    where status.Element("status_type").Value == "PICTURE"
                                    select new ViewModel.ImageViewModel(status.ToString())
                                    {
                                        StatusID = (long)status.Element("id"),
                                        ImageUrl = status.Element("original_url").Value,
                                        ThumbnailUrl = status.Element("thumbnail").Value
                                    };
                foreach (var relatedImage in relatedImages)
                {
                    viewModel.ConversitionImages.Add(relatedImage);
                }
            }
            catch (WebException)
            {
            }
        }

        /// <summary>
        /// Wheel up (positive Delta) scrolls left; wheel down scrolls right, and reaching the right
        /// edge loads older pictures.
        /// </summary>
        private void imageList_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            if (e.Delta > 0)
            {
                scrollViewer.LineLeft();
            }
            else
            {
                scrollViewer.LineRight();
                if (scrollViewer.HorizontalOffset >= scrollViewer.ScrollableWidth)
                {
                    GetMore();
                }
            }
        }

        /// <summary>
        /// Does nothing while a walk back is already running.
        /// </summary>
        private void GetMore()
        {
            if (free)
            {
                free = false;
                new Thread(new ThreadStart(GetMoreProc)) { IsBackground = true }.Start();
            }
        }
        /// <summary>
        /// Walks backwards through ids one request at a time. For example, with lastID 100 it asks
        /// for 99, 98 and so on until five pictures are found.
        /// </summary>
        private void GetMoreProc()
        {
            WebClient webClient = new WebClient();
            webClient.Encoding = System.Text.Encoding.UTF8;
            int added = 0;
            // Repeats until five pictures have been added, id 1 is reached or the server fails.
            do
            {
                // A failure to read a status skips that id; with no answer or a server error the id
                // is put back and the loop stops, so the next GetMore asks for it again.
                try
                {
                    // Stops once lastID has come down to 1, so the walk never goes to zero or
                    // negative ids.
                    if (lastID <= 1) break;
                    String statusString = webClient.DownloadString(string.Format("http://rensea.com/statuses/show/{0}.xml", -- lastID));
                    XElement statusXml = XElement.Parse(statusString);
                    if (statusXml.Element("status_type").Value == "PICTURE")
                    {
                        // The view model is built on this worker thread, but it is added to the
                        // bound Images collection through the Dispatcher.
                        this.Dispatcher.Invoke(new Action<ViewModel.ImageViewModel>((image) => viewModel.Images.Add(image)), new ViewModel.ImageViewModel(statusXml.ToString())
                        {
                            StatusID = (long)statusXml.Element("id"),
                            ImageUrl = statusXml.Element("original_url").Value,
                            ThumbnailUrl = statusXml.Element("thumbnail").Value
                        });
                        ++added;
                    }

                }
                catch (WebException ex)
                {
                    // A null response means no HTTP reply arrived. A 4xx such as 404 is not
                    // matched, so that id is skipped. Example: with lastID 50, a 404 for 49 moves
                    // on to 48, while a 503 for 49 restores lastID to 50 and ends the loop.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response == null || (int)response.StatusCode >= 500)
                    {
                        ++lastID;
                        break;
                    }
                }
                catch
                {
                }
            }
            while (added < 5);
            // Cleared only after the loop ends, allowing the next GetMore to start a thread.
            free = true;
        }

        /// <summary>
        /// Expects the control's first visual child to be a Border wrapping a ScrollViewer. Returns
        /// null when that child is not a Border or the Border's child is not a ScrollViewer.
        /// </summary>
        public static ScrollViewer FindScroll(DependencyObject listBox)
        {
            Border border = VisualTreeHelper.GetChild(listBox, 0) as Border;
            if (null == border) return null;
            ScrollViewer scrollViewer = border.Child as ScrollViewer;
            return scrollViewer;
        }

        /// <summary>
        /// A triple click saves every picture of the current conversation.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 3)
            {
                SaveConversitionImages();
            }
        }

        private void SaveConversitionImages()
        {
            BusyMask.Visibility = Visibility.Visible;
            new Thread(new ThreadStart(SaveConversitionImagesProc)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each file is named by status id plus the URL's extension, so saving the same
        /// conversation again reuses the same names. A failed picture is skipped and the rest still
        /// download.
        /// </summary>
        private void SaveConversitionImagesProc()
        {
            WebClient webClient = new WebClient();
            foreach (var image in viewModel.ConversitionImages)
            {
                try
                {
                    webClient.DownloadFile(image.ImageUrl, @"c:\\rensea\" + image.StatusID.ToString() + Path.GetExtension(image.ImageUrl));
                }
                catch (WebException)
                {
                }
            }
            // Hides the mask once all conversation downloads have been tried.
            this.Dispatcher.Invoke(new Action(() => BusyMask.Visibility = Visibility.Collapsed));
        }

        private void RepeatButtonLeft_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.LineLeft();
        }

        /// <summary>
        /// Mirrors the wheel: scrolling right to the end fetches older pictures.
        /// </summary>
        private void RepeatButtonRight_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer scrollViewer = FindScroll(imageList);
            scrollViewer.LineRight();
            if (scrollViewer.HorizontalOffset >= scrollViewer.ScrollableWidth)
            {
                GetMore();
            }
        }

        /// <summary>
        /// Closes the popup before starting the save, so it is not left open behind the busy mask.
        /// </summary>
        private void SaveAllButtonClicked(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = false;
            SaveConversitionImages();
        }

        /// <summary>
        /// Saves only the picture shown in BigImage.
        /// </summary>
        private void SaveImageButtonClicked(object sender, MouseButtonEventArgs e)
        {
            PopupTools.IsOpen = false;
            SaveSingleImage();
        }
    }
}
