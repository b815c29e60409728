using System;

namespace ElroTec
{
    /// <summary>
    /// Environment field: a raw buffer of scalar values with its dimension.
    /// </summary>
    public struct Environment9
    {
        /// <summary>
        /// Data is not owned: the buffer must outlive every copy of this struct. Energy9 reads
        /// slots 12 to 20 through Data directly, not through the checked indexer.
        /// </summary>
        public unsafe double* Data;
        public int Dimension;

        /// <summary>
        /// Bounds-checked access to the environment values.
        /// </summary>
        /// <param name="index">Value index.</param>
        public unsafe double this[int index]
        {
            get
            {
                if (index < 0 || index >= Dimension)
                {
                    throw new IndexOutOfRangeException("index");
                }

                return Data[index];
            }
            set
            {
                if (index < 0 || index >= Dimension)
                {
                    throw new IndexOutOfRangeException("index");
                }

                Data[index] = value;
            }
        }

        public unsafe Environment9(double* data, int dimension)
        {
            Data = data;
            Dimension = dimension;
        }
    }
} // ElroTec
