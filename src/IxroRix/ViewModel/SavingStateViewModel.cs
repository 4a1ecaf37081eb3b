using System.ComponentModel;

namespace IxroRix.ViewModel
{
    /// <summary>
    /// State of a save, shown by BusyMask.
    /// </summary>
    class SavingStateViewModel : INotifyPropertyChanged
    {
        private bool showState;
        private double percentage;
        private int position;

        /// <summary>
        /// 属性更改事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True when several pictures are saved at once.
        /// </summary>
        public bool ShowState
        {
            get { return showState; }
            set { showState = value; OnPropertyChanged("ShowState"); }
        }
        /// <summary>
        /// 保存进度, 0 to 100
        /// </summary>
        public double Percentage
        {
            get { return percentage; }
            set { percentage = value; OnPropertyChanged("Percentage"); }
        }
        /// <summary>
        /// How many pictures are done.
        /// </summary>
        public int Position
        {
            get { return position; }
            set { position = value; OnPropertyChanged("Position"); }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
