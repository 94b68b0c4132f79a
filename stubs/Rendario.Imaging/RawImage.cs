// Stand-in for the imaging core's RawImage (Rendario.Imaging), which no registry serves: an image in
// local unmanaged memory with contiguous rows, and the members that the library's files call.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    public class RawImage : IDisposable
    {
        public enum Encoding { Uint, Int, Float, Real = Float, IEEE = Float, Complex, RGB, BGR }

        /// <summary>Accepted for the callers' sake; the memory is always local here.</summary>
        public enum Access { Read, ReadWrite, CopyOut, CopyInOut }

        public struct Coordinates
        {
            public int X, Y;
            public Coordinates(int x, int y) { X = x; Y = y; }
            public static Coordinates Origin => new Coordinates(0, 0);
        }

        public struct DescriptorData
        {
            public int Width, Height, Bits;
            public Encoding Encoding;
            public int Offset, StrideX, StrideY;
            public Size Size => new Size(Width, Height);
        }

        private IntPtr memory;
        private readonly DescriptorData descriptor;

        public RawImage(DescriptorData descriptor, Access access)
        {
            if (descriptor.Width <= 0 || descriptor.Height <= 0)
                throw new ArgumentException("An image needs a positive width and height.");
            if (descriptor.StrideX <= 0)
                descriptor.StrideX = (descriptor.Bits + 7) / 8;
            if (descriptor.StrideY <= 0)
                descriptor.StrideY = descriptor.Width * descriptor.StrideX;
            this.descriptor = descriptor;
            long length = (long)descriptor.Offset + (long)descriptor.StrideY * descriptor.Height;
            memory = Marshal.AllocHGlobal(new IntPtr(length));
            unsafe { new Span<byte>((void*)memory, checked((int)length)).Clear(); }
        }

        public RawImage(int width, int height, Encoding encoding, int bits, Access access = Access.ReadWrite)
            : this(MakeDescriptor(new Size(width, height), encoding, bits, 0, 0, 0), access) { }

        public RawImage(Size size, Encoding encoding, int bits, Access access = Access.ReadWrite)
            : this(MakeDescriptor(size, encoding, bits, 0, 0, 0), access) { }

        public RawImage(Size size, Encoding encoding, int bits, int offset, int strideX, int strideY, Access access)
            : this(MakeDescriptor(size, encoding, bits, offset, strideX, strideY), access) { }

        /// <summary>An 8 bpp indexed bitmap becomes an 8-bit Uint image of its palette indices.</summary>
        public RawImage(Bitmap bitmap)
            : this(MakeDescriptor(bitmap.Size, Encoding.Uint, 8, 0, 0, 0), Access.ReadWrite)
        {
            if (bitmap.PixelFormat != PixelFormat.Format8bppIndexed)
                throw new NotSupportedException("Only 8 bpp indexed bitmaps are supported, not " + bitmap.PixelFormat);
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                for (int y = 0; y < descriptor.Height; y++)
                    unsafe
                    {
                        Buffer.MemoryCopy((byte*)data.Scan0 + (long)y * data.Stride, (byte*)RowPointer(y), descriptor.Width, descriptor.Width);
                    }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        ~RawImage()
        {
            Free();
        }

        private static DescriptorData MakeDescriptor(Size size, Encoding encoding, int bits, int offset, int strideX, int strideY)
        {
            return new DescriptorData
            {
                Width = size.Width, Height = size.Height, Bits = bits, Encoding = encoding,
                Offset = offset, StrideX = strideX, StrideY = strideY
            };
        }

        public DescriptorData Descriptor => descriptor;

        public Size Size => descriptor.Size;

        internal IntPtr RowPointer(int row)
        {
            if (memory == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(RawImage));
            return memory + descriptor.Offset + row * descriptor.StrideY;
        }

        public RawImage Clone() => Clone(Access.ReadWrite);

        public RawImage Clone(Access access)
        {
            var copy = new RawImage(descriptor, access);
            unsafe
            {
                long length = (long)descriptor.Offset + (long)descriptor.StrideY * descriptor.Height;
                Buffer.MemoryCopy((void*)(RowPointer(0) - descriptor.Offset), (void*)copy.memory, length, length);
            }
            return copy;
        }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
        }

        /// <summary>
        /// An 8 bpp indexed bitmap with a gray palette: 8-bit images as they are, 16-bit images by
        /// their high byte, Float images from 0..1 onto 0..255.
        /// </summary>
        public Bitmap ToBitmap()
        {
            using (var gray = descriptor.Bits == 8 && descriptor.Encoding == Encoding.Uint ? Clone() : ToEightBit())
            {
                var bitmap = new Bitmap(descriptor.Width, descriptor.Height, PixelFormat.Format8bppIndexed);
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
                BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, Size), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                try
                {
                    for (int y = 0; y < descriptor.Height; y++)
                        unsafe
                        {
                            Buffer.MemoryCopy((byte*)gray.RowPointer(y), (byte*)data.Scan0 + (long)y * data.Stride, data.Stride, descriptor.Width);
                        }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                return bitmap;
            }
        }

        private RawImage ToEightBit()
        {
            if (descriptor.Encoding == Encoding.Uint && descriptor.Bits == 16)
            {
                var result = new RawImage(Size, Encoding.Uint, 8);
                using (var source = GetReadAccess<ushort>())
                using (var target = result.GetWriteAccess<byte>())
                    for (int y = 0; y < descriptor.Height; y++)
                        for (int x = 0; x < descriptor.Width; x++)
                            target[y, x] = (byte)(source[y, x] >> 8);
                return result;
            }
            using (var ripl = new RIPL())
                return ripl.Conversions.Recode(this, 8, Encoding.Uint);
        }

        public ReadAccessor<T> GetReadAccess<T>() => new ReadAccessor<T>(this);

        public WriteAccessor<T> GetWriteAccess<T>() => new WriteAccessor<T>(this);

        /// <summary>Reads pixels of type T by [row, col] or [Point], and hands out raw pointers.</summary>
        public class ReadAccessor<T> : IDisposable
        {
            protected readonly RawImage image;

            internal ReadAccessor(RawImage image) { this.image = image; }

            protected unsafe void* Address(int row, int col)
            {
                if (row < 0 || col < 0 || row >= image.descriptor.Height || col >= image.descriptor.Width)
                    throw new IndexOutOfRangeException($"Pixel ({col}, {row}) lies outside the {image.descriptor.Width} x {image.descriptor.Height} image.");
                return (byte*)image.RowPointer(row) + col * image.descriptor.StrideX;
            }

            public unsafe T this[int row, int col] => Unsafe.Read<T>(Address(row, col));

            public T this[Point point] => this[point.Y, point.X];

            /// <summary>The first pixel.</summary>
            public IntPtr Ptr() => image.RowPointer(0);

            public IntPtr Ptr(Coordinates coordinates) => image.RowPointer(coordinates.Y) + coordinates.X * image.descriptor.StrideX;

            /// <summary>The image memory plus byteOffset, counted from the start of the memory.</summary>
            public IntPtr Ptr(int byteOffset) => image.RowPointer(0) - image.descriptor.Offset + byteOffset;

            public void Dispose() { }
        }

        public class WriteAccessor<T> : ReadAccessor<T>
        {
            internal WriteAccessor(RawImage image) : base(image) { }

            public new unsafe T this[int row, int col]
            {
                get { return base[row, col]; }
                set { Unsafe.Write(Address(row, col), value); }
            }

            public new T this[Point point]
            {
                get { return base[point]; }
                set { this[point.Y, point.X] = value; }
            }

            /// <summary>Nothing to refresh: the memory is local.</summary>
            public void Invalidate() { }
        }
    }
}
