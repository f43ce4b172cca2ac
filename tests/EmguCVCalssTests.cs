/*
 * xUnit tests for EmguCvClass and DetectFace. They build one-colour three-channel photos or load
 * astronaut.png, run each method and read the pixels back through a PNG. They check image sizes,
 * where the drawn text lands, the red box and the crop inside it, how the camera is reused and
 * released, and that OpenCV failures come back as CvException. The capture and the emguNewfram
 * handler are static, so the camera test releases the capture before it ends.
 */
using comm;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Drawing;
using System.IO;
using Xunit;

namespace EmguCVCalss.Tests
{
    public class EmguCVCalssTests
    {
        /// <summary>
        /// This is the background colour. Scan counts every pixel of any other colour as changed,
        /// so the exact colour of the drawn text does not matter.
        /// </summary>
        static readonly Color Gray = Color.FromArgb(100, 100, 100);
        static readonly Color Red = Color.FromArgb(255, 0, 0);
        static readonly SolidBrush White = new SolidBrush(Color.White);

        // A three-channel photo of one colour, as a camera gives it
        static Mat Photo(int width, int height)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Gray);
                // Image<Bgr, byte> gives three channels. The error test depends on BitbmpToMat
                // giving four channels instead.
                return new Image<Bgr, byte>(bmp).Mat.Clone();
            }
        }

        static Mat Astronaut() => new Mat("astronaut.png", ImreadModes.AnyColor);

        // The Mat's pixels, read back through a PNG
        static Bitmap Pixels(Mat mat)
        {
            // The extension makes Save write a PNG. The bytes are read into memory so the file can
            // be deleted while the returned Bitmap is still in use.
            string file = Path.GetTempFileName() + ".png";
            mat.Save(file);
            Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
            File.Delete(file);
            return bmp;
        }

        // The box around the pixels that are no longer Gray, and the brightest of them
        static (Rectangle changed, int brightest) Scan(Mat photo)
        {
            Bitmap bmp = Pixels(photo);
            // The edges start inverted so that the first changed pixel sets all four. One changed
            // pixel at (3, 2) gives the box (3, 2, 1, 1); if no pixel changed, the box has a
            // negative width.
            int left = bmp.Width, top = bmp.Height, right = 0, bottom = 0, brightest = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.ToArgb() == Gray.ToArgb()) continue;
                    left = System.Math.Min(left, x); top = System.Math.Min(top, y);
                    right = System.Math.Max(right, x + 1); bottom = System.Math.Max(bottom, y + 1);
                    // Only the red channel is tracked: white text reaches 255, while the gray
                    // background stays at 100.
                    brightest = System.Math.Max(brightest, c.R);
                }
            return (Rectangle.FromLTRB(left, top, right, bottom), brightest);
        }

        [Fact]
        public void BitbmpToMatKeepsSizeAndPixels()
        {
            Bitmap bmp = new Bitmap(7, 5);
            bmp.SetPixel(3, 2, Color.FromArgb(255, 10, 20, 30));
            Mat mat = EmguCvClass.BitbmpToMat(bmp);
            Assert.Equal(new Size(7, 5), mat.Size);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), Pixels(mat).GetPixel(3, 2).ToArgb());
        }

        [Theory]
        [InlineData(Position.Bottom)]
        [InlineData(Position.Center)]
        public void Watermark1MarksThePhotoAndReturnsIt(Position position)
        {
            Mat photo = Photo(300, 200);
            Assert.Same(photo, EmguCvClass.Watermark1(photo, 0.5, 0.5, 0.0, "Hello", White, position, 30));
            (Rectangle text, int brightest) = Scan(photo);
            Assert.True(text.Width > 40 && text.Height > 20 && brightest > 150, text + " " + brightest);
            // The text must be centred across the 300-pixel width, so its middle is at 150, give
            // or take one pixel.
            Assert.InRange(text.X + text.Width / 2, 149, 151);
            if (position == Position.Bottom)
                Assert.Equal(200 - 8, text.Bottom);
            else
                Assert.InRange(text.Y + text.Height / 2, 99, 101);
        }

        [Theory]
        [InlineData(Position.Bottom, 100)]
        [InlineData(Position.Center, 50)]
        public void WatermarkCapsTheTextAtThePhotoWidth(Position position, int edge)
        {
            Mat photo = Photo(120, 100);
            EmguCvClass.Watermark(photo, 0.5, "A watermark far wider than the photo", White, position, 20);
            (Rectangle text, int brightest) = Scan(photo);
            Assert.Equal(0, text.Left);
            Assert.Equal(120, text.Right);
            // The text is capped to the 120-pixel width and spans 0 to 120. At Bottom its lower
            // edge is at the photo's bottom (100); at Center its top is at 50.
            Assert.Equal(edge, position == Position.Bottom ? text.Bottom : text.Top);
            Assert.True(brightest > 150);
        }

        [Fact]
        public void CreateReusesSwapsAndReleasesTheCamera()
        {
            object grabbedBy = null;
            // The handler records which capture raised the event, so the test can tell the first
            // capture from the second.
            EmguCvClass.emguNewfram = (sender, e) => grabbedBy = sender;
            VideoCapture first = EmguCvClass.Create(0);
            Assert.True(first.Grab());
            Assert.Same(first, grabbedBy);
            Assert.Same(first, EmguCvClass.Create(0));
            VideoCapture second = EmguCvClass.Create(1);
            Assert.NotSame(first, second);
            // Create with a new index released the first capture, so its Grab fails.
            Assert.False(first.Grab());
            Assert.True(second.Grab());
            Assert.Same(second, grabbedBy);
            EmguCvClass.KillCaptureDrive();
            Assert.False(second.Grab());
            // After KillCaptureDrive, Create makes a new capture even for the same index.
            Assert.NotSame(second, EmguCvClass.Create(1));
            // Released again so that no open capture is left in the static state for other tests.
            EmguCvClass.KillCaptureDrive();
        }

        [Fact]
        public void FaceDetectCropsInsideTheRedBox()
        {
            Mat photo = Astronaut();
            // The face is found at (177, 66), 95x95: the 120x140 box around it moves 6 right and 4 down.
            Mat face = EmguCvClass.Face_detect(photo, 120, 140, 4, 6, new Size(30, 30), 1.1);
            // The red box spans (171, 48) to (290, 187), which is 120 by 140 pixels. The crop
            // starts one pixel inside, at (172, 49), so it is two pixels smaller each way and
            // holds no red.
            Assert.Equal(new Size(118, 138), face.Size);
            Bitmap marked = Pixels(photo), crop = Pixels(face);
            Assert.Equal(Red, marked.GetPixel(171, 48));
            Assert.Equal(Red, marked.GetPixel(290, 187));
            Assert.Equal(marked.GetPixel(172, 49), crop.GetPixel(0, 0));
            for (int y = 0; y < crop.Height; y++)
                for (int x = 0; x < crop.Width; x++)
                    Assert.NotEqual(Red, crop.GetPixel(x, y));
        }

        [Fact]
        public void FaceDetectFallsBackToThePlaceholders()
        {
            // No face: noface.png, 64x64
            Assert.Equal(new Size(64, 64), EmguCvClass.Face_detect(Photo(300, 200), 120, 140, 0, 0, new Size(30, 30), 1.1).Size);
            // The crop moved off the top of the photo: nodrawface.png, 80x48
            Assert.Equal(new Size(80, 48), EmguCvClass.Face_detect(Astronaut(), 120, 140, -100, 0, new Size(30, 30), 1.1).Size);
        }

        [Fact]
        public void DetectReturnsTheFacesAndTheTime()
        {
            DetectFace.Detect(Astronaut(), "train_data/haarcascade_frontalface_default.xml", out Rectangle[] faces, out long detectionTime);
            Assert.Equal(new[] { new Rectangle(177, 67, 93, 93) }, faces);
            // detectionTime is in milliseconds; the test only bounds it loosely, since timing
            // varies.
            Assert.InRange(detectionTime, 0, 10000);
        }

        [Fact]
        public void OpenCvErrorsComeBackAsExceptions()
        {
            // A four-channel photo against the three-channel text image
            Assert.Throws<CvException>(() => EmguCvClass.Watermark1(EmguCvClass.BitbmpToMat(new Bitmap(300, 200)), 0.5, 0.5, 0, "Hello", White, Position.Bottom, 30));
            // Text wider than the photo
            Assert.Throws<CvException>(() => EmguCvClass.Watermark1(Photo(40, 200), 0.5, 0.5, 0, "Hello", White, Position.Bottom, 30));
            // No cascade file
            Assert.Throws<CvException>(() => DetectFace.Detect(Photo(40, 40), "missing.xml", out _, out _));
        }
    }
}
