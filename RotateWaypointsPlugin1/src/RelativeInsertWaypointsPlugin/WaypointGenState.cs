using System.ComponentModel;

namespace RelativeInsertWaypointsPlugin
{
	/// <summary>
	/// Shared input state of the azimuth + distance tools (WaypointGenBridge.State). Every open
	/// tool window writes its inputs here and listens to PropertyChanged to follow the others.
	/// Texts are stored raw; WaypointGenBridge.Generate parses them.
	/// </summary>
	public sealed class WaypointGenState : INotifyPropertyChanged
	{
		private string _headingDeg;
		private string _distanceM;
		private string _semanticMode;
		private int _baseIndex;
		private int _insertIndex;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Bearing list text, in degrees.</summary>
		public string HeadingDeg { get { return _headingDeg; } set { Set(ref _headingDeg, value, nameof(HeadingDeg)); } }

		/// <summary>Distance list text, in metres.</summary>
		public string DistanceM { get { return _distanceM; } set { Set(ref _distanceM, value, nameof(DistanceM)); } }

		/// <summary>"mp", "closure" or "high".</summary>
		public string SemanticMode { get { return _semanticMode; } set { Set(ref _semanticMode, value, nameof(SemanticMode)); } }

		/// <summary>Selected index of the base combo box (0 = Home).</summary>
		public int BaseIndex { get { return _baseIndex; } set { Set(ref _baseIndex, value, nameof(BaseIndex)); } }

		/// <summary>Selected index of the insert combo box.</summary>
		public int InsertIndex { get { return _insertIndex; } set { Set(ref _insertIndex, value, nameof(InsertIndex)); } }

		private void Set<T>(ref T field, T value, string name)
		{
			if (Equals(field, value)) return;
			field = value;
			PropertyChangedEventHandler h = PropertyChanged;
			if (h != null) h(this, new PropertyChangedEventArgs(name));
		}
	}
}
