/*
 * Shows the Win32 common open-file dialog through P/Invoke into comdlg32 and returns the chosen
 * path. Show fills an OPENFILENAME struct whose layout mirrors the native one field by field and
 * hands it two caller-owned StringBuilder buffers. When GetOpenFileNameW succeeds, the path is
 * read back from the first buffer; on cancel or error the result is null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MauiClient.ViewModels
{
    internal static class ClassicFileDialog
    {
        // --- Flags ---
        private const int OFN_EXPLORER = 0x00080000;
        /// <summary>
        /// Together with OFN_PATHMUSTEXIST, this makes the dialog itself reject typed names that do
        /// not exist, so a returned path points to an existing file.
        /// </summary>
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        /// <summary>
        /// Keeps the process's current directory unchanged after the user browses, so relative
        /// paths elsewhere keep resolving as before.
        /// </summary>
        private const int OFN_NOCHANGEDIR = 0x00000008;

        /// <summary>
        /// Sequential layout with Unicode charset makes each string field marshal as a UTF-16
        /// pointer, matching the W entry point. The field order must stay exactly as the native
        /// struct or the call reads garbage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OPENFILENAME
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            /// <summary>
            /// A StringBuilder marshals as a writable native buffer, which is how the dialog hands
            /// the selected path back.
            /// </summary>
            public StringBuilder lpstrFile;
            public int nMaxFile;
            public StringBuilder lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileName(ref OPENFILENAME ofn);

        [DllImport("comdlg32.dll")]
        private static extern int CommDlgExtendedError();

        /// <summary>
        /// Opens the classic Windows file picker and returns the selected full path (or null if cancelled).
        /// </summary>
        public static string Show(string title = "בחר קובץ (PDF/DOCX)", IntPtr owner = default)
        {
            // Filter: "Caption\0Pattern\0" ... double-\0 at end
            string filter =
                "PDF או Word\0*.pdf;*.docx\0" +
                "כל הקבצים\0*.*\0" +
                "\0";

            // Capacity 1024 is passed as nMaxFile. A selection longer than that makes the call
            // return false, which ends up as null.
            var buffer = new StringBuilder(1024); // receives selected file path
            var titleBuffer = new StringBuilder(256);

            // lStructSize must equal the marshaled size, or the native call rejects the struct.
            var ofn = new OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<OPENFILENAME>(),
                hwndOwner = owner, // leave IntPtr.Zero; comdlg32 handles it fine
                hInstance = IntPtr.Zero,

                lpstrFilter = filter,
                lpstrCustomFilter = IntPtr.Zero,
                nMaxCustFilter = 0,
                nFilterIndex = 1,

                lpstrFile = buffer,
                nMaxFile = buffer.Capacity,
                lpstrFileTitle = titleBuffer,
                nMaxFileTitle = titleBuffer.Capacity,

                lpstrInitialDir = null,
                lpstrTitle = title,

                Flags = OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR,

                nFileOffset = 0,
                nFileExtension = 0,
                lpstrDefExt = null,
                lCustData = IntPtr.Zero,
                lpfnHook = IntPtr.Zero,
                lpTemplateName = null,
                pvReserved = IntPtr.Zero,
                dwReserved = 0,
                FlagsEx = 0
            };

            // True only when the user confirms a file.
            if (GetOpenFileName(ref ofn))
                return buffer.ToString();

            // The extended error code is read but not returned, so a cancel and a failure both
            // come out as null to the caller.
            CommDlgExtendedError();
            return null;
        }
    }
}
