namespace AshCombatCore
{
    /// <summary>A body position.</summary>
    public struct Pos
    {
        public double X;
        public double Y;
        public double Z; // Y is height, so Z is the planar depth axis

        public Pos(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double PlanarDistanceSq(Pos o) { double dx = X - o.X, dz = Z - o.Z; return dx * dx + dz * dz; }
    }
}
