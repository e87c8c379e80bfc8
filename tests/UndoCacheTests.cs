/*
 * NUnit tests of UndoCache, each run on a fresh cache whose UndoStateChanged events are collected
 * as the Uris they name. They check that an initialised image keeps its pixels, profile and
 * orientation, even after the background write of undo information. They check that pushing and
 * popping an edit, marking a photo saved and clearing it change the undo state and raise events.
 * They also check that calls made in the wrong order, or for an unknown Uri, throw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Gdk;
using NUnit.Framework;

namespace FSpot.Utils.Tests {
	[TestFixture]
	public class UndoCacheTests {
		private Uri uri = new Uri ("file:///photos/a.jpg");
		private UndoCache cache;
		private List<Uri> events;

		/// <summary>
		/// Builds a 4 by 3 RGB image with 8 bits per sample and no alpha, filled with one colour
		/// given as 0xRRGGBBAA; the alpha byte is unused.
		/// </summary>
		private static Pixbuf Image (uint rgba)
		{
			Pixbuf image = new Pixbuf (Colorspace.Rgb, false, 8, 4, 3);
			image.Fill (rgba);
			return image;
		}

		private static void AssertSamePixels (Pixbuf expected, Pixbuf actual)
		{
			// Compares the PNG encodings rather than the objects, so two distinct pixbufs with the
			// same pixels pass.
			Assert.AreEqual (expected.SaveToBuffer ("png"), actual.SaveToBuffer ("png"));
		}

		private void InitialiseAndEdit ()
		{
			// The original and the edit have different colours, so a test can tell which one the
			// cache returns.
			cache.InitialiseImage (uri, Image (0x11223300), PixbufOrientation.TopLeft, null);
			cache.PushEdit (uri, Image (0xaabbcc00));
		}

		[SetUp]
		public void SetUp ()
		{
			cache = new UndoCache ();
			events = new List<Uri> ();
			cache.UndoStateChanged += delegate (object sender, UndoStateChangedArgs args) { events.Add (args.ChangedFor); };
		}

		[TearDown]
		public void TearDown ()
		{
			// Disposing after each test stops one cache's temporary files from carrying over into
			// the next test.
			cache.Dispose ();
		}

		[Test]
		public void InitialiseImageKeepsWhatWasGiven ()
		{
			Cms.Profile profile = new Cms.Profile ();
			StringWriter log = new StringWriter ();
			TextWriter console = Console.Out;
			// The synchronized writer lets the background write log from another thread while the
			// test polls the text.
			Console.SetOut (TextWriter.Synchronized (log));
			try {
				cache.InitialiseImage (uri, Image (0x11223300), PixbufOrientation.RightTop, profile);
				AssertSamePixels (Image (0x11223300), cache.Pixbuf (uri));
				// Read it again once the background write to the temporary file is done
				for (int i = 0; i < 500 && !log.ToString ().Contains ("took"); i++)
					Thread.Sleep (10);
				Thread.Sleep (100); // the writer frees its memory copy after logging
			} finally {
				// Restores the real console even if an assertion fails, so later tests still print
				// normally.
				Console.SetOut (console);
			}
			StringAssert.Contains ("Saving undo information took: ", log.ToString ());
			AssertSamePixels (Image (0x11223300), cache.Pixbuf (uri));
			Assert.AreSame (profile, cache.Profile (uri));
			Assert.AreEqual (PixbufOrientation.RightTop, cache.Orientation (uri));
			Assert.IsTrue (cache.ContainsImageFor (uri));
			// Initialising alone leaves nothing to undo and no photo counted as changed.
			Assert.IsFalse (cache.ContainsUndoInformationFor (uri));
			CollectionAssert.IsEmpty (cache.ChangedUris ());
		}

		[Test]
		public void PushEditRecordsTheEdit ()
		{
			InitialiseAndEdit ();
			// Exactly one event is raised across initialising and one push.
			CollectionAssert.AreEqual (new Uri [] { uri }, events);
			Assert.IsTrue (cache.ContainsUndoInformationFor (uri));
			CollectionAssert.AreEqual (new Uri [] { uri }, cache.ChangedUris ());
			AssertSamePixels (Image (0xaabbcc00), cache.Pixbuf (uri));
		}

		[Test]
		public void PopEditUndoesTheEdit ()
		{
			InitialiseAndEdit ();
			cache.PopEdit (uri);
			// Two events in all after initialising, one push and one pop.
			Assert.AreEqual (2, events.Count);
			Assert.IsFalse (cache.ContainsUndoInformationFor (uri));
			AssertSamePixels (Image (0x11223300), cache.Pixbuf (uri));
		}

		[Test]
		public void MarkImageSavedLeavesChangedUris ()
		{
			InitialiseAndEdit ();
			cache.MarkImageSaved (uri);
			// Marking a photo saved takes it out of ChangedUris even though its edit was never
			// undone.
			CollectionAssert.IsEmpty (cache.ChangedUris ());
		}

		[Test]
		public void ClearForgetsThePhoto ()
		{
			InitialiseAndEdit ();
			cache.Clear (uri);
			// Two events in all after initialising, one push and one clear.
			Assert.AreEqual (2, events.Count);
			Assert.IsFalse (cache.ContainsImageFor (uri));
		}

		[Test]
		public void MisuseThrows ()
		{
			Uri other = new Uri ("file:///photos/b.jpg");
			// Pushing before initialising throws ApplicationException, as does initialising the
			// same Uri twice. Popping with no edit and reading an unknown Uri throw
			// KeyNotFoundException.
			Assert.Throws<ApplicationException> (delegate { cache.PushEdit (uri, Image (0)); });
			cache.InitialiseImage (uri, Image (0), PixbufOrientation.TopLeft, null);
			Assert.Throws<ApplicationException> (delegate { cache.InitialiseImage (uri, Image (0), PixbufOrientation.TopLeft, null); });
			Assert.Throws<KeyNotFoundException> (delegate { cache.PopEdit (uri); });
			Assert.Throws<KeyNotFoundException> (delegate { cache.Pixbuf (other); });
			Assert.Throws<KeyNotFoundException> (delegate { cache.Profile (other); });
			Assert.Throws<KeyNotFoundException> (delegate { cache.Orientation (other); });
		}
	}
}
