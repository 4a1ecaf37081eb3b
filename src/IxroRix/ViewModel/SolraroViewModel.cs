/*
 * Holds the state behind an image list view: WPF dependency properties for the busy flag and the
 * current image, plus collections for all images, conversation images, other images and a preload
 * cache keyed by long. AddImage appends to Images and stamps an hour tag on an image that starts
 * an earlier hour. UpdateImagesIsLocalStatus then marks the entries of Images whose StatusID
 * appears in ConversitionImages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.Collections.ObjectModel;
using System.Windows.Threading;
using IxroRix.DataModel;

namespace IxroRix.ViewModel
{
    class SolraroViewModel : DependencyObject
    {
        /// <summary>
        /// 忙状态设置
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
        /// <summary>
        /// 是否忙碌
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(SolraroViewModel), new FrameworkPropertyMetadata(false));

		/// <summary>
		/// 当前图片
		/// </summary>
        public ImageViewModel CurrentImage
        {
            get { return (ImageViewModel)GetValue(CurrentImageProperty); }
            set { SetValue(CurrentImageProperty, value); }
        }
        /// <summary>
        /// 当前图片
        /// </summary>
        public static readonly DependencyProperty CurrentImageProperty =
            DependencyProperty.Register("CurrentImage", typeof(ImageViewModel), typeof(SolraroViewModel), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// 界面左上角的状态数据
        /// </summary>
        public StatusModel StatusDataMoel { get; private set; }
        /// <summary>
        /// 属性更改委托
        /// </summary>
        public event PropertyChangedCallback PropertyChanged;
        /// <summary>
        /// 改变属性更改事件，框架专用
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Runs after the base handling, so subscribers see the value already stored; with no
            // subscribers nothing more happens.
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
		/// <summary>
		/// 侦测线程ui调用
		/// </summary>
        protected Dispatcher currentDispatcher;
        
		/// <summary>
		/// 所有图片的集合
		/// </summary>
        public ObservableCollection<ImageViewModel> Images { get; set; }
        /// <summary>
        /// 是聊天记录的
        /// </summary>
        public ObservableCollection<ImageViewModel> ConversitionImages { get; set; }
        /// <summary>
        /// 除聊天记录外的图片
        /// </summary>
        public ObservableCollection<ImageViewModel> NewImages { get; set; }
        /// <summary>
        /// 预加载图片缓存
        /// </summary>
        public SortedList<long, ImageViewModel> PreloadImageCache { get; set; }
        /// <summary>
        /// 用于给图片列表添加时间标记
        /// </summary>
        DateTime lastMark;

        public SolraroViewModel()
        {
            // Starts at the end of the current hour, e.g. at 14:25 this is today 15:00, so an
            // image from the current hour gets no tag.
            lastMark = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            currentDispatcher = Dispatcher.CurrentDispatcher;
            Images = new ObservableCollection<ImageViewModel>();
            ConversitionImages = new ObservableCollection<ImageViewModel>();
            NewImages = new ObservableCollection<ImageViewModel>();
            PreloadImageCache = new SortedList<long, ImageViewModel>();
        }

        /// <summary>
        /// 为未完后台工作添加图片模型
        /// </summary>
        /// <param name="image"></param>
        public void AddImage(ImageViewModel image)
        {
            // CreateTime is parsed from text, so a string DateTime.Parse can't read throws before
            // the image is added.
            var createDate = DateTime.Parse(image.StatusModel.CreateTime);
            // Rounds up to the end of the image's hour: 13:40 gives 14:00.
            var curImageMark=createDate.Date.AddHours(createDate.Hour + 1);
            // Only a mark earlier than the last one tags. With lastMark at 15:00, an image at
            // 13:40 is tagged 14:00 and moves lastMark there, while a later one at 13:10 maps to
            // the same 14:00 and gets no tag. An image after lastMark is neither tagged nor moves
            // it.
            if ((lastMark - curImageMark).TotalHours > 0)
            {
                lastMark = curImageMark;
                image.TimeTag= lastMark.ToString("MM/dd HH")+":00 >>";
            }
            
            Images.Add(image);
        }
        /// <summary>
        /// 更新本地图片状态
        /// </summary>
        public void UpdateImagesIsLocalStatus()
        {
            var localStatusIDs = from imageModel in ConversitionImages
                                 select imageModel.StatusID;
            // Copied to a list so matched IDs can be removed: each ID marks one image, and the
            // loop stops once all are used. An empty ConversitionImages still scans every image,
            // and IsLocal is never reset to false.
            var localStatusIDList = localStatusIDs.ToList();
            foreach (var image in Images)
            {
                if (localStatusIDList.Contains(image.StatusID))
                {
                    image.IsLocal = true;
                    localStatusIDList.Remove(image.StatusID);
                    if (localStatusIDList.Count == 0)
                        break;
                }
            }
        }
    }
}
