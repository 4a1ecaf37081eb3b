using System.Collections.Generic;
using System.Linq;

namespace IxroRix.ViewModel
{
    /// <summary>
    /// State of saving several pictures at once; Percentage is their overall progress.
    /// </summary>
    class SavingMultiImageStateViewModel : SavingStateViewModel
    {
        /// <summary>
        /// Percentage of each download, by its index.
        /// </summary>
        private Dictionary<int, int> percentages = new Dictionary<int, int>();

        /// <summary>
        /// How many pictures are saved.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Keeps one download's percentage and sets Percentage to the mean over Count.
        /// </summary>
        public void SetPerentage(int index, int percentage)
        {
            percentages[index] = percentage;
            Percentage = (double)percentages.Values.Sum() / Count;
        }
    }
}
