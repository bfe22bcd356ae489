/*
 * Holds one channel's settings as bindable properties. Every setter goes through
 * ObservableBase.Set, which stores the value and raises PropertyChanged with the property's name
 * when the value differs from the old one or the old one is still the type's default.
 */
namespace BranoNia {
	/// <summary>
	/// A plain integer/string pair with no change notification, unlike ChannelDataObs.
	/// </summary>
	public class ComboItemEntry {
		public int k { get; set; }
		public string v { get; set; }
	}

	public class ChannelDataObs : ObservableBase {
		private bool _enabled;
		public bool Enabled {
			get { return this._enabled; }
			set { this.Set(ref this._enabled, value); }
		}

		private int _id;
		public int ID {
			get { return this._id; }
			set { this.Set(ref this._id, value); }
		}

		private string _name;
		public string Name {
			get { return this._name; }
			set { this.Set(ref this._name, value); }
		}

		private bool _bigEndian;
		public bool BigEndian {
			get { return this._bigEndian; }
			set { this.Set(ref this._bigEndian, value); }
		}

		private bool _hasSign;
		public bool HasSign {
			get { return this._hasSign; }
			set { this.Set(ref this._hasSign, value); }
		}

		private double _scale;
		public double Scale {
			get { return this._scale; }
			set { this.Set(ref this._scale, value); }
		}

		private double _shift;
		public double Shift {
			get { return this._shift; }
			set { this.Set(ref this._shift, value); }
		}

		private string _numByteStr;
		public string NumByteStr {
			get { return this._numByteStr; }
			set { this.Set(ref this._numByteStr, value); }
		}

		private string _color;
		public string Color {
			get { return this._color; }
			set { this.Set(ref this._color, value); }
		}

	} // end of class: ChannelDataObs
}
