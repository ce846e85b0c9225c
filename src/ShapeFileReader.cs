/*
 * Reads shapes one record at a time from a shapefile's .shp data and exposes them through the
 * non-generic IEnumerator pattern. The constructor opens the file and parses the 100-byte main
 * header, which leaves the stream at the first record, so MoveNext can be called at once; Reset
 * seeks back to that offset. Each MoveNext reads a record header, works out where the record ends,
 * checks the record's type against the header's type and hands off to a per-type reader that
 * returns one of the shape types declared here, boxed as object. Big-endian integers are decoded
 * by hand, while everything else uses BinaryReader's little-endian reads. The Z readers share the
 * recordEnd field to decide whether optional M values follow.
 */
using System;
using System.Collections;
using System.IO;

namespace ET.ShapeFile
{
	/// <summary>
	/// Filled by ReadRecordHeader; RecordLength counts 16-bit words, so ReadNextShape doubles it to
	/// get a byte count.
	/// </summary>
	public struct RecordHeader
	{					// The record header is in big endian
		private int _recordNumber;
		private int _recordLength;
		public int RecordNumber { get { return _recordNumber; } set { _recordNumber = value; } }
		public int RecordLength { get { return _recordLength; } set { _recordLength = value; } }
	}

	/// <summary>
	/// A value type, so ReadPoint hands back a fresh copy, and storing it through a shape's indexer
	/// writes the whole X/Y pair into the shared array.
	/// </summary>
	public struct Point
	{
		private double _x;
		private double _y;
		public double X { get { return _x; } set { _x = value; } }
		public double Y { get { return _y; } set { _y = value; } }
		public Point(double x, double y) : this() {
			X = x;		// Use the properties to make it more symetric
			Y = y;
		}

	}

	/// <summary>
	/// The constructors store the corners as given; every reader builds it from the first two
	/// points read, taking the min corner first.
	/// </summary>
	public struct Box
	{
		private Point _min;
		private Point _max;
		public Point Min { get { return _min; } set { _min = value; } }
		public Point Max { get { return _max; } set { _max = value; } }
		public Box(double minX, double minY, double maxX, double maxY) : this() {
			Min = new Point(minX, minY);
			Max = new Point(maxX, maxY);
		}
		public Box(Point min, Point max) : this() {
			Min = min;
			Max = max;
		}
	}

	/// <summary>
	/// Entry i is the index into the owning shape's points array where part i begins, so Parts [0,
	/// 5] over 8 points gives points 0–4 and 5–7. Because this is a class, copies of a shape struct
	/// all share one parts array.
	/// </summary>
	public class PartsCollection
	{									// NOT a struct because we need to set the size when created
		private int[] parts;
		public int this[int index] { get { return parts[index]; } set { parts[index] = value; } }
		public int Count { get { return parts.Length; } }
		public PartsCollection(int numParts) {
			parts = new int[numParts];
		}
	}

	/// <summary>
	/// Parallel to PartsCollection: entry i is the type of part i. ReadMultipatch casts raw ints
	/// into it, so values outside the enum are stored unchanged.
	/// </summary>
	public class MultipatchPartsTypeCollection
	{									// NOT a struct because we need to set the size when created
		private MultipatchPartTypes[] parts;
		public MultipatchPartTypes this[int index] { get { return parts[index]; } set { parts[index] = value; } }
		public int Count { get { return parts.Length; } }
		public MultipatchPartsTypeCollection(int numParts) {
			parts = new MultipatchPartTypes[numParts];
		}
	}

	/// <summary>
	/// Copies of this struct share the points array, so assigning through the indexer on a local
	/// copy still fills the array that gets returned.
	/// </summary>
	public struct MultiPoint
	{
		private Point[] points;
		private Box _boundingBox;
		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public int NumPoints { get { return points.Length; } }
		public Point this[int index] { get { return points[index]; } set { points[index] = value; } }
		public MultiPoint(int numPoints) : this() {
			points = new Point[numPoints];
		}
	}

