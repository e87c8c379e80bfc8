/*
 * Keeps a per-photo undo history of edited images, keyed by URI, and raises UndoStateChanged when
 * the history changes. For each photo, the bottom of a stack holds the base image given to
 * InitialiseImage and the top holds the current edit. PushEdit and PopEdit move that top. Each
 * stacked image is copied, then written as PNG to a delete-on-close temp file on a thread-pool
 * thread, and the in-memory copy is released once the write is done. InitialiseImage must be
 * called for a URI before PushEdit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Gdk;
using Cms;
using FSpot;

namespace FSpot.Utils {
	public class UndoStateChangedArgs : EventArgs {
		public UndoStateChangedArgs (Uri changedFor) { this.ChangedFor = changedFor; }
		public Uri ChangedFor { get; private set; }
	};

	public class UndoCache : IDisposable {
		// A pixbuf that might not be kept in memory as a Pixbuf
		private class CachedPixbuf : IDisposable {
			/// <summary>
			/// Kept only until the background write finishes. GetPixbuf treats a Handle of
			/// IntPtr.Zero as the sign that the copy has been disposed and the file must be read
			/// instead.
			/// </summary>
			private Pixbuf mem_cache;
			private FileStream file_cache;
			/// <summary>
			/// Set by the writer once file_cache is filled, so readers and Dispose wait on it
			/// before touching file_cache.
			/// </summary>
			private ManualResetEvent write_done;

			public CachedPixbuf (Pixbuf image)
			{
				mem_cache = image.Copy ();
				write_done = new ManualResetEvent (false);
				ThreadPool.QueueUserWorkItem (delegate {
					uint timer = Log.DebugTimerStart ("Saving undo information");
 					byte [] buffer = mem_cache.SaveToBuffer ("png");
 					file_cache = File.Create (Path.GetTempFileName(), 4096, FileOptions.DeleteOnClose);
					file_cache.Write (buffer, 0, buffer.Length);
					Log.DebugTimerPrint (timer, "Saving undo information took: {0}");
					// Disposing under the same lock as GetPixbuf stops a reader from copying the
					// pixbuf while it is being released.
					lock (mem_cache) {
						mem_cache.Dispose ();
					}
					write_done.Set ();
				});
			}

			public Pixbuf GetPixbuf ()
			{
				lock (mem_cache) {
					if (mem_cache.Handle != IntPtr.Zero)
						return mem_cache.Copy ();
				}
				write_done.WaitOne (); // Wait for the writer thread to finish if it's gone
				// Rewind, because each earlier read leaves the position at the end of the PNG
				// data.
				file_cache.Seek (0, SeekOrigin.Begin);
				return new Pixbuf (file_cache);
			}

			public void Dispose ()
			{
				// If the write has finished, close the file now, which deletes it. Otherwise
				// closing is handed to a pool thread so that Dispose does not block.
				if (write_done.WaitOne (0))
					file_cache.Dispose ();
				else
					ThreadPool.QueueUserWorkItem (delegate {	
												  write_done.WaitOne (); // Wait for the writer thread to finish if it's gone
												  file_cache.Dispose ();});

			}
		}

		private class PixbufProfilePair {
			public Stack<CachedPixbuf> pixbuf_history;
			public Cms.Profile profile;
			public PixbufOrientation orientation;
			/// <summary>
			/// Set by InitialiseImage and MarkImageSaved and cleared by every push or pop, so it
			/// tracks whether the top image matches the saved one.
			/// </summary>
			public bool on_disc;

			public PixbufProfilePair() { pixbuf_history = new Stack<CachedPixbuf>(); }
		};

		private Dictionary <Uri, PixbufProfilePair> history;
		public event EventHandler<UndoStateChangedArgs> UndoStateChanged;

		public UndoCache() { history = new Dictionary <Uri, PixbufProfilePair>(); }

		public void InitialiseImage (Uri photoUri, Pixbuf baseImage, PixbufOrientation orientation, Cms.Profile profile)
		{
			if (history.ContainsKey (photoUri))
				throw new System.ApplicationException (String.Format("Attempted to initialise the undo cache twice for image {0}", photoUri.AbsolutePath));
			history [photoUri] = new PixbufProfilePair ();
			history [photoUri].profile = profile;
			history [photoUri].orientation = orientation; 
			history [photoUri].pixbuf_history.Push (new CachedPixbuf (baseImage));
			history [photoUri].on_disc = true;
		}

		public void MarkImageSaved (Uri photoUri) { history [photoUri].on_disc = true; }

		public void PushEdit (Uri photoUri, Pixbuf image)
		{
			if (!history.ContainsKey (photoUri)) 
				throw new System.ApplicationException ("Must initialise the undo cache before adding a new edit");

			history [photoUri].pixbuf_history.Push(new CachedPixbuf (image));
			history [photoUri].on_disc = false;
			if (UndoStateChanged != null)
				UndoStateChanged (this, new UndoStateChangedArgs (photoUri));
		}

		public bool ContainsImageFor (Uri uri) { return (history.ContainsKey (uri)); }

		public bool ContainsUndoInformationFor (Uri uri)
		{
			// A count above one means edits sit above the base. For example, a base plus two edits
			// gives 3, which allows two undos.
			return ContainsImageFor (uri) && (history [uri].pixbuf_history.Count > 1);
		}

		public IEnumerable<Uri> ChangedUris ()
		{
			// A photo undone back to its base has no undo information left, so it is skipped even
			// though on_disc is false.
			foreach (Uri uri in history.Keys)
				if (ContainsUndoInformationFor (uri) && !history [uri].on_disc)
					yield return uri;
			yield break;
		}
		public Cms.Profile Profile (Uri uri)
		{
			if (!history.ContainsKey (uri))
				throw new System.Collections.Generic.KeyNotFoundException (String.Format ("Undo cache has not yet been initialised for {0}", uri.AbsolutePath));
			return history [uri].profile;
		}
		public Pixbuf Pixbuf (Uri uri)
		{
			if (!history.ContainsKey (uri))
				throw new System.Collections.Generic.KeyNotFoundException (String.Format ("Undo cache has not yet been initialised for {0}", uri.AbsolutePath));
			return history [uri].pixbuf_history.Peek ().GetPixbuf ();
		}

		public PixbufOrientation Orientation (Uri uri)
		{
			if (!history.ContainsKey (uri))
				throw new System.Collections.Generic.KeyNotFoundException (String.Format ("Undo cache has not yet been initialised for {0}", uri.AbsolutePath));
			return history [uri].orientation;
		}

		public void PopEdit (Uri photoUri)
		{
			// With only the base image stacked the count is 1, so the base can never be popped.
			if (!ContainsUndoInformationFor (photoUri))
				throw new System.Collections.Generic.KeyNotFoundException (String.Format ("No Undo info for image {0}!", photoUri.AbsolutePath));
			history [photoUri].pixbuf_history.Pop().Dispose();
			history [photoUri].on_disc = false;
			if (UndoStateChanged != null)
				UndoStateChanged (this, new UndoStateChangedArgs (photoUri));
		}

		public void Clear (Uri uri)
		{
			if (history.ContainsKey (uri)) {
				// Disposes every stacked image, base included, then removes the URI, which allows
				// InitialiseImage to be called for it again.
				foreach (CachedPixbuf pixbuf in history [uri].pixbuf_history)
					pixbuf.Dispose ();

				history.Remove (uri);
				if (UndoStateChanged != null)
					UndoStateChanged (this, new UndoStateChangedArgs (uri));
			}
		}

		public void Dispose ()
		{
			// Releases each cached image but leaves the dictionary entries in place.
			foreach (PixbufProfilePair pair in history.Values)
				foreach (CachedPixbuf pixbuf in pair.pixbuf_history)
					pixbuf.Dispose ();
		}
	}
}
