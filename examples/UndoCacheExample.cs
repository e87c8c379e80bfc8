using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Gdk;
using FSpot.Utils;

// Runs the undo cache on the photos given: one flip each, then undone
public class UndoCacheExample {
	public static void Main (string [] args)
	{
		UndoCache cache = new UndoCache ();
		cache.UndoStateChanged += delegate (object sender, UndoStateChangedArgs e) {
			Console.WriteLine ("Undo state changed for {0}", e.ChangedFor);
		};

		List<Uri> photos = new List<Uri> ();
		foreach (string path in args) {
			// Uri needs an absolute path, so relative arguments are expanded first.
			Uri uri = new Uri (Path.GetFullPath (path));
			Pixbuf image = new Pixbuf (path);
			cache.InitialiseImage (uri, image, PixbufOrientation.TopLeft, new Cms.Profile ());
			// Flip returns a new mirrored pixbuf, leaving the initial image untouched.
			cache.PushEdit (uri, image.Flip (true));
			photos.Add (uri);
		}

		foreach (Uri uri in cache.ChangedUris ())
			Console.WriteLine ("Changed: {0}", uri);

		foreach (Uri uri in photos) {
			// One pop matches the one push, so this should print False.
			cache.PopEdit (uri);
			Console.WriteLine ("Undo information left for {0}: {1}", uri, cache.ContainsUndoInformationFor (uri));
		}
		cache.Dispose ();
		// The cache closes its temporary files in the background: let it finish before exiting
		Thread.Sleep (1000);
	}
}
