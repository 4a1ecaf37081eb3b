namespace FluidKit.Controls
{
	/// <summary>
	/// Base class of the 3D layouts of an ElementFlow
	/// </summary>
	public abstract class LayoutBase
	{
		/// <summary>
		/// The ElementFlow laid out by this layout, set when the layout is assigned to it
		/// </summary>
		public ElementFlow Owner { get; internal set; }

		/// <summary>
		/// Motion of an item before the selected one
		/// </summary>
		/// <param name="deltaIndex">Negative distance from the selected item</param>
		/// <returns></returns>
		protected abstract Motion GetBeforeMotion(int deltaIndex);

		/// <summary>
		/// Motion of an item after the selected one
		/// </summary>
		/// <param name="deltaIndex">Positive distance from the selected item</param>
		/// <returns></returns>
		protected abstract Motion GetAfterMotion(int deltaIndex);

		/// <summary>
		/// Motion of the selected item
		/// </summary>
		/// <returns></returns>
		protected abstract Motion GetSelectionMotion();

		/// <summary>
		/// Motion of the item at index, with the item at selectedIndex selected
		/// </summary>
		/// <param name="index"></param>
		/// <param name="selectedIndex"></param>
		/// <returns></returns>
		internal Motion GetMotion(int index, int selectedIndex)
		{
			int deltaIndex = index - selectedIndex;
			if (deltaIndex == 0)
			{
				return GetSelectionMotion();
			}
			return deltaIndex < 0 ? GetBeforeMotion(deltaIndex) : GetAfterMotion(deltaIndex);
		}
	}
}