	/// <summary>
	/// The point and part counts are fixed by the constructor's array sizes. A default-constructed
	/// value has null arrays, so NumPoints, NumParts and the indexer throw NullReferenceException
	/// on it.
	/// </summary>
	public struct Polyline
	{
		private Point[] points;
		private PartsCollection parts;	// The start of each line (point)
		private Box _boundingBox;
		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public int NumPoints { get { return points.Length; } }
		public int NumParts { get { return parts.Count; } }
		public PartsCollection Parts { get { return parts; } }
		public Point this[int index] { get { return points[index]; } set { points[index] = value; } }
		public Polyline(int numParts, int numPoints) : this() {
			points = new Point[numPoints];
			parts = new PartsCollection(numParts);		// NOTE: Overwritten later
		}
	}

	/// <summary>
	/// Same layout as Polyline; ReadNextShape tells the two apart only by the record's type code.
	/// </summary>
	public struct Polygon
	{
		private Point[] points;
		private PartsCollection parts;	// The start of each line (point)
		private Box _boundingBox;
		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public int NumPoints { get { return points.Length; } }
		public int NumParts { get { return parts.Count; } }
		public PartsCollection Parts { get { return parts; } }
		public Point this[int index] { get { return points[index]; } set { points[index] = value; } }
		public Polygon(int numParts, int numPoints) : this() {
			points = new Point[numPoints];
			parts = new PartsCollection(numParts);		// NOTE: Overwritten later
		}
	}

	/// <summary>
	/// Being a class is what lets the readers write poly[i].Z = ...: the indexer returns a
	/// reference to the stored object, whereas for a struct it would return a copy and that
	/// assignment would not compile.
	/// </summary>
	public class PointZ		// NOT a struct because of heap issues with C#
	{
		private double _x;		// doubles must be aligned on a valid address
		private double _y;		// and because we are reading from a file format
		private double _z;		// they probably won't be.  Because of this C#
		private double _m;		// will align them for us (adding padding, etc)
		public double X { get { return _x; } set { _x = value; } }
		public double Y { get { return _y; } set { _y = value; } }
		public double Z { get { return _z; } set { _z = value; } }
		public double M { get { return _m; } set { _m = value; } }
		public PointZ(double x, double y, double z, double m) {
			X = x;
			Y = y;
			Z = z;
			M = m;
		}
	}

	/// <summary>
	/// MinM, MaxM and each point's M stay 0 when ReadMultiPointZ finds the record ends after the Z
	/// block.
	/// </summary>
	public struct MultiPointZ
	{
		private PointZ[] points;
		private Box _boundingBox;
		private double _minZ;
		private double _maxZ;
		private double _minM;
		private double _maxM;

		public PointZ this[int index] {		// The idea of exposing this from the struct
			get { return points[index]; }	// is the hack for this, can you overload
			set { points[index] = value; }	// the structre of the array?
		}

		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public double MinZ { get { return _minZ; } set { _minZ = value; } }
		public double MaxZ { get { return _maxZ; } set { _maxZ = value; } }
		public double MinM { get { return _minM; } set { _minM = value; } }
		public double MaxM { get { return _maxM; } set { _maxM = value; } }
		public int NumPoints { get { return points.Length; } }
		public MultiPointZ(int numPoints) : this() {
			points = new PointZ[numPoints];
		}
	}

	public struct PolylineZ
	{
		private PointZ[] points;
		private PartsCollection parts;	// The start of each line (point)
		private Box _boundingBox;
		private double _minZ;
		private double _maxZ;
		private double _minM;
		private double _maxM;

		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public double MinZ { get { return _minZ; } set { _minZ = value; } }
		public double MaxZ { get { return _maxZ; } set { _maxZ = value; } }
		public double MinM { get { return _minM; } set { _minM = value; } }
		public double MaxM { get { return _maxM; } set { _maxM = value; } }
		public int NumPoints { get { return points.Length; } }
		public int NumParts { get { return parts.Count; } }
		public PartsCollection Parts { get { return parts; } }
		public PointZ this[int index] { get { return points[index]; } set { points[index] = value; } }
		public PolylineZ(int numParts, int numPoints) : this() {
			points = new PointZ[numPoints];
			parts = new PartsCollection(numParts);		// NOTE: Overwritten later
		}
	}

