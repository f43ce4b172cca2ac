// Replacement of the Emgu CV package, which no registry serves here: only the members EmguCVCalss calls,
// plus Mat.Save. The image work is handed on to Debian's OpenCV through libcvshim.so (cvshim.cpp);
// VideoCapture is a plain stand-in, as these machines have no camera.
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    public interface IInputArray { InputArray GetInputArray(); }
    public interface IOutputArray : IInputArray { }
    public interface IInputOutputArray : IOutputArray { }
    public interface IColor { int Dimension { get; } }

    public class InputArray : IDisposable
    {
        // OpenCV's _InputArray kinds
        public enum Type { Mat = 1 << 16, CudaGpuMat = 9 << 16, UMat = 10 << 16 }

        public InputArray(IntPtr ptr, Type kind) { Ptr = ptr; Kind = kind; }
        internal IntPtr Ptr { get; }
        public Type Kind { get; }
        /// <summary>
        /// This does nothing in this stub. In Emgu CV, disposing an InputArray frees the native
        /// input array it wraps; here Ptr is the Mat's own pointer, so there is nothing separate to
        /// free.
        /// </summary>
        public void Dispose() { }
    }

    public class Mat : IInputOutputArray, IDisposable
    {
        internal IntPtr Ptr;

        public Mat() { Ptr = Native.mat_new(); }
        internal Mat(IntPtr ptr) { Ptr = ptr; }
        /// <summary>A region of mat that shares its memory.</summary>
        public Mat(Mat mat, Rectangle roi) { Native.Check(Native.mat_roi(mat.Ptr, roi.X, roi.Y, roi.Width, roi.Height, out Ptr)); }
        public Mat(string fileName, ImreadModes loadType) { Native.Check(Native.mat_read(Native.LocalPath(fileName), (int)loadType, out Ptr)); }

        public Size Size { get { Native.mat_size(Ptr, out int width, out int height); return new Size(width, height); } }
        public int Width => Size.Width;
        public int Height => Size.Height;
        public Mat Clone() => new Mat(Native.mat_clone(Ptr));
        public void Save(string fileName) { Native.Check(Native.mat_write(Ptr, Native.LocalPath(fileName))); }
        public virtual InputArray GetInputArray() => new InputArray(Ptr, InputArray.Type.Mat);
        public void Dispose() { Native.mat_release(Ptr); Ptr = IntPtr.Zero; GC.SuppressFinalize(this); }
        ~Mat() { Native.mat_release(Ptr); }
    }

    /// <summary>Kept in the CPU's memory like a Mat.</summary>
    public class UMat : Mat
    {
        public override InputArray GetInputArray() => new InputArray(Ptr, InputArray.Type.UMat);
    }

    public class Image<TColor, TDepth> : IDisposable where TColor : struct, IColor
    {
        /// <summary>Copies the bitmap's pixels; TColor is Bgr or Bgra, TDepth is byte.</summary>
        public Image(Bitmap bmp)
        {
            BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                Native.Check(Native.mat_from_bgra(data.Width, data.Height, data.Scan0, data.Stride, new TColor().Dimension, out IntPtr ptr));
                Mat = new Mat(ptr);
            }
            finally { bmp.UnlockBits(data); }
        }

        public Mat Mat { get; }
        public void Dispose() => Mat.Dispose();
    }

    public static class CvInvoke
    {
        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code) =>
            Native.Check(Native.cvt_color(Ptr(src), Ptr(dst), (int)code));

        public static void EqualizeHist(IInputArray src, IOutputArray dst) => Native.Check(Native.equalize_hist(Ptr(src), Ptr(dst)));

        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst) =>
            Native.Check(Native.add_weighted(Ptr(src1), alpha, Ptr(src2), beta, gamma, Ptr(dst)));

        public static void Rectangle(IInputOutputArray img, Rectangle rect, MCvScalar color, int thickness, LineType lineType, int shift) =>
            Native.Check(Native.draw_rectangle(Ptr(img), rect.X, rect.Y, rect.Width, rect.Height,
                color.V0, color.V1, color.V2, color.V3, thickness, (int)lineType, shift));

        internal static IntPtr Ptr(IInputArray array)
        {
            using (InputArray input = array.GetInputArray()) return input.Ptr;
        }
    }

    public class CascadeClassifier : IDisposable
    {
        IntPtr _ptr;

        public CascadeClassifier(string fileName) { Native.Check(Native.cascade_new(Native.LocalPath(fileName), out _ptr)); }

        public Rectangle[] DetectMultiScale(IInputArray image, double scaleFactor, int minNeighbors, Size minSize)
        {
            Native.Check(Native.cascade_detect(_ptr, CvInvoke.Ptr(image), scaleFactor, minNeighbors, minSize.Width, minSize.Height,
                out IntPtr rects, out int count));
            Rectangle[] faces = new Rectangle[count];
            for (int i = 0; i < count; i++) faces[i] = Marshal.PtrToStructure<Rectangle>(rects + 16 * i); // cv::Rect's four ints
            return faces;
        }

        public void Dispose() { Native.cascade_release(_ptr); _ptr = IntPtr.Zero; }
    }

    /// <summary>Plain stand-in for a camera: Grab raises ImageGrabbed while the capture is open.</summary>
    public class VideoCapture : IDisposable
    {
        bool _disposed;

        /// <summary>
        /// camIndex is ignored and no device is opened in this stub. Emgu CV's VideoCapture opens
        /// the camera with that index.
        /// </summary>
        public VideoCapture(int camIndex) { }
        public event EventHandler ImageGrabbed;

        /// <summary>
        /// Grab raises ImageGrabbed on the caller's thread and returns true until the capture is
        /// disposed. In Emgu CV, Grab takes a frame from the device, and ImageGrabbed is raised by
        /// the capture's own grabbing loop after Start.
        /// </summary>
        public bool Grab()
        {
            if (_disposed) return false;
            ImageGrabbed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// In this stub, Stop has an empty body.
        /// </summary>
        public void Stop() { }
        public void Dispose() { _disposed = true; }
    }

    static class Native
    {
        const string Lib = "cvshim";

        internal static void Check(int ok)
        {
            if (ok == 0) throw new CvException(Marshal.PtrToStringAnsi(shim_error()));
        }

        /// <summary>Takes a Windows relative path such as "train_data\\x.xml" on this system too.</summary>
        internal static string LocalPath(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

        [DllImport(Lib)] static extern IntPtr shim_error();
        [DllImport(Lib)] internal static extern IntPtr mat_new();
        [DllImport(Lib)] internal static extern void mat_release(IntPtr mat);
        [DllImport(Lib)] internal static extern IntPtr mat_clone(IntPtr mat);
        [DllImport(Lib)] internal static extern void mat_size(IntPtr mat, out int width, out int height);
        [DllImport(Lib)] internal static extern int mat_roi(IntPtr parent, int x, int y, int width, int height, out IntPtr roi);
        [DllImport(Lib)] internal static extern int mat_read(string fileName, int mode, out IntPtr mat);
        [DllImport(Lib)] internal static extern int mat_write(IntPtr mat, string fileName);
        [DllImport(Lib)] internal static extern int mat_from_bgra(int width, int height, IntPtr pixels, int stride, int channels, out IntPtr mat);
        [DllImport(Lib)] internal static extern int cvt_color(IntPtr src, IntPtr dst, int code);
        [DllImport(Lib)] internal static extern int equalize_hist(IntPtr src, IntPtr dst);
        [DllImport(Lib)] internal static extern int add_weighted(IntPtr src1, double alpha, IntPtr src2, double beta, double gamma, IntPtr dst);
        [DllImport(Lib)] internal static extern int draw_rectangle(IntPtr image, int x, int y, int width, int height,
            double v0, double v1, double v2, double v3, int thickness, int lineType, int shift);
        [DllImport(Lib)] internal static extern int cascade_new(string fileName, out IntPtr cascade);
        [DllImport(Lib)] internal static extern void cascade_release(IntPtr cascade);
        [DllImport(Lib)] internal static extern int cascade_detect(IntPtr cascade, IntPtr image, double scaleFactor, int minNeighbors,
            int minWidth, int minHeight, out IntPtr rects, out int count);
    }
}

namespace Emgu.CV.Util
{
    /// <summary>An error that OpenCV reported.</summary>
    public class CvException : Exception
    {
        public CvException(string message) : base(message) { }
    }
}

namespace Emgu.CV.CvEnum
{
    // OpenCV's numbers
    public enum ColorConversion { Bgr2Gray = 6 }
    public enum ImreadModes { AnyColor = 4 }
    public enum LineType { EightConnected = 8 }
}

namespace Emgu.CV.Structure
{
    public struct Bgr : IColor { public int Dimension => 3; }
    public struct Bgra : IColor { public int Dimension => 4; }
    public struct Gray { }

    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1, double v2)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = 0;
        }
    }
}
