/*
 * Static helpers built around one shared camera capture, plus Bitmap-to-Mat conversion, text
 * watermark blending and Haar-cascade face cropping. The capture lives in _cap and _Index. Create
 * builds or replaces it, and KillCaptureDrive releases it. emguNewfram is attached only when
 * Create builds a capture, so it must be set before that call. Face_detect uses the cascade in
 * face_detect, which is loaded once per process. It draws a red box on the caller's image and
 * returns either a view into that image or a placeholder picture read from disk.
 */
using comm;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Drawing;

namespace EmguCVCalss
{
    public class  EmguCvClass
    {
        static VideoCapture _cap;//摄像头对象
        static int _Index;//摄像头索引
        /// <summary>
        /// Subscribed to ImageGrabbed only when a capture is created; reassigning it later does not
        /// reach a capture that already exists.
        /// </summary>
        public static EventHandler emguNewfram;
        /// <summary>
        /// Loaded on first use of the class; the path is resolved against the process working
        /// directory.
        /// </summary>
        static CascadeClassifier face_detect = new CascadeClassifier("train_data\\haarcascade_frontalface_default.xml"); //项目debug目录下的相对路径
        /// <summary>
        /// bitmap转为Mat
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static Mat BitbmpToMat(Bitmap bmp)
        {
            // Four-channel (Bgra) wrapper over the bitmap's pixels.
            Image<Bgra, Byte> image = new Image<Bgra, byte>(bmp);
            // Returns a copy of the Image wrapper's Mat, with four channels (Bgra) taken from the
            // bitmap, so it outlives the wrapper.
            return image.Mat.Clone();
        }
        /// <summary>
        /// 水印方法1，在只有采图框的时候加水印，请不要重复调用
        /// </summary>
        /// <param name="mat">照片</param>
        /// <param name="alpha1">水印权重，0.5最合适（1.0是图片，0.0是水印）</param>
        /// <param name="alpha2">图片权重，0.5最合适（1.0是图片，0.0是水印）</param>
        /// <param name="gamma1">0.0最合适（两图相加后面加的量）</param>
        /// <param name="watermarkText">水印文字</param>
        /// <param name="linebrush">水印文字颜色</param>
        /// <param name="position">水印文字位置</param>
        /// <param name="fontsize">文字大小</param>
        /// <param name="fontname">字体</param>
        /// <returns></returns>
        public static Mat Watermark1(Mat mat,double alpha1, double alpha2, double gamma1, string watermarkText, SolidBrush linebrush, Position position, int fontsize,string fontname= "微软雅黑")
        {
            Mat sourceImage;
            // The font size is in pixels, so fontsize 24 gives text about 24 px tall.
            Font font = new Font(fontname, fontsize, FontStyle.Regular, GraphicsUnit.Pixel);
            SizeF sizef;
            // Scratch surface used only to measure the string; the text bitmap below is sized from
            // that measurement, truncated to whole pixels (123.7 becomes 123).
            Bitmap measureImage = new Bitmap(800, 600);
            Graphics Drawprocess = Graphics.FromImage(measureImage);
            sizef = Drawprocess.MeasureString(watermarkText, font);
            Drawprocess.Dispose();
            Bitmap textImage = new Bitmap((int)sizef.Width, (int)sizef.Height);
            Drawprocess = Graphics.FromImage(textImage);
            Drawprocess.DrawString(watermarkText, font, linebrush, 0, 0);
            sourceImage = null;
            int y;
            switch (position){
                case Position.Bottom://底部
                    // Horizontally centred, 8 px above the bottom edge: for a 640x480 photo and
                    // 100x20 text, x = 320 - 50 = 270 and y = 480 - 20 - 8 = 452.
                    y = mat.Size.Height - textImage.Height - 8;
                    // A Mat built from a Mat and a Rectangle is an ROI header sharing the photo's
                    // pixels, so writing into it changes mat itself.
                    sourceImage = new Mat(mat, new Rectangle(new Point(mat.Size.Width / 2 - textImage.Width / 2, y), textImage.Size));
                    break;
                case Position.Center://中部
                    sourceImage = new Mat(mat, new Rectangle(new Point(mat.Size.Width / 2 - textImage.Width / 2, mat.Size.Height / 2 - textImage.Height / 2), textImage.Size));
                    break;
            }
            // The text bitmap becomes 3-channel 8-bit; AddWeighted needs both inputs of the same
            // size and type, so mat must also be Bgr 8-bit.
            Image<Bgr, Byte> waterImage = new Image<Bgr, byte>(textImage);//水印图片
            // Each pixel becomes water*alpha1 + photo*alpha2 + gamma1, saturated to 0..255; with
            // 0.5/0.5/0 a text pixel of 255 over a photo pixel of 100 gives 177.5, stored as 178.
            CvInvoke.AddWeighted(waterImage.Mat, alpha1, sourceImage, alpha2, gamma1, sourceImage); //调整水印图片的权重来改变绘制效果
            measureImage.Dispose();
            Drawprocess.Dispose(); font.Dispose(); textImage.Dispose(); waterImage.Dispose();
            // The photo is changed in place and returned.
            return mat;
        }
        /// <summary>
        /// 水印方法2，在有采图框的时候加水印，请不要重复调用
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="alpha">水印权重，0.5最合适（1.0是图片，0.0是水印）</param>
        /// <param name="watermarkText"></param>
        /// <param name="linebrush"></param>
        /// <param name="position"></param>
        /// <param name="fontsize"></param>
        /// <param name="fontname"></param>
        public static void Watermark(Mat mat, double alpha, string watermarkText, SolidBrush linebrush, Position position, int fontsize, string fontname = "微软雅黑")
        {
            Font font = new Font(fontname, fontsize, FontStyle.Regular, GraphicsUnit.Pixel);
            SizeF sizef;
            Bitmap measureImage = new Bitmap(800, 600);
            Graphics Drawprocess = Graphics.FromImage(measureImage);
            sizef = Drawprocess.MeasureString(watermarkText, font);
            Drawprocess.Dispose();
            // Width is clamped to the photo width so a long string still fits horizontally; height
            // is not clamped.
            Bitmap textImage = new Bitmap((sizef.Width > mat.Width )? mat.Width: (int)sizef.Width, (int)sizef.Height);
            Drawprocess = Graphics.FromImage(textImage);
            Drawprocess.DrawString(watermarkText, font, linebrush, 0, 0);
           Mat sourceImage = null;
            switch (position)
            {
                case Position.Bottom:
                    {
                        // Flush with the bottom edge, with no 8 px margin as in Watermark1.
                        int y = mat.Size.Height - textImage.Height;
                        sourceImage = new Mat(mat, new Rectangle(new Point(mat.Size.Width / 2 - textImage.Width / 2, y), textImage.Size));
                        break;
                    }
                case Position.Center:
                    {
                        // Here the text's top edge, not its centre, sits at the vertical middle.
                        sourceImage = new Mat(mat, new Rectangle(new Point(mat.Size.Width / 2 - textImage.Width / 2, mat.Height / 2), textImage.Size));
                        break;
                    }
            }
            Image<Bgr, Byte> waterImage = new Image<Bgr, byte>(textImage);//水印图片
            // The text keeps full weight and the photo is scaled by alpha: with alpha 0.5, text
            // 200 over photo 100 gives 250.
            CvInvoke.AddWeighted(waterImage.Mat, 1.0, sourceImage, alpha, 0.0, sourceImage); //调整水印图片的权重来改变绘制效果
            measureImage.Dispose();
            Drawprocess.Dispose(); font.Dispose(); textImage.Dispose(); waterImage.Dispose();
        }
        /// <summary>
        /// 加载摄像头
        /// </summary>
        public static VideoCapture Create(int index)
        {
            // Repeated calls with the same index return the existing capture unchanged.
            if(_cap==null)
            {
                _cap = new VideoCapture(index);
                _Index = index;
                _cap.ImageGrabbed += emguNewfram;
            }
            else
            {
                //如果摄像头更改，释放之前那个
                if(index!=_Index) 
                {
                    // The old device is stopped and disposed before the new one opens, and the
                    // handler is attached again to the new capture.
                    _cap.Stop();
                    _cap.Dispose();
                    _cap = new VideoCapture(index);
                    _Index = index;
                    _cap.ImageGrabbed += emguNewfram;
                }
            }
            return _cap;
        }
        /// <summary>
        /// 释放摄像头
        /// </summary>
        public static void KillCaptureDrive()
        {
            // Setting _cap to null lets the next Create open a fresh device.
            if (_cap != null)
            {
                _cap.Stop();
                _cap.Dispose();
                _cap = null;
            }
        }