	public struct PolygonZ
	{
		private PointZ[] points;
		private PartsCollection parts;	// The start of each line (point)
		private Box _boundingBox;
		private double _minZ;
		private double _maxZ;
		private double _minM;
		private double _maxM;

		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public double MinZ { get { return _minZ; } set { _minZ = value; } }
		public double MaxZ { get { return _maxZ; } set { _maxZ = value; } }
		public double MinM { get { return _minM; } set { _minM = value; } }
		public double MaxM { get { return _maxM; } set { _maxM = value; } }
		public int NumPoints { get { return points.Length; } }
		public int NumParts { get { return parts.Count; } }
		public PartsCollection Parts { get { return parts; } }
		public PointZ this[int index] { get { return points[index]; } set { points[index] = value; } }
		public PolygonZ(int numParts, int numPoints) : this() {
			points = new PointZ[numPoints];
			parts = new PartsCollection(numParts);		// NOTE: Overwritten later
		}
	}

	/// <summary>
	/// Parts and PartTypes are both sized from numParts, so index i in one matches index i in the
	/// other.
	/// </summary>
	public struct Multipatch
	{
		private PointZ[] points;
		private PartsCollection parts;	// The start of each line (point)
		private MultipatchPartsTypeCollection partTypes;// Defines the part as one of the Multipatch types
		private Box _boundingBox;
		private double _zRange1;		// Not sure what these really mean
		private double _zRange2;		// the PDF doesn't seem to say.
		private double _mRange1;
		private double _mRange2;

		public Box BoundingBox { get { return _boundingBox; } set { _boundingBox = value; } }
		public int NumPoints { get { return points.Length; } }
		public int NumParts { get { return parts.Count; } }
		public PartsCollection Parts { get { return parts; } }
		public MultipatchPartsTypeCollection PartTypes { get { return partTypes; } }
		public PointZ this[int index] { get { return points[index]; } set { points[index] = value; } }
		public double ZRange1 { get { return _zRange1; } set { _zRange1 = value; } }
		public double ZRange2 { get { return _zRange2; } set { _zRange2 = value; } }
		public double MRange1 { get { return _mRange1; } set { _mRange1 = value; } }
		public double MRange2 { get { return _mRange2; } set { _mRange2 = value; } }
		public Multipatch(int numParts, int numPoints) : this() {
			points = new PointZ[numPoints];
			parts = new PartsCollection(numParts);		// NOTE: Overwritten later
			partTypes = new MultipatchPartsTypeCollection(numParts);// NOTE: Overwritten later
		}
	}

	/// <summary>
	/// BoundingBox is a public field rather than a property, which lets ReadMainHeader assign
	/// BoundingBox.Min and BoundingBox.Max in place instead of on a returned copy.
	/// </summary>
	public class MainFileHeader
	{
		public int FileCode;
		public int FileLength;
		public int Version;
		private int internalShapeType;
		private ShapeTypes shapeType;
		public Box BoundingBox;
		public double MinZ;
		public double MaxZ;
		public double MinM;
		public double MaxM;
		/// <summary>
		/// Setting the raw int also caches its enum cast. A code with no matching member still
		/// casts without error and is kept as is.
		/// </summary>
		public int InternalShapeType { get { return internalShapeType; } set { internalShapeType = value; shapeType = (ShapeTypes)value; } }
		public ShapeTypes ShapeType { get { return shapeType; } }
	}

	public class ShapeFileException : Exception
	{
		public ShapeFileException(string msg) : base(msg) { }
	}

