using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Composite 3D transform that allows animating from an origin to destination using
	/// Angle = [0 - 360]
	/// Axis = 3D Axis of Rotation
	/// X, Y, Z = Offset from the 3D plane
	/// </summary>
	public struct Motion
	{
		/// <summary>
		/// Axis of Rotation
		/// </summary>
		public Vector3D Axis {get; set;}

		/// <summary>
		/// Angle of Rotation (Value should be in the range of 0 to 360)
		/// </summary>
		public double Angle {get; set;}

		/// <summary>
		/// Offset from 3D-Plane
		/// </summary>
		public double X {get; set;}

		/// <summary>
		/// Offset from 3D-Plane
		/// </summary>
		public double Y {get; set;}

		/// <summary>
		/// Offset from 3D-Plane
		/// </summary>
		public double Z {get; set;}
	}
}
