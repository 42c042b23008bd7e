using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using pelvitor.plugin;

namespace pelvitor.plugin
{
    public partial class VectorImageImpl : Pelvitor.Plugin.IVectorImage, IDisposable
    {
        private System.Drawing.Color mDefaultLineColor;
        private double mDefaultLineWidth;
        private bool mOverrideLineColor;
        private bool mOverrideLineWidth;
        private readonly vl mVectorRep;
        private int mWidth;
        private int mHeight;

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
            // An existing file at this path is overwritten, and if saving fails it is deleted
            // rather than restored.
            FileStream fileStream = File.Create(pFileName);
            try
            {
                Save((Stream)fileStream, pFormat);
            }
            catch (Exception ex)
            {
                // Close before deleting, because an open handle on the file would make File.Delete
                // fail.
                fileStream.Close();
                File.Delete(pFileName);
                throw ex;
            }
            fileStream.Close();
        }

        public virtual void Save(Stream pStream, Pelvitor.Plugin.VectorImageFormat pFormat) { throw new NotImplementedException(); }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool d)
        {
            if (d)
            {
                // The finally block disposes mVectorRep even when the release throws.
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
                // On the finalizer path, other managed objects may already be finalized, so only
                // the reset runs and mVectorRep is not disposed.
                FinalizeVectorRep();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The native data is already released here, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