	/// <summary>
	/// The numeric values are the type codes read from the file. ReadNextShape casts the raw int
	/// straight to this enum, so changing a value would change which reader runs.
	/// </summary>
	public enum ShapeTypes
	{						// Use same nomenclature as Wikipedia
		NullShape = 0,		// for ease of use during debugging
		Point = 1,
		Polyline = 3,
		Polygon = 5,
		Multipoint = 8,
		PointZ = 11,
		PolylineZ = 13,
		PolygonZ = 15,
		MultipointZ = 18,
		Multipatch = 31
	}
	/// <summary>
	/// ReadMultipatch fills MultipatchPartsTypeCollection by casting raw ints to this enum, so the
	/// numbers must match the codes stored in the file.
	/// </summary>
	public enum MultipatchPartTypes
	{
		TriangleStrip = 0,
		TriangleFan = 1,
		OuterRing = 2,
		InnerRing = 3,
		FirstRing = 4,
		Ring = 5
	}

	/// <summary>
	/// Owns the BinaryReader from construction until Close. The fields current, currentObj and
	/// recordEnd are rewritten by each MoveNext, so only one read sequence can be in progress per
	/// instance.
	/// </summary>
	public class ShapeFileReader : IEnumerator
	{
		private string fileNameSHP;		// Required - Full path to .SHP file
		private string fileNameSHX;		// Optional - Full path to .SHX file
		private string fileNameDBF;		// Optional - Full path to .DBF file
		private MainFileHeader mainFileHeader = new MainFileHeader();
		private BinaryReader fileReader;
		/// <summary>
		/// Starts at -1 and increments only after a successful read, so after the first shape it is
		/// 0.
		/// </summary>
		private int current = -1;
		private object currentObj = null;
		/// <summary>
		/// An absolute stream position, set by ReadNextShape; only the Z and Multipatch readers
		/// consult it.
		/// </summary>
		private long recordEnd;			// Where the current record's content ends
		public ShapeFileReader(string filename)
		{
			// Drops the extension so the sibling files can be found under the same base name in
			// the same directory.
			string baseFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
			// Prefers a lower-case .shp when one exists; otherwise the upper-case name is used,
			// and the FileStream below throws FileNotFoundException if that is missing too.
			this.fileNameSHP = File.Exists(baseFilename + ".shp") ? baseFilename + ".shp" : baseFilename + ".SHP";
			this.fileNameSHX = baseFilename + ".SHX";
			this.fileNameDBF = baseFilename + ".DBF";

			// Opened read-only; the stream belongs to fileReader and is released through Close.
			FileStream fileStream = new FileStream(fileNameSHP, FileMode.Open, FileAccess.Read);
			fileReader = new BinaryReader(fileStream);
			// Must run before any record is read, since ReadNextShape compares each record's type
			// with the header's type.
			ReadMainHeader();
		}
		public void Close() {
			fileReader.Close();
		}
		/// <summary>
		/// Assembles the four bytes most significant first: bytes 00 00 01 02 give 256 + 2 = 258. A
		/// first byte of 0x80 or more yields a negative int.
		/// </summary>
		private int ReadInt32BigEn(BinaryReader reader)
		{
			byte[] bytes = new byte[4];
			for(int i=0; i<4; i++) bytes[i] = reader.ReadByte();
			return (bytes[0]<<24) + (bytes[1]<<16) + (bytes[2]<<8) + bytes[3];
		}
		/// <summary>
		/// The reads total 4 + 20 + 4 + 4 + 4 + 32 + 16 + 16 = 100 bytes, the offset that Reset
		/// seeks to.
		/// </summary>
		private void ReadMainHeader()
		{
			// Read the header in, note the next 4 read are BigEndian
			mainFileHeader.FileCode = ReadInt32BigEn(fileReader);
			fileReader.BaseStream.Seek(20, SeekOrigin.Current); // 20 bytes of Unused
			mainFileHeader.FileLength = ReadInt32BigEn(fileReader);
			// From here on the header is little-endian, so BinaryReader's own reads are used.
			mainFileHeader.Version = fileReader.ReadInt32();
			mainFileHeader.InternalShapeType = fileReader.ReadInt32();
			// C# evaluates arguments left to right, so the first double read becomes X and the
			// second Y.
			mainFileHeader.BoundingBox.Min = new Point(fileReader.ReadDouble(), fileReader.ReadDouble());
			mainFileHeader.BoundingBox.Max = new Point(fileReader.ReadDouble(), fileReader.ReadDouble());
			mainFileHeader.MinZ = fileReader.ReadDouble();
			mainFileHeader.MaxZ = fileReader.ReadDouble();
			mainFileHeader.MinM = fileReader.ReadDouble();
			mainFileHeader.MaxM = fileReader.ReadDouble();
		}

