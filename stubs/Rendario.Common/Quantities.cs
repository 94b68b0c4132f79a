// Stand-in for the common quantity types (Rendario.Common.Quantities), which no registry serves: SI
// values (metres, radians) with the conversions and operators that the library's files use.
namespace Rendario.Common.Quantities
{
    public struct Quantity
    {
        private readonly double value;

        public Quantity(double value) { this.value = value; }

        public static explicit operator double(Quantity quantity) => quantity.value;
    }

    /// <summary>An angle; the library's files keep radians in it, and degrees for a while.</summary>
    public struct Angle
    {
        private readonly double value;

        public Angle(double value) { this.value = value; }

        public static explicit operator Quantity(Angle angle) => new Quantity(angle.value);
        public static Angle operator /(Angle angle, double divisor) => new Angle(angle.value / divisor);
        public static Angle operator *(double factor, Angle angle) => new Angle(factor * angle.value);
        public static Angle operator -(Angle angle) => new Angle(-angle.value);
    }

    /// <summary>A length in metres.</summary>
    public struct Length
    {
        private readonly double value;

        public Length(double value) { this.value = value; }

        public static explicit operator double(Length length) => length.value;
    }

    public enum PercentType { Factor, Percent }

    public struct Percent
    {
        public Percent(double value, PercentType type)
        {
            Value = value;
            Type = type;
        }

        public double Value { get; }
        public PercentType Type { get; }
    }

    public struct Point<T>
    {
        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        public T X { get; }
        public T Y { get; }
    }
}
