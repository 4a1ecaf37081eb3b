using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Layout VForm
	/// </summary>
	public class VForm : LayoutBase
	{
		/// <summary>
		/// Before-Motion 
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetBeforeMotion(int deltaIndex)
		{
			// Angle stays 0, so items do not tilt. Z grows with deltaIndex, e.g. ItemGap 2 and
			// deltaIndex 3 give Z 6.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					X = Owner.FrontItemGap + Owner.ItemGap * deltaIndex,
					Z = Owner.ItemGap * deltaIndex
				};
		}

		/// <summary>
		/// After-Motion
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetAfterMotion(int deltaIndex)
		{
			// Z is negated, so the two sides recede in opposite depth and form the V.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					X = Owner.FrontItemGap + Owner.ItemGap * deltaIndex,
					Z = - 1 * Owner.ItemGap * deltaIndex
				};
		}

		/// <summary>
		/// Any motion necessary after an item is 'selected'
		/// </summary>
		/// <returns></returns>
		protected override Motion GetSelectionMotion()
		{
			// Only Z moves, so the selected item keeps X 0.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					Z = Owner.PopoutDistance
				};
		}
	}
}