		/// <summary>
		/// Consumes exactly 8 bytes, both fields big-endian.
		/// </summary>
		private RecordHeader ReadRecordHeader()
		{
			RecordHeader header = new RecordHeader();
			header.RecordNumber = ReadInt32BigEn(fileReader);
			header.RecordLength = ReadInt32BigEn(fileReader);
			return header;
		}

		/// <summary>
		/// Rejects a negative count, or one whose items could not fit in the bytes left in the
		/// file. With 100 bytes left and itemSize 16, the largest accepted count is 6 and 7 throws.
		/// This stops a corrupt count from causing a huge array allocation.
		/// </summary>
		private int ReadCount(int itemSize)
		{
			int count = fileReader.ReadInt32();
			long remaining = fileReader.BaseStream.Length - fileReader.BaseStream.Position;
			if (count < 0 || count > remaining / itemSize)
				throw new ShapeFileException("Invalid element count in record!");
			return count;
		}

		private Object ReadNullShape() { return null; }
		/// <summary>
		/// Reads 16 bytes, X then Y; it serves both point records and each vertex of the larger
		/// shapes.
		/// </summary>
		private Point ReadPoint() { return new Point(fileReader.ReadDouble(), fileReader.ReadDouble()); }
		private MultiPoint ReadMultiPoint()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			int numPoints = ReadCount(16);
			MultiPoint points = new MultiPoint(numPoints);
			points.BoundingBox = bb;

			for(int i=0; i<numPoints; i++)
				points[i] = ReadPoint();
			return points;
		}
		private Polyline ReadPolyline()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			// Each part is one 4-byte start index, and each point takes 16 bytes.
			int numParts = ReadCount(4);
			int numPoints = ReadCount(16);
			Polyline poly = new Polyline(numParts, numPoints);
			poly.BoundingBox = bb;

			// In the file all part start indices come before the first point, so the order of
			// these loops must not change.
			for(int i=0; i<numParts; i++) poly.Parts[i] = fileReader.ReadInt32();
			for(int i=0; i<numPoints; i++) poly[i] = ReadPoint();

