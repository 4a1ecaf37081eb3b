using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Defines a CoverFlow Layout for 3D-Layout Effects
	/// </summary>
	public class CoverFlow : LayoutBase
	{
		/// <summary>
		/// Before-Motion 
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetBeforeMotion(int deltaIndex)
		{
			// X is shifted by FrontItemGap, e.g. ItemGap 1, deltaIndex 2, FrontItemGap 3 gives -1.
			return new Motion()
			    {
					Angle = Owner.TiltAngle,
					Axis = new Vector3D(0,1,0),
					X = Owner.ItemGap * deltaIndex - Owner.FrontItemGap
				};
		}

		/// <summary>
		/// After-Motion
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetAfterMotion(int deltaIndex)
		{
			// Negated tilt and a +FrontItemGap shift mirror the before side, e.g. 2 + 3 = 5.
			return new Motion()
			    {
					Angle = -1 * Owner.TiltAngle,
					Axis = new Vector3D(0,1,0),
					X = Owner.ItemGap * deltaIndex + Owner.FrontItemGap
				};
		}

		/// <summary>
		/// Any motion necessary after an item is 'selected'
		/// </summary>
		/// <returns></returns>
		protected override Motion GetSelectionMotion()
		{
			// The selected item faces front at X 0 and moves PopoutDistance along Z.
			return new Motion()
			    {
					Angle = 0,
					Axis = new Vector3D(0,1,0),
					X = 0,
					Z = Owner.PopoutDistance,
				};
		}
	}
}
