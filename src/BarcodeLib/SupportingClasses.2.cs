namespace BarcodeLib
{
	/// <summary>
	/// Alignment options for text
	/// </summary>
	public enum AlignmentPositions{ 
		/// <summary>
		/// Centers the text in the image/label
		/// </summary>
		CENTER,
		/// <summary>
		/// Aligns the text to the left of the image/label.
		/// </summary>
		LEFT, 
		/// <summary>
		/// Aligns the text to the right of the image/label
		/// </summary>
		RIGHT
	}

	/// <summary>
	/// Location options for label
	/// </summary>
	public enum LabelPositions {
		/// <summary>
		/// Label appears above barcode, aligned to the left
		/// </summary>
		TOPLEFT, 
		/// <summary>
		/// Label appears above barcode, aligned in the center
		/// </summary>
		TOPCENTER, 
		/// <summary>
		/// Label appears above barcode, aligned to the right
		/// </summary>
		TOPRIGHT, 
		/// <summary>
		/// Label appears below barcode, aligned to the left
		/// </summary>
		BOTTOMLEFT, 
		/// <summary>
		/// Label appears below barcode, aligned in the center
		/// </summary>
		BOTTOMCENTER, 
		/// <summary>
		/// Label appears below barcode, aligned to the right
		/// </summary>
		BOTTOMRIGHT
	}

	/// <summary>
	/// Output file type
	/// </summary>
	public enum SaveTypes{
		/// <summary>
		/// A JPG file
		/// </summary>
		JPG, 
		/// <summary>
		/// A BMP file
		/// </summary>
		BMP, 
		/// <summary>
		/// A PNG file
		/// </summary>
		PNG, 
		/// <summary>
		/// A GIF file
		/// </summary>
		GIF,  
		/// <summary>
		/// A TIFF file
		/// </summary>
		TIFF,  
		/// <summary>
		/// Undefined
		/// </summary>
		UNSPECIFIED }
}
