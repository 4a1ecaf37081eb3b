using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Defines a 3 Lane Layout for 3D-Layout Effects
	/// </summary>
	public class ThreeLane : LayoutBase
	{

		/// <summary>
		/// Before-Motion 
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetBeforeMotion(int deltaIndex)
		{
			// X is fixed at -FrontItemGap, so every before item sits in one lane and only Z
			// varies.
			return new Motion()
			{
				Angle = Owner.TiltAngle,
				Axis = new Vector3D(0, 1, 0),
				X = -1 * Owner.FrontItemGap,
				Z = Owner.ItemGap * deltaIndex - Owner.FrontItemGap
			};
		}

		/// <summary>
		/// After-Motion
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetAfterMotion(int deltaIndex)
		{
			// The after lane sits at +FrontItemGap with the tilt negated, e.g. FrontItemGap 3 and
			// ItemGap 1 at deltaIndex 2 give Z 5.
			return new Motion()
			{
				Angle = -1 * Owner.TiltAngle,
				Axis = new Vector3D(0, 1, 0),
				X = Owner.FrontItemGap,
				Z = Owner.ItemGap * deltaIndex + Owner.FrontItemGap
			};
		}

		/// <summary>
		/// Any motion necessary after an item is 'selected'
		/// </summary>
		/// <returns></returns>
		protected override Motion GetSelectionMotion()
		{
			// The selected item takes the centre lane, X 0, pushed PopoutDistance along Z.
			return new Motion()
			{
				Angle = 0,
				Axis = new Vector3D(0, 1, 0),
				X = 0,
				Z = Owner.PopoutDistance
			};
		}
	}
}
