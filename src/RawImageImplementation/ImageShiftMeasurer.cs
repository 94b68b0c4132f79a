using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using System;
using System.Drawing;
using System.IO;
namespace Rendario.ImageProcessing.RawImageImplementation
{
    internal class ImageShiftMeasurer : IImageShiftMeasurement
    {
        private double gaussianBlur_pix = 0.0;
        private bool matchHistograms;
        private RawImage processedTemplateImage = null;
        private RawImage processedInputImage = null;

        private ContrastBrightness myCB;
        #region ImageShiftMeasurer Interface

        /// <summary>
        /// Returns a point (X,Y) that provides the shift (in pixels) that needs to be applied to
        /// inputImage for it to line up with templateImage.
        /// </summary>        
        /// <param name="parameters">Parameters that specify how the image alignment will be measured.</param>
        /// <returns>The point X/Y values specifies how many pixels to shift inputImage for it to line up suitably with templateImage</returns>

        public System.Windows.Point MeasureImageAlignment(MeasureImageAlignmentParameters parameters)
        {
            // Both images are required; a null either one is rejected before any RIA resources are
            // created.
            if (parameters.InputImage == null || parameters.TemplateImage == null)
            {
                throw new ArgumentException("InputImage and TemplateImage must both be non-null");
            }
            // Stays (0,0) only if measurement throws before assignment, in which case the
            // exception propagates instead.
            System.Windows.Point result = new System.Windows.Point(0, 0);
            using (var ria = new RIA())
            {
                using (var shiftMeasurer = CreateShiftMeasurer(ria, parameters.TemplateImage, parameters.SearchRectangle))
                {
                    // handle alignment options
                    if (parameters.WindowWeight != null)
                    {
                        if (parameters.WindowWeight != null)
                            shiftMeasurer.WindowWeight = parameters.WindowWeight.Value;
                    }
                    if (parameters.WindowRadius != null)
                    {
                        if (parameters.WindowRadius != null)
                            shiftMeasurer.WindowRadius = parameters.WindowRadius.Value;
                    }

                    result = PerformImageAlignMeasurement(parameters.InputImage, parameters.TemplateImage, shiftMeasurer);
                }
            }
            return result;
        }

        /// <summary>
        /// How much Gaussian blur to apply to the images passed in to <see cref="MeasureImageAlignment(RawImage, RawImage)"/>
        /// or <see cref="MeasureImageAlignment(RawImage, RawImage, System.Drawing.Rectangle)"/>
        /// before measuring the alignment shift.
        /// A valued of 0.0 means no Gaussian blur.
        /// The value is measured in pixels.
        /// </summary>
        public double GaussianBlur { get => gaussianBlur_pix; set => gaussianBlur_pix = value; }

        /// <summary>
        /// Whether to match the histogram of the inputImage to the templateImage.
        /// </summary>
        public bool MatchHistograms { get => matchHistograms; set => matchHistograms = value; }

        /// <summary>
        /// The template image as processed by the most recent measurement.
        /// </summary>
        public RawImage ProcessedTemplateImage { get => processedTemplateImage; set => processedTemplateImage = value; }

        /// <summary>
        /// The input image as processed by the most recent measurement.
        /// </summary>
        public RawImage ProcessedInputImage { get => processedInputImage; set => processedInputImage = value; }

        /// <summary>
        /// If true, rebin the input and template images
        /// before measuring the alignment shift.
        /// </summary>
        public bool Rebin { get; set; }

        /// <summary>
        /// Set to prefer speed of alignment measurement instead of precision of alignment.
        /// </summary>
        public bool FastSize { get; set; }

        /// <summary>
        /// Last measured confidence about the quality of
        /// the most recent measurement of image alignment.
        /// If a measurement was never made, then this is 0.0f.
        /// </summary>
        public float Confidence { get; private set; }

        public ImageShiftMeasurer()
        {
            // Histogram matching is on by default; blur is off (0.0) until GaussianBlur is set.
            matchHistograms = true;
            myCB = new ContrastBrightness();
        }