        /// <summary>
        /// 人脸检测方法 （不包括裁剪和缩放）
        /// </summary>
        /// <param name="face_image">开窗照片(Mat)</param>
        /// <param name="width">需要offset移动后裁剪的宽度</param>
        /// <param name="height">需要offset移动后裁剪的高度</param>
        /// <param name="OffsetUpDown">上下偏移量（负数上偏移，正数下偏移）</param>
        /// <param name="OffsetLeftRight">左右偏移量（负数左偏移，正数右偏移）</param>
        /// <param name="MinimumHead_Size">人脸最小值</param>
        /// <param name="Scale"> 划动检测窗口大小</param>
        /// <returns>返回检测到的人脸Mat, 可在offset移动之后裁剪（就算没找到也会返回一个结果的，但是没检测到人脸的话带有错误提示）</returns>
        public static Mat Face_detect(Mat face_image, int width, int height, int OffsetUpDown, int OffsetLeftRight, Size MinimumHead_Size, Double Scale)
        {
           
            Mat Result; //开窗照片
            // minNeighbors is fixed at 3; Scale must be greater than 1 for OpenCV's pyramid
            // search.
            Rectangle[] faceRegions = face_detect.DetectMultiScale(
            face_image,
            Scale, //缩放系数，越大漏检越大，误检越小，越小漏检越小，误检越大
            3, //重叠区域的比例，默认为3不用改。
            MinimumHead_Size); //最小人脸 


            if (null != faceRegions && faceRegions.Length > 0) //如果找到人脸
            {
                // Only the first detected rectangle is used.
                Rectangle rect = faceRegions[0];

                int x = rect.Location.X;
                int y = rect.Location.Y;
                // A face smaller than the requested box is centred in it; a larger face keeps its
                // own size. Example: face (100,80) 60x60 with width 100 and height 120 gives x =
                // 100 - 20 = 80 and y = 80 - 30 = 50.
                if (rect.Width < width)
                {
                    x =rect.Location.X - (width - rect.Width) / 2;
                }
                else
                {
                    width = rect.Width;
                }
                if (rect.Height < height)
                {
                    y = rect.Location.Y - (height - rect.Height) / 2;
                }
                else
                {
                    height = rect.Height;
                }
                // Offsets apply after centring, so OffsetUpDown -10 moves that box to y = 40.
                x = x + OffsetLeftRight;
                y = y + OffsetUpDown;
                // Any part of the shifted box outside the image swaps in a placeholder read from
                // the working directory.
                if (y < 0 || x < 0 || (y + height) > face_image.Height || (x + width) > face_image.Width)
                {
                    Result = new Mat("nodrawface.png",ImreadModes.AnyColor); //使用nodrawface.png代替检测结果Mat
                }
                else
                {
                    rect.Location = new Point(x, y);
                    rect.Width = width;
                    rect.Height = height;
                    // Draws on the caller's image; the crop below leaves this line out.
                    CvInvoke.Rectangle(face_image, rect, new MCvScalar(0, 0, 255), 1, LineType.EightConnected, 0); //标红人脸大小方便调整参数
                    //还原红线
                    rect = new Rectangle(new Point(rect.Location.X + 1, rect.Location.Y + 1), new Size(rect.Size.Width - 2, rect.Height - 2));
                    // An ROI view sharing face_image's pixels, not a separate copy.
                    Result = new Mat(face_image, rect);//找到人脸，取检测到的rect输出Mat
                }
            }
            else
            {
                // No face found: the placeholder is read from the working directory.
                Result = new Mat("noface.png", ImreadModes.AnyColor); //使用noface.png代替检测结果Mat
            }
            return Result;
        }
    }
}
