/*
 * Stores the descriptive attributes of one vehicle as plain properties that XmlSerializer writes
 * as child elements. Model is written under the element name "ModelId". Year is left out when it
 * is 0. Colors are nested as "Color" items inside one "Colors" element.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace LPRCore.Properties
{
	public class VehicleInformation
	{
		/// <summary>Initializes a new instance of the <see cref="VehicleInformation"/> class.</summary>
		public VehicleInformation()
		{
		}

		string iVehicleType;
		[Category("Vehicle Attributes")]
		[Description("The classification of the vehicle.")]
		[XmlElement("VehicleType", IsNullable=false)]
		public string VehicleType
		{
			get { return iVehicleType; }
			set { iVehicleType = value; }
		}

		string iMake;
		[Category("Vehicle Attributes")]
		[Description("The manufacturer of the vehicle.")]
		[XmlElement("Make", IsNullable=false)]
		public string Make
		{
			get { return iMake; }
			set { iMake = value; }
		}

		string iModel;
		[Category("Vehicle Attributes")]
		[Description("The vehicle's model name.")]
		[XmlElement("ModelId", IsNullable=false)]
		public string Model
		{
			get { return iModel; }
			set { iModel = value; }
		}

		/// <summary>
		/// DefaultValue(0) makes XmlSerializer skip the Year element when the year is 0, so 0
		/// stands for an unknown year.
		/// </summary>
		int iYear;
		[Category("Vehicle Attributes")]
		[Description("The model year of the vehicle.")]
		[XmlElement("Year")]
		[DefaultValue(0)]
		public int Year
		{
			get { return iYear; }
			set { iYear = value; }
		}

		/// <summary>
		/// Kept in order of how much of the vehicle each color covers, largest first.
		/// </summary>
		string[] iColors;
		[Category("Vehicle Attributes")]
		[Description("The vehicle colors, in order of most color to less color")]
		[XmlArray("Colors", IsNullable=false)]
		[XmlArrayItem("Color", IsNullable=false)]
		public string[] Colors
		{
			get { return iColors; }
			set { iColors = value; }
		}
	}
}
