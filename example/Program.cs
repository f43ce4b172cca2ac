// Example: runs each job of EmguCVCalss on a photo, prints what came back and writes each resulting image into OUTDIR.
using comm;
using Emgu.CV;
using Emgu.CV.CvEnum;
using EmguCVCalss;
using System;
using System.Drawing;
using System.IO;

namespace Example
{
    /// <summary>
    /// Runs each job once on the photo given on the command line and writes every resulting image
    /// into OUTDIR.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exits with 2 before any work if there are not exactly three arguments or if PHOTO
            // does not exist; OUTDIR is created if it is missing.
            if (args.Length != 3 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: mono Example.exe PHOTO TEXT OUTDIR  (run from the build output folder)");
                return 2;
            }
            string photo = args[0], text = args[1], outDir = args[2];
            Directory.CreateDirectory(outDir);
            SolidBrush white = new SolidBrush(Color.White);

            Mat bitmap = EmguCvClass.BitbmpToMat(new Bitmap(photo));
            Console.WriteLine("BitbmpToMat: " + bitmap.Size);
            bitmap.Save(Path.Combine(outDir, "bitmap.png"));

            foreach (Position position in new[] { Position.Bottom, Position.Center })
            {
                string name = position.ToString().ToLower();
                // Each call gets a freshly loaded photo, so the marks from one position never land
                // on the image saved for the other.
                Mat marked = EmguCvClass.Watermark1(Load(photo), 0.5, 0.5, 0.0, text, white, position, 40);
                Console.WriteLine("Watermark1 at " + position + ": " + marked.Size);
                marked.Save(Path.Combine(outDir, "watermark1-" + name + ".png"));
                Mat mat = Load(photo);
                // Watermark gives nothing back and changes mat itself, which is why the same mat
                // is saved afterwards.
                EmguCvClass.Watermark(mat, 0.5, text, white, position, 40);
                Console.WriteLine("Watermark at " + position + ": done");
                mat.Save(Path.Combine(outDir, "watermark-" + name + ".png"));
            }

            VideoCapture first = null;
            // The handler is set before any capture exists; it reads first only when a frame
            // arrives, so by then first holds the capture assigned on the next line.
            EmguCvClass.emguNewfram = (sender, e) => Console.WriteLine("  emguNewfram: a frame from the " + (sender == first ? "first" : "second") + " capture");
            first = EmguCvClass.Create(0);
            Console.WriteLine("Create(0), Grab: " + first.Grab());
            Console.WriteLine("Create(0) again gives the same capture: " + (EmguCvClass.Create(0) == first));
            VideoCapture second = EmguCvClass.Create(1);
            Console.WriteLine("Create(1) gives a new capture: " + (second != first) + "; Grab: " + second.Grab());
            // The tests expect this to print False, because Create(1) has already released the
            // first capture.
            Console.WriteLine("the first capture grabs: " + first.Grab());
            EmguCvClass.KillCaptureDrive();
            Console.WriteLine("KillCaptureDrive, then the second capture grabs: " + second.Grab());

            Mat facePhoto = Load(photo);
            // The two zeros mean the 160x200 box is not shifted. Face_detect also draws the red
            // box onto facePhoto, so facePhoto is saved afterwards as the marked photo.
            Mat face = EmguCvClass.Face_detect(facePhoto, 160, 200, 0, 0, new Size(30, 30), 1.1);
            Console.WriteLine("Face_detect: " + face.Size);
            face.Save(Path.Combine(outDir, "face.png"));
            facePhoto.Save(Path.Combine(outDir, "face-marked.png"));

            // The cascade path is relative to the working directory, which is why the usage text
            // says to run from the build output folder.
            DetectFace.Detect(Load(photo), "train_data/haarcascade_frontalface_default.xml", out Rectangle[] faces, out long detectionTime);
            Console.WriteLine("DetectFace.Detect: [" + string.Join(", ", faces) + "] in " + detectionTime + " ms");
            return 0;
        }

        /// <summary>
        /// Every job loads the photo from disk again so that it starts from unmarked pixels.
        /// </summary>
        static Mat Load(string photo) => new Mat(photo, ImreadModes.AnyColor);
    }
}
