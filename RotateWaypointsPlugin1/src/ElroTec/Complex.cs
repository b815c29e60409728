/*
 * Holds a complex number as two public doubles and supplies its arithmetic. Each operator returns
 * a new value: addition, subtraction, negation, scaling by a real on either side, and complex
 * multiplication.
 */
using System;
using System.Net.Http;
using RotateWaypointsPlugin1;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;

namespace ElroTec
{
    /// <summary>
    /// Complex number value.
    /// </summary>
    public struct Complex
    {
        public double Real;
        public double Imag;

        public Complex(double real, double imag)
        {
            Real = real;
            Imag = imag;
        }

        /// <summary>
        /// This is the Euclidean length of (Real, Imag); for example, 3 + 4i gives 5.
        /// </summary>
        public double Magnitude => Math.Sqrt(Real * Real + Imag * Imag);

        public static Complex operator +(Complex a, Complex b) => new Complex(a.Real + b.Real, a.Imag + b.Imag);
        public static Complex operator -(Complex a, Complex b) => new Complex(a.Real - b.Real, a.Imag - b.Imag);
        public static Complex operator -(Complex a) => new Complex(-a.Real, -a.Imag);
        public static Complex operator *(Complex a, double k) => new Complex(a.Real * k, a.Imag * k);
        public static Complex operator *(double k, Complex a) => new Complex(a.Real * k, a.Imag * k);
        /// <summary>
        /// Uses (a+bi)(c+di) = (ac − bd) + (ad + bc)i; for example, (1+2i)(3+4i) gives −5 + 10i.
        /// </summary>
        public static Complex operator *(Complex a, Complex b) => new Complex(a.Real * b.Real - a.Imag * b.Imag, a.Real * b.Imag + a.Imag * b.Real);

        public static readonly Complex Zero = new Complex(0, 0);
    }
}
