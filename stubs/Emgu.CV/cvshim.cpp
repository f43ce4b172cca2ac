// Native half of the Emgu CV replacement (see Emgu.CV.cs): hands the image work on to Debian's OpenCV.
// Each call that can fail returns 0 and keeps OpenCV's message for shim_error(), so no error ends the process.
#include <opencv2/core.hpp>
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>
#include <opencv2/objdetect.hpp>
#include <string>
#include <vector>

using namespace cv;

static thread_local std::string lastError;
static thread_local std::vector<Rect> found;

template <class F> static int guard(F work)
{
    try { work(); return 1; }
    catch (const std::exception& e) { lastError = e.what(); return 0; }
}

extern "C" {
const char* shim_error() { return lastError.c_str(); }

Mat* mat_new() { return new Mat(); }
void mat_release(Mat* mat) { delete mat; }
Mat* mat_clone(Mat* mat) { return new Mat(mat->clone()); }
void mat_size(Mat* mat, int* width, int* height) { *width = mat->cols; *height = mat->rows; }

int mat_roi(Mat* parent, int x, int y, int width, int height, Mat** roi)
{
    return guard([&] { *roi = new Mat(*parent, Rect(x, y, width, height)); });
}

int mat_read(const char* fileName, int mode, Mat** mat)
{
    return guard([&] {
        Mat image = imread(fileName, mode);
        if (image.empty()) CV_Error(Error::StsError, std::string("cannot read ") + fileName);
        *mat = new Mat(image);
    });
}

int mat_write(Mat* mat, const char* fileName)
{
    return guard([&] { if (!imwrite(fileName, *mat)) CV_Error(Error::StsError, std::string("cannot write ") + fileName); });
}

// Copies 32 bit BGRA pixels into a new Mat of 3 (Bgr) or 4 (Bgra) channels.
int mat_from_bgra(int width, int height, void* pixels, int stride, int channels, Mat** mat)
{
    return guard([&] {
        Mat bgra(height, width, CV_8UC4, pixels, stride);
        *mat = new Mat();
        if (channels == 3) cvtColor(bgra, **mat, COLOR_BGRA2BGR);
        else bgra.copyTo(**mat);
    });
}

int cvt_color(Mat* src, Mat* dst, int code) { return guard([&] { cvtColor(*src, *dst, code); }); }
int equalize_hist(Mat* src, Mat* dst) { return guard([&] { equalizeHist(*src, *dst); }); }

int add_weighted(Mat* src1, double alpha, Mat* src2, double beta, double gamma, Mat* dst)
{
    return guard([&] { addWeighted(*src1, alpha, *src2, beta, gamma, *dst); });
}

int draw_rectangle(Mat* image, int x, int y, int width, int height, double v0, double v1, double v2, double v3,
                   int thickness, int lineType, int shift)
{
    return guard([&] { rectangle(*image, Rect(x, y, width, height), Scalar(v0, v1, v2, v3), thickness, lineType, shift); });
}

int cascade_new(const char* fileName, CascadeClassifier** cascade)
{
    return guard([&] {
        CascadeClassifier loaded;
        if (!loaded.load(fileName)) CV_Error(Error::StsError, std::string("cannot load cascade ") + fileName);
        *cascade = new CascadeClassifier(loaded);
    });
}

void cascade_release(CascadeClassifier* cascade) { delete cascade; }

// The rectangles stay in this thread's buffer, as x, y, width, height, until the next call.
int cascade_detect(CascadeClassifier* cascade, Mat* image, double scaleFactor, int minNeighbors, int minWidth,
                   int minHeight, int** rects, int* count)
{
    return guard([&] {
        cascade->detectMultiScale(*image, found, scaleFactor, minNeighbors, 0, Size(minWidth, minHeight));
        *rects = reinterpret_cast<int*>(found.data());
        *count = (int)found.size();
    });
}
}
