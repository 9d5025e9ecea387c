/*
 * Wraps the exports of the native renderer library in static methods that the rest of the program
 * calls with a document id or a SongFile. Every wrapper takes a lock on one shared object before
 * calling into the library, so native calls from different threads never run at the same time. A
 * document starts with LoadPdf, which returns the id the other calls take. A negative id makes a
 * wrapper return 0, null or an empty result without calling the library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SelbeVel
{
    public class PdfLibrary
    {
        /// <summary>
        /// This instance serves only as the lock object, since every DllAccess member is static.
        /// </summary>
        private static DllAccess _dll = new DllAccess();
        private class DllAccess
        {
            /// <summary>
            /// Each import uses the cdecl calling convention and binds to the export with the same
            /// name.
            /// </summary>
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetPdfPageCount(int documentId);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetImageWidth(int documentId, int page, int rotation);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetImageHeight(int documentId, int page, int rotation);

            /// <summary>
            /// The result comes back through the two out parameters, a byte count and a pointer to
            /// the pixel data.
            /// </summary>
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void RenderBitmap(int documentId, int pageNum, double zoomX, double zoomY, int rotation,
                int left, int top, int width, int height, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void FreeMemory(ref IntPtr memory);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void ClearCaches();
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int ClearDocument(int documentId);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int ForceClearDocument(int documentId);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int FreeForceLoadedDocument();

            /// <summary>
            /// The file name and password are marshaled as ANSI strings (LPStr), and needPassword
            /// is passed by reference so the library can set it.
            /// </summary>
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int LoadPdf([MarshalAs(UnmanagedType.LPStr)] String fileName, bool tryrepair, ref bool needPassword, [MarshalAs(UnmanagedType.LPStr)] String password, bool forceLoad);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetMaxFilesToLoad(int filesToLoad);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetMaxMemory(int maxMemory);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetNightMode(bool nightMode);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetPdfLinks(int docId, int page);
            /// <summary>
            /// Takes only an index, so it reads from the link list built by the latest GetPdfLinks
            /// call.
            /// </summary>
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern bool GetPdfLink(int index, out IntPtr arrayPtr);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeletePdfLinks();
        }

        /// <summary>
        /// A negative id gives 0 pages without calling the library.
        /// </summary>
        public static int GetPdfPageCount(int documentId)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetPdfPageCount(documentId);
                }
                else
                    return 0;
            }
        }

        public static int GetPdfPageCount(SongFile file)
        {
            lock (_dll)
            {
                // DocumentId is read inside the lock, so the id and the native call stay together
                // even when another thread runs a wrapper at the same time.
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetPdfPageCount(documentId);
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// For a SongFile whose DocumentId is negative, nothing is rendered.
        /// </summary>
        public static void RenderBitmap(SongFile file, int pageNum, double zoomX, double zoomY, int rotation, int left, int top, 
            int width, int height, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    DllAccess.RenderBitmap(documentId, pageNum, zoomX, zoomY, rotation, left, top, width, height, savePage, bpWidth, bpHeight, out byteCount, out bytes);
                }
                else
                {
                    // A zero count with a zero pointer tells the caller there is no bitmap.
                    byteCount = 0;
                    bytes = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Same as the SongFile overload, but it takes the id directly.
        /// </summary>
        public static void RenderBitmap(int documentId, int pageNum, double zoomX, double zoomY, int rotation, int left, int top,
            int canvasWidth, int canvasHeight, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    DllAccess.RenderBitmap(documentId, pageNum, zoomX, zoomY, rotation, left, top, canvasWidth, canvasHeight, savePage, bpWidth, bpHeight, out byteCount, out bytes);
                }
                else
                {
                    byteCount = 0;
                    bytes = IntPtr.Zero;
                }
            }
        }

        public static void ClearCaches()
        {
            lock (_dll)
            {
                DllAccess.ClearCaches();
            }
        }

        /// <summary>
        /// Returns the library's result, or 0 when the file has no valid id.
        /// </summary>
        public static int ClearDocument(SongFile file)
        {
            {
                lock (_dll)
                {
                    int documentId = file.DocumentId;
                    if (documentId >= 0)
                    {
                        return DllAccess.ClearDocument(documentId);
                    }
                    return 0;
                }

            }
        }
        public static int ClearDocument(int documentId)
        {
            {
                lock (_dll)
                {
                    if (documentId >= 0)
                    {
                        return DllAccess.ClearDocument(documentId);
                    }
                    return 0;
                }

            }
        }

        /// <summary>
        /// Returns the library's result, or 0 when the file has no valid id.
        /// </summary>
        public static int ForceClearDocument(SongFile file)
        {
            {
                lock (_dll)
                {
                    int documentId = file.DocumentId;
                    if (documentId >= 0)
                    {
                        return DllAccess.ForceClearDocument(documentId);
                    }
                    return 0;
                }
            }
        }

        public static void FreeForceLoadedDocument()
        {
            {
                lock (_dll)
                {
                    DllAccess.FreeForceLoadedDocument();
                }
            }
        }

        /// <summary>
        /// The name goes through GetPath first, because the library receives it as an ANSI string.
        /// </summary>
        public static int LoadPdf(string fileName, bool tryrepair, ref bool needPassword, string password, bool forceLoad)
        {
            lock (_dll)
            {
                return DllAccess.LoadPdf(GetPath(fileName), tryrepair, ref needPassword, password, forceLoad);
            }
        }

        /// <summary>
        /// Returns a path that holds only ASCII characters where it can. For example,
        /// "C:\Música\a.pdf" is stripped to "C:\Msica\a.pdf". Because that differs from the input,
        /// the file name taken from the stripped path is used inside the user's application data
        /// folder, and the PDF is copied there.
        /// </summary>
        protected static string GetPath(string fileName)
        {
            // replace non ascii characters
            string replaced = System.Text.RegularExpressions.Regex.Replace(fileName, @"[^\u0000-\u007F]", string.Empty);
            // A path that is already pure ASCII comes out unchanged.
            if (fileName.Equals(replaced))
            {
                return replaced;
            }
            else
            {
                string fn = CommonUtils.GetFileName(replaced);
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cynonix\\MobileSheetsProCompanion", fn);
                // A copy that already exists under that name is reused as it is, without being
                // copied again.
                if (!System.IO.File.Exists(file))
                {
                    try
                    {
                        System.IO.File.Copy(fileName, file);
                    }
                    catch (Exception) {
                        // When the copy fails, the original path is returned instead.
                        return fileName;
                    }
                }
                return file;
            }
        }

        /// <summary>
        /// The page size for the given page and rotation, or 0 for a negative id.
        /// </summary>
        public static int GetImageWidth(SongFile file, int page, int rotation)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetImageWidth(documentId, page, rotation);
                }
                return 0;
            }
        }
        public static int GetImageHeight(SongFile file, int page, int rotation)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetImageHeight(documentId, page, rotation);
                }
                return 0;
            }
        }
        
        
        /// <summary>
        /// The same as the SongFile overloads, but they take the id directly.
        /// </summary>
        public static int GetImageWidth(int documentId, int page, int rotation)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetImageWidth(documentId, page, rotation);
                }
                return 0;
            }
        }
        public static int GetImageHeight(int documentId, int page, int rotation)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetImageHeight(documentId, page, rotation);
                }
                return 0;
            }
        }

        public static void SetNightMode(bool enabled)
        {
            lock (_dll)
            {
                DllAccess.SetNightMode(enabled);
            }
        }

        public static void SetMaxMemory(int bytes)
        {
            lock (_dll)
            {
                DllAccess.SetMaxMemory(bytes);
            }
        }

        /// <summary>
        /// Receives the pointer by reference, as the native export takes it.
        /// </summary>
        public static void FreeMemory(ref IntPtr memory)
        {
            lock (_dll)
            {
                DllAccess.FreeMemory(ref memory);
            }
        }

        /// <summary>
        /// The sequential layout makes the fields map in declaration order onto the native link
        /// record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PdfLinkStruct
        {
            public Int32 type;
            public float left;
            public float top;
            public float right;
            public float bottom;
            public int page;
            /// <summary>
            /// The string is read from a native ANSI char pointer.
            /// </summary>
            [MarshalAsAttribute(UnmanagedType.LPStr)]
            public String fileOrUrl;
        }
        /// <summary>
        /// Returns null for a negative id or when the page has no links; otherwise it returns one
        /// entry for each link.
        /// </summary>
        public static PdfLinkStruct[] GetPdfLinks(SongFile file, int page)
        {
            lock (_dll)
            {
                int docId = file.DocumentId;
                if (docId >= 0)
                {

                    // Builds the native link list for the page and returns how many links it
                    // holds.
                    int arraySize = DllAccess.GetPdfLinks(docId, page);
                    if (arraySize > 0)
                    {
                        PdfLinkStruct[] result = new PdfLinkStruct[arraySize];
                        int structSize = Marshal.SizeOf(typeof(PdfLinkStruct));
                        for (int index = 0; index < arraySize; index++)
                        {
                            IntPtr arrayPos = IntPtr.Zero;
                            // Each entry's pointer is copied into a managed PdfLinkStruct.
                            DllAccess.GetPdfLink(index, out arrayPos);
                            result[index] = (PdfLinkStruct)Marshal.PtrToStructure(arrayPos, typeof(PdfLinkStruct));
                        }
                        // The native list is released only after every entry has been copied. The
                        // lock is held from GetPdfLinks to here, so no other thread can replace
                        // the list partway through.
                        DllAccess.DeletePdfLinks();
                        return result;
                    }
                    else
                        return null;
                }
                return null;
            }
        }

        public static void SetMaxFilesToLoad(int numFiles)
        {
            lock (_dll)
            {
                DllAccess.SetMaxFilesToLoad(numFiles);
            }
        }
    }
}
