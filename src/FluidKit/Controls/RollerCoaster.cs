using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Defines a RollerCoaster-Like Layout for 3D Effects
	/// </summary>
	public class RollerCoaster : LayoutBase
	{
		/// <summary>
		/// Before-Motion = Up and to the Right (as used in roller-coasters)
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetBeforeMotion(int deltaIndex)
		{
			// All three offsets grow together, e.g. ItemGap 2 and deltaIndex 3 give (6, 6, 6),
			// tilted about the Z axis.
			return new Motion()
			    {
					Angle = Owner.TiltAngle,
					Axis = new Vector3D(0,0,1),
					X = Owner.ItemGap * deltaIndex,
					Y = Owner.ItemGap * deltaIndex,
					Z = Owner.ItemGap * deltaIndex
				};
		}

		/// <summary>
		/// After-Motion = Down and to the Right (similar to roller-coasters)
		/// </summary>
		/// <param name="deltaIndex"></param>
		/// <returns></returns>
		protected override Motion GetAfterMotion(int deltaIndex)
		{
			// Same as the before side but with Y negated, e.g. (6, -6, 6).
			return new Motion()
			    {
					Angle = Owner.TiltAngle,
					Axis = new Vector3D(0,0,1),
					X = Owner.ItemGap * deltaIndex,
					Y = - 1 * Owner.ItemGap * deltaIndex,
					Z = Owner.ItemGap * deltaIndex
				};
		}

		/// <summary>
		/// Any motion necessary after an item is 'selected'
		/// </summary>
		/// <returns></returns>
		protected override Motion GetSelectionMotion()
		{
			// Angle and Axis stay at their defaults, zero and the zero vector.
			return new Motion()
			    {
					X = -1 * (Owner.ItemGap + Owner.PopoutDistance),
					Y = Owner.ItemGap
				};
		}
	}
}
