namespace ClipperLib {
    /// <summary>
    /// Boolean operation applied between the subject and clip polygons.
    /// </summary>
    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor };

    public enum PolyType { ptSubject, ptClip };

    //By far the most widely used winding rules for polygon filling are EvenOdd & NonZero (GDI, GDI+, XLib, OpenGL, Cairo, AGG, Quartz, SVG, Gr32)
    //Others rules include Positive, Negative and ABS_GTR_EQ_TWO (only in OpenGL)
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };

    internal enum Direction { dRightToLeft, dLeftToRight };

    internal enum EdgeSide { esLeft, esRight };

    /// <summary>
    /// Closed types treat the path as a loop; open types choose how the line ends are capped.
    /// </summary>
    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound };
    /// <summary>
    /// A separate type with overlapping names; keep the two distinct when passing end types.
    /// </summary>
    public enum EndType_ { etClosed, etButt, etSquare, etRound };

    /// <summary>
    /// How corners are joined when offsetting a path.
    /// </summary>
    public enum JoinType { jtSquare, jtRound, jtMiter };
}
