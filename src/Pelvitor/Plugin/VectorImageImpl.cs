/*
 * Holds a set of coloured lines with image dimensions and writes them as SVG text, either to a
 * file or to a stream the caller supplies. The file overload opens the file and passes it to the
 * stream overload. If writing fails, the file overload deletes the file. Default line colour and
 * width, with their override flags, are plain state read on each write. Disposal calls
 * ReleaseVectorRep and then disposes the VectorRep.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using pelvitor.plugin;

namespace pelvitor.plugin
{
    public partial class VectorImageImpl : Pelvitor.Plugin.IVectorImage, IDisposable
    {
        private System.Drawing.Color mDefaultLineColor;
        private double mDefaultLineWidth;
        private bool mOverrideLineColor;
        private bool mOverrideLineWidth;
        /// <summary>
        /// The line data written by Save, which refuses to write once its lines are null.
        /// </summary>
        private readonly VectorRep mVectorRep;
        /// <summary>
        /// Written as the svg element's width attribute, and mHeight as its height attribute.
        /// </summary>
        private int mWidth;
        private int mHeight;

        public VectorImageImpl(VectorRep pVectorRep, int pWidth, int pHeight)
        {
            mVectorRep = pVectorRep;
            mWidth = pWidth;
            mHeight = pHeight;
        }

        private unsafe void ReleaseVectorRep()
        {
            mVectorRep.op_Assign(0);
        }

        private unsafe void FinalizeVectorRep()
        {
            mVectorRep.op_Assign(0);
        }

        public virtual Color DefaultLineColor
        {
            get { return mDefaultLineColor; }
            set { mDefaultLineColor = value; }
        }

        public virtual double DefaultLineWidth
        {
            get { return mDefaultLineWidth; }
            set { mDefaultLineWidth = value; }
        }

        public virtual bool OverrideLineColor
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mOverrideLineColor; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mOverrideLineColor = value; }
        }

        public virtual bool OverrideLineWidth
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mOverrideLineWidth; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mOverrideLineWidth = value; }
        }

        public virtual void Save(string pFileName, Pelvitor.Plugin.VectorImageFormat pFormat)
        {
            // File.Create overwrites any existing file, so on failure the catch deletes the
            // partial output instead of leaving it behind.
            FileStream fileStream = File.Create(pFileName);
            try
            {
                Save((Stream)fileStream, pFormat);
            }
            catch (Exception ex)
            {
                // The stream is closed before the delete, because an open handle can block
                // deleting the file.
                fileStream.Close();
                File.Delete(pFileName);
                throw ex;
            }
            fileStream.Close();
        }

        // Writes the lines as SVG; the overrides put the default colour or width on every line.
        public virtual void Save(Stream pStream, Pelvitor.Plugin.VectorImageFormat pFormat)
        {
            if (mVectorRep.lines == null)
            {
                throw new InvalidOperationException("The vector image is released.");
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            // leaveOpen is true, so the caller's stream stays open after writing.
            // UTF8Encoding(false) writes no byte-order mark.
            StreamWriter writer = new StreamWriter(pStream, new UTF8Encoding(false), 1024, true);
            // The invariant culture keeps numbers like 1.5 written with a dot in every locale, as
            // SVG requires.
            writer.WriteLine(string.Format(c, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\">", mWidth, mHeight));
            foreach (VectorRep.Line line in mVectorRep.lines)
            {
                Color color = mOverrideLineColor ? mDefaultLineColor : line.color;
                double width = mOverrideLineWidth ? mDefaultLineWidth : line.width;
                // Each colour channel becomes two hex digits, so R=255, G=0, B=128 gives #FF0080.
                // Alpha is not written.
                writer.WriteLine(string.Format(c, "<line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\" stroke=\"#{4:X2}{5:X2}{6:X2}\" stroke-width=\"{7}\"/>",
                    line.x1, line.y1, line.x2, line.y2, color.R, color.G, color.B, width));
            }
            writer.WriteLine("</svg>");
            // The writer is never disposed, so without this flush, text still in its buffer might
            // not reach the stream.
            writer.Flush();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool pDisposing)
        {
            if (pDisposing)
            {
                // The finally block disposes the VectorRep even if ReleaseVectorRep throws.
                try
                {
                    ReleaseVectorRep();
                }
                finally
                {
                    ((IDisposable)mVectorRep).Dispose();
                }
            }
            else
            {
                // On the finalizer path only FinalizeVectorRep runs, and mVectorRep is not
                // disposed.
                FinalizeVectorRep();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization means the pDisposing false path does not run again after
            // explicit disposal.
            GC.SuppressFinalize(this);
        }
    }
}
