using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Defines a flat Wall Layout for 3D-Layout Effects
	/// </summary>
	public class Wall : LayoutBase
	{
		/// <summary>
		/// Before-Motion
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetBeforeMotion(int deltaIndex)
		{
			// No tilt: the first item sits FrontItemGap left of the selected one, the rest ItemGap apart.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					X = Owner.ItemGap * (deltaIndex + 1) - Owner.FrontItemGap
				};
		}

		/// <summary>
		/// After-Motion
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetAfterMotion(int deltaIndex)
		{
			// Mirrors the before side to the right.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					X = Owner.ItemGap * (deltaIndex - 1) + Owner.FrontItemGap
				};
		}

		/// <summary>
		/// Any motion necessary after an item is 'selected'
		/// </summary>
		/// <returns></returns>
		protected override Motion GetSelectionMotion()
		{
			// The selected item stays in the wall's line and comes PopoutDistance forward along Z.
			return new Motion()
			    {
					Axis = new Vector3D(0,1,0),
					Z = Owner.PopoutDistance
				};
		}
	}
}