        /// <summary>
        /// Alternative Form of <see cref="MeasureImageAlignment(MeasureImageAlignmentParameters)"/>.
        /// Returns a point (X,Y) that provides the shift (in pixels) that
        /// needs to be applied to inputImage for it to line up with templateImage.
        /// </summary>
        /// <param name="inputImage">The image for which a shift measurement will be extracted</param>
        /// <param name="templateImage">A reference image used to measure the shift of inputImage</param>
        /// <returns>The point X/Y values specifies how many pixels to shift inputImage for it to line up suitably with templateImage</returns>
        public System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage)
        {
            System.Windows.Point result = new System.Windows.Point(0, 0);
            using (var ria = new RIA())
            {
                // Disposed in the finally block so the measurer is released even when the
                // measurement throws.
                var shiftMeasurer = CreateShiftMeasurer(ria, templateImage);
                try
                {
                    result = PerformImageAlignMeasurement(inputImage, templateImage, shiftMeasurer);
                }
                finally
                {
                    if (shiftMeasurer != null) ((IDisposable)shiftMeasurer).Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// A version of
        /// <see cref="MeasureImageAlignment(RawImage, RawImage)"/>
        /// that restricts the measurement to a search rectangle.
        /// </summary>
        /// <param name="inputImage">The image for which a shift measurement will be extracted</param>
        /// <param name="templateImage">A reference image used to measure the shift of inputImage</param>
        /// <param name="rect">
        /// The rectangle area in which to search.
        /// </param>
        /// <returns>The point X/Y values specifies how many pixels to shift inputImage for it to line up suitably with templateImage</returns>
        public System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage,
            System.Drawing.Rectangle rect)
        {
            System.Windows.Point result = new System.Windows.Point(0, 0);
            using (var ria = new RIA())
            {
                using (var shiftMeasurer = CreateShiftMeasurer(ria, templateImage, rect))
                {
                    result = PerformImageAlignMeasurement(inputImage, templateImage, shiftMeasurer);
                }
                }
            return result;
        }
        // Create shift measurer.
        // If a rectangle is provided, the measurer is restricted to it;
        // otherwise the whole template is used.
        private RIA.ShiftMeasurer CreateShiftMeasurer(RIA ria, RawImage templateImage,
            System.Nullable<Rectangle> rect = null)
        {
            // With no rectangle the measurer covers the whole template.
            if ((rect != null) && rect.HasValue)
                return ria.CreateShiftMeasurer(templateImage.Descriptor, Rebin, FastSize, rect.Value);

            return ria.CreateShiftMeasurer(templateImage.Descriptor, Rebin, FastSize);
        }
        private System.Windows.Point PerformImageAlignMeasurement(RawImage inputImage, RawImage templateImage,
            RIA.ShiftMeasurer shiftMeasurer)
        {
            System.Windows.Point result = new System.Windows.Point(0, 0);
            using (var ripl = new RIPL())
            {
                // Both images are cloned first so blur and histogram matching never alter the
                // caller's images; the clones are kept as ProcessedTemplateImage and
                // ProcessedInputImage for inspection after the call.
                processedTemplateImage = templateImage.Clone(RawImage.Access.ReadWrite);
                processedInputImage = inputImage.Clone(RawImage.Access.ReadWrite);
                // handle any image processing and whether needed for ImageAlign
                if (gaussianBlur_pix > 0.0)
                {
                    processedTemplateImage = ripl.Filters.Gauss(processedTemplateImage, gaussianBlur_pix);
                    processedInputImage = ripl.Filters.Gauss(processedInputImage, gaussianBlur_pix);
                }
                // Histogram matching runs after the blur, so the input is matched against the
                // blurred template, not the raw one.
                if (matchHistograms)
                {
                    processedInputImage = myCB.MatchHistogram(processedInputImage, processedTemplateImage);
                }

                // the actual RIA shiftMeasurer is computed below. 
                RIA.ShiftResult thisShiftMeasurer = shiftMeasurer.ComputeShift(processedTemplateImage);

                // The shift is taken from this second call on the input image; the result of the
                // template call above is overwritten before it is read.
                thisShiftMeasurer = shiftMeasurer.ComputeShift(processedInputImage);

                result.X = thisShiftMeasurer.dx;
                result.Y = thisShiftMeasurer.dy;
                // Confidence compares the processed images, so it reflects blur and histogram
                // matching, not the images as passed in.
                Confidence = (float)(ripl.Statistics.QualityOfMatch(processedTemplateImage, processedInputImage));
            } // using ripl
            return result;
        }
        #endregion
    }
    #region Matchers
    /// <summary>
    /// Runs the correlation match on Sobel edge images while passing the unfiltered images along,
    /// and returns the edge-filtered fiducial image instead of the original.
    /// </summary>
    public class MatcherEdgeDetect : CorrelationMatcher
    {
        const short MedianStrength = 3;

        public override RawImage PerformMatch(Acceptance acceptance, IImageMatchResults matchResults, RawImage theOriginalFiducialImage, ref RawImage theOriginalMasterImage)
        {
            RawImage theFiducialImage;
            using (RIPL ripl = new RIPL())
            {
                // Sobel is simple in that we don't need to know anything about the images being passed to it.

                var sobelMasterImage = ripl.Filters.Sobel(theOriginalMasterImage);
                theFiducialImage = ripl.Filters.Sobel(theOriginalFiducialImage);
                CorrelationMatch(acceptance, matchResults, theOriginalMasterImage, theOriginalFiducialImage, sobelMasterImage, theFiducialImage);
                return theFiducialImage;
            }
        }

    }
    /// <summary>
    /// Correlation match on the images as given; the same images serve as both original and
    /// processed inputs.
    /// </summary>
    public class MatcherStandard : CorrelationMatcher
    {
        public override RawImage PerformMatch(Acceptance acceptance, IImageMatchResults matchResults, RawImage theFiducialImage, ref RawImage theMasterImage)
        {
            CorrelationMatch(acceptance, matchResults, theMasterImage, theFiducialImage, theMasterImage, theFiducialImage);
            return theFiducialImage;
        }
    }
    #endregion Matchers
    public class FiducialFinder : IFiducialFinder
    {
        #region Constants

        private const int medianKernelSize = 3;
        private const int gaussianKernelSizeOriginal = 3;
        private const int gaussianKernelSizeTemplate = 1;
        private const int clipLimit = 0;
        private const int tileGridOneSize = 4;
        private const int cannyThreshold = 10;
        //Threshold limit of valid number of fiducial image.
        private const int fiducialValidThreshold = 400;

        private const double alphaTilt = 0.001;
        private const double thresholdMatchingScore1 = 0.16;
        private const double thresholdMatchingScore2 = 0.08;
        private const double pixelSizeXFlat = 0.0000000732422;// 0.0732422 um
        private const double pixelSizeYFlat = 0.0000000732422;
        private const double pixelSizeXTilt = 0.0000000390625;//0.0390625 um;
        private const double pixelSizeYTilt = 0.0000000390625;
        private const string templateFlat1 = "Common.ImageProcessing.FiducialTemplates.Template_Flat_1.tif";
        private const string templateFlat2 = "Common.ImageProcessing.FiducialTemplates.Template_Flat_2.tif";
        private const string templateTilt1 = "Common.ImageProcessing.FiducialTemplates.Template_Tilt_1.tif";
        private const string templateTilt2 = "Common.ImageProcessing.FiducialTemplates.Template_Tilt_2.tif";
        
        private const string instrumentClassExSolve = "ExSolve";

        private const double scalarPadding = 0.01;
        #endregion Constants

        #region Internal processing

        /// <summary>
        /// Turns an image into a contrast-equalized gradient-magnitude image so templates and the
        /// search image are compared on edges rather than raw intensity. Returns a new Mat the
        /// caller owns; all intermediates are disposed here.
        /// </summary>
        public OpenCvSharp.Mat StandardizeMat(OpenCvSharp.Mat imputMat, bool isTemplate)
        {
            OpenCvSharp.Mat claheDst = new OpenCvSharp.Mat();
            OpenCvSharp.Mat meadianDst = new OpenCvSharp.Mat();
            OpenCvSharp.Mat gaussianDst = new OpenCvSharp.Mat();
            OpenCvSharp.Mat dxDst = new OpenCvSharp.Mat();
            OpenCvSharp.Mat dyDst = new OpenCvSharp.Mat();
            OpenCvSharp.Mat magnitudeMat = new OpenCvSharp.Mat();
            OpenCvSharp.Mat normalizeDst = new OpenCvSharp.Mat();
            double minVal = 0;
            double maxVal = 0;
            int kernelSize = 0;

            #region Check parameters
            if (imputMat == null)
            {
                throw new ArgumentNullException("imputMat");
            }
            #endregion Check parameters

            //Step.1 Median filter - orignal and template images
            OpenCvSharp.Cv2.MedianBlur(imputMat, meadianDst, medianKernelSize);

            //Step.2 Gaussian filter - orignal and template images
            if (isTemplate)
            {
                kernelSize = gaussianKernelSizeTemplate;
            }
            else
            {
                kernelSize = gaussianKernelSizeOriginal;
            }
            // The kernel side is 3 * kernelSize with sigma kernelSize: templates get a 3x3 kernel
            // with sigma 1, search images a 9x9 kernel with sigma 3. Both sides stay odd, as
            // GaussianBlur requires.
            OpenCvSharp.Cv2.GaussianBlur(meadianDst, gaussianDst, new OpenCvSharp.Size(gaussianKernelSizeOriginal * kernelSize, gaussianKernelSizeOriginal * kernelSize), kernelSize, kernelSize);

            //Step.3 Gradient
            OpenCvSharp.Cv2.Sobel(gaussianDst, dxDst, OpenCvSharp.MatType.CV_64F, 1, 0);
            OpenCvSharp.Cv2.Sobel(gaussianDst, dyDst, OpenCvSharp.MatType.CV_64F, 0, 1);
            OpenCvSharp.Cv2.Magnitude(dxDst, dyDst, magnitudeMat);

            //Step.4 Normalization
            magnitudeMat.MinMaxLoc(out minVal, out maxVal);
            // A flat magnitude image (min equals max) would divide by zero, so scaling is skipped
            // and normalizeDst stays empty.
            if (minVal != maxVal)
            {
                // Linear stretch to 0..255 in 8 bits: for min 2 and max 52, scale is 255/50 = 5.1
                // and offset -10.2, so 2 maps to 0 and 52 to 255.
                magnitudeMat.ConvertTo(normalizeDst, OpenCvSharp.MatType.CV_8UC1, 255.0 / (maxVal - minVal), 255 * -minVal / (maxVal - minVal));
            }

            //Step.5 C.l.a.h.e
            using (OpenCvSharp.CLAHE myCLAHE = OpenCvSharp.Cv2.CreateCLAHE())
            {
                // A clip limit of 0 is passed straight to OpenCV's CLAHE over a 4x4 tile grid.
                myCLAHE.ClipLimit = clipLimit;
                myCLAHE.TilesGridSize = new OpenCvSharp.Size(tileGridOneSize, tileGridOneSize);
                myCLAHE.Apply(normalizeDst, claheDst);
            }

            //Disposing
            if (meadianDst != null)
            {
                meadianDst.Dispose();
            }
            if (gaussianDst != null)
            {
                gaussianDst.Dispose();
            }
            if (dxDst != null)
            {
                dxDst.Dispose();
            }
            if (dyDst != null)
            {
                dyDst.Dispose();
            }
            if (magnitudeMat != null)
            {
                magnitudeMat.Dispose();
            }
            if (normalizeDst != null)
            {
                normalizeDst.Dispose();
            }

            return claheDst;
        }

        /// <summary>
        /// Decides whether the tilted templates apply. The ExSolve instrument class is never
        /// tilted, compared case-insensitively. Otherwise ion beam images count as tilted below the
        /// alpha threshold and electron beam images at or above it; any other beam type gives
        /// false.
        /// </summary>
        public bool IsImageTilt(Common.Metadata.BeamType beamType, double alphaValue, string instrumentClass)
        {
            bool isImageTitl = false;

            // instrumentClass must be non-null, or ToUpper throws.
            if (instrumentClass.ToUpper() == instrumentClassExSolve.ToUpper())
            {
                isImageTitl = false;
            }
            else
            {
                if (beamType == Common.Metadata.BeamType.Ion && alphaValue >= alphaTilt)
                {
                    isImageTitl = false;
                }
                else if (beamType == Common.Metadata.BeamType.Ion && alphaValue < alphaTilt)
                {
                    isImageTitl = true;
                }
                else if (beamType == Common.Metadata.BeamType.Electron && alphaValue >= alphaTilt)
                {
                    isImageTitl = true;
                }
                else if (beamType == Common.Metadata.BeamType.Electron && alphaValue < alphaTilt)
                {
                    isImageTitl = false;
                }
            }

            return isImageTitl;
        }

        /// <summary>
        /// Shrinks the template about its centre until it fits inside the search image, since
        /// template matching needs the template no larger than the image. For a 500x400 image and
        /// 600x600 template, scalar = min(0.833, 0.667) - 0.01 = 0.657, giving a 394x394 crop
        /// starting at (103,103).
        /// </summary>
        private OpenCvSharp.Mat CropTemplateImage(OpenCvSharp.Mat originalMat, OpenCvSharp.Mat templateMat)
        {
            //*** Retrieve parameters ***
            int originalWidth = originalMat.Width;
            int originalHeight = originalMat.Height;
            int templateWidth = templateMat.Width;
            int templateHeight = templateMat.Height;

            //*** Calculate ratio and scalar ***
            double ratioWidth = Convert.ToDouble(originalWidth) / Convert.ToDouble(templateWidth);
            double ratioHeight = Convert.ToDouble(originalHeight) / Convert.ToDouble(templateHeight);
            // The 0.01 padding keeps the template a little smaller than the image even when the
            // ratio is exactly 1.
            double scalar = Math.Min(ratioWidth, ratioHeight) - scalarPadding;

            if (scalar < 1)
            {
                //*** Calculate height and width for the reduced image ****
                double reducedTemplateHeight = templateHeight * scalar;
                double reducedTemplateWidth = templateWidth * scalar;

                //*** Calculate coordinates to crop ***
                double startYTemplate = (templateHeight - reducedTemplateHeight) / 2;
                double startXTemplate = (templateWidth - reducedTemplateWidth) / 2;

                //*** Crop Template ***
                templateMat = templateMat.Clone(new OpenCvSharp.Rect(Convert.ToInt32(startXTemplate), Convert.ToInt32(startYTemplate), Convert.ToInt32(reducedTemplateWidth), Convert.ToInt32(reducedTemplateHeight)));
            }

            return templateMat;
        }

        /// <summary>
        /// Matches both built-in templates and takes the stronger one if it clears its own
        /// threshold, else falls back to the other one. Template 1 must beat 0.16 and template 2
        /// only 0.08.
        /// </summary>
        private void GetXYCenterCoordinates(OpenCvSharp.Mat originalMat, OpenCvSharp.Mat templateMat1, OpenCvSharp.Mat templateMat2, double zoomX, double zoomY, double pixelSizeXOriginal, double originalWidth, double originalHeight, out Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults fiducialFinderStruct)
        {
            fiducialFinderStruct = new Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults();
            fiducialFinderStruct.IsSuccessful = true;
            fiducialFinderStruct.FailureMessage = string.Empty;

            //*** Declaring matching coordinates ***
            int centerX_Template_Flat1 = 0;
            int centerY_Template_Flat1 = 0;
            double matchingScore_Template_Flat1 = 0;
            int centerX_Template_Flat2 = 0;
            int centerY_Template_Flat2 = 0;
            double matchingScore_Template_Flat2 = 0;
            int centerXNew = 0;
            int centerYNew = 0;
            double matchingScoreNew = 0;

            #region Check parameters
            if (originalMat == null)
            {
                throw new ArgumentNullException("originalMat");
            }
            if (templateMat1 == null)
            {
                throw new ArgumentNullException("templateMat1");
            }
            if (templateMat2 == null)
            {
                throw new ArgumentNullException("templateMat2");
            }
            #endregion Check parameters

            // Exceptions are caught into FailureMessage and the result is flagged as failed.
            try
            {
                //Crop template image
                templateMat1 = CropTemplateImage(originalMat, templateMat1);
                //Find X and Y center and pixelsize ***
                FindCenterXYMaximumMatchingScoreAfterFlip(originalMat, templateMat1, zoomX, zoomY, originalWidth, originalHeight, out centerX_Template_Flat1, out centerY_Template_Flat1, out matchingScore_Template_Flat1);

                //Crop template image
                templateMat2 = CropTemplateImage(originalMat, templateMat2);
                //Find X and Y center and pixelsize ***
                FindCenterXYMaximumMatchingScoreAfterFlip(originalMat, templateMat2, zoomX, zoomY, originalWidth, originalHeight, out centerX_Template_Flat2, out centerY_Template_Flat2, out matchingScore_Template_Flat2);

                //Compare results ***
                //Select greater value between matchingScore_Template_Flat1 and matchingScore_Template_Flat2 and set select Input Template as Valid.
                if (matchingScore_Template_Flat1 >= matchingScore_Template_Flat2)
                {
                    if (matchingScore_Template_Flat1 > thresholdMatchingScore1)
                    {
                        centerXNew = centerX_Template_Flat1;
                        centerYNew = centerY_Template_Flat1;
                        matchingScoreNew = matchingScore_Template_Flat1;
                    }
                    else
                    {
                        if (matchingScore_Template_Flat2 > thresholdMatchingScore2)
                        {
                            centerXNew = centerX_Template_Flat2;
                            centerYNew = centerY_Template_Flat2;
                            matchingScoreNew = matchingScore_Template_Flat2;
                        }
                        else
                        {
                            fiducialFinderStruct.IsSuccessful = false;
                            fiducialFinderStruct.FailureMessage = "Calculated maximum Matching Scores is less or equal to threshold Matching Scores.";
                        }
                    }
                }
                else
                {
                    if (matchingScore_Template_Flat2 > thresholdMatchingScore2)
                    {
                        centerXNew = centerX_Template_Flat2;
                        centerYNew = centerY_Template_Flat2;
                        matchingScoreNew = matchingScore_Template_Flat2;
                    }
                    else
                    {
                        if (matchingScore_Template_Flat1 > thresholdMatchingScore1)
                        {
                            centerXNew = centerX_Template_Flat1;
                            centerYNew = centerY_Template_Flat1;
                            matchingScoreNew = matchingScore_Template_Flat1;
                        }
                        else
                        {
                            fiducialFinderStruct.IsSuccessful = false;
                            fiducialFinderStruct.FailureMessage = "Calculated maximum Matching Scores is less or equal to threshold Matching Scores.";
                        }
                    }
                }

                //Calcaulate point distance from center of the original image 
                Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Length> fiducialLocation = CalculatePointDistanceFromCenterOriginalMat(originalWidth, originalHeight, pixelSizeXOriginal, centerXNew, centerYNew);
                fiducialFinderStruct.FeaturePosition = fiducialLocation;

                //Pixel location of fiducial
                System.Drawing.Point fiducialPixelLocation = new System.Drawing.Point(centerXNew, centerYNew);
                fiducialFinderStruct.PixelLocation = fiducialPixelLocation;

                //Matching score result
                Rendario.Common.Quantities.Percent matchingScore = new Rendario.Common.Quantities.Percent(matchingScoreNew, Rendario.Common.Quantities.PercentType.Factor);
                fiducialFinderStruct.MatchingScore = matchingScore;
            }
            catch (Exception exc)
            {
                fiducialFinderStruct.IsSuccessful = false;
                fiducialFinderStruct.FailureMessage = exc.ToString();
            }
        }

        /// <summary>
        /// Same search as the two-template path but with one supplied template; success depends
        /// only on the unflipped score exceeding 0.08.
        /// </summary>
        private void GetXYCenterCoordinatesByTemplateImage(OpenCvSharp.Mat originalMat, OpenCvSharp.Mat templateMat, double zoomX, double zoomY, double pixelSizeXOriginal, double originalWidth, double originalHeight, out Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults fiducialFinderStruct)
        {
            fiducialFinderStruct = new Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults();

            #region Check parameters
            if (originalMat == null)
            {
                throw new ArgumentNullException("originalMat");
            }
            if (templateMat == null)
            {
                throw new ArgumentNullException("templateMat");
            }
            #endregion Check parameters

            try
            {
                //*** Retrieve parameters ***
                int originalWidth_ = originalMat.Width;
                int originalHeight_ = originalMat.Height;
                int templateWidth = templateMat.Width;
                int templateHeight = templateMat.Height;

                //*** Calculate ratio and scalar ***
                double ratioWidth = Convert.ToDouble(originalWidth_) / Convert.ToDouble(templateWidth);
                double ratioHeight = Convert.ToDouble(originalHeight_) / Convert.ToDouble(templateHeight);
                double scalar = Math.Min(ratioWidth, ratioHeight) - scalarPadding;

                if (scalar < 1)
                {
                    //*** Calculate height and width for the reduced image ****
                    double reducedTemplateHeight = templateHeight * scalar;
                    double reducedTemplateWidth = templateWidth * scalar;

                    //*** Calculate coordinates to crop ***
                    double startYTemplate = (templateHeight - reducedTemplateHeight) / 2;
                    double startXTemplate = (templateWidth - reducedTemplateWidth) / 2;

                    //*** Crop Template ***
                    templateMat = templateMat.Clone(new OpenCvSharp.Rect((int)startXTemplate, (int)startYTemplate, (int)reducedTemplateWidth, (int)reducedTemplateHeight));
                }

                //*** Create and initialize values ***
                int centerXFlat = 0;
                int centerYFlat = 0;
                double maximumMatchingScoreFlat = 0;

                //*** Match template by first imput image value to get xy-center coordinate and maximun matching score (original flat orientation) ***
                FindCenterXYMaximumMatchingScore(originalMat, templateMat, zoomX, zoomY, out centerXFlat, out centerYFlat, out maximumMatchingScoreFlat);

                //*** Create and initialize values ***
                using OpenCvSharp.Mat fliHorizontalOriginalMat = new OpenCvSharp.Mat(originalMat.Rows, originalMat.Cols, OpenCvSharp.MatType.CV_8UC1); //Create a new Mat object. Initialize

                //*** Create and initialize values ***
                int centerXFliped = 0;
                int centerYFliped = 0;
                double maximumMatchingScoreFliped = 0;

                //***Horizontal flip original image
                OpenCvSharp.Cv2.Flip(originalMat, fliHorizontalOriginalMat, OpenCvSharp.FlipMode.Y);

                //*** Match template by horizontally flipped image to get xy-center coordinate and maximun matching score####
                FindCenterXYMaximumMatchingScore(fliHorizontalOriginalMat, templateMat, zoomX, zoomY, out centerXFliped, out centerYFliped, out maximumMatchingScoreFliped);

                //**** Calculate actual xy-center coordinate by using xy-center coordinate and maximun matching score of input image value and horizontally flipped image value ***
                int fliHorizontalDistance = Convert.ToInt32((originalWidth - centerXFliped));
                int centerXNew = RoundUpIntegerDivision(centerXFlat + fliHorizontalDistance, 2);

                //*** Create and initialize values ***
                using OpenCvSharp.Mat fliVerticalOriginalMat = new OpenCvSharp.Mat(originalMat.Rows, originalMat.Cols, OpenCvSharp.MatType.CV_8UC1); //Create a new Mat object. Initialize

                //***Vertical flip original image
                OpenCvSharp.Cv2.Flip(originalMat, fliVerticalOriginalMat, OpenCvSharp.FlipMode.X);

                //*** Create and initialize values ***
                int centerXFliV = 0;
                int centerYFliV = 0;
                double maximumMatchingScoreFliV = 0;

                //*** Match template by vertically flipped image to get xy-center coordinate and maximun matching score ####
                FindCenterXYMaximumMatchingScore(fliVerticalOriginalMat, templateMat, zoomX, zoomY, out centerXFliV, out centerYFliV, out maximumMatchingScoreFliV);

                //**** Calculate actual xy-center coordinate by using xy-center coordinate and maximun matching score of input image value and vertically flipped image value ***
                int fliVerticalDistance = Convert.ToInt32((originalHeight - centerYFliV));
                int centerYNew = RoundUpIntegerDivision(centerYFlat + fliVerticalDistance, 2);

                //*** Process done.Calcaulate point distance from center of the original image ***
                Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Length> fiducialLocation = CalculatePointDistanceFromCenterOriginalMat(originalWidth, originalHeight, pixelSizeXOriginal, centerXNew, centerYNew);
                fiducialFinderStruct.FeaturePosition = fiducialLocation;

                //Set up a pixel location of fiducial
                System.Drawing.Point fiducialPixelLocation = new System.Drawing.Point(centerXNew, centerYNew);
                fiducialFinderStruct.PixelLocation = fiducialPixelLocation;

                //Matching score result
                Rendario.Common.Quantities.Percent matchingScore = new Rendario.Common.Quantities.Percent(maximumMatchingScoreFlat, Rendario.Common.Quantities.PercentType.Factor);
                fiducialFinderStruct.MatchingScore = matchingScore;
                fiducialFinderStruct.IsSuccessful = true;
                fiducialFinderStruct.FailureMessage = string.Empty;
                // Fields are set first and the result flagged as failed afterwards, so a low score
                // still reports a position and score.
                if (maximumMatchingScoreFlat <= thresholdMatchingScore2)
                {
                    fiducialFinderStruct.IsSuccessful = false;
                    fiducialFinderStruct.FailureMessage = "Calculated maximum Matching Score is less or equal to threshold Matching Score.";
                }
            }
            catch (Exception exc)
            {
                fiducialFinderStruct.FailureMessage = exc.ToString();
            }
        }

        /// <summary>
        /// Refines the centre by matching the image and its horizontal and vertical mirrors. A
        /// feature at x in the image appears at width - x in the mirror, so averaging x with width
        /// - x' cancels offsets that are symmetric under flipping. For width 1000, x = 300 and
        /// mirrored x' = 696, the new x is ceil((300 + 304) / 2) = 302.
        /// </summary>
        private void FindCenterXYMaximumMatchingScoreAfterFlip(OpenCvSharp.Mat originalMat, OpenCvSharp.Mat templateMat, double zoomX, double zoomY, double originalWidth, double originalHeight, out int centerXNew, out int centerYNew, out double maximumMatchingScoreNew)
        {
            //*** Create and initialize values ***
            int centerXFlat = 0;
            int centerYFlat = 0;
            double maximumMatchingScoreFlat = 0;

            //*** Match template by first imput image value to get xy-center coordinate and maximun matching score (original flat orientation) ***
            FindCenterXYMaximumMatchingScore(originalMat, templateMat, zoomX, zoomY, out centerXFlat, out centerYFlat, out maximumMatchingScoreFlat);

            //*** Create and initialize values ***
            using OpenCvSharp.Mat fliHorizontalOriginalMat = new OpenCvSharp.Mat(originalMat.Rows, originalMat.Cols, OpenCvSharp.MatType.CV_8UC1); //Create a new Mat object. Initialize

            //*** Create and initialize values ***
            int centerXFliped = 0;
            int centerYFliped = 0;
            double maximumMatchingScoreFliped = 0;

            //***Horizontal flip original image
            OpenCvSharp.Cv2.Flip(originalMat, fliHorizontalOriginalMat, OpenCvSharp.FlipMode.Y);

            //*** Match template by horizontally flipped image to get xy-center coordinate and maximun matching score####
            FindCenterXYMaximumMatchingScore(fliHorizontalOriginalMat, templateMat, zoomX, zoomY, out centerXFliped, out centerYFliped, out maximumMatchingScoreFliped);

            //**** Calculate actual xy-center coordinate by using xy-center coordinate and maximun matching score of input image value and horizontally flipped image value ***
            int fliHorizontalDistance = Convert.ToInt32((originalWidth - centerXFliped));
            centerXNew = RoundUpIntegerDivision(centerXFlat + fliHorizontalDistance, 2);

            //*** Create and initialize values ***
            using OpenCvSharp.Mat fliVerticalOriginalMat = new OpenCvSharp.Mat(originalMat.Rows, originalMat.Cols, OpenCvSharp.MatType.CV_8UC1); //Create a new Mat object. Initialize

            //***Vertical flip original image
            OpenCvSharp.Cv2.Flip(originalMat, fliVerticalOriginalMat, OpenCvSharp.FlipMode.X);

            //*** Create and initialize values ***
            int centerXFliV = 0;
            int centerYFliV = 0;
            double maximumMatchingScoreFliV = 0;

            //*** Match template by vertically flipped image to get xy-center coordinate and maximun matching score ####
            FindCenterXYMaximumMatchingScore(fliVerticalOriginalMat, templateMat, zoomX, zoomY, out centerXFliV, out centerYFliV, out maximumMatchingScoreFliV);

            //**** Calculate actual xy-center coordinate by using xy-center coordinate and maximun matching score of input image value and vertically flipped image value ***
            int fliVerticalDistance = Convert.ToInt32((originalHeight - centerYFliV));
            centerYNew = RoundUpIntegerDivision(centerYFlat + fliVerticalDistance, 2);

            //*** Process done. Matching score of the original orientation ***
            maximumMatchingScoreNew = maximumMatchingScoreFlat;
        }

        private void FindCenterXYMaximumMatchingScore(OpenCvSharp.Mat originalMat, OpenCvSharp.Mat templateMat, double zoomX, double zoomY, out int centerX, out int centerY, out double maximumMatchingScore)
        {
            //*** Create and initialize values ***
            centerX = 0;
            centerY = 0;
            maximumMatchingScore = 0;
            OpenCvSharp.Point minLocation;
            OpenCvSharp.Point maxLocation;
            double minumamlMatchingScore;
            double maximumlMatchingScore;

            #region Match template

            using (OpenCvSharp.Mat matchingResultMat = new OpenCvSharp.Mat())
            {
                //*** Template match ***
                OpenCvSharp.Cv2.MatchTemplate(originalMat, templateMat, matchingResultMat, OpenCvSharp.TemplateMatchModes.CCoeffNormed);

                //*** Find location of maximum matching score and retrieve score ***
                matchingResultMat.MinMaxLoc(out minumamlMatchingScore, out maximumlMatchingScore, out minLocation, out maxLocation);

                //*** Calculate location in Pixel ***
                centerX = Convert.ToInt32((maxLocation.X + templateMat.Width / 2) / zoomX);
                centerY = Convert.ToInt32((maxLocation.Y + templateMat.Height / 2) / zoomY);

                //*** Matching Score ***
                maximumMatchingScore = maximumlMatchingScore;

            }
            #endregion Match template

        }

        /// <summary>
        /// Ceiling division for non-negative dividends, e.g. 7 / 2 gives 4. A zero divisor gives 0
        /// instead of throwing.
        /// </summary>
        private int RoundUpIntegerDivision(int dividendValue, int divisorValue)
        {
            int result = 0;
            if (divisorValue != 0)
            {
                result = (dividendValue + (divisorValue - 1)) / divisorValue;
            }
            return result;
        }

        /// <summary>
        /// Offset of a pixel from the image centre in length units, with X increasing rightwards
        /// and Y increasing upwards because pixel rows grow downwards. For width 1000, centre x 600
        /// and 1e-8 per pixel, X is 1e-6.
        /// </summary>
        private Rendario.Common.Quantities.Point<Common.Quantities.Length> CalculatePointDistanceFromCenterOriginalMat(double originalWidth, double originalHeight, double pixelSizeXOriginal, double pixelXCenter, double pixelYCenter)
        {
            //*** Create value holders ***
            double pixelXDifference = 0;

            //*** Get Image width ***
            pixelXDifference = originalWidth / 2;

            //*** Get Image height ***
            double pixelYDifference = originalHeight / 2;

            //*** calculate distance difference in pixel***
            pixelXDifference = pixelXCenter - pixelXDifference;
            pixelYDifference = pixelYDifference - pixelYCenter;

            //*** Exchange pixel to quantities ***
            Common.Quantities.Length pointX = new Common.Quantities.Length(pixelXDifference * pixelSizeXOriginal);
            // The Y offset is scaled by the X pixel size too, so square pixels are assumed.
            Common.Quantities.Length pointY = new Common.Quantities.Length(pixelYDifference * pixelSizeXOriginal);

            //*** Calculate width and height for point ***
            return new Common.Quantities.Point<Common.Quantities.Length>(pointX, pointY);
        }

        #endregion Internal processing

        #region IFiducialFinder implementation

        /// <summary>
        /// Chooses the flat or tilted template pair from beam type, stage alpha and instrument
        /// class, rescales the image to the template pixel size and locates the fiducial. Failures
        /// are reported in the result rather than thrown, except where noted.
        /// </summary>
        public FiducialFinderResults Find(Common.Imaging.Interfaces.IMicroscopeImageQuantified originalAdorned, FiducialType fiducialType)
        {
            double pixelSizeXOriginal = 0;
            double pixelSizeYOriginal = 0;
            double pixelSizeXTemplate = 0;
            double pixelSizeYTemplate = 0;
            double alphaValue = 0;
            Common.Metadata.BeamType? beamType = null;
            string instrumentClass = string.Empty;
            Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults fiducialFinderResult = new Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults();

            try
            {
                #region Retrieve parameters from original image

                try
                {
                    pixelSizeXOriginal = (double)originalAdorned.Metadata.BinaryResult.PixelSize.Value.X;
                    pixelSizeYOriginal = (double)originalAdorned.Metadata.BinaryResult.PixelSize.Value.Y;

                    alphaValue = (double)(Rendario.Common.Quantities.Quantity)originalAdorned.Metadata.StageSettings.StagePosition.Tilt.Value.Alpha;
                    beamType = ((Rendario.Common.Metadata.Interfaces.IAcquisition)originalAdorned.Metadata.Acquisition).BeamType;
                    instrumentClass = ((Rendario.Common.Metadata.Interfaces.IInstrument)originalAdorned.Metadata.Instrument).InstrumentClass;
                }
                catch (Exception exceptionMetaData)
                {
                    // Missing or unreadable metadata returns a result with only this message set.
                    fiducialFinderResult.FailureMessage = "There is not metadata for this image. " + exceptionMetaData.ToString();
                    return fiducialFinderResult;
                }

                if (beamType == null)
                {
                    // Thrown into the outer catch, so it also ends up as a failure message.
                    throw new ArgumentNullException("beamType");
                }

                #endregion Retrieve parameters from original image

                #region Process it accorind to tilt or flat frame
                System.Drawing.Bitmap templateBitmap1;
                System.Drawing.Bitmap templateBitmap2;

                if (IsImageTilt(beamType.Value, alphaValue, instrumentClass) == false)
                {
                    templateBitmap1 = GetImageFromEmbeddedResource(templateFlat1);
                    templateBitmap2 = GetImageFromEmbeddedResource(templateFlat2);
                    pixelSizeXTemplate = pixelSizeXFlat;
                    pixelSizeYTemplate = pixelSizeYFlat;
                }
                else
                {
                    templateBitmap1 = GetImageFromEmbeddedResource(templateTilt1);
                    templateBitmap2 = GetImageFromEmbeddedResource(templateTilt2);
                    pixelSizeXTemplate = pixelSizeXTilt;
                    pixelSizeYTemplate = pixelSizeYTilt;
                }

                //*** Standarize template1 ***
                using OpenCvSharp.Mat template1 = OpenCvSharp.Extensions.BitmapConverter.ToMat(templateBitmap1);
                templateBitmap1.Dispose();
                using OpenCvSharp.Mat templateMat1 = StandardizeMat(template1, true);

                //*** Standarize template2 ***
                using OpenCvSharp.Mat template2 = OpenCvSharp.Extensions.BitmapConverter.ToMat(templateBitmap2);
                templateBitmap2.Dispose();
                using OpenCvSharp.Mat templateMat2 = StandardizeMat(template2, true);

                //*** Set parameters to the original image size ***

                //*** Retrieve parameters ***
                double originalWidth = originalAdorned.Image.Size.Width;
                double originalHeight = originalAdorned.Image.Size.Height;

                // The zoom brings the image to the template's pixel size: an image with 0.1464844
                // um pixels against 0.0732422 um flat templates gives a zoom of 2, doubling the
                // resized image.
                double zoomX = pixelSizeXOriginal / pixelSizeXTemplate;
                double zoomY = pixelSizeYOriginal / pixelSizeYTemplate;

                int width = Convert.ToInt32(originalWidth * zoomX);
                int height = Convert.ToInt32(originalHeight * zoomY);

                #endregion Process it accorind to tilt or flat frame

                using OpenCvSharp.Mat originalMat = RawImageConverter.ToMat(originalAdorned.Image);

                // Images with fewer than 400 external edge contours are rejected before any
                // matching.
                if (IsOriginalImageValid(originalMat) == false)
                {
                    fiducialFinderResult.IsSuccessful = false;
                    fiducialFinderResult.FailureMessage = "The original image is not a valid Fiducial image.";
                    return fiducialFinderResult;
                }

                using (OpenCvSharp.Mat originalDisplayMat = new OpenCvSharp.Mat())
                {
                    OpenCvSharp.Size size = new OpenCvSharp.Size(width, height);
                    OpenCvSharp.Cv2.Resize(originalMat, originalDisplayMat, size, 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    using OpenCvSharp.Mat originalMat_ = StandardizeMat(originalDisplayMat, false);

                    GetXYCenterCoordinates(originalMat_, templateMat1, templateMat2, zoomX, zoomY, pixelSizeXOriginal, originalWidth, originalHeight, out fiducialFinderResult);
                }
            }
            catch (Exception exc)
            {
                fiducialFinderResult.FailureMessage = exc.ToString();
            }

            //*** Return result ***
            return fiducialFinderResult;
        }

        /// <summary>
        /// Like the other overload but uses the supplied template; its Tag, when non-empty, must
        /// parse as a boolean and selects tilted (true) or flat pixel size. A Tag that does not
        /// parse ends in the catch with a failure message.
        /// </summary>
        public FiducialFinderResults Find(Common.Imaging.Interfaces.IMicroscopeImageQuantified originalAdorned, System.Drawing.Bitmap templateBitmap, FiducialType fiducialType)
        {
            double pixelSizeXOriginal = 0;
            double pixelSizeYOriginal = 0;
            double pixelSizeXTemplate = 0;
            double pixelSizeYTemplate = 0;
            Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults fiducialFinderResult = new Rendario.ImageProcessing.Interface.Raw.FiducialFinderResults();
            bool isFiducialTilt = false;
            try
            {
                #region Retrieve parameters from original image
                try
                {
                    pixelSizeXOriginal = (double)originalAdorned.Metadata.BinaryResult.PixelSize.Value.X;
                    pixelSizeYOriginal = (double)originalAdorned.Metadata.BinaryResult.PixelSize.Value.Y;
                }
                catch (Exception exceptionMetaData)
                {
                    fiducialFinderResult.FailureMessage = "There is not metadata for this image. " + exceptionMetaData.ToString();
                    return fiducialFinderResult;
                }

                if (templateBitmap.Tag != null && string.IsNullOrEmpty(templateBitmap.Tag.ToString()) == false)
                {
                    isFiducialTilt = Convert.ToBoolean(templateBitmap.Tag.ToString());
                }
                #endregion Retrieve parameters from original image

                #region Process it accorind to tilt or flat frame
                if (isFiducialTilt == false)
                {
                    pixelSizeXTemplate = pixelSizeXFlat;
                    pixelSizeYTemplate = pixelSizeYFlat;
                }
                else
                {
                    pixelSizeXTemplate = pixelSizeXTilt;
                    pixelSizeYTemplate = pixelSizeYTilt;
                }

                //*** Standarize template ***
                using OpenCvSharp.Mat templateOpenCv = OpenCvSharp.Extensions.BitmapConverter.ToMat(templateBitmap);
                using OpenCvSharp.Mat templateMat = StandardizeMat(templateOpenCv, true);

                //*** Set parameters to the original image size ***

                //*** Retrieve parameters ***
                double originalWidth = originalAdorned.Image.Size.Width;
                double originalHeight = originalAdorned.Image.Size.Height;

                double zoomX = pixelSizeXOriginal / pixelSizeXTemplate;
                double zoomY = pixelSizeYOriginal / pixelSizeYTemplate;

                int width = Convert.ToInt32(originalWidth * zoomX);
                int height = Convert.ToInt32(originalHeight * zoomY);

                #endregion Process it accorind to tilt or flat frame

                using OpenCvSharp.Mat originalMat = RawImageConverter.ToMat(originalAdorned.Image);

                if (IsOriginalImageValid(originalMat) == false)
                {
                    fiducialFinderResult.IsSuccessful = false;
                    fiducialFinderResult.FailureMessage = "The original image is not a valid Fiducial image.";
                    return fiducialFinderResult;
                }

                using (OpenCvSharp.Mat originalDisplayMat = new OpenCvSharp.Mat())
                {
                    OpenCvSharp.Size size = new OpenCvSharp.Size(width, height);
                    OpenCvSharp.Cv2.Resize(originalMat, originalDisplayMat, size, 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    using OpenCvSharp.Mat originalMat_ = StandardizeMat(originalDisplayMat, false);

                    GetXYCenterCoordinatesByTemplateImage(originalMat_, templateMat, zoomX, zoomY, pixelSizeXOriginal, originalWidth, originalHeight, out fiducialFinderResult);
                }
            }
            catch (Exception exc)
            {
                fiducialFinderResult.FailureMessage = exc.ToString();
            }

            //*** Return result ***
            return fiducialFinderResult;
        }

        /// <summary>
        /// Counts external contours of the Canny edges after a 9x9 Gaussian blur; 400 or more
        /// counts as valid. The image is not resized first, so the count depends on the original
        /// resolution.
        /// </summary>
        private bool IsOriginalImageValid(OpenCvSharp.Mat originalMat)
        {
            bool valid = false;
            
            using OpenCvSharp.Mat original_gaussianDst = new OpenCvSharp.Mat();
            using OpenCvSharp.Mat original_cannyDst = new OpenCvSharp.Mat();

            OpenCvSharp.Cv2.GaussianBlur(originalMat, original_gaussianDst, new OpenCvSharp.Size(gaussianKernelSizeOriginal * 3, gaussianKernelSizeOriginal * 3), 3, 3);
            OpenCvSharp.Cv2.Canny(original_gaussianDst, original_cannyDst, cannyThreshold, cannyThreshold * 3, 3);

            OpenCvSharp.Point[][] contours;
            OpenCvSharp.HierarchyIndex[] hierarchyIndexes;
            OpenCvSharp.Cv2.FindContours(original_cannyDst, out contours, out hierarchyIndexes, OpenCvSharp.RetrievalModes.External, OpenCvSharp.ContourApproximationModes.ApproxSimple, new OpenCvSharp.Point(0, 0));

            if (contours.Length >= fiducialValidThreshold)
            {
                valid = true;
            }

            return valid;
        }

        private System.Drawing.Bitmap GetImageFromEmbeddedResource(string imageName)
        {
            System.Drawing.Bitmap image = null;

            // The name must match the embedded resource exactly; a missing resource gives a null
            // stream and the Bitmap constructor throws.
            using (Stream manifestResourceStreamImage = typeof(FiducialFinder).Assembly.GetManifestResourceStream(imageName))
            {
                image = new System.Drawing.Bitmap(manifestResourceStreamImage);
            }

            return image;
        }
        #endregion IFiducialFinder implementation
    }
}
