/*
 * Renders a single page of a song's file, either a PDF page or an image, as a WPF bitmap, and
 * reports the zoom used. PDF files are opened through PdfLibrary and their document ids are
 * remembered per SongFile so later pages can reuse them. Clear releases those documents. PDF pages
 * are scaled down to fit a fixed 900×1200 area and are never enlarged, while images are returned
 * at their own size. Failures return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelbeVel
{
	public class SinglePageRenderer
	{
		protected FileManager			_fileManager;
		protected int					_width, _height;
		protected System.Drawing.Point	_screenSize;

		protected double				_zoomX, _zoomY;

		/// <summary>
		/// Remembers the document id of each PDF loaded through LoadPdf so Clear can release it.
		/// </summary>
		protected Dictionary<SongFile, int>		_documentIdMap			= new Dictionary<SongFile, int> ();

		public SinglePageRenderer () {
			_fileManager = new FileManager ();
			_width = 900;
			_height = 1200;
			_screenSize.X = _width;
			_screenSize.Y = _height;
		}

	    public void Clear () {
	        foreach (var keypair in _documentIdMap) {
	            SongFile file = keypair.Key;

	            if (file.DocumentId >= 0) {
	                PdfLibrary.ClearDocument(file);
	                // -3 marks the file as closed, so a later render will load it again.
	                file.DocumentId = -3;
	            }
	        }

            _documentIdMap.Clear ();
	    }

		public BitmapSource RenderPage (Song song, SongFile file, int page, out Point outZoom) {
			if (file.IsPdf) {
				return RenderPdfPage (song, file, page, out outZoom);
			} else if (file.IsImage) {
				return RenderImage (song, file, page, out outZoom);
			}
			outZoom = new Point ();
			return null;
		}

		protected void GetZoom (PageInfo info, NPointF size) {
			double zoomXP = size.X > _width ? _width : size.X;
			double zoomYP = size.Y > _height ? _height : size.Y;

			// Uses one factor for both axes to fit inside 900×1200 without enlarging. A 1800×1200
			// page gives min(0.5, 1) = 0.5, and a 600×800 page gives 1.
			_zoomX = _zoomY = Math.Min (zoomXP / size.X, zoomYP / size.Y);
		}

		public BitmapSource RenderPdfPage (Song song, SongFile file, int page, out Point outZoom) {
			outZoom = new Point ();

            int documentId = file.DocumentId;
			if (file.DocumentId < 0) {
				// A stored id is reused only when the file has no valid id of its own; otherwise
				// the PDF is loaded again.
				if (!_documentIdMap.TryGetValue (file, out documentId) || documentId < 0) {
					bool needPassword = false;
					documentId = LoadPdf (file, song, ref needPassword, file.Password);
					if (documentId < 0)
						return null;
				}
				file.DocumentId = documentId;
			}

			try {
				PageInfo info = song.GetPageInfo (page);
				NPointF temp = _fileManager.GetPageSize (info, _screenSize);

				if (temp == null)
					return null;

				GetZoom (info, temp);
				outZoom.X = this._zoomX;
				outZoom.Y = this._zoomY;

				double doubleWidth  = (temp.X) * this._zoomX; // extraWidth
				double doubleHeight = (temp.Y) * this._zoomY; // extraHeight
				int width  = (int)doubleWidth;
				int height = (int)doubleHeight;

					WriteableBitmap entry = null;
					IntPtr memPtr = IntPtr.Zero;
					int size = 0;
					PdfLibrary.RenderBitmap (file, file.GetPage (info.RelativePage),
						this._zoomX, this._zoomY, info.Rotation, 0, 0, width, height,
						false, (int)doubleWidth, (int)doubleHeight, out size, out memPtr);

					if (memPtr != IntPtr.Zero && size > 0) {
						// Jump through a few hoops, but PinnedHandle is slow to work with :^P
						byte[] buffer = new byte[size];
						// Copies the native pixels into a managed array so the native buffer can
						// be freed at once, before the bitmap is built.
						Marshal.Copy (memPtr, buffer, 0, size);
						PdfLibrary.FreeMemory (ref memPtr);

						entry = WriteableBitmapExt.New (width, height);
						entry.WritePixels (new Int32Rect (0, 0, width, height), buffer, Rgb24.Stride(width), 0);
						// Freezing makes the bitmap read-only and usable from other threads.
						entry.Freeze ();
						return entry;
					}
				return null;
			}
			catch (Exception ) { }
			return null;
		}

		public int LoadPdf (SongFile file, Song song, ref bool needPassword, string password) {
			string path = file.Path;
			if (!file.Exists)
				return -1;

			int num = -1;
			try {
				num = PdfLibrary.LoadPdf (path, true, ref needPassword, password, false);
			} catch (Exception ) { }
			// -1 means the load failed (including a missing file). When the library reports that a
			// password is needed, -4 is returned instead so callers can tell the two apart.
			if (num == -1) {
				if (needPassword) {
					return -4;
				}
			}

			if (num >= 0) {
				_documentIdMap [file] = num;
				file.DocumentId = num;
			}
			return num;
		}

		public BitmapSource RenderImage (Song song, SongFile groupFile, int page, out Point outZoom) {
			outZoom = new Point ();

			string path = groupFile.Path;
			if (!groupFile.Exists)
				return null;

			outZoom.X = 1.0;
			outZoom.Y = 1.0;

			WriteableBitmap writeableBitmap;
			try {
				PageInfo info = song.GetPageInfo (page);

				try {
					BitmapImage bi = new BitmapImage ();
					bi.BeginInit ();
					bi.UriSource = new Uri (path);
					bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
					// OnLoad decodes the whole image at EndInit, so the file is not held open
					// afterwards.
					bi.CacheOption = BitmapCacheOption.OnLoad;
					bi.EndInit ();

					writeableBitmap = new WriteableBitmap (new FormatConvertedBitmap (bi, PixelFormats.Rgb24, null, 0));
					if (info.Rotation != 0)
						writeableBitmap = writeableBitmap.Rotate (info.Rotation);
				} catch (Exception ) {
					// Backup attempt in case above hit a problem
					BitmapImage bi = new BitmapImage ();
					bi.BeginInit ();
					bi.UriSource = new Uri (path);
					bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
					// The fallback uses the default caching but otherwise repeats the same steps;
					// a failure here goes to the outer catch and gives null.
					bi.CacheOption = BitmapCacheOption.Default;
					bi.EndInit ();

					writeableBitmap = new WriteableBitmap (new FormatConvertedBitmap (bi, PixelFormats.Rgb24, null, 0));
					if (info.Rotation != 0)
						writeableBitmap = writeableBitmap.Rotate (info.Rotation);
				}
			}
			catch (Exception ) {
				return null;
			}
			return writeableBitmap;
		}
	}
}
