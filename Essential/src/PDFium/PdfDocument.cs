/*
 * Wraps the PDFium native library. Documents are loaded from bytes, pages are opened from a
 * document, and a renderer owns a native bitmap: pages are drawn into it and its pixels are then
 * copied out with their row stride. The static constructor must load the native module and
 * initialize the library before any document is created. Native calls are made inside the shared
 * PDFiumLock. Each wrapper owns the native handle it created, releases it in Dispose and zeroes it
 * so that a repeated Dispose does nothing further.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace PDFium
{
	/// <summary>Provides access to a PDF document.</summary>
	public class PdfDocument: Component {

		/// <summary>
		/// Shared by PdfDocument, PdfPage and PdfRenderer, which take it around their native calls
		/// so threads enter the library one at a time.
		/// </summary>
		public static object PDFiumLock = new object();

		/// <summary>The file name of the document. This only has a value if the document was opened using a file path.</summary>
		public string FileName { get; private set; }

		/// <summary>
		/// Native document handle, where IntPtr.Zero means none is open. It is public so PdfPage
		/// can load pages from it, and Dispose sets it back to zero.
		/// </summary>
		public IntPtr _documentPtr = IntPtr.Zero;

		/// <summary>Keeps the document's bytes pinned: the library reads them until the document is closed.</summary>
		GCHandle _dataHandle;

		//================================================================================
		// Construction
		//================================================================================
		#region Construction

		const string dllName = "pdfium";
		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		static PdfDocument() {
			lock (PDFiumLock) {

			//Set up the DLL
			if (PDFiumInitializerHolder.initializer == null) {
				// Preloads the module from the x86 or x64 folder next to the entry assembly,
				// chosen by pointer size (4 bytes means a 32-bit process), so that the later
				// DllImport calls by name can bind to the module already in the process.
				if (OperatingSystem.IsWindows()) LoadLibrary(Path.ChangeExtension(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), IntPtr.Size == 4 ? "x86" : "x64",  dllName), "dll"));
				// The imports name "pdfium.dll"; elsewhere than Windows that is libpdfium.
				NativeLibrary.SetDllImportResolver(typeof(PdfDocument).Assembly, (name, assembly, searchPath) =>
					name.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase) ? NativeLibrary.Load(dllName, assembly, searchPath) : IntPtr.Zero);
				// Constructing the initializer calls FPDF_InitLibrary, and storing it in the
				// holder keeps that from being repeated.
				PDFiumInitializerHolder.initializer = new PDFiumInitializer();
			}
			}
		}

		/// <summary>Initializes a new document from a file.</summary>
		/// <param name="path">The path to the document file.</param>
		public PdfDocument(string path) {
			lock (PDFiumLock) {
				// The whole file is read into memory and handed to the library as bytes; FileName
				// is set only after the load succeeds.
				using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
					var data_buf = new byte[fs.Length];
					fs.Read(data_buf, 0, (int)fs.Length);
					_dataHandle = GCHandle.Alloc(data_buf, GCHandleType.Pinned);
					_documentPtr = PInvoke.FPDF_LoadMemDocument(data_buf, data_buf.Length, null);
				}
			}
			
			// A zero handle means the library could not load the data, and whatever the cause it
			// surfaces as FileNotFoundException.
			if (_documentPtr == IntPtr.Zero) {
				throw new FileNotFoundException();
			}
			
			FileName = path;
		}

		public PdfDocument(byte[] data_buf) {
			lock (PDFiumLock) {
				_dataHandle = GCHandle.Alloc(data_buf, GCHandleType.Pinned);
				_documentPtr = PInvoke.FPDF_LoadMemDocument(data_buf, data_buf.Length, null);
			}
			if (_documentPtr == IntPtr.Zero) {
				throw new FileNotFoundException();
			}
			FileName = null;
		}


		#endregion

		bool _disposed = false;
		/// <summary>Releases unmanaged and – optionally – managed resources</summary>
		/// <param name="disposing">
		///     <c>true</c> to release both managed and unmanaged resources;
		///     <c>false</c> to release only unmanaged resources.
		/// </param>
		protected override void Dispose(bool disposing) {
			if (!_disposed) {
				if (_documentPtr != IntPtr.Zero) {
					// The finally clears the handle even if closing throws, so a later Dispose
					// will not try to close it again.
					try {
						lock (PDFiumLock) {
							PInvoke.FPDF_CloseDocument(_documentPtr);
						}
					} finally {
						_documentPtr = IntPtr.Zero;
					}
				}
				if (_dataHandle.IsAllocated) {
					_dataHandle.Free();
				}
				
				_disposed = true;
			}
			base.Dispose(disposing);
		}

		//================================================================================
		// Pages
		//================================================================================
		#region Pages

		/// <summary>Gets a page from the document.</summary>
		/// <param name="pageNum">The page number to retrieve (zero-based).</param>
		/// <returns>The page.</returns>
		public PdfPage GetPage(int pageNum) {
			// Each call loads a new native page that the caller owns and disposes; pages are not
			// cached.
			return new PdfPage(this, pageNum);
		}
		#endregion

		//================================================================================
		// Misc
		//================================================================================
		#region Misc

		/// <summary>Gets the number of pages in the document.</summary>
		public int GetPageCount() {
			lock (PDFiumLock) {
				return PInvoke.FPDF_GetPageCount(_documentPtr);
			}
		}

		#endregion
	}

	/// <summary>
	/// Wraps one loaded page handle and keeps its document referenced, so the document stays
	/// reachable while the page is.
	/// </summary>
	public class PdfPage: Component
	{
		IntPtr PagePtr = IntPtr.Zero;
		PdfDocument _document;

		bool _disposed = false;

		public PdfPage(PdfDocument document, int pageNum) {
			this._document = document;
			lock (PdfDocument.PDFiumLock) {
				// A zero handle, for example from a pageNum outside 0..GetPageCount()-1, makes the
				// constructor throw.
				this.PagePtr = PInvoke.FPDF_LoadPage(document._documentPtr, pageNum);
			}
			if (this.PagePtr == IntPtr.Zero) {
				throw new Exception();
			}
		}

		protected override void Dispose(bool disposing) {
			if (!_disposed) {
				if (PagePtr != IntPtr.Zero) {
					lock (PdfDocument.PDFiumLock) {
						PInvoke.FPDF_ClosePage(PagePtr);
						PagePtr = IntPtr.Zero;
					}
				}
				_disposed = true;
			}
			base.Dispose(disposing);
		}

		Essential.CompatibilityTypes.Size? CachedSize = null;
		/// <summary>Gets the size, in points, of the page.</summary>
		public Essential.CompatibilityTypes.Size Size {
			get {
				if (!CachedSize.HasValue) {
					lock (PdfDocument.PDFiumLock) {
						// Width and height come from the library in points and are fetched once;
						// later reads return the cached value.
						this.CachedSize = new Essential.CompatibilityTypes.Size(PInvoke.FPDF_GetPageWidth(this.PagePtr), PInvoke.FPDF_GetPageHeight(this.PagePtr));
					}
				}
				return this.CachedSize.Value;
			}
		}


		/// <summary>
		/// Renders into a fresh bitmap the size of outputBounds_px: fills it with backgroundColor,
		/// draws the page into each destination rect after shifting it by
		/// -outputBounds_px.Location, and returns the pixels with their stride. Example: with
		/// bounds at (100,200) sized 50x50, a destination at (110,210) is drawn at (10,10) in the
		/// bitmap.
		/// </summary>
		public (byte[], int) CreateBitmapBuffer(Essential.CompatibilityTypes.Rect outputBounds_px, Essential.CompatibilityTypes.Rect[] destinationRectArray_px, PdfRenderBitmapFormat bitmapFormat, Essential.CompatibilityTypes.Color backgroundColor, PdfRenderOptions options, int orientation, bool isCheap = false) {
			using (var renderer = new PdfRenderer(outputBounds_px.Size, bitmapFormat, options)) {
				renderer.Clear(backgroundColor);
				renderer.DrawPage(this, outputBounds_px.Location, destinationRectArray_px, orientation, isCheap);
				return renderer.CreateBitmapBuffer();
			}
		}
		public void _renderInPdfBitmap(IntPtr pdfBitmap, Essential.CompatibilityTypes.Rect destinationRect_px, PdfRenderOptions options, int orientation, bool isCheap = false) {
			lock (PdfDocument.PDFiumLock) {
				// Rect coordinates are truncated to ints, so X = 10.7 draws from pixel 10.
				PInvoke.FPDF_RenderPageBitmap(pdfBitmap, PagePtr, (int)destinationRect_px.X, (int)destinationRect_px.Y, (int)destinationRect_px.Width, (int)destinationRect_px.Height, orientation, options);
			}
		}
	}


	/// <summary>
	/// Owns one fixed-size native bitmap. The order of use is: clear it, draw one or more pages,
	/// copy the pixels out, then dispose to free the bitmap.
	/// </summary>
	public class PdfRenderer: Component {

		Essential.CompatibilityTypes.Size BitmapSize_px;

		IntPtr PdfBitmapPtr = IntPtr.Zero;
		readonly PdfRenderOptions RenderOptions;

		//================================================================================
		// Construction
		//================================================================================
		#region Construction

		public PdfRenderer(Essential.CompatibilityTypes.Size bitmapSize_px, PdfRenderBitmapFormat bitmapFormat, PdfRenderOptions options = PdfRenderOptions.None) {
			lock (PdfDocument.PDFiumLock) {
				// Passing IntPtr.Zero and stride 0 leaves allocation of the pixel memory to the
				// library.
				this.PdfBitmapPtr = PInvoke.FPDFBitmap_CreateEx((int)bitmapSize_px.Width, (int)bitmapSize_px.Height, bitmapFormat, IntPtr.Zero, 0);
			}
			if (this.PdfBitmapPtr == IntPtr.Zero) {
				throw new Exception();
			}
			BitmapSize_px = bitmapSize_px;
			RenderOptions = options;
			// A new bitmap starts out opaque white.
			this.Clear();
		}

		#endregion

		//================================================================================
		// Drawing
		//================================================================================
		#region Drawing

		public void Clear() {
			this.Clear(new Essential.CompatibilityTypes.Color { A = 255, R = 255, G = 255, B = 255 });
		}

		public void Clear(Essential.CompatibilityTypes.Color fillColor) {
			// Packs the color as 0xAARRGGBB, so opaque white becomes 0xFFFFFFFF.
			var color = (uint)((fillColor.A << 24) | (fillColor.R << 16) | (fillColor.G << 8) | (fillColor.B << 0));
			lock (PdfDocument.PDFiumLock) {
				PInvoke.FPDFBitmap_FillRect(this.PdfBitmapPtr, 0, 0, (int)BitmapSize_px.Width, (int)BitmapSize_px.Height, color);
			}
		}


		/// <summary>Draws a page onto the bitmap. This can be called repeatedly to draw several pages onto a single bitmap.</summary>
		/// <param name="page">The page to draw.</param>
		/// <param name="boundsOrigin_px">The location in the bitmap of the top-left corner of the region to which the page will be drawn, in pixels.</param>
		/// <param name="destinationRectangleArray_px">The array of rectangles describing the region to which the page will be drawn, in pixels. (-boundsOrigin.X, -boundsOrigin.Y) will be added to the origin of each rect prior to drawing.</param>
		/// <param name="orientation">Counter-clockwise rotation</param>
		public void DrawPage(PdfPage page, Essential.CompatibilityTypes.Point boundsOrigin_px, Essential.CompatibilityTypes.Rect[] destinationRectArray_px, int orientation, bool isCheap = true) {

			// Only the origin is used from this rect: each destination is moved by -origin so that
			// it is expressed in bitmap pixels.
			var bounds_px = new Essential.CompatibilityTypes.Rect(boundsOrigin_px, BitmapSize_px);

			foreach (var destinationRect_px in destinationRectArray_px.Select(rect => {
				var r = rect;
				r.Offset(-bounds_px.X, -bounds_px.Y);
				return r;
			})) {
				this.DrawPage(page, destinationRect_px, orientation, isCheap);
			}
		}

		/// <summary>Draws a page onto the bitmap. This can be called repeatedly to draw several pages onto a single bitmap.</summary>
		/// <param name="page">The page to draw.</param>
		/// <param name="destinationRect_px">The region to which the page will be drawn, in pixels</param>
		/// <param name="orientation">Counter-clockwise rotation</param>
		public void DrawPage(PdfPage page, Essential.CompatibilityTypes.Rect destinationRect_px, int orientation, bool isCheap = true) {
			lock (PdfDocument.PDFiumLock) {

				// Bitmap area in its own pixel coordinates; destinations wholly outside it are
				// skipped without calling the library.
				var renderBounds_px = new Essential.CompatibilityTypes.Rect(new Essential.CompatibilityTypes.Point(0,0), BitmapSize_px);
				try {
					if (renderBounds_px.IntersectsWith(destinationRect_px)) {
						// _renderInPdfBitmap takes PDFiumLock again, and because Monitor locks are
						// re-entrant the nested lock on the same thread does not block.
						page._renderInPdfBitmap(this.PdfBitmapPtr, destinationRect_px, this.RenderOptions, orientation, isCheap);
					}
				}
				catch(Exception ___) {
					throw;
				}
				
				GC.Collect();
			}
		}
		public (byte[], System.Int32) CreateBitmapBuffer() {
			lock (PdfDocument.PDFiumLock) {
				try {
					// Stride is the number of bytes per row and can exceed width times bytes per
					// pixel, so callers must step rows by it: row y starts at y * stride.
					var stride = PInvoke.FPDFBitmap_GetStride(PdfBitmapPtr);
					var buffer = new byte[stride * (int)BitmapSize_px.Height];
					// Copies the pixels into managed memory, so the returned array stays valid
					// after the renderer is disposed.
					Marshal.Copy(PInvoke.FPDFBitmap_GetBuffer(this.PdfBitmapPtr), buffer, 0, buffer.Length);
	
					return (buffer, stride);
				}
				catch(System.OutOfMemoryException _) {
					throw;
				}
				catch(Exception _) {
					throw;
				}
				finally {
					GC.Collect();
				}
			}
		}


		#endregion

		protected override void Dispose(bool disposing) {
			lock (PdfDocument.PDFiumLock) {
				// Zeroing the pointer lets Dispose run again without destroying the bitmap twice.
				if (this.PdfBitmapPtr != IntPtr.Zero) {
					PInvoke.FPDFBitmap_Destroy(this.PdfBitmapPtr);
					this.PdfBitmapPtr = IntPtr.Zero;
				}
			}
			base.Dispose(disposing);
		}
	}

}
