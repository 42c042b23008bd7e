// Stand-in for the host's native vector image holder: a reference to a list of lines with colour and width.
using System;
using System.Collections.Generic;
using System.Drawing;

public partial class VectorRep : IDisposable
{
    public struct Line
    {
        public double x1, y1, x2, y2;
        public Color color;
        public double width;
    }

    // Null once the reference is released.
    public List<Line> lines = new List<Line>();

    // Assigning 0 (a null reference) releases the vector image.
    public void op_Assign(int pValue) { lines = null; }
    public void Dispose() { lines = null; }
}
