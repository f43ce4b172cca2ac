// Plain stand-in for Emgu CV's CUDA part: no machine here has a CUDA device, so HasCuda is false and
// the CPU path runs. The other members are only there so that their callers build.
using System;
using System.Drawing;

namespace Emgu.CV.Cuda
{
    public static class CudaInvoke
    {
        public static bool HasCuda => false;
        internal static Exception NoDevice() => new NotSupportedException("no CUDA device");
    }

    public class GpuMat : IInputOutputArray, IDisposable
    {
        public InputArray GetInputArray() => new InputArray(IntPtr.Zero, InputArray.Type.CudaGpuMat);
        public void Dispose() { }
    }

    public class CudaImage<TColor, TDepth> : GpuMat
    {
        public CudaImage(IInputArray image) { throw CudaInvoke.NoDevice(); }
        public CudaImage<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() => throw CudaInvoke.NoDevice();
    }

    public class CudaCascadeClassifier : IDisposable
    {
        public CudaCascadeClassifier(string fileName) { throw CudaInvoke.NoDevice(); }
        public double ScaleFactor { get; set; }
        public int MinNeighbors { get; set; }
        public Size MinObjectSize { get; set; }
        public void DetectMultiScale(IInputArray image, IOutputArray objects) => throw CudaInvoke.NoDevice();
        public Rectangle[] Convert(IOutputArray objects) => throw CudaInvoke.NoDevice();
        public void Dispose() { }
    }
}
