/*
 * Looks for the first large enough shape in a region of interest. The crop is blurred, turned into
 * an edge map by adaptive threshold or Canny, and dilated, and its outer contours are replaced by
 * convex hulls that are tested for area. Run returns the area of the first qualifying hull and
 * stores that hull, plus a drawing of it, in fields. RunIsShapeInCenter calls Run with Canny
 * enabled, then reuses those fields to test the hull against a circle at the image centre.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using Rendario.ImageProcessing.Interface.Raw;
using OpenCvSharp;
using Rendario.Imaging;
using OpenCvSharp.Extensions;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class ShapeDetector : IShapeDetector
    {
        public Bitmap ThresholdBitmap { get; private set; }
        public Bitmap DilationBitmap { get; private set; }
        public Bitmap SourceBitmap { get; private set; }
        public Bitmap ContourBitmap { get; private set; }

        /// <summary>
        /// The last accepted hull, in ROI coordinates. Run does not clear it, so it is only
        /// meaningful after a Run that returned an area.
        /// </summary>
        private Point[] mResultHull;
        private Mat mContourBitmap;
        private int mDilation = 2;
        private bool mUseCanny;

        private void CropImage(ref Mat src, System.Drawing.Rectangle rect)
        {
            // The new Mat is a view onto a region of the original and shares its data, so later
            // in-place steps write into fullImage. The rectangle must lie inside the image.
            src = new Mat(src, new Rect(rect.X, rect.Y, rect.Width, rect.Height));
        }

        private bool IsWithinContour(int x, int y, Point[] contour)
        {
            Point testPoint = new Point(x, y);
            int isInside = (int)Cv2.PointPolygonTest(contour, (Point2f)testPoint, false);
            // With measureDist false, the test returns 1 inside, 0 on the edge and -1 outside, so
            // a point on the hull boundary counts as outside.
            return (isInside == 1);
        }

        public double Run(RawImage rawImg, double areaThresh, System.Drawing.Rectangle roiRect, System.Drawing.Point falsePositiveCheckPoint, bool saveDebugImages = false)
        {
            // Results of the previous call are cleared first, and the stored drawing Mat is
            // disposed because it is owned here.
            ThresholdBitmap = null;
            SourceBitmap = null;
            ContourBitmap = null;
            DilationBitmap = null;
            mContourBitmap?.Dispose();
            mContourBitmap = null;

            // Get the image with conversion
            using Bitmap sourceImage = rawImg.ToBitmap();
            using Mat fullImage = sourceImage.ToMat();
            Mat src = fullImage;

            // Crop image
            CropImage(ref src, roiRect);

            // Gauss
            OpenCvSharp.Cv2.GaussianBlur(src, src, new Size(7, 7), 0);

            if (saveDebugImages)
                SourceBitmap = BitmapConverter.ToBitmap(src);

            // Edge detection with canny or local adaptive threshold
            using Mat edges = new Mat();
            // mUseCanny is switched on by RunIsShapeInCenter for its own run only.
            if (mUseCanny) OpenCvSharp.Cv2.Canny(src, edges, 10, 30, 3, false);
            else OpenCvSharp.Cv2.AdaptiveThreshold(src, edges, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 11, 2);

            if (saveDebugImages)
                ThresholdBitmap = BitmapConverter.ToBitmap(edges);

            // Dilation
            using Mat kValElement = OpenCvSharp.Cv2.GetStructuringElement(MorphShapes.Rect,
                                                 new Size(2 * mDilation + 1, 2 * mDilation + 1),
                                                 new OpenCvSharp.Point(mDilation, mDilation));
            using Mat dilationResult = new Mat();
            OpenCvSharp.Cv2.Dilate(edges, dilationResult, kValElement);

            if (saveDebugImages)
                DilationBitmap = BitmapConverter.ToBitmap(dilationResult);

            // find contours
            Point[][] pointss;
            HierarchyIndex[] hierarchyIndices;
            // Only outermost contours are kept, and they are in ROI coordinates because the offset
            // is zero.
            OpenCvSharp.Cv2.FindContours(dilationResult, out pointss, out hierarchyIndices, RetrievalModes.External, ContourApproximationModes.ApproxSimple, new System.Nullable<Point>(new Point(0, 0)));

            // compute convex hulls
            for (int i = 0; i < pointss.Length; i++)
            {
                Point[] hull = OpenCvSharp.Cv2.ConvexHull(pointss[i], false);

                double area = OpenCvSharp.Cv2.ContourArea(hull);

                if (area >= areaThresh)
                {
                    // The check point is in ROI coordinates. If it lies inside a qualifying hull,
                    // the loop stops and Run returns 0 without trying later contours.
                    if (IsWithinContour(falsePositiveCheckPoint.X, falsePositiveCheckPoint.Y, hull)) break;

                    //draw result
                    Mat drawing = Mat.Zeros(edges.Size(), MatType.CV_8UC3);
                    Point[][] hullsToDraw = new Point[1][];
                    hullsToDraw[0] = hull;
                    mResultHull = hull;

                    OpenCvSharp.Cv2.DrawContours(drawing, pointss, i, new Scalar(255, 0, 0), 1);
                    OpenCvSharp.Cv2.DrawContours(drawing, hullsToDraw, 0, new Scalar(0, 255, 0), 1);
                    ContourBitmap = BitmapConverter.ToBitmap(drawing);
                    mContourBitmap = drawing;

                    return area;
                }
            }
            return 0.0;
        }

        public bool RunIsShapeInCenter(RawImage rawImg, double areaThresh, System.Drawing.Rectangle roiRect, System.Drawing.Point falsePositiveCheckPoint, double centerRadius, bool saveDebugImages = false)
        {
            mUseCanny = true;
            var area = Run(rawImg, areaThresh, roiRect, falsePositiveCheckPoint, saveDebugImages);
            mUseCanny = false;
            // area > 0 means this call has just set mResultHull.
            if (area > 0 && mResultHull != null)
            {
                // The hull is in ROI coordinates, so the centre of the full image is taken there too.
                Point centerPoint = new Point(rawImg.Size.Width / 2 - roiRect.X, rawImg.Size.Height / 2 - roiRect.Y);

                if (mContourBitmap != null)
                {
                    // draw circle
                    Cv2.Circle(mContourBitmap, centerPoint, (int)centerRadius, Scalar.Gold, thickness: 1);
                    ContourBitmap = mContourBitmap.ToBitmap();
                }
                // Only the hull's vertices are tested; the shape counts as centred when none of
                // them lies inside the circle.
                bool intersect = FindCircleIntersection(mResultHull, centerRadius, centerPoint);
                return !intersect;
            }
            return false;
        }

        bool FindCircleIntersection(Point[] hull, double centerRadius, Point centerPoint)
        {
            foreach (var point in hull)
            {
                // Squared distances avoid a square root, and the strict < treats a vertex exactly
                // on the circle as outside. For example, centre (220, 190), radius 10 and vertex
                // (226, 198) give 36 + 64 = 100, which is not inside.
                if (Math.Pow(point.X - centerPoint.X, 2) + Math.Pow(point.Y - centerPoint.Y, 2) < Math.Pow(centerRadius, 2))
                {
                    return true;
                }
            }
            return false;
        }

        public double ContourArea(PointF[] points)
        {
            // Points are converted to Point2f, and the area returned is unsigned because
            // orientation is not requested.
            return OpenCvSharp.Cv2.ContourArea(Array.ConvertAll<PointF, Point2f>(points, PointFToPoint2F));
        }

        private static OpenCvSharp.Point2f PointFToPoint2F(PointF pf)
        {
            return new OpenCvSharp.Point2f(pf.X, pf.Y);
        }
    }
}
