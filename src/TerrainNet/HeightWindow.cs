namespace TerrainNet
{
    /// <summary>
    /// A rectangular window of terrain heights, row-major, top row first, void cells as
    /// NaN.  <see cref="West"/> and <see cref="North"/> are the outer edges of its
    /// top-left cell.
    /// </summary>
    public sealed class HeightWindow
    {
        /// <summary>
        /// Heights holds columns times rows values; both cell sizes are positive degrees.
        /// </summary>
        public HeightWindow(float[] heights, int columns, int rows,
            double west, double north, double cellLongitude, double cellLatitude)
        {
            Heights = heights;
            Columns = columns;
            Rows = rows;
            West = west;
            North = north;
            CellLongitude = cellLongitude;
            CellLatitude = cellLatitude;
        }

        public float[] Heights { get; }

        public int Columns { get; }

        public int Rows { get; }

        public double West { get; }

        public double North { get; }

        public double CellLongitude { get; }

        public double CellLatitude { get; }
    }
}
