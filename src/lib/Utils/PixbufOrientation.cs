namespace FSpot.Utils {
	// A photo's orientation, numbered as in EXIF
	public enum PixbufOrientation {
		/// <summary>
		/// No member is 0, so default values match no name.
		/// </summary>
		TopLeft = 1,
		TopRight = 2,
		BottomRight = 3,
		BottomLeft = 4,
		LeftTop = 5,
		RightTop = 6,
		RightBottom = 7,
		LeftBottom = 8
	}
}
