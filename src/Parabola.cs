using System;
using System.Windows;

/// <summary>
///  Class for performing tasks relating to  a second order (parabolic/quadratic) polynomial. 
/// </summary>
internal class Parabola
{
    /// <summary>
    /// constructor.
    /// </summary>
    public Parabola()
    {
        A = 0.0; B = 0.0; C = 0.0; R2 = 0.0; bValid = false;
    }
    /// <summary>
    /// constructor.
    /// </summary>
    public Parabola(double p_dA, double p_dB, double p_dC)
    {
        // Coefficients given directly are treated as an exact fit, so R2 is 1. The curve counts as
        // valid only when A is not near zero.
        A = p_dA; B = p_dB; C = p_dC; R2 = 1.0;
        if (Math.Abs(A) > epsilon)
            bValid = true;
    }
    /// <summary>
    /// constructor.
    /// </summary>
    public Parabola(System.Drawing.PointF P1, System.Drawing.PointF P2, System.Drawing.PointF P3)
    {
        bValid = false; A = 0; B = 0; C = 0; R2 = 0;

        // This is the shared denominator of the three-point solution. It is zero when two X values
        // coincide, and then the parabola stays invalid.
        double denominator = (P3.X * P3.X - P2.X * P2.X) * (P2.X - P1.X);
        denominator -= (P2.X * P2.X - P1.X * P1.X) * (P3.X - P2.X);
        if (Math.Abs(denominator) > epsilon)
        {
            double numerator = (P2.X - P1.X) * (P3.Y - P2.Y);
            numerator -= (P3.X - P2.X) * (P2.Y - P1.Y);
            A = numerator / denominator;  // calculate A
            //from here A will now be known
            denominator = P3.X - P2.X;
            // P3 and P2 must differ in X to solve for B. The outer check does not rule this out on
            // its own.
            if (Math.Abs(denominator) > epsilon)
            {
                numerator = P3.Y - P2.Y;
                numerator -= A * (P3.X * P3.X - P2.X * P2.X);
                B = numerator / denominator; // calculate B
                // C is taken from P1 once A and B are known. The curve passes through all three
                // points, so R2 is 1.
                C = P1.Y - A * P1.X * P1.X - B * P1.X; // calculate C
                R2 = 1;
                bValid = true;
            }
        }
    }
    /// <summary>
    /// constructor.
    /// </summary>
    public Parabola(System.Drawing.PointF[] Points, bool bIgnore00)
    {
        this.A = this.B = this.C = this.R2 = 0;
        this.bValid = false;
        double Sxe2 = 0, Sxe3 = 0, Sxe4 = 0; //Sum of exponent 2, 3, 4 of x. E=exponent.
        double Sx = 0; //Sum of x. 
        double Sy = 0;
        double Syxe = 0; double Syxe2 = 0;
        long count = 0;
        int i;
        if (Points.Length > 2)
        {
            for (i = 0; i < Points.Length; i++)
            {
                if (IsFitted(Points[i], bIgnore00))
                {
                    Sx += Points[i].X;
                    Sxe2 += Points[i].X * Points[i].X;
                    Sxe3 += Points[i].X * Points[i].X * Points[i].X;
                    Sxe4 += Points[i].X * Points[i].X * Points[i].X * Points[i].X;
                    Sy += Points[i].Y;
                    Syxe += Points[i].Y * Points[i].X;
                    Syxe2 += Points[i].Y * Points[i].X * Points[i].X;
                    count++;
                }
            }

            // N counts only the points that were kept. If fewer than three distinct X values
            // remain, the determinant comes out near zero and the fit stays invalid.
            double N = (double)count;

            //cofactors of the symmetrical matrix of the normal equations
            double C11 = N * Sxe2 - Sx * Sx;
            double C12 = -(N * Sxe3 - Sx * Sxe2);
            double C13 = Sx * Sxe3 - Sxe2 * Sxe2;
            double C22 = N * Sxe4 - Sxe2 * Sxe2;
            double C23 = -(Sx * Sxe4 - Sxe2 * Sxe3);
            double C33 = Sxe2 * Sxe4 - Sxe3 * Sxe3;
            double Sm = Sxe4 * C11 + Sxe3 * C12 + Sxe2 * C13; //determinant of the symmetrical matrix
            if (Math.Abs(Sm) > epsilon)
            {
                this.A = (Syxe2 * C11 + Syxe * C12 + Sy * C13) / Sm;    //calculate A
                this.B = (Syxe2 * C12 + Syxe * C22 + Sy * C23) / Sm; //calculate B
                this.C = (Syxe2 * C13 + Syxe * C23 + Sy * C33) / Sm;  //calculate C
                bValid = true;
                //correlation coefficient.
                // Points left out of the fit are left out of R2 as well.
                double sum = 0, sumresid = 0; int n = Points.Length; double temp = 0;
                // Despite its name, sumofsquare holds the mean of the fitted Y values.
                double sumofsquare = Sy / N;
                for (i = 0; i < n; i++)
                {
                    if (IsFitted(Points[i], bIgnore00))
                    {
                        sum += ((Points[i].Y - sumofsquare) * (Points[i].Y - sumofsquare));
                        GetY(Points[i].X, ref temp);
                        sumresid += ((Points[i].Y - temp) * (Points[i].Y - temp));
                    }
                }
                if (Math.Abs(sum) > epsilon)  //if there is any data range in the Y-Axis
                {
                    // R2 = 1 - SSres/SStot. For example, SSres 2 and SStot 10 give 0.8.
                    R2 = 1.0 - (sumresid / sum);
                    return;
                }
                else
                {   //no data range in the Y-Axis, then return a perfect fit for exactly three points
                    // When all Y values are equal, R2 is left at 0 unless exactly three points
                    // were fitted.
                    if (count == 3)
                    {
                        R2 = 1.0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A point is fitted unless bIgnore00 is set and the point lies at the origin.
    /// </summary>
    private bool IsFitted(System.Drawing.PointF point, bool bIgnore00)
    {
        return !bIgnore00 || Math.Abs(point.X) > epsilon || Math.Abs(point.Y) > epsilon;
    }

    ~Parabola() { }
    /// <summary>
    /// Given a parabola, lets you calculate the vertex of a parabola if some exists.
    /// A parabola does not have a vertex if the second order coeficient 'A' == 0. (infinity ->1/0)
    /// </summary>
    /// <param name="Vertex"></param>
    public bool GetVertex(ref System.Drawing.PointF Vertex)
    {
        bool retVal = false;
        // Without A, there is no turning point. -B/(2A) would divide by zero.
        if (bValid && Math.Abs(A) > epsilon)
        {
            Vertex.X = (float)(-B / (2.0 * A));
            Vertex.Y = (float)(A * Vertex.X * Vertex.X + B * Vertex.X + C);
            retVal = true;
        }
        return retVal;
    }
    public bool GetY(double X, ref double Y)
    {
        bool retVal = false;
        Y = 0.0;
        if (bValid)
        {
            Y = A * X * X + B * X + C;
            retVal = true;
        }
        return retVal;
    }
    public double GetR2()
    {
        return R2;
    }
    private double A, B, C, R2;
    private bool bValid;
    private double epsilon = 1e-8;
}
