using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Cuda;
using Emgu.CV.Structure;
using System;
using System.Diagnostics;

namespace EmguCVCalss
{
    /// <summary>
    /// 人脸检测方法 包含不裁剪版本 全部返回检测到的Rect数组 不推荐
    /// </summary>
    public static class DetectFace
    {
        public static void Detect(IInputArray image, String faceFileName, out System.Drawing.Rectangle[] faces, out long detectionTime)
        {
            Stopwatch watch;
            //Read the HaarCascade objects, 使用GPU加速
            using (InputArray iaImage = image.GetInputArray())
            {
                // The CUDA path runs only for GPU input when CUDA is present; all other inputs
                // take the CPU path.
                if (iaImage.Kind == InputArray.Type.CudaGpuMat && CudaInvoke.HasCuda)
                {
                    using (CudaCascadeClassifier face = new CudaCascadeClassifier(faceFileName))
                    {
                        face.ScaleFactor = 1.1;
                        face.MinNeighbors = 10;
                        face.MinObjectSize = System.Drawing.Size.Empty;
                        watch = Stopwatch.StartNew();
                        // Assumes a three-channel Bgr input.
                        using (CudaImage<Bgr, Byte> gpuImage = new CudaImage<Bgr, byte>(image))
                        using (CudaImage<Gray, Byte> gpuGray = gpuImage.Convert<Gray, Byte>())
                        using (GpuMat region = new GpuMat())
                        {
                            face.DetectMultiScale(gpuGray, region);
                            faces = face.Convert(region);
                        }
                    }
                    watch.Stop();
                }
                else
                {
                    //Read the HaarCascade objects
                    // The cascade is read from faceFileName on every call.
                    using (CascadeClassifier face = new CascadeClassifier(faceFileName))
                    using (UMat ugray = new UMat())
                    {
                        watch = Stopwatch.StartNew();
                        // The CPU path also expects Bgr input for the gray conversion.
                        CvInvoke.CvtColor(image, ugray, ColorConversion.Bgr2Gray);
                        //normalizes brightness and increases contrast of the image
                        CvInvoke.EqualizeHist(ugray, ugray);

                        //Detect the faces  from the gray scale image and store the locations as rectangle
                        //The first dimensional is the channel
                        //The second dimension is the index of the rectangle in the specific channel
                        faces = face.DetectMultiScale(
                           ugray,
                           1.1, //缩放系数，越大漏检越大，误检越小，越小漏检越小，误检越大
                           10, //重叠区域的比例，默认为3不用改。
                           new System.Drawing.Size(20, 20)); //最小人脸
                    }
                    watch.Stop();
                }
            }
            // Elapsed milliseconds of whichever path ran.
            detectionTime = watch.ElapsedMilliseconds;

        }
    }
}
