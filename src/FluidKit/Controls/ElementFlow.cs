using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FluidKit.Controls
{
	/// <summary>
	/// Shows its items in 3D, each on a plane placed by the Motion that its Layout gives it
	/// </summary>
	public class ElementFlow : Selector
	{
		/// <summary>
		/// Layout that gives each item its Motion
		/// </summary>
		public static readonly DependencyProperty LayoutProperty =
			DependencyProperty.Register("Layout", typeof(LayoutBase), typeof(ElementFlow), new PropertyMetadata(null, OnLayoutChanged));

		/// <summary>
		/// Tilt of the items beside the selected one, in degrees
		/// </summary>
		public static readonly DependencyProperty TiltAngleProperty =
			DependencyProperty.Register("TiltAngle", typeof(double), typeof(ElementFlow), new PropertyMetadata(45.0));

		/// <summary>
		/// Distance between two neighbouring items
		/// </summary>
		public static readonly DependencyProperty ItemGapProperty =
			DependencyProperty.Register("ItemGap", typeof(double), typeof(ElementFlow), new PropertyMetadata(1.1));

		/// <summary>
		/// Distance between the selected item and the items beside it
		/// </summary>
		public static readonly DependencyProperty FrontItemGapProperty =
			DependencyProperty.Register("FrontItemGap", typeof(double), typeof(ElementFlow), new PropertyMetadata(1.3));

		/// <summary>
		/// How far the selected item comes out
		/// </summary>
		public static readonly DependencyProperty PopoutDistanceProperty =
			DependencyProperty.Register("PopoutDistance", typeof(double), typeof(ElementFlow), new PropertyMetadata(1.0));

		/// <summary>
		/// A square of side 1 around the origin, shared by the planes of all items
		/// </summary>
		private static readonly MeshGeometry3D PlaneMesh = CreatePlaneMesh();

		/// <summary>
		/// Holds the light first, then one plane for each item, in the order of Items
		/// </summary>
		private Viewport3D viewport;

		public ElementFlow()
		{
			Template = new ControlTemplate(typeof(ElementFlow))
			{
				VisualTree = new FrameworkElementFactory(typeof(Viewport3D), "PART_Viewport")
			};
		}

		public LayoutBase Layout
		{
			get { return (LayoutBase)GetValue(LayoutProperty); }
			set { SetValue(LayoutProperty, value); }
		}

		public double TiltAngle
		{
			get { return (double)GetValue(TiltAngleProperty); }
			set { SetValue(TiltAngleProperty, value); }
		}

		public double ItemGap
		{
			get { return (double)GetValue(ItemGapProperty); }
			set { SetValue(ItemGapProperty, value); }
		}

		public double FrontItemGap
		{
			get { return (double)GetValue(FrontItemGapProperty); }
			set { SetValue(FrontItemGapProperty, value); }
		}

		public double PopoutDistance
		{
			get { return (double)GetValue(PopoutDistanceProperty); }
			set { SetValue(PopoutDistanceProperty, value); }
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			viewport = (Viewport3D)GetTemplateChild("PART_Viewport");
			viewport.Camera = new PerspectiveCamera(new Point3D(0, 0, 6), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 60);
			BuildItems();
		}

		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			BuildItems();
			if (SelectedIndex < 0 && Items.Count > 0)
			{
				SelectedIndex = 0;
			}
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			PlaceItems();
		}

		private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ElementFlow flow = (ElementFlow)d;
			if (flow.Layout != null)
			{
				flow.Layout.Owner = flow;
			}
			flow.PlaceItems();
		}

		private void BuildItems()
		{
			if (viewport == null)
			{
				return;
			}
			viewport.Children.Clear();
			viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
			foreach (object item in Items)
			{
				ContentPresenter presenter = new ContentPresenter { Content = item, ContentTemplate = ItemTemplate };
				presenter.MouseLeftButtonDown += (s, e) => SelectedItem = item;
				DiffuseMaterial material = new DiffuseMaterial(Brushes.White);
				Viewport2DVisual3D.SetIsVisualHostMaterial(material, true);
				viewport.Children.Add(new Viewport2DVisual3D { Geometry = PlaneMesh, Material = material, Visual = presenter });
			}
			PlaceItems();
		}

		private void PlaceItems()
		{
			if (viewport == null || Layout == null)
			{
				return;
			}
			for (int i = 1; i < viewport.Children.Count; i++)
			{
				Motion motion = Layout.GetMotion(i - 1, SelectedIndex);
				Transform3DGroup transform = new Transform3DGroup();
				// A zero Axis, as in RollerCoaster's selection, means no rotation.
				if (motion.Axis.LengthSquared > 0)
				{
					transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(motion.Axis, motion.Angle)));
				}
				transform.Children.Add(new TranslateTransform3D(motion.X, motion.Y, motion.Z));
				viewport.Children[i].Transform = transform;
			}
		}

		private static MeshGeometry3D CreatePlaneMesh()
		{
			MeshGeometry3D mesh = new MeshGeometry3D
			{
				Positions = Point3DCollection.Parse("-0.5,0.5,0 -0.5,-0.5,0 0.5,-0.5,0 0.5,0.5,0"),
				TextureCoordinates = PointCollection.Parse("0,0 0,1 1,1 1,0"),
				TriangleIndices = Int32Collection.Parse("0 1 2 0 2 3")
			};
			mesh.Freeze();
			return mesh;
		}
	}
}
