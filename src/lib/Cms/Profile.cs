namespace Cms {
	// A photo's colour profile: the undo cache only stores it and hands it back
	public class Profile {
	}
}
