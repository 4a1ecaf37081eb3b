using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxroRix.DataModel;
using IxroRix.Util;

namespace IxroRix.ViewModel
{
    /// <summary>
    /// One picture status. Not a DependencyObject and with no WPF type in its fields, so it can be
    /// built on any thread.
    /// </summary>
    class ImageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sent with every picture request, as the saves do.
        /// </summary>
        private const string Referer = "http://solraro.com/home";
        private string timeTag;
        private bool isLocal;
        private int percentage;
        /// <summary>
        /// The picture's bytes, once DownloadStreamAsync has completed.
        /// </summary>
        private byte[] imageData;

        public ImageViewModel(string statusXml)
        {
            StatusModel = new StatusModel(statusXml.ParseToXElement());
        }

        /// <summary>
        /// 属性更改事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised when DownloadStreamAsync ends, on the thread that started it when that thread
        /// runs a dispatcher.
        /// </summary>
        public event EventHandler DownloadStreamCompleted;

        public StatusModel StatusModel { get; private set; }
        public long StatusID { get; set; }
        public string ImageUrl { get; set; }
        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// 图片列表中的时间标记
        /// </summary>
        public string TimeTag
        {
            get { return timeTag; }
            set { timeTag = value; OnPropertyChanged("TimeTag"); }
        }
        /// <summary>
        /// 是否已保存到本地
        /// </summary>
        public bool IsLocal
        {
            get { return isLocal; }
            set { isLocal = value; OnPropertyChanged("IsLocal"); }
        }
        /// <summary>
        /// Progress of DownloadStreamAsync, 0 to 100.
        /// </summary>
        public int Percentage
        {
            get { return percentage; }
            set { percentage = value; OnPropertyChanged("Percentage"); }
        }

        /// <summary>
        /// A new element showing the picture: the downloaded bytes, else ImageUrl.
        /// </summary>
        public FrameworkElement Image
        {
            get { return new System.Windows.Controls.Image { Source = CreateBitmap(imageData, ImageUrl) }; }
        }

        /// <summary>
        /// The thumbnail fetched again with the Referer header; null when that fails too.
        /// </summary>
        public ImageSource Thumbnail
        {
            get
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add(HttpRequestHeader.Referer, Referer);
                        return CreateBitmap(client.DownloadData(ThumbnailUrl), ThumbnailUrl);
                    }
                }
                catch (WebException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Downloads ImageUrl in the background and keeps its bytes for Image.
        /// </summary>
        public void DownloadStreamAsync()
        {
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.Referer, Referer);
            client.DownloadProgressChanged += (s, e) => Percentage = e.ProgressPercentage;
            client.DownloadDataCompleted += (s, e) =>
            {
                client.Dispose();
                // A failed download keeps no bytes, and Image falls back to ImageUrl.
                if (e.Error == null && !e.Cancelled)
                {
                    imageData = e.Result;
                }
                if (DownloadStreamCompleted != null)
                    DownloadStreamCompleted(this, EventArgs.Empty);
            };
            client.DownloadDataAsync(new Uri(ImageUrl));
        }

        private static ImageSource CreateBitmap(byte[] data, string url)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            if (data != null)
                bitmap.StreamSource = new MemoryStream(data);
            else
                bitmap.UriSource = new Uri(url);
            bitmap.EndInit();
            return bitmap;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
