using System.Numerics;

namespace Cross_platform.Sim.World.Zones;

/// <summary>
/// A pure heightfield: the world above the walkable XZ plane, sampled at a grid
/// cell size. The IO-free seam between "the client views geometry" and "the sim
/// checks ground contact".
///
/// Each cell (x,z) has corners A=(x,z), B=(x+1,z), C=(x,z+1), D=(x+1,z+1) and is
/// split on the smoother diagonal (see ChooseDiagonals). HeightAt interpolates on
/// the same triangles CellTriangles produces.
/// </summary>
public sealed class Heightfield
{
    public readonly int Cells;
    public readonly float CellSize;
    /// <summary>
    /// Row-major by z: vertex (ix,iz) sits at iz*(Cells+1)+ix. With Cells=2, vertex (1,2) is index
    /// 7.
    /// </summary>
    public readonly float[] Heights; // (Cells+1)^2, row-major by z
    private readonly bool[] _diagB;  // per cell: true -> split on the B,C diagonal; false -> split on A,D

    public Heightfield(int cells, float cellSize)
    {
        Cells = cells;
        CellSize = cellSize;
        // There is one more vertex than cells per axis. For 4 cells that is 25 heights and 16
        // diagonal flags.
        Heights = new float[(cells + 1) * (cells + 1)];
        _diagB = new bool[cells * cells];
    }

    public int Stride => Cells + 1;
    public float this[int ix, int iz] => Heights[iz * Stride + ix];
    public Vector3 Vertex(int ix, int iz) => new Vector3(ix * CellSize, Heights[iz * Stride + ix], iz * CellSize);

    /// <summary>Picks, per cell, the diagonal with the smaller height difference.</summary>
    public void ChooseDiagonals()
    {
        for (var iz = 0; iz < Cells; iz++)
            for (var ix = 0; ix < Cells; ix++)
            {
                var dAD = MathF.Abs(this[ix, iz] - this[ix + 1, iz + 1]);  // A—D
                var dBC = MathF.Abs(this[ix + 1, iz] - this[ix, iz + 1]);  // B—C
                // Ties (equal differences) go to the A,D split. Example: corners A=0,B=5,C=5,D=0
                // give dAD=0 and dBC=0, so A,D is used.
                _diagB[iz * Cells + ix] = dBC < dAD; // B,C diagonal
            }
    }

    /// <summary>Cell triangles: A=(ix,iz) B=(ix+1,iz) C=(ix,iz+1) D=(+1,+1); on B,C diagonal
    /// ⇒ {A,C,B},{B,C,D}; else {A,D,B},{A,C,D}.</summary>
    public void CellTriangles(int x, int z, out Vector3 a0, out Vector3 b0, out Vector3 c0,
        out Vector3 a1, out Vector3 b1, out Vector3 c1)
    {
        var A = Vertex(x, z); var B = Vertex(x + 1, z); var C = Vertex(x, z + 1); var D = Vertex(x + 1, z + 1);
        // Cells that ChooseDiagonals has not set are false and split on A,D, matching HeightAt's
        // default branch.
        if (_diagB[z * Cells + x])
        { a0 = A; b0 = C; c0 = B; a1 = B; b1 = C; c1 = D; }
        else
        { a0 = A; b0 = D; c0 = B; a1 = A; b1 = C; c1 = D; }
    }

    /// <summary>Walkable surface height at world XZ, interpolated on the triangle
    /// of the cell that contains the point (same corner order + diagonal as
    /// CellTriangles).</summary>
    public float HeightAt(float x, float z)
    {
        // Clamping keeps ix,iz in 0..Cells-1 so ix+1 and iz+1 stay inside Heights; a point past
        // the edge takes the edge height. With Cells=4, x far beyond gives fx=3.9999, cell 3. From
        // 4096 cells on, Cells - 1e-4f rounds to Cells, so the cell index is clamped as well.
        var fx = Math.Clamp(x / CellSize, 0f, Cells - 1e-4f);
        var fz = Math.Clamp(z / CellSize, 0f, Cells - 1e-4f);
        int ix = Math.Min((int)fx, Cells - 1), iz = Math.Min((int)fz, Cells - 1);
        float u = fx - ix, v = fz - iz;

        float hA = this[ix, iz];
        float hB = this[ix + 1, iz];
        float hC = this[ix, iz + 1];
        float hD = this[ix + 1, iz + 1];

        if (_diagB[iz * Cells + ix])
        {
            // B,C split: u+v<=1 is the lower triangle {A,C,B}, a plane through A with slopes hB-hA
            // along x and hC-hA along z.
            if (u + v <= 1f) return hA + (hB - hA) * u + (hC - hA) * v;
            // Upper triangle {B,C,D}, measured back from D: at u=1,v=1 it gives hD, at u=0,v=1 hC,
            // at u=1,v=0 hB.
            return hD + (hC - hD) * (1 - u) + (hB - hD) * (1 - v);
        }
        // A,D split: u>=v is triangle {A,D,B}, running A to B along x and then B to D along z.
        if (u >= v) return hA + (hB - hA) * u + (hD - hB) * v;
        // Triangle {A,C,D}, running A to C along z and then C to D along x.
        return hA + (hC - hA) * v + (hD - hC) * u;
    }
}
