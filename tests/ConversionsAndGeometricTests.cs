/*
 * Checks the format conversions, geometric operations and memento conversion of the raw image
 * processing interface against synthetic ramps whose values are known at every pixel. Each test
 * reads a few pixels back through Synthetic.Get and compares them with values traced from the
 * ramp's formula.
 */
using System;
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class ConversionsAndGeometricTests
    {
        private static IRawImageProcessing Processing => ImgProc.GetIRawImageProcessing();

        /// <summary>
        /// The ramp is x + 2y on 40 by 30 pixels. Mirroring in x sends column 39 to column 0, so
        /// row 3 there holds 39 + 6 = 45, and widening from 8 to 16 bits multiplies that by 257.
        /// Cast and Copy of the rectangle at (5, 6) both give 10 by 8 images whose pixel (i, j) is
        /// the source's (5 + i, 6 + j): (0, 0) reads 5 + 12 and (9, 7) reads 14 + 26.
        /// </summary>
        [Fact]
        public void RecodeCastAndCopy()
        {
            using (RawImage ramp = Synthetic.Make(40, 30, (x, y) => x + 2 * y))
            using (RawImage mirrored = Processing.Conversions.Recode(ramp, Reformat_Layout.InvertX, 16, RawImageEncoding.Unsigned))
            using (RawImage cast = Processing.Conversions.Cast(ramp, new Rectangle(5, 6, 10, 8)))
            using (RawImage copy = Processing.Conversions.Copy(ramp, new Rectangle(5, 6, 10, 8)))
            {
                Assert.Equal(16, mirrored.Descriptor.Bits);
                Assert.Equal((39 + 2 * 3) * 257, Synthetic.Get(mirrored, 0, 3));
                Assert.Equal(new Size(10, 8), cast.Size);
                Assert.Equal(5 + 2 * 6, Synthetic.Get(cast, 0, 0));
                Assert.Equal(14 + 2 * 13, Synthetic.Get(copy, 9, 7));
            }
        }

        /// <summary>
        /// Integrate adds b into the running average held in a with weight 1/4, working in place
        /// and returning a: 100 + (200 − 100) / 4 = 125, the same as the mean of three frames of
        /// 100 and one of 200.
        /// </summary>
        [Fact]
        public void IntegrateKeepsARunningAverage()
        {
            using (RawImage a = Synthetic.Make(8, 8, (x, y) => 100))
            using (RawImage b = Synthetic.Make(8, 8, (x, y) => 200))
            {
                RawImage result = Processing.Conversions.Integrate(a, b, 4);
                Assert.Same(a, result);
                Assert.Equal(125, Synthetic.Get(a, 3, 3));
            }
        }

        /// <summary>
        /// Halving the 2x ramp makes output column 10 cover source columns 20 and 21, with values
        /// 40 and 42, so 41 is expected when rounded to whole numbers.
        /// </summary>
        [Fact]
        public void ScaleAndCutRectangle()
        {
            using (RawImage ramp = Synthetic.Make(64, 64, (x, y) => 2 * x))
            using (RawImage half = Processing.Geometric.Scale(ramp, new Size(32, 32)))
            {
                Assert.Equal(new Size(32, 32), half.Size);
                Assert.Equal(4 * 10 + 1, Synthetic.Get(half, 10, 5), 0);
            }
            // The rectangle is centred on the point: 100 − 31 / 2 = 84.5 is expected as 85, and 50
            // − 20 / 2 = 40.
            Assert.Equal(new Rectangle(85, 40, 31, 20), Processing.Geometric.GetCutRectanlge(new PointF(100, 50), new Size(31, 20)));
        }

        /// <summary>
        /// The 20 by 10 ramp is centred in 40 by 30, at offset (10, 10), and the pasted padding
        /// reads 110, the mean rounded. With background 0, the fade crosses a 4-pixel taper: column
        /// 8, two pixels outside the image, is about halfway to the edge value of 100. Periodic
        /// padding wraps around: column 9 of row 12 reads the image's last column, 119, and column
        /// 30, just past the right edge, reads its first, 100.
        /// </summary>
        [Fact]
        public void TaperToSizePastesFadesOrRepeatsTheImage()
        {
            IGeometric geometric = Processing.Geometric;
            using (RawImage image = Synthetic.Make(20, 10, (x, y) => 100 + x))
            using (RawImage pasted = geometric.TaperToSize(image, 4, new Size(40, 30), TaperType.PasteOnly))
            using (RawImage faded = geometric.TaperToSize(image, 4, new Size(40, 30), TaperType.Fade, 0))
            using (RawImage periodic = geometric.TaperToSize(image, 4, new Size(40, 30), TaperType.Periodic, 0))
            using (RawImage square = geometric.TaperToPowerOfTwo(image, 10, TaperType.PasteOnly))
            {
                // The image sits at (10, 10); the padding takes the image's mean (109.5) unless a background is given.
                Assert.Equal(100, Synthetic.Get(pasted, 10, 10));
                Assert.Equal(110, Synthetic.Get(pasted, 0, 0));
                Assert.Equal(0, Synthetic.Get(faded, 0, 0));
                Assert.Equal(100, Synthetic.Get(faded, 10, 15));
                Assert.Equal(50, Synthetic.Get(faded, 8, 15), 1.0);
                Assert.Equal(110, Synthetic.Get(faded, 20, 15));
                Assert.Equal(119, Synthetic.Get(periodic, 9, 12));
                Assert.Equal(100, Synthetic.Get(periodic, 30, 5));
                // TaperToPowerOfTwo is expected to give a 64 by 64 square for this 20 by 10 image
                // when 10 is the second argument.
                Assert.Equal(new Size(64, 64), square.Size);
                // A TaperType value outside the enum throws.
                Assert.Throws<ArgumentOutOfRangeException>(() => geometric.TaperToSize(image, 4, new Size(40, 30), (TaperType)7));
            }
        }

        /// <summary>
        /// GetComMemento converts a memento into the gen collection. Items keep their order, names,
        /// units and values, and a Section item's value becomes a nested MementoItemCollection that
        /// holds its items.
        /// </summary>
        [Fact]
        public void GetComMementoKeepsNamesUnitsOrderAndSections()
        {
            var memento = new Memento();
            var stage = new MementoItemSection();
            stage.Add(new MementoItem("X", MementoItemUnit.Meter, 0.5));
            memento.Items.Add(new MementoItem("Dwell", MementoItemUnit.Second, 1e-6));
            memento.Items.Add(new MementoItem("Stage", MementoItemUnit.Section, stage));

            var items = Processing.MementoConversions.GetComMemento(memento).Items;

            Assert.Equal(2, items.Count);
            Assert.Equal("Dwell", items[0].Name);
            Assert.Equal(Rendario.Imaging.gen.enMementoItemUnit.Second, items[0].Unit);
            Assert.Equal(1e-6, items[0].Value);
            var section = (Rendario.Imaging.gen.MementoItemCollection)items[1].Value;
            Assert.Equal("Stage", items[1].Name);
            Assert.Equal("X", section[0].Name);
            Assert.Equal(Rendario.Imaging.gen.enMementoItemUnit.Meter, section[0].Unit);
        }
    }
}