			return poly;
		}
		private Polygon ReadPolygon()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			int numParts = ReadCount(4);
			int numPoints = ReadCount(16);
			Polygon poly = new Polygon(numParts, numPoints);
			poly.BoundingBox = bb;

			for(int i=0; i<numParts; i++) poly.Parts[i] = fileReader.ReadInt32();
			for(int i=0; i<numPoints; i++) poly[i] = ReadPoint();

			return poly;
		}
		/// <summary>
		/// Reads X, Y, Z and M back to back, unlike the multi-point Z types, which store Z and M in
		/// separate blocks after all the X/Y pairs.
		/// </summary>
		private PointZ ReadPointZ()
		{
			return new PointZ(fileReader.ReadDouble(), fileReader.ReadDouble(), fileReader.ReadDouble(), fileReader.ReadDouble());
		}
		/// <summary>
		/// Points are first created with Z and M set to 0. The Z and M blocks are then written into
		/// those same objects through the indexer.
		/// </summary>
		private MultiPointZ ReadMultiPointZ()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			int numPoints = ReadCount(16);
			MultiPointZ points = new MultiPointZ(numPoints);
			points.BoundingBox = bb;
			Point tempPoint;

			for(int i=0; i<numPoints; i++) {
				tempPoint = ReadPoint();
				points[i] = new PointZ(tempPoint.X, tempPoint.Y, 0, 0);
			}
			// NOTE: Undocumented by the ESRI specification, they don't state these
			//		 fields are optional and you can find Multipoint Z shape files 
			//		 that don't have the fields included.
			points.MinZ = fileReader.ReadDouble();
			points.MaxZ = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) points[i].Z = fileReader.ReadDouble();
			// If the Z block already reaches recordEnd, no M block exists. For one point, 4 type +
			// 32 box + 4 count + 16 X/Y + 16 Z range + 8 Z = 80 bytes; with M there are 24 more,
			// 104.
			if (fileReader.BaseStream.Position >= recordEnd) return points;
			points.MinM = fileReader.ReadDouble();
			points.MaxM = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) points[i].M = fileReader.ReadDouble();

			return points;
		}
		/// <summary>
		/// Same layout as Polyline, followed by a Z block and an optional M block.
		/// </summary>
		private PolylineZ ReadPolylineZ()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			int numParts = ReadCount(4);
			int numPoints = ReadCount(16);
			PolylineZ poly = new PolylineZ(numParts, numPoints);
			poly.BoundingBox = bb;
			Point tempPoint;

			for(int i=0; i<numParts; i++) poly.Parts[i] = fileReader.ReadInt32();
			for(int i=0; i<numPoints; i++) {
				tempPoint = ReadPoint();
				poly[i] = new PointZ(tempPoint.X, tempPoint.Y, 0, 0);
			}

			// NOTE: Undocumented by the ESRI specification, they don't state these
			//		 fields are optional and you can find Polyline Z shape files 
			//		 that don't have the fields included.
			poly.MinZ = fileReader.ReadDouble();
			poly.MaxZ = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) poly[i].Z = fileReader.ReadDouble();
			// For 1 part and 2 points the record ends after 4 + 32 + 4 + 4 + 4 + 32 + 16 + 16 =
			// 112 bytes when M is absent, or 144 bytes when it is present.
			if (fileReader.BaseStream.Position >= recordEnd) return poly;
			poly.MinM = fileReader.ReadDouble();
			poly.MaxM = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) poly[i].M = fileReader.ReadDouble();
			return poly;
		}
		/// <summary>
		/// Identical in layout to ReadPolylineZ; only the returned type differs.
		/// </summary>
		private PolygonZ ReadPolygonZ()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			int numParts = ReadCount(4);
			int numPoints = ReadCount(16);
			PolygonZ poly = new PolygonZ(numParts, numPoints);
			poly.BoundingBox = bb;
			Point tempPoint;

			for(int i=0; i<numParts; i++) poly.Parts[i] = fileReader.ReadInt32();
			for(int i=0; i<numPoints; i++) {
				tempPoint = ReadPoint();
				poly[i] = new PointZ(tempPoint.X, tempPoint.Y, 0, 0);
			}

			// NOTE: Undocumented by the ESRI specification, they don't state these
			//		 fields are optional and you can find Polygon Z shape files 
			//		 that don't have the fields included.
			poly.MinZ = fileReader.ReadDouble();
			poly.MaxZ = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) poly[i].Z = fileReader.ReadDouble();
			// Same end-of-record test as in ReadPolylineZ; without M, MinM, MaxM and each M stay
			// 0.
			if (fileReader.BaseStream.Position >= recordEnd) return poly;
			poly.MinM = fileReader.ReadDouble();
			poly.MaxM = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) poly[i].M = fileReader.ReadDouble();
			
			return poly;
		}
		/// <summary>
		/// Layout: box, counts, part starts, part types, X/Y pairs, Z block, then an optional M
		/// block.
		/// </summary>
		private Multipatch ReadMultipatch()
		{
			Box bb = new Box(ReadPoint(), ReadPoint());
			// Uses 8 rather than 4 because each part carries two ints, a start index and a type.
			int numParts = ReadCount(8);
			int numPoints = ReadCount(16);
			Multipatch mpatch = new Multipatch(numParts, numPoints);
			mpatch.BoundingBox = bb;
			Point tempPoint;

			for(int i=0; i<numParts; i++) mpatch.Parts[i] = fileReader.ReadInt32();
			// All part types follow all part starts, in the same order.
			for(int i=0; i<numParts; i++) mpatch.PartTypes[i] = (MultipatchPartTypes)fileReader.ReadInt32();
			for(int i=0; i<numPoints; i++) {
				tempPoint = ReadPoint();
				mpatch[i] = new PointZ(tempPoint.X, tempPoint.Y, 0, 0);
			}

			// These two doubles sit where the other Z readers find MinZ and MaxZ.
			mpatch.ZRange1 = fileReader.ReadDouble();
			mpatch.ZRange2 = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) mpatch[i].Z = fileReader.ReadDouble();
			// The same end-of-record test as in the Z readers decides whether the M range and M
			// values are read.
			if (fileReader.BaseStream.Position >= recordEnd) return mpatch;
			mpatch.MRange1 = fileReader.ReadDouble();
			mpatch.MRange2 = fileReader.ReadDouble();
			for(int i=0; i<numPoints; i++) mpatch[i].M = fileReader.ReadDouble();

			return mpatch;
		}

		/// <summary>
		/// Reads one whole record and returns the boxed shape, or null for a null-shape record. It
		/// throws EndOfStreamException at end of file and ShapeFileException for bad content.
		/// </summary>
		private Object ReadNextShape()
		{
			RecordHeader header = ReadRecordHeader();
			// The length excludes the 8-byte header but includes the 4-byte type, so a length of
			// 20 words puts recordEnd 40 bytes past this point. The stream is never moved to
			// recordEnd; the next record is read from wherever this one's reader stopped.
			recordEnd = fileReader.BaseStream.Position + header.RecordLength * 2;

			// Get the internal shape type
			int shapeType = fileReader.ReadInt32();

			// Verify the shapefile consists of a single type of shape
			if (shapeType != mainFileHeader.InternalShapeType && shapeType != (int)ShapeTypes.NullShape)
				throw new ShapeFileException("File contains multiple shape types!");

			// Read the shape
			switch((ShapeTypes)shapeType)
			{
				// A null record is accepted in a file of any type and yields null, so Current is
				// null for that record.
				case ShapeTypes.NullShape:
					return ReadNullShape();
				case ShapeTypes.Point:
					return ReadPoint();
				case ShapeTypes.Polyline:
					return ReadPolyline();
				case ShapeTypes.Polygon:
					return ReadPolygon();
				case ShapeTypes.Multipoint:
					return ReadMultiPoint();
				case ShapeTypes.PointZ:
					return ReadPointZ();
				case ShapeTypes.PolylineZ:
					return ReadPolylineZ();
				case ShapeTypes.PolygonZ:
					return ReadPolygonZ();
				case ShapeTypes.MultipointZ:
					return ReadMultiPointZ();
				case ShapeTypes.Multipatch:
					return ReadMultipatch();
				// Reached only when the record's code equals the header's code and that code is
				// not an enum member, because any other mismatch has already thrown above.
				default:
					throw new ShapeFileException("Invalid Shape Type!");
			}
		}

		/// <summary>
		/// currentObj is not cleared, so Current keeps returning the last shape until the next
		/// MoveNext succeeds.
		/// </summary>
		public void Reset()
		{
			current = -1;
			// 100 is the size of the main header that ReadMainHeader consumed.
			fileReader.BaseStream.Seek(100, SeekOrigin.Begin); // Jump past the frontmatter
		}
		/// <summary>
		/// Every exception ends the enumeration with false: EndOfStreamException at end of file,
		/// but also ShapeFileException and I/O errors, so the cause is not passed on. After a
		/// failure, current and Current keep their previous values.
		/// </summary>
		public bool MoveNext()
		{
			try {
				currentObj = ReadNextShape();
				current++;
				return true;
			}
			catch {
				return false;
			}
		}
		/// <summary>
		/// Null before the first successful MoveNext and for null-shape records; otherwise a boxed
		/// Point, Polyline, PointZ or another shape type.
		/// </summary>
		public object Current { get { return currentObj; } }
		public MainFileHeader MainHeader { get { return mainFileHeader; } }
		/// <summary>
		/// -1 before any successful read and after Reset; otherwise the zero-based position of
		/// Current among the records read.
		/// </summary>
		public int CurrentIndex { get { return current; } }
	}
}
